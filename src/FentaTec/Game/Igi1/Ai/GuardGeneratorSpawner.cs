using FentaTec.Audio;
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Resources;
using FentaTec.Engine;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.Igi1.Rendering;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>Runs authored GuardGenerators against the same rendered soldier lifecycle as one-shot NPC spawns.</summary>
/// <remarks>
/// The generator clones the dead body of its soldier, including equipment and position, after which
/// the clone is a fresh live soldier for registration, sight, firing, and target replacement.
/// </remarks>
internal sealed class GuardGeneratorSpawner
{
    private readonly Action<SoldierView>? _firstLife;
    private readonly SoldierContext _context;
    private readonly SoldierSightQueries _sight;
    private readonly Action<SoldierView> _enlist;
    private readonly List<GuardGeneratorTask> _drivenGenerators;

    public GuardGeneratorSpawner(SoldierContext context, SoldierSightQueries sight, Action<SoldierView> enlist, Action<SoldierView>? firstLife = null)
    {
        // Fires once for the generator's authored soldier.
        _firstLife = firstLife;
        _context = context;
        _sight = sight;
        _enlist = enlist;
        _drivenGenerators = new List<GuardGeneratorTask>();
    }

    /// <summary>The authored generator owning each live soldier view.</summary>
    public Dictionary<GuardGeneratorTask, SoldierView> GuardGenerators { get; } = new();

    /// <summary>The declared task tree's template generators; legacy tasks can also create live-life ownership.</summary>
    public IEnumerable<GuardGeneratorTask> AllGenerators
        => GuardGenerators.Keys.Concat(_drivenGenerators);

    /// <summary>The runner's non-consuming evaluator, or <see langword="null"/> to decide by text.</summary>
    public LevelExpressionRuntime? GuardExpressions { get; set; }

    /// <summary>Applies level-script body ownership before a clone is registered; false discards it.</summary>
    public Func<string, SoldierModelGroup, SoldierAgent, SoldierAgent, bool>? SpawnedBody { get; set; }

    /// <summary>
    /// Wires every authored GuardGenerator in <paramref name="levelRoot"/> against the live soldier its child names, so
    /// the one-shot spawner skips it: the generator creates that soldier when the mission runs it. A generator with no
    /// HumanSoldier child has nothing to spawn and stays with the one-shot loop for its own (absent) soldier.
    /// </summary>
    public void PrepareGuardGenerators(GameTask? levelRoot)
    {
        // Both collections are rebuilt from scratch, so a reload never keeps ownership from an
        // earlier level tree.
        GuardGenerators.Clear();
        _drivenGenerators.Clear();
        if (levelRoot is null)
        {
            return;
        }

        foreach (GuardGeneratorTask generator in FindGuardGenerators(levelRoot))
        {
            HumanSoldierTask? authored = generator.Children.OfType<HumanSoldierTask>().FirstOrDefault();
            SoldierView? template = authored is null
                ? null
                : _context.Brains.Keys.FirstOrDefault(candidate => candidate.Soldier == authored);
            // A human with a driver but no rendered view is a template for driven lives, not a
            // missing soldier, so it is kept without a warning.
            if (template is null && authored?.Driver is not null)
            {
                // Live task trees can put movement on the human's child and put a generator beside
                // that movement parent. Treat the parent as a declared template, not a missing life.
                _drivenGenerators.Add(generator);
                continue;
            }

            if (template is null)
            {
                _context.Logger.Warning(
                  "Soldier",
                  $"{generator.Name} has no resolved HumanSoldier child; its authored spawn cannot run.");
                continue;
            }

            // A second generator naming the same soldier gets its own entry but shares the
            // template view.
            GuardGenerators[generator] = template;
        }

        if (GuardGenerators.Count > 0)
        {
            _context.Logger.Information(
              "Soldier",
              $"{GuardGenerators.Count} GuardGenerator(s) own bounded authored soldier templates.");
        }
    }

    /// <summary>
    /// Advances one generator exactly once per level tick. The legacy path clones its rendered Human subtree
    /// directly; a live-driven Human gets its exact runtime identity from the declared session driver.
    /// </summary>
    public void TickGuardGenerator(GuardGeneratorTask generator)
    {
        // With an evaluator the GenerateGuards expression decides, defaulting to false; without
        // one only the text "1", "TRUE" or "true" after trimming makes the generator active.
        bool active = GuardExpressions is { } authoredState
            ? authoredState.EvaluateCondition(generator.GenerateGuards, false, generator)
            : generator.GenerateGuards.Trim() is "1" or "TRUE" or "true";
        // A generator with driven lives never uses the clone path: the driver spawns on first life
        // or respawn, and the generator's count follows the driver's dead state.
        if (generator.DrivenLives is { } driven)
        {
            GuardSpawnDecision drivenDecision = generator.Advance(active, driven.IsDead);
            if (drivenDecision is GuardSpawnDecision.FirstSpawn or GuardSpawnDecision.Respawn)
            {
                driven.Spawn();
            }
            return;
        }

        if (!GuardGenerators.TryGetValue(generator, out SoldierView? view))
        {
            return;
        }

        // Passing false for death here means this call only reports first life; a respawn is
        // recorded by the second Advance once a clone has actually been made.
        GuardSpawnDecision decision = generator.Advance(active, false);
        if (decision == GuardSpawnDecision.FirstSpawn)
            _firstLife?.Invoke(view);

        // Cloning waits for a dead view whose body has been recorded as gone, and never runs on
        // the tick that reports first life.
        if (decision is not GuardSpawnDecision.FirstSpawn && view.IsDead && view.GoneBody is { } deadBody)
        {
            SoldierAgent deadAgent = deadBody.Agent;
            SoldierModelGroup group = deadBody.Group;
            // The spawn limit is checked before cloning, so a generator at MaxSpawns leaves its
            // dead soldier in place.
            if (active && generator.SpawnCount < generator.MaxSpawns &&
                SpawnGeneratedGuard(generator, view, deadAgent, group) is { } spawned)
            {
                generator.Advance(true, true);
                // Ownership moves to the clone so the next death is detected on the new view
                // rather than on the retired one.
                GuardGenerators[generator] = spawned;
            }
        }
    }

