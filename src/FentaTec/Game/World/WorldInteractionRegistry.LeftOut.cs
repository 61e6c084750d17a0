/*
 * Gathers a level's in-world interactions, generators and radios from the placed-task tree and
 * drives them once per update, either through callbacks bound to a level walker or through its own
 * Tick when none is attached. MarkLevelStart snapshots every object and ResetToLevelStart restores
 * that snapshot. The registry also answers placement queries for placed tasks, picks the
 * interaction a key press targets by its angle off the look direction, and on a mirrored client
 * applies bit-packed server state read by list position. Once AttachTo has run, Tick returns at
 * once, so items are not run twice in one update.
 */
namespace FentaTec.Game.World;

using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Level;
using FentaTec.Net;
using Vector3d = FentaTec.Core.Numerics.Vector3d;

/// <summary>
/// ApplyState reads one record per list position, so the order of these lists must match the order
/// of the incoming state.
/// </summary>
public sealed class WorldInteractionRegistry : IPlacementVariant, ILevelReset
{
    /// <summary>
    /// In the same units the PlaceExplosive reach uses, where metres are multiplied by 4096, 8192
    /// is the two-metre default reach.
    /// </summary>
    public const double ActivateRadius = 8192;
    private readonly List<WorldInteraction> _items = new();
    private readonly List<GeneratorPowerState> _generators = new();
    private readonly List<RadioRuntime> _radios = new();
    /// <summary>
    /// Snapshot of _serverPressed taken by MarkLevelStart.
    /// </summary>
    private bool[] _startPressed = Array.Empty<bool>();
    /// <summary>
    /// Own update count; Now falls back to it when Clock is unset or yields null.
    /// </summary>
    private int _updates;
    private readonly BitWriter _state = new(256);
    /// <summary>
    /// Last generator-on bit received for each item; ApplyState compares against it to act only on
    /// a false-to-true change.
    /// </summary>
    private bool[] _serverPressed = Array.Empty<bool>();

    public IReadOnlyList<WorldInteraction> Items => _items;

    public IReadOnlyList<RadioRuntime> Radios => _radios;

    /// <summary>
    /// Scans the placed-task tree for in-world interactions, generators and radios.
    /// </summary>
    public static WorldInteractionRegistry Build(
        GameTask root,
        LoadedMission mission,
        DoorRegistry doors,
        ScriptVarRegistry variables,
        ElevatorRegistry elevators = null,
        FentaTec.Core.Numerics.IgiRandom random = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(doors);
        ArgumentNullException.ThrowIfNull(variables);
        var models = WorldInteractionCollector.ModelsByName(mission);
        // One expression runtime is shared by all three collectors.
        var expressions = new LevelExpressionRuntime(variables, null);
        var registry = new WorldInteractionRegistry();
        WorldInteractionCollector.CollectGenerators(root, registry, variables, expressions);
        // Without a supplied generator, radios get one seeded with 1, so their behaviour repeats
        // from run to run.
        WorldInteractionCollector.CollectRadios(root, registry, variables, expressions, random ?? new FentaTec.Core.Numerics.IgiRandom(1u));
        WorldInteractionCollector.Collect(root, registry, models, doors, variables, expressions, elevators);
        return registry;
    }

    internal void Add(WorldInteraction item)
    {
        _items.Add(item);
        // Once any item carries a placed-task id, ClaimsPlaced and TryGetPlacedPose scan the list;
        // until then they return false without scanning.
        _hasPlacedTasks |= item.PlacedTaskId >= 0;
        PlacementClaims.Changed();
    }

    internal void AddGenerator(GeneratorPowerState generator) => _generators.Add(generator);

    /// <summary>Records the current state as the level's start state.</summary>
    public void MarkLevelStart()
    {
        foreach (var item in _items)
            item.MarkLevelStart();
        foreach (var generator in _generators)
            generator.MarkLevelStart();
        foreach (var radio in _radios)
            radio.MarkLevelStart();
        // ToArray copies, so later server updates leave the snapshot untouched.
        _startPressed = _serverPressed.ToArray();
    }

