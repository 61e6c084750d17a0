using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.ViewModel;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>
/// The soldiers of a loaded level — the AI bodies the mission actors spawn, owned for the
/// level's span. Designed from <c>igi2.dll</c> @ 0x1004836d (<c>CActor::CreateTask</c>) &amp;
/// 0x100111ef (<c>CActorAi::STask::STask</c>); see
/// <c>packages/engine-games/igi-igi2/docs/REQ9-human-ai-stack.md</c>.
/// </summary>
public sealed class Igi2Soldiers
{
    /// <summary>
    /// Owned for the level's span; the list is fixed at spawn and never grows.
    /// </summary>
    private readonly List<Igi2HumanSoldier> _bodies;
    // The standing bodies' drawn models, rebuilt once per frame (see Models): every camera
    // draws them, and the composition costs a manifest page-in each.
    private TitleWorldModel[] _drawn = Array.Empty<TitleWorldModel>();
    /// <summary>
    /// Starts at -1 so the first Models call rebuilds even for tick 0.
    /// </summary>
    private long _drawnTick = -1;
    /// <summary>
    /// Keeps each body's models beside its soldier so the view-cone filter can work per body on the
    /// same frame's composition.
    /// </summary>
    private readonly List<(Igi2HumanSoldier Body, IReadOnlyList<TitleWorldModel> Frame)> _perBody = new();

    private Igi2Soldiers(List<Igi2HumanSoldier> bodies) => _bodies = bodies;

    public IReadOnlyList<Igi2HumanSoldier> Bodies => _bodies;

    /// <summary>
    /// The soldiers that are standing this frame, as drawable models
    /// (<see cref="Igi2BodyFrame.Build"/>). The drawn instance shares the body's mutable
    /// bone translations.
    /// </summary>
    /// <param name="isDrawn">
    /// Which soldiers the screen is looking at (<c>CBody::UseASphereBB</c>'s caller, the view
    /// cone of <c>CSceneManager::IsInBBooxes</c>); null draws them all. Per body, not per
    /// model.
    /// </param>
    public IReadOnlyList<TitleWorldModel> Models(long tick, Func<Igi2HumanSoldier, bool>? isDrawn = null)
    {
        // The composition needs a manifest page-in per frame; every camera draws the same
        // standing bodies, so the views share one composition per frame — and the view cone
        // then filters it.
        if (_drawnTick != tick)
        {
            // Cleared before rebuilding so bodies from the previous frame do not leak into this
            // one.
            _perBody.Clear();
            foreach (Igi2HumanSoldier soldier in _bodies)
            {
                Igi2BodyModel? body = soldier.Model;
                // A soldier with no model is not drawn and is not offered to the view filter.
                if (body == null) continue;
                _perBody.Add((soldier, Igi2BodyFrame.Build(soldier, soldier.BodyPose(), body.Name,
                    soldier.Weapon.Inventory?.Current?.WeaponType.FixedModel, tick,
                    soldier.Weapon.Firing?.Flashes)));
            }

            // The flattened array is what an unfiltered caller receives; it is replaced, not
            // edited, so arrays handed out earlier stay intact.
            _drawn = _perBody.SelectMany(b => b.Frame).ToArray();
            _drawnTick = tick;
        }

        if (isDrawn == null)
            return _drawn;

        // Only the bodies the view cone can see are drawn.
        List<TitleWorldModel> reachable = new(_drawn.Length);
        // The filter runs on every call, even within one tick, because each view passes its own
        // cone.
        foreach ((Igi2HumanSoldier soldier, IReadOnlyList<TitleWorldModel> frame) in _perBody)
            if (isDrawn(soldier))
                reachable.AddRange(frame);
        return reachable;
    }