    public bool IsGenerated(SoldierView view) => GuardGenerators.ContainsValue(view);

    public GuardGeneratorTask? GeneratorOf(SoldierView view)
    {
        foreach ((GuardGeneratorTask generator, SoldierView candidate) in GuardGenerators)
        {
            if (candidate == view)
                return generator;
        }

        return null;
    }

    /// <summary>
    /// Replaces one authored generator's mortal life with a clone carrying the server-assigned runtime id.
    /// </summary>
    public SoldierView? ReplaceAsServerDid(int generatorId, int runtimeId)
    {
        // Only generators that currently own a live view can be replaced; driven generators held
        // outside the map are never found here.
        GuardGeneratorTask? generator = GuardGenerators.Keys.FirstOrDefault(g => g.Id == generatorId);
        if (generator is null || !GuardGenerators.TryGetValue(generator, out SoldierView? view))
            return null;
        // A soldier without a gone body has its body removed first, so the clone below has an
        // agent and group to copy from; if one still doesn't exist, nothing is replaced.
        if (view.GoneBody is not { } body)
            _context.RemoveBody(view);
        if (view.GoneBody is not { } authoritativeBody
            || SpawnGeneratedGuard(generator, view, authoritativeBody.Agent, authoritativeBody.Group, runtimeId) is not { } spawned)
        {
            return null;
        }

        // The clone counts as a spawned life, as in the tick path, so the generator's count moves
        // on for the server's spawn too.
        generator.Advance(true, true);
        GuardGenerators[generator] = spawned;
        return spawned;
    }

