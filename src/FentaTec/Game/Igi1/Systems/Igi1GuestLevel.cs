using System.Numerics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Systems;

/// <summary>
/// A level of the loaded guest install: a root task and the soldiers,
/// dropped weapons and routes added to it. Settings that belong to the
/// level rather than to any one actor are properties of it, not
/// parameters.
/// </summary>
public sealed class Igi1GuestLevel
{
    private readonly Igi1GuestContent _content;
    private readonly GameLoop _loop;
    private readonly GuestTaskIds _ids;
    private (PlayerCamera, IIgi1PlayerSurroundings)? _player;

    private Igi1GuestLevel(Igi1GuestContent content, LevelTask root)
    {
        _content = content;
        _loop = content.Guest.Loop;
        _ids = new(_loop.Tasks);
        Root = root;
        GunPickups = GunPickupRegistry.Empty(content.Arsenal.Ammunition);
    }

    /// <summary>The level's root task.</summary>
    public LevelTask Root { get; }

    public const string GunType = "Gun";

    public GunPickupRegistry GunPickups { get; }

    /// <summary>
    /// Opens a guest level: a fresh level task under the content's root,
    /// with the soldier scripts of any earlier level cleared, ready for
    /// settings and actors.
    /// </summary>
    public static Igi1GuestLevel Open(Igi1GuestContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        GameLoop loop = content.Guest.Loop;

        // A restart is a fresh level over the same content, so the
        // level-owned tables it fills start empty.
        content.Scripts.SoldierScripts.Clear();

        var level = (LevelTask)loop.Tasks.New(loop.Tasks.Root, loop.Types.Get("Level"));
        return new(content, level);
    }

    /// <summary>
    /// Declares a soldier from its index entry: model, team, behavior tree
    /// and weapons. A blank behavior clears it, so the soldier stands idle;
    /// a non-blank one must name a tree the title carries, or loading fails
    /// where saving succeeded. The guard program behind the tree is carried
    /// over, so the soldier's routine survives a restart with the declared
    /// id saved games name it by.
    /// </summary>
    public HumanSoldierTask AddSoldier(Igi1GuestSoldier soldier)
    {
        ArgumentNullException.ThrowIfNull(soldier);

        var human = (HumanSoldierTask)New(Root, "HumanSoldier");
        human.Position = soldier.Position;
        human.Gamma = soldier.Gamma;
        human.Model = soldier.Model;
        human.Team = soldier.Team;
        // -1 passes no preferred id, so the body takes any free id; only the behavior task below
        // asks for the declared one.
        Bind(human, -1);

        var behavior = (HumanAiTask)New(human, "HumanAI");
        behavior.AiTypeName = soldier.AiType;
        behavior.GraphId = soldier.GraphId;
        Bind(behavior, soldier.PreferredId);

        // The Gun type is declared on first use and reused afterwards, so every weapon of every
        // soldier shares one type.
        TaskType gunType = GunTaskType();
        foreach (string weapon in soldier.Weapons)
        {
            // Every weapon goes into slot 0.
            _loop.Tasks.New(human, gunType, new Dictionary<string, object> { ["ID"] = weapon, ["Slot"] = 0 });
        }

        // Only soldiers with orders get a guard script; the others follow their behavior tree
        // alone.
        if (!soldier.Orders.IsEmpty)
            _content.Scripts.SoldierScripts[behavior.Id] = AiGuardScript.Build(soldier.Orders, squads: false);

        return human;
    }

    /// <summary>
    /// Lays a dropped weapon on the ground: the index's guest variable turned
    /// into its declared weapon type, and the placement handed to the
    /// shared registry, which places and replicates it like every other
    /// pickup. Null for an id the arsenal does not declare.
    /// </summary>
    public GunPickup? AddGunPickup(string weaponId, Vector3d position, Matrix3f orientation)
    {
        ArgumentException.ThrowIfNullOrEmpty(weaponId);
        // An unknown weapon id returns null without laying anything and without logging.
        if (!_content.Arsenal.Weapons.TryGetByScriptId(weaponId, out WeaponType weapon))
            return null;
        return GunPickups.Lay(position, orientation, weapon);
    }

    /// <summary>
    /// Builds the level's patrol route: a task at its declared id holding one
    /// child per waypoint in order. The tasks the AI's guard instruction
    /// walks when it sends a soldier along the route. Null if the id is
    /// already taken, so the declared ids keep their meaning.
    /// </summary>
    public PatrolPathTask? AddPatrolPath(int id, IEnumerable<AiPatrolCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);

        TaskTree tasks = _loop.Tasks;
        // The id is checked before creating the route, so a taken id leaves no task behind.
        if (tasks.FromId(id) is not null)
            return null;

        var route = (PatrolPathTask)New(Root, "PatrolPath");
        // Binding can still fail after creation, so the route is deleted to keep no unbound route
        // in the level.
        if (!tasks.TryBindId(id, route))
        {
            tasks.Delete(route);
            return null;
        }

        // Waypoints are created in enumeration order, and that order is the order they are walked.
        foreach (AiPatrolCommand command in commands)
        {
            var waypoint = (PatrolPathCommandTask)New(route, "PatrolPathCommand");
            waypoint.Command = (int)command.Kind;
            waypoint.CommandParameter = command.Operand;
        }
        return route;
    }

    private static void HearPlayer(
        Igi1HostedLevel hosted,
        PlayerCamera rig,
        IIgi1PlayerSurroundings surroundings,
        Igi1GuestSoundStage steps)
    {
        var soldiers = hosted.Soldiers;
        Igi1PlayerHearing.Attach(rig, soldiers);

        // A jump's impact is the soldiers' to hear: their first ground
        // check is the frame they die from a fall, and it must see the
        // airborne body rather than the spawn the level started it at.
        var heard = surroundings as Igi1GuestPlayerSurroundings;
        // Only the guest surroundings type can report impacts; other surroundings simply produce
        // no ground-impact hearing.
        if (heard is not null)
            heard.Heard = (feet, radius) => soldiers.NotifyGroundImpact(feet, feet, radius, default);

        // Heard last, once every soldier of the frame has decided: a
        // soldier's own filing, which the tick's first statements file,
        // always outlasts a hearing of the frame before it.
        hosted.EachTick(() =>
        {
            // The gunshot is checked every tick, whether or not there is a footstep.
            Igi1PlayerHearing.Gunshot(rig, soldiers);
            // TakeFootstep hands out each step once, so a step is played and heard on one tick
            // only.
            if (rig.TakeFootstep() is { } step)
            {
                Igi1HumanSounds.PlayFootstep(steps, step, raining: false);
                Igi1PlayerHearing.Step(rig, step, soldiers);
            }
            heard?.Sounds.PlayPlayerImpacts();
        });
    }

    private TaskType GunTaskType()
    {
        // A type that is only looked up but not declared is declared again, so the ID and Slot
        // parameters exist for the tasks created above.
        return _loop.Types.TryGet(GunType, out TaskType existing) && existing.IsDeclared
            ? existing
            : _loop.Types.Declare(GunType,
            [
                new TaskParameter("ID", ScriptParamType.VarString),
                new TaskParameter("Slot", ScriptParamType.Int32),
            ]);
    }

    private GameTask New(GameTask parent, string typeName)
    {
        return _loop.Tasks.New(parent, _loop.Types.Get(typeName));
    }

    private void Bind(GameTask task, int preferred)
    {
        _ids.Bind(task, preferred);
    }
}