    /// <summary>Returns every interaction, generator and radio to the state recorded at level start.</summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (var item in _items)
            item.ResetToLevelStart();
        foreach (var generator in _generators)
            generator.ResetToLevelStart();
        foreach (var radio in _radios)
            radio.ResetToLevelStart();
        // Copied again, so the snapshot survives any number of resets.
        _serverPressed = _startPressed.ToArray();
    }

    internal void AddRadio(RadioRuntime radio) => _radios.Add(radio);

    /// <summary>Settles every generator that is in the world.</summary>
    public void SettleGenerators()
    {
        foreach (var generator in _generators)
            if (generator.IsInWorld())
                generator.Settle();
    }

    public void TickRadios(IRadioSoundPlayer sounds)
    {
        foreach (var radio in _radios)
            radio.Tick(sounds);
    }

    /// <summary>
    /// Binds the generators and interactions to the level walker, which then drives
    /// them and counts the updates.
    /// </summary>
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);
        foreach (var generator in _generators)
            walker.Bind(generator.Task, task =>
            {
                walker.RunChildren(task);
                generator.Tick();
            });
        foreach (var item in _items)
            switch (item.Type)
            {
                case InteractionActivateType.Fence:
                    // Fence and stationary-gun items run before their children.
                    walker.Bind(item.Task, task =>
                    {
                        item.Run(Now);
                        walker.RunChildren(task);
                    });
                    break;
                case InteractionActivateType.StationaryGun:
                    walker.Bind(item.Task, task =>
                    {
                        item.Run(Now);
                        // An unoccupied gun still gets its empty-gun tick each update.
                        if (item.StationaryGun is { IsOccupied: false } gun)
                            gun.TickEmpty();
                        walker.RunChildren(task);
                    });
                    break;
                case InteractionActivateType.Wire:
                    // The parameterless overload does not receive the task, so RunChildren is
                    // never called from this callback.
                    walker.Bind(item.Task, () =>
                    {
                        item.Run(Now);
                    });
                    break;
                // Explodable Generic and PlaceExplosive items skip these cases and fall through to
                // the default binding.
                case InteractionActivateType.Generic when !item.IsExplodable:
                case InteractionActivateType.PlaceExplosive when !item.IsExplodable:
                    walker.Bind(item.Task, () =>
                    {
                        item.Run(Now);
                    });
                    break;
                // Doors are left unbound here.
                case InteractionActivateType.Door:
                    break;
                default:
                    walker.Bind(item.Task, task =>
                    {
                        walker.RunChildren(task);
                        item.Run(Now);
                    });
                    break;
            }
        // The count advances at the end of each walked tick, so Now during a tick reads the value
        // from before that tick ends.
        walker.AddTickEnd(() => _updates++);
        // From here on Tick does nothing.
        _inWalk = true;
    }

    private bool _inWalk;

    /// <summary>
    /// The external update clock; when it yields no value, the registry's own update
    /// count is used.
    /// </summary>
    public Func<int?> Clock { get; set; }

    /// <summary>The current update count the interactions time against.</summary>
    internal int Now => Clock?.Invoke() ?? _updates;

    /// <summary>Runs the interactions when no walker drives them.</summary>
    public void Tick()
    {
        if (_inWalk)
            return;
        // Incremented first, so with no Clock the first standalone Tick runs items at update 1.
        _updates++;
        var now = Now;
        foreach (var generator in _generators)
            if (generator.IsInWorld())
                generator.Tick();
        foreach (var item in _items)
            if (item.IsInWorld)
            {
                item.Run(now);
                if (item.StationaryGun is { IsOccupied: false } gun)
                    gun.TickEmpty();
            }
    }

    public Action<InteractionSoundEvent> Sounds { get; set; }

    /// <summary>Activates the interaction over a placed-task id; the AI's toggle commands arrive this way.</summary>
    public bool ActivateFromAi(int taskId)
    {
        // The first item whose task id matches wins.
        var item = _items.FirstOrDefault(candidate => candidate.Task.Id == taskId);
        if (item is null)
            return false;
        switch (item.Type)
        {
            case InteractionActivateType.Switch:
                // Doors toggle only when the item has one. Stationary guns are ignored, yet the
                // method still returns true because the id was found.
                item.Press();
                break;
            case InteractionActivateType.Door:
                item.Door?.Toggle();
                break;
            case InteractionActivateType.StationaryGun:
                break;
            default:
                item.Use();
                break;
        }
        return true;
    }

    /// <summary>
    /// The stationary gun bound to a placed-task id. Null when the task is something else.
    /// </summary>
    public AiStationaryGun FindStationaryGun(int taskId) =>
        _items.FirstOrDefault(item => item.Task.Id == taskId)?.StationaryGun;

    /// <summary>
    /// Whether the local player is the one occupying this gun.
    /// </summary>
    public bool IsPlayerOnStationaryGun(int taskId) =>
        _items.FirstOrDefault(item => item.Task.Id == taskId)?.IsPlayerUsingStationaryGun ?? false;

    /// <summary>
    /// Looks a level task up by its runtime instance, so a bound task that is not an
    /// interaction
    /// keeps its own behaviour.
    /// </summary>
    public bool TryGet(GameTask task, out WorldInteraction interaction)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (_byTask is null)
        {
            // Keyed by reference identity and built from the items present on the first call;
            // TryAdd keeps the first item for a task that appears twice.
            _byTask = new Dictionary<GameTask, WorldInteraction>(ReferenceEqualityComparer.Instance);
            foreach (var item in _items)
                _byTask.TryAdd(item.Task, item);
        }
        return _byTask.TryGetValue(task, out interaction);
    }

    private Dictionary<GameTask, WorldInteraction> _byTask;
    public int VariantOf(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Only a Switch item reached through a placement that has variants and an owner task
        // yields its model slot; in every other case the result is -1.
        return placement.Variants != null && placement.Owner is { } owner &&
               TryGet(owner, out var item) && item.Type == InteractionActivateType.Switch
            ? item.ModelSlot
            : -1;
    }

    public bool WeaponHit(GameTask task)
        => task is not null && TryGet(task, out var item) && item.WeaponHit();

    private bool _hasPlacedTasks;

    /// <summary>
    /// Linear scan that stops at the first item whose placed-task id matches the task's id.
    /// </summary>
    public bool ClaimsPlaced(GameTask task)
    {
        if (_hasPlacedTasks)
            foreach (var item in _items)
                if (item.PlacedTaskId == task.Id)
                    return true;
        return false;
    }

    public bool TryGetPlacedPose(GameTask task, out FentaTec.Core.Numerics.Vector3d position, out FentaTec.Core.Numerics.Matrix3f orientation)
    {
        // The first matching item that has a placed position supplies the pose; a miss yields the
        // identity orientation.
        if (task is not null && _hasPlacedTasks)
            foreach (var item in _items)
                if (item.PlacedTaskId == task.Id && item.PlacedPosition is { } p)
                {
                    position = p;
                    orientation = item.PlacedOrientation;
                    return true;
                }
        position = default;
        orientation = FentaTec.Core.Numerics.Matrix3f.Identity;
        return false;
    }

    public WorldInteraction FindElectrifiedFenceContact(Vector3d from, Vector3d to) =>
        _items.FirstOrDefault(item => item.IsInWorld && item.SegmentTouchesFence(from, to));

    public WorldInteraction FindElectrifiedFenceNear(Vector3d point) =>
        _items.FirstOrDefault(item => item.IsInWorld && item.PointTouchesFence(point));

    /// <summary>
    /// The interaction a key press acts on: the one within reach you face most directly.
    /// </summary>
    public WorldInteraction Resolve(Vector3d eye, float yaw, float pitch = 0) => Resolve(eye, yaw, pitch, out _);

    /// <summary>
    /// Picks, among the interactions within reach and in front of the eye, the one whose
    /// candidate point lies at the smallest angle off the look direction.
    /// </summary>
    public WorldInteraction Resolve(Vector3d eye, float yaw, float pitch, out double resolvedAngle)
    {
        // A unit look vector: yaw 0 with pitch 0 gives (0, 1, 0), yaw π/2 gives (1, 0, 0), and
        // positive pitch lifts it toward +Z.
        var look = new Vector3d(
            Math.Sin(yaw) * Math.Cos(pitch),
            Math.Cos(yaw) * Math.Cos(pitch),
            Math.Sin(pitch));
        WorldInteraction best = null;
        var bestAngle = double.MaxValue;

        void Consider(WorldInteraction item, Vector3d point, double radius)
        {
            var toPoint = point - eye;
            var length = toPoint.Length;
            // Points on the eye, or at or beyond the radius, are skipped; the bound is strict.
            if (length <= 0 || length >= radius)
                return;
            var cos = Vector3d.Dot(toPoint / length, look);
            // A cosine at or below zero means 90 degrees or more off the look, which is beside or
            // behind the eye.
            if (cos <= 0)
                return;
            // Clamping keeps a rounding error just above 1 from making Acos return NaN.
            var angle = Math.Acos(Math.Clamp(cos, -1, 1));
            // The comparison is strict, so on a tie the earlier item in the list keeps the pick.
            if (angle < bestAngle)
            {
                bestAngle = angle;
                best = item;
            }
        }

        foreach (var item in _items)
        {
            if (!item.IsInWorld || !item.IsAvailable)
                continue;
            if (!item.CanOfferFrom(eye))
                continue;
            // The key with a space is read first, then the one without, then 2 m. The result is
            // scaled by 4096 and floored at ActivateRadius: 3 m gives 12288, while 1 m gives 4096
            // and is raised to 8192.
            var radius = item.Type == InteractionActivateType.PlaceExplosive
                // Placement reaches the task's declared radius in metres, at least the default reach.
                ? Math.Max(ActivateRadius, DeclaredTaskValues.RealFromNumber(item.Task, "Activate radius (meters)", DeclaredTaskValues.RealFromNumber(item.Task, "Activate radius(meters)", 2f)) * 4096.0)
                : ActivateRadius;
            Consider(item, item.CandidatePoint(eye), radius);
            // A door is also found by its anchor.
            if (item.Type == InteractionActivateType.Door)
                Consider(item, item.Anchor, radius);
        }
        // double.MaxValue when nothing qualified.
        resolvedAngle = bestAngle;
        return best;
    }

    public bool Mirrored { get; set; }
    public int MirroredChanges { get; private set; }

    /// <summary>
    /// For this many ticks after a local press of a switch, a server-reported press of that switch
    /// is not replayed here.
    /// </summary>
    private const int OwnPressEchoTicks = 30;

    /// <summary>
    /// Applies the server's interaction, generator and radio state to a mirrored client.
    /// </summary>
    public void ApplyState(byte[] state)
    {
        if (!Mirrored || state is null)
            return;
        var reader = new BitReader(state);
        // Starts with the item count; on a mismatch the whole state is ignored.
        if ((int)reader.ReadVarUInt() != _items.Count)
            return;
        // A new array starts all false, so after a resize every on bit reads as a fresh change.
        if (_serverPressed.Length != _items.Count)
            _serverPressed = new bool[_items.Count];
        for (var i = 0; i < _items.Count && !reader.IsOverflowed; i++)
        {
            var item = _items[i];
            // Each record holds six flags, then a presence bit; when that bit is set, three varint
            // coordinates and a 16-bit quantized angle follow.
            var open = reader.ReadBool();
            var electrified = reader.ReadBool();
            var finished = reader.ReadBool();
            var searched = reader.ReadBool();
            var picked = reader.ReadBool();
            var generatorOn = reader.ReadBool();
            Vector3d? placement = null;
            var angle = 0f;
            if (reader.ReadBool())
            {
                placement = new Vector3d(reader.ReadVarInt(), reader.ReadVarInt(), reader.ReadVarInt());
                angle = Quantize.AngleFromBits((ushort)reader.ReadBits(16));
            }
            // A truncated record is dropped before any of its fields are applied, but earlier
            // items keep what was already applied.
            if (reader.IsOverflowed)
                return;
            item.MirroredOn = open;
            if (item.Type == InteractionActivateType.Fence)
                item.MirroredElectrified = electrified;
            // Acts only when the bit turns on, the switch is not already pressed and this client
            // did not press it within OwnPressEchoTicks.
            if (generatorOn && !_serverPressed[i] && !item.Pressed.Value &&
                item.Type == InteractionActivateType.Switch && !item.PressedHereWithin(OwnPressEchoTicks))
            {
                // A switch the server pressed is pressed here too, unless this client
                // pressed it itself a moment ago.
                item.PressAsServerDid();
                MirroredChanges++;
            }
            // Stored whatever the outcome, so a bit that stays on does not press the switch again.
            _serverPressed[i] = generatorOn;
            // Completion only moves one way: a set flag finishes a cabinet, door, terminal, puzzle
            // or laptop that isn't done yet, and a cleared flag never undoes it.
            if ((item.Type switch
                {
                    InteractionActivateType.Cabinet => searched && !item.IsSearched,
                    InteractionActivateType.Door => picked && !item.IsPicked,
                    InteractionActivateType.Terminal or InteractionActivateType.Puzzle or InteractionActivateType.Laptop => finished && !item.IsCompleted,
                    _ => false,
                }))
            {
                item.FinishAsServerDid();
                MirroredChanges++;
            }
            if (placement is { } at)
            {
                // A placement within one unit of the current one is treated as unchanged and
                // leaves the task where it is.
                if (item.PlacedPosition is { } placed && Vector3d.Distance(placed, at) <= 1)
                    continue;
                item.PlaceTask(at, angle);
                MirroredChanges++;
            }
        }
        // The generator section is applied only when its count matches. Radios are read inside
        // that branch, so they update only when the generator count matched too.
        if ((int)reader.ReadVarUInt() == _generators.Count)
        {
            foreach (var generator in _generators)
                generator.MirroredOn = reader.ReadBool();
            if ((int)reader.ReadVarUInt() == _radios.Count)
                foreach (var radio in _radios)
                    radio.MirroredOn = reader.ReadBool();
        }
    }
}
