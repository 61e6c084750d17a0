using System.Runtime.CompilerServices;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Owns all placed doors for one level. It recognises Door DeclaredTasks during
/// native-order tree expansion, builds PlacedDoor values, advances DoorState once per
/// GameTask_Update tick, and drives the bound object's transform.
/// </summary>
public sealed class DoorRegistry : ILevelReset
{
    private readonly List<PlacedDoor> _doors = [];
    /// <summary>
    /// Reference equality keys each door by task identity, so distinct tasks never collapse into
    /// one entry even if their own equality would match.
    /// </summary>
    private readonly Dictionary<GameTask, PlacedDoor> _doorsByTask = new(ReferenceEqualityComparer.Instance);
    private Action<PlacedDoor, DoorSoundEvent>? _sounds;
    private Func<Vector3d, Vector3d, bool>? _doorwayBlocked;

    /// <summary>Every placed door recognised during level load.</summary>
    public IReadOnlyList<PlacedDoor> Doors => _doors;

    /// <summary>
    /// Recursively expands the current level's task tree, registering every DeclaredTask
    /// whose type is Door. Missing native parameters retain their declared/kernel defaults.
    /// </summary>
    public static DoorRegistry Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var registry = new DoorRegistry();
        Collect(root, registry, nearestObject: null);
        return registry;
    }

    private static void Collect(GameTask task, DoorRegistry registry, GameTask? nearestObject)
    {
        GameTask? ownerObject = nearestObject;
        if (task is DeclaredTask { } door && string.Equals(task.Type.Name, "Door", StringComparison.Ordinal))
        {
            (PlacedDoor placed, float[] orientation) = Create(door);
            // A door nested under another door's task, with no modelled object in between, takes
            // that outer door as its master. Registration happens before children are visited, so
            // the outer door is already in _doorsByTask here.
            PlacedDoor? master = nearestObject is not null && registry._doorsByTask.TryGetValue(nearestObject, out PlacedDoor? ownerDoor) ? ownerDoor : null;
            placed.Initialise(orientation, master);
            registry._doors.Add(placed);
            PlacementClaims.Changed();
            registry._doorsByTask[door] = placed;
        }

        // Only tasks with a non-empty Model string become the owner passed down. Other tasks,
        // including a door without a model, leave the inherited nearest object unchanged.
        if (task is DeclaredTask { } declared
            && declared.TryGetValue("Model", out object? modelObj) && modelObj is string model && model.Length > 0)
            ownerObject = task;

        foreach (GameTask child in task.Children)
            Collect(child, registry, ownerObject);
    }

    private static (PlacedDoor Door, float[] Orientation) Create(DeclaredTask declared)
    {
        Vector3d position = declared.TryGetValue("Position start", out object? p) && p is Vector3d vector ? vector : default;
        float maxAngle = declared.TryGetValue("Max angle", out object? angle) && angle is float a ? a : 0;
        // Defaults apply when a parameter is missing or has another type: open time 1, and every
        // other numeric value 0.
        float openTime = declared.TryGetValue("Open time", out object? time) && time is float t ? t : 1;
        float stopX = declared.TryGetValue("Position stop X", out object? x) && x is float sx ? sx : 0;
        float stopY = declared.TryGetValue("Position stop Y", out object? y) && y is float sy ? sy : 0;
        float position0 = declared.TryGetValue("Position slider", out object? slider) && slider is float s ? s : 0;
        // A door slides when either stop offset is non-zero. With both at zero it keeps swinging,
        // and stopDistance is 0.
        bool sliding = stopX != 0 || stopY != 0;
        // Slide length is the planar length of the stop offset; for example, stop X 3 and stop Y 4
        // give 5. The sum is computed in X87 before narrowing to float.
        float stopDistance = X87.Sqrt((X87)stopX * (X87)stopX + (X87)stopY * (X87)stopY).F;
        // Orientation may be stored as a full Euler triple or as a single float, which is treated
        // as the third angle only. When it is absent, the identity matrix is used.
        float[] orientation = declared.TryGetValue("Orientation", out object? orientationValue) && orientationValue is Vector3f euler
            ? RetailOrientation.Euler(euler.X, euler.Y, euler.Z)
            : orientationValue is float plain
                ? RetailOrientation.Euler(0, 0, plain)
                : [1, 0, 0, 0, 1, 0, 0, 0, 1];
        return (new(declared, position, RetailOrientation.ToMatrix(orientation), stopX, stopY, position0,
            new(maxAngle, openTime <= 0 ? 1 : openTime, sliding, position0, stopDistance),
            ReadSound(declared, "Open sound"), ReadSound(declared, "Close sound"), ReadSound(declared, "Move sound")),
            orientation);
    }

    private static string ReadSound(DeclaredTask declared, string parameter)
        => DeclaredTaskValues.TextOrEmpty(declared, parameter);

    /// <summary>Injects the platform's audio bridge; door code still has no sound-system dependency.</summary>
    public void SetSoundSink(Action<PlacedDoor, DoorSoundEvent>? sink) => _sounds = sink;

    /// <summary>
    /// Installs the query that tells whether the doorway segment
    /// (left post → right post, 3D) is blocked.
    /// </summary>
    public void SetDoorwayBlockedQuery(Func<Vector3d, Vector3d, bool>? query) => _doorwayBlocked = query;

    /// <summary>Advances every door by one native GameTask_Update tick. Call from the host's tick. Doors are processed in reverse registration order.</summary>
    public void Tick()
    {
        // Iterating from the end keeps the reverse-registration order the summary states, so
        // children, registered after their masters, tick before them.
        for (int index = _doors.Count - 1; index >= 0; index--)
            Tick(_doors[index]);
    }

    /// <summary>
    /// Binds this registry to the walker's doors-group: each tick, the door task's children update first,
    /// then the door itself, then the host's <paramref name="ticked"/> callback.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker, Action<PlacedDoor>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        foreach (PlacedDoor door in _doors)
            walker.Bind(door.Task, task =>
            {
                walker.RunChildren(task);
                Tick(door);
                ticked?.Invoke(door);
                return;
            });
    }

    /// <summary>Snapshots every door's mutable state for level restoration.</summary>
    public void MarkLevelStart()
    {
        foreach (PlacedDoor door in _doors)
            door.State.MarkLevelStart();
    }

    /// <summary>Restores all doors to level start and silences their movement sound.</summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (PlacedDoor door in _doors)
        {
            door.State.ResetToLevelStart();
            // Clearing IsSounding means the next moving tick after a reset reports MovingStarted
            // again rather than being taken as already sounding.
            door.IsSounding = false;
        }
    }

    /// <summary>Runs one native Door->tick body and applies its transform.</summary>
    public void Tick(PlacedDoor door)
    {
        ArgumentNullException.ThrowIfNull(door);
        // A bound update hook replaces the default condition evaluation; the default passes null
        // for both inputs.
        if (door.Conditions is { } updateHook)
            updateHook();
        else
            door.State.RunConditions(null, null);

        door.KeepPrevious();
        door.State.Tick();
        // Ordering matters: KeepPrevious must capture the prior pose before State.Tick mutates it,
        // so presented poses can blend between the two ticks.
        if (door.State.SwungThisTick)
            door.Swing();
        if (door.State.SlidThisTick)
            door.Place();

        door.Sync();
        if (door.State.TransformChangedThisTick)
            door.Capture();

        // Obstacle-for-player: when the moved leaf leaves its doorway blocked,
        // the door is sent back open.
        if (_doorwayBlocked is not null && (door.State.SwungThisTick || door.State.SlidThisTick))
        {
            (Vector3d left, Vector3d right) = door.DoorwaySegment;
            // The blocked test runs only on ticks where the leaf actually moved; a door resting
            // open or closed across a blocked doorway is never sent back.
            if (_doorwayBlocked(left, right))
                door.State.Reopen();
        }

        if (door.State.TransformChangedThisTick)
            door.MoveChildren();

        if (_sounds is null)
            return;

        DoorState state = door.State;
        // Opened and Closed fire only on the tick the state first reaches that end, so a door
        // resting fully open stays silent on later ticks.
        if (state.IsFullyOpen && !state.WasFullyOpen)
            _sounds(door, DoorSoundEvent.Opened);
        if (state.IsFullyClosed && !state.WasFullyClosed)
            _sounds(door, DoorSoundEvent.Closed);

        // Movement sound is edge-triggered against IsSounding: MovingStarted and MovingStopped
        // each fire once per transition, not every tick the door is between its ends.
        bool moving = !state.IsFullyOpen && !state.IsFullyClosed;
        if (moving != door.IsSounding)
        {
            door.IsSounding = moving;
            _sounds(door, moving ? DoorSoundEvent.MovingStarted : DoorSoundEvent.MovingStopped);
        }
    }

    /// <summary>Retrieves the state of the door closest to <paramref name="near"/>, or <see langword="null"/> for an empty level.</summary>
    public DoorState? Nearest(Vector3d near)
    {
        DoorState? best = null;
        // -1 marks "no candidate yet", since real distances are never negative. When distances
        // tie, the earlier-registered door is kept.
        double bestDistance = -1;
        foreach (PlacedDoor door in _doors)
        {
            double dx = door.Position.X - near.X;
            double dy = door.Position.Y - near.Y;
            double dz = door.Position.Z - near.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (bestDistance < 0 || distance < bestDistance)
            {
                bestDistance = distance;
                best = door.State;
            }
        }
        return best;
    }

    /// <summary>
    /// The pose of a door-driven object at a whole tick.
    /// False for tasks this registry does not claim.
    /// </summary>
    public bool TryGetDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation)
        => TryGetDrawTransform(task, 1f, false, out position, out orientation);

    /// <summary>
    /// Whether this registry drives the task.
    /// </summary>
    public bool Claims(GameTask task) => _doorsByTask.ContainsKey(task);

    /// <summary>
    /// The same claim as <see cref="TryGetDrawTransform(GameTask, out Vector3d, out Matrix3f)"/>,
    /// presented at a partial tick: the door's presented pose for <paramref name="tickFraction"/>,
    /// optionally smoothed. False for tasks this registry does not claim.
    /// </summary>
    public bool TryGetDrawTransform(GameTask task, float tickFraction, bool smooth,
        out Vector3d position, out Matrix3f orientation)
    {
        if (_doorsByTask.TryGetValue(task, out PlacedDoor? door))
        {
            (position, orientation) = door.PresentedPose(tickFraction, smooth);
            return true;
        }

        // Callers should check the result before using the outputs; on failure they are defaults
        // rather than a real pose.
        position = default;
        orientation = default;
        return false;
    }
}