    /// <summary>
    /// Spawns a soldier for every <see cref="Igi2HumanSoldierTask"/> in a loaded level's tree
    /// (the mission actors of the Igi ".ins" acting section), each dressed in the weapon
    /// control, animation and surroundings the body factory supplies per soldier. Tasks that
    /// already carry a driver are skipped.
    /// </summary>
    public static Igi2Soldiers Spawn(
        GameTask levelRoot,
        Func<Igi2HumanSoldierTask, Igi2BoneHierarchy?, (IIgi2HumanSurroundings Surroundings,
            IIgi2PlayerWeaponControl Weapon, IIgi2HumanAnimation Animation)> body,
        Func<string, MefModel?> models, IgiRandom random,
        IReadOnlyDictionary<GameTask, string>? worn = null)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(random);
        List<Igi2HumanSoldier> bodies = new();
        // Ignore-case keys make names differing only by letter case share one body model.
        Dictionary<string, Igi2BodyModel> bodyModels = new(StringComparer.OrdinalIgnoreCase);
        // One cycle per spawn call, so every soldier of this level shares the same death
        // positions.
        Igi2DeathAnimCycle cycle = new();
        foreach (Igi2HumanSoldierTask task in levelRoot.Descendants().OfType<Igi2HumanSoldierTask>())
        {
            // A task that already has a driver keeps it and gets no soldier body.
            if (task.Driver != null)
                continue;
            // A soldier the ins names a worn body for steps into it at spawn —
            // CSoldierHit::Step→CHuman::OnStep (Igi 0x1000d2bb/0x1003eff0, 0x1000d311/0x1003f045;
            // resource/character.csv).
            string wornName = worn != null && worn.TryGetValue(task, out string? wornMef) ? wornMef : task.Model;
            // The loader may return null; the soldier is still spawned, without radius or root
            // translation.
            MefModel? model = models(wornName);
            Igi2BoneHierarchy? hierarchy = model?.BoneHierarchy;
            (IIgi2HumanSurroundings surroundings, IIgi2PlayerWeaponControl weapon, IIgi2HumanAnimation animation) =
                body(task, hierarchy);
            Igi2HumanSoldier create = new(weapon, animation, surroundings)
            {
                Random = random,
                Position = task.Position,
                Gamma = task.Gamma,
                // The spawn sets the ideal gamma equal (@ 0x10011176/0x1261).
                IdealGamma = task.Gamma,
                Team = task.Team, // acts_sections_item.m_iTeam (0x10011036/0x28ec, 0(0x1c))
                DeathCycle = cycle, // one level-owned cycle shared by every body's deaths
            };
            // Create runs after the initializer so position, gamma, team and random are already
            // set when it reads them.
            create.Create();
            // The task's hierarchy is assigned after Create, so Create cannot overwrite it.
            create.BoneHierarchy = task.BoneHierarchy;
            create.StandAnimation = task.StandAnimation;
            // The orientation is a yaw-only rotation about the third axis from the spawn gamma,
            // copied row by row into a 3x3 matrix.
            float[] orientation = EngineEuler.Rotation(0, 0, task.Gamma);
            create.Orientation = new Matrix3f(
                orientation[0], orientation[1], orientation[2],
                orientation[3], orientation[4], orientation[5],
                orientation[6], orientation[7], orientation[8]);
            // The MEF's declared marker radius sizes the body's bounding sphere (the model loader's read, @ 0x1000c40e).
            if (model != null)
            {
                create.ModelRadius = model.NativeMarkerBound;
                // Bone 0 is read only when the hierarchy has at least one bone, so an empty
                // hierarchy keeps the default root translation.
                if (hierarchy != null && hierarchy.BoneCount > 0)
                    // The virtual root bone's base translation positions the model —
                    // NwMef::LoadBoneInfo (Igi 0x10012a93/0x31f1).
                    create.RootTranslation = hierarchy.Translations[0];
            }
            // CSoldierSkin(CHuman) (Igi 0x10011953/0x27b0): an instance owns no model of its own.
            if (!bodyModels.TryGetValue(wornName, out Igi2BodyModel? built))
            {
                // Built once per worn name and shared by every soldier wearing it.
                built = Igi2BodyModel.From(wornName, model);
                bodyModels[wornName] = built;
            }
            create.Model = built;
            // NBranchCombiner(CHuman::pBodyBranches, BranchGroups).Init @ 0x100109e9
            if (animation is Igi2HumanAnimation humanAnimation)
                humanAnimation.SetBranches(built.BoneNames);
            // The collider is built last, after the model and bones are in place.
            create.Collider = new Igi2BoneCollider(create, create);
            // Linking the body back to its task is what lets the shootable set and AfterLoad find
            // this soldier.
            task.Body = create;
            bodies.Add(create);
        }

        return new Igi2Soldiers(bodies);
    }

    /// <summary>
    /// <c>CHuman::AfterLoad</c>
    /// (<c>igi2.dll</c> @ 0x10010138/0x1ef1): the level's tweaks replace each body's damage
    /// multipliers.
    /// </summary>
    public static void AfterLoad(GameTask levelRoot, Igi2HumanAiConfig config, int difficulty)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(config);
        foreach (Igi2HumanSoldierTask task in levelRoot.Descendants().OfType<Igi2HumanSoldierTask>())
        {
            Igi2HumanSoldier? soldier = task.Body;
            if (soldier == null) continue;
            Igi2HumanAiTask? ai = task.Ai;
            // Bodies with no AI task or an AI type outside the base rows keep their spawn damage
            // multipliers.
            if (ai == null || ai.AiType < 0 || ai.AiType >= config.BaseRows.Count) continue;
            soldier.AfterLoad(config.BaseRows[ai.AiType].DamageMultipliers);
            Igi2AiTweaks? tweaks = config.Tweaks(ai.AiType, difficulty);
            // The base multipliers are applied first; difficulty tweaks then override them only
            // when the config has some for this type.
            if (tweaks != null) soldier.ApplyTweaks(tweaks);
        }
    }
}