    private static IEnumerable<GuardGeneratorTask> FindGuardGenerators(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            if (child is GuardGeneratorTask generator)
            {
                yield return generator;
            }
            foreach (GuardGeneratorTask deeper in FindGuardGenerators(child))
            {
                yield return deeper;
            }
        }
    }

    private SoldierView? SpawnGeneratedGuard(
      GuardGeneratorTask generator,
      SoldierView deadView,
      SoldierAgent deadAgent,
      SoldierModelGroup group,
      int? runtimeId = null)
    {
        if (!_context.Brains.TryGetValue(deadView, out Igi1HumanAi? deadBrain))
        {
            _context.Logger.Warning("Soldier", $"{generator.Name} could not clone its missing rendered Human subtree.");
            return null;
        }

        float deadMarkerScale = deadView.DetectorMarkerScaleMetres;
        AiCombatParameters? deadCombat = deadView.Combat;
        var spawned = Clone(
          generator.Name,
          deadView,
          deadBrain,
          deadAgent,
          group,
          runtimeId ?? _context.NewRuntimeId(),
          false,
          deadMarkerScale,
          deadCombat);
        if (spawned is null)
        {
            return null;
        }

        // The dead view is stripped only after a successful clone; if cloning fails the dead
        // soldier keeps its records and may be tried again next tick.
        _context.Forget(deadView);
        deadView.GoneBody = null;
        deadView.Health = null;
        deadView.Combat = null;
        deadView.DetectorMarkerScaleMetres = 0f;
        _context.Logger.Information(
          "Soldier",
          $"{generator.Name} spawned {generator.SpawnCount}/{generator.MaxSpawns}: {spawned.Soldier.Name} cloned at its authored position.");
        return spawned;
    }

    /// <summary>
    /// Makes every registered guard afresh from its own body. Each brain is retired and carried across onto a
    /// clone laid down where its body is, keeping its runtime id; generator ownership follows the new view.
    /// </summary>
    public void RemakeAll()
    {
        // Snapshot the live soldiers before the context's records are cleared.
        var carried = new List<(SoldierView View, Igi1HumanAi Brain, SoldierAgent Agent, SoldierModelGroup Group, float MarkerScale, AiCombatParameters? Combat, GuardGeneratorTask? Generator)>();
        // The brains are copied to an array first because the context's brains are cleared below,
        // after the loop has run over them.
        foreach ((SoldierView view, Igi1HumanAi brain) in _context.Brains.ToArray())
        {
            // Each brain is retired before its body is read, so the old brain no longer acts while
            // its soldier is remade.
            brain.Retire();

            if (view.GoneBody is not { } body)
                _context.RemoveBody(view);
            // A soldier whose body cannot be found after removal is dropped from the level and
            // from any generator it belonged to.
            if (view.GoneBody is not { } carriedBody)
            {
                _context.Logger.Warning(
                  "Soldier",
                  $"{view.Soldier.Name} has no body to be made afresh from.");
                continue;
            }

            float carriedMarkerScale = view.DetectorMarkerScaleMetres;
            AiCombatParameters? carriedCombat = view.Combat;
            carried.Add((view, brain, carriedBody.Agent, carriedBody.Group, carriedMarkerScale, carriedCombat, GeneratorOf(view)));
        }

        // The context is emptied only after every carried entry is collected, since GeneratorOf
        // and the body lookups need the old records.
        _context.ClearBrains();
        _context.ForgetBodyState();
        _context.ViewsByTask.Clear();

        foreach ((SoldierView view, Igi1HumanAi brain, SoldierAgent agent, SoldierModelGroup group, float markerScale, AiCombatParameters? combat, GuardGeneratorTask? generator) in carried)
        {
            // Remade soldiers keep their existing runtime id and cutscene flag, unlike generated
            // lives, which take a new id and are never cutscene actors.
            SoldierView? made = Clone(view.Soldier.Name, view, brain, agent, group, brain.RuntimeId, agent.IsCutsceneActor, markerScale, combat);
            if (made is null)
            {
                _context.Logger.Warning(
                  "Soldier",
                  $"{view.Soldier.Name} could not be made afresh, and is gone from the level.");
            }

            if (generator is not null && made is not null)
                GuardGenerators[generator] = made;
            else if (generator is not null)
                // Keeping the old SoldierView would spawn the new body from a discarded view.
                GuardGenerators.Remove(generator);
        }
    }

    /// <summary>
    /// One rendered soldier made afresh: a new view of <paramref name="deadView"/>'s soldier laid down at
    /// <paramref name="deadAgent"/>'s position, with <paramref name="deadBrain"/> respawned onto that view
    /// under <paramref name="runtimeId"/>.
    /// </summary>
    private SoldierView? Clone(
      string asker,
      SoldierView deadView,
      Igi1HumanAi deadBrain,
      SoldierAgent deadAgent,
      SoldierModelGroup group,
      int runtimeId,
      bool cutsceneActor,
      float markerScale,
      AiCombatParameters? combat)
    {
        // The fresh view shares the dead view's soldier record and bone set, so clearing IsDead
        // and IsOutOfWorld below also revives that shared soldier.
        var fresh = new SoldierView(deadView.Soldier, deadView.Bones.Set);
        var prior = new Vector3d(
          deadAgent.Position.X * 4096d,
          deadAgent.Position.Y * 4096d,
          deadAgent.Position.Z * 4096d);
        fresh.PlaceAt(prior, Matrix3f.FromEngineEulerAngles(0f, 0f, deadView.Soldier.Gamma));
        WeaponType? weapon = deadAgent.CarriedWeaponType;
        // The fresh agent carries only the dead agent's weapon type and starts with one full clip,
        // or zero rounds when it has no weapon.
        var freshAgent = new SoldierAgent(fresh, deadAgent.Position)
        {
            IsCutsceneActor = cutsceneActor,
            WeaponType = weapon,
            CarriedWeaponType = weapon,
            AmmoInClip = weapon?.RoundsPerClip ?? 0
        };

        // The body callback sees the fresh and dead agents before the group gains the clone;
        // returning false leaves the group and the soldier's flags untouched.
        if (SpawnedBody is not null && !SpawnedBody(asker, group, freshAgent, deadAgent))
        {
            return null;
        }

        group.Add(freshAgent);
        deadView.Soldier.IsOutOfWorld = false;
        deadView.Soldier.IsDead = false;
        // A zero or negative marker scale is taken as unset, so the fresh view keeps its own
        // default.
        if (markerScale > 0f)
        {
            fresh.DetectorMarkerScaleMetres = markerScale;
            _context.Keep(fresh);
        }

        if (combat is not null)
        {
            fresh.Combat = combat;
            _context.Keep(fresh);
        }

        fresh.Health = _context.NewHealth(fresh);
        _context.Keep(fresh);

        // The brain respawns at the fresh position and the soldier's authored facing, and reads
        // its weapon state from the fresh agent, not the dead one.
        Igi1HumanAi freshBrain = deadBrain.Respawned(
          fresh.Position,
          fresh.Soldier.Gamma,
          brain => SoldierWeaponFire.CombatWeaponState(brain, freshAgent));
        freshBrain.RuntimeId = runtimeId;
        _sight.BindViewTracking(freshBrain, fresh);
        freshBrain.SetDefaultTarget(_context.PlayerTarget);
        // Registration comes after tracking and target setup, so the enlist callback receives a
        // fully wired soldier.
        _context.Register(fresh, freshBrain);
        _enlist(fresh);
        return fresh;
    }
}
