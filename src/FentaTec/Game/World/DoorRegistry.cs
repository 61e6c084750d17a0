using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>
/// Owns every [FentaTec.Game.World.PlacedDoor] decoded out of a loaded
/// level's gameplay-task tree, ticks each one, and offers the query used
/// to find the door state nearest a position.
/// </summary>
public sealed class DoorRegistry : ILevelReset, ISavedStateSource
{
    private readonly List<PlacedDoor> _doors = new();

    // Each door's placement is also recorded by its task node, so a
    // model node can be mapped to the door placement that drives it.
    private readonly Dictionary<GameTask, PlacedDoor> _doorsByTask =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Doors tick from the level walk only after they have been attached to a walker.
    /// </summary>
    private bool _inWalk;
    private Action<PlacedDoor>? _ticked;
    private Action<PlacedDoor, DoorSoundEvent>? _sounds;
    private Func<Vector3d, Vector3d, bool>? _doorwayBlocked;

    /// <summary>The level's doors, in tree order.</summary>
    public IReadOnlyList<PlacedDoor> Doors => _doors;

    /// <inheritdoc />
    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(
        ObjectCollisionIndex solids) =>
        _doors.Select(door => new KeyValuePair<GameTask, ISavedState>(
            door.Task, door.State));

    /// <summary>
    /// Decodes every [FentaTec.Game.World.DoorTask] anywhere in the
    /// declared tree rooted at <paramref name="root"/>; returns an
    /// empty registry when none occur.
    /// </summary>
    public static DoorRegistry Build(GameTask root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var registry = new DoorRegistry();
        Collect(root, registry, null);
        return registry;
    }

    // The nearest ancestor task that carries a model is passed down the
    // tree; when that task is itself a door, a door below it takes it as
    // its parent door.
    private static void Collect(GameTask task, DoorRegistry registry,
        GameTask? nearestObject)
    {
        // Only this task's children see it as the nearest model-carrying object; siblings keep the
        // ancestor passed in.
        var heldObject = nearestObject;
        if (task is DoorTask declared)
        {
            (PlacedDoor door, float[] axes) = Create(declared);
            // A parent door is found only when the nearest model-carrying ancestor is itself a
            // registered door, which needs parents to be collected before their children.
            PlacedDoor? parent = nearestObject is not null
                && registry._doorsByTask.TryGetValue(
                    nearestObject, out PlacedDoor? enclosing)
                ? enclosing
                : null;
            door.Initialise(axes, parent);
            registry._doors.Add(door);
            declared.PlacementsChanged();

            // The task is mapped after the door is added, so the door never finds itself as its
            // own parent.
            registry._doorsByTask[declared] = door;
        }

        // A task counts as holding an object only when its "Model" value is a non-empty string.
        if (task is DeclaredTask { } declaredTask
            && declaredTask.TryGetValue("Model", out object? value)
            && value is string model && model.Length > 0)
        {
            heldObject = task;
        }

        foreach (GameTask child in task.Children)
        {
            Collect(child, registry, heldObject);
        }
    }

    private static (PlacedDoor Door, float[] Axes) Create(DoorTask declared)
    {
        float stopX = declared.PositionStopX;
        float stopY = declared.PositionStopY;
        float slider = declared.PositionSlider;
        // An open time of zero or less is replaced by 1 so the door state always gets a positive
        // open time.
        float openTime = declared.OpenTime;

        // Either nonzero stop position makes the door a swing door.
        bool isSwingDoor = stopX != 0f || stopY != 0f;

        // The swing magnitude is the length of the stop vector: stops of 3 and 4 give 5.
        float swingMagnitude = X87.Sqrt(
            (X87)stopX * (X87)stopX + (X87)stopY * (X87)stopY).F;

        float[] axes = declared.BaseOrientation;
        var door = new PlacedDoor(
            declared,
            declared.PositionStart,
            RetailOrientation.ToMatrix(axes),
            stopX, stopY, slider,
            new DoorState(
                maxAngleDegrees: declared.MaxAngle,
                openTimeSeconds: openTime <= 0f ? 1f : openTime,
                slides: isSwingDoor,
                initialSlide: slider,
                slideLength: swingMagnitude),
            declared.OpenSound,
            declared.CloseSound,
            declared.MoveSound);
        return (door, axes);
    }

    /// <summary>
    /// Sets the sink that sounds the doors' movement: the open and close
    /// cues on reaching a limit, the move cue while the leaf is in
    /// between, each once per event. Unset, the doors stay silent.
    /// </summary>
    public void SetSoundSink(Action<PlacedDoor, DoorSoundEvent> sink)
    {
        _sounds = sink;
    }

    /// <summary>
    /// Sets the doorway-blocked query consulted after a tick in which a
    /// door swung or slid.
    /// </summary>
    public void SetDoorwayBlockedQuery(
        Func<Vector3d, Vector3d, bool>? query)
    {
        _doorwayBlocked = query;
    }

    /// <summary>
    /// Ticks every registered door once, outside a level walk.
    /// </summary>
    public void Tick()
    {
        // Doors are ticked from the end of the list backwards.
        for (int index = _doors.Count - 1; index >= 0; --index)
        {
            Tick(_doors[index]);
        }
    }

    /// <summary>
    /// Registers every decoded door with the level walker so each door
    /// is ticked from the walk, and <paramref name="ticked"/> (when set)
    /// is called after each such tick.
    /// </summary>
    public void AttachTo(LevelUpdateWalker walker,
        Action<PlacedDoor>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(walker);
        foreach (PlacedDoor door in _doors)
        {
            if (FentaTec.Game.Level.LevelTaskClass.TryAs(
                    door.Task, walker, out DoorTask? task))
            {
                task!.Doors = this;
                task.Door = door;
            }
        }

        _inWalk = true;
        _ticked = ticked;
    }

    internal void RunFromWalk(PlacedDoor door)
    {
        // Calls from the walk are ignored until the registry has been attached, so no door is
        // ticked before the walker owns it.
        if (!_inWalk)
        {
            return;
        }
        Tick(door);
        _ticked?.Invoke(door);
    }

    /// <summary>
    /// Captures every door's level-start state, so a reset restores the
    /// state the level began under.
    /// </summary>
    public void MarkLevelStart()
    {
        foreach (PlacedDoor door in _doors)
        {
            door.State.MarkLevelStart();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Restores each door's level-start state and clears its sounding
    /// latch, so the move cue is re-armed.
    /// </remarks>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        foreach (PlacedDoor door in _doors)
        {
            door.State.ResetToLevelStart();
            // Clearing the latch makes the next moving tick play the move cue again.
            door.IsSounding = false;
        }
    }

    /// <summary>
    /// Runs one update of a door: its conditions first, then one step of
    /// the leaf's swing or slide. A door that moved while its doorway is
    /// blocked reopens, so it never closes onto an actor.
    /// </summary>
    public void Tick(PlacedDoor door)
    {
        ArgumentNullException.ThrowIfNull(door);

        // The door's own conditions handler runs when there is one;
        // otherwise the state's default conditions run.
        Action? conditions = door.Conditions;
        if (conditions is not null)
        {
            conditions();
        }
        else
        {
            door.State.RunConditions(null, null);
        }

        // The previous pose is kept before the state ticks, so the between-tick visual can blend
        // from it.
        door.KeepPrevious();

        door.State.Tick();

        if (door.State.SwungThisTick)
        {
            door.Swing();
        }

        if (door.State.SlidThisTick)
        {
            door.Place();
        }

        // Sync runs on every tick, even when the leaf did not move.
        door.Sync();
        if (door.State.TransformChangedThisTick)
        {
            door.Capture();
        }

        // The blocked check runs only on ticks that moved the leaf, and before children are moved,
        // so a reopen is seen before attached objects follow.
        if (_doorwayBlocked is not null
            && (door.State.SwungThisTick || door.State.SlidThisTick))
        {
            (Vector3d wallStart, Vector3d wallEnd) = door.DoorwaySegment;
            if (_doorwayBlocked(wallStart, wallEnd))
            {
                door.State.Reopen();
            }
        }

        if (door.State.TransformChangedThisTick)
        {
            door.MoveChildren();
        }

        // The door sounding layer: the open cue on reaching the open
        // edge, the close cue on reaching the closed edge, and the move
        // and stop cues when the leaf starts and stops moving in between.
        if (_sounds is null)
        {
            return;
        }

        DoorState state = door.State;
        // Open and close cues sound only on the tick a limit is first reached.
        if (state.IsFullyOpen && !state.WasFullyOpen)
        {
            _sounds(door, DoorSoundEvent.Open);
        }

        if (state.IsFullyClosed && !state.WasFullyClosed)
        {
            _sounds(door, DoorSoundEvent.Close);
        }

        // The move and stop cues fire only when the in-between state changes, so a door held
        // partly open sounds the move cue once, not every tick.
        bool isOpening = !state.IsFullyOpen && !state.IsFullyClosed;
        if (isOpening != door.IsSounding)
        {
            door.IsSounding = isOpening;
            _sounds(door, isOpening ? DoorSoundEvent.Move : DoorSoundEvent.Stop);
        }
    }

    /// <summary>
    /// The nearest registered door state to a world position.
    /// </summary>
    public DoorState? Nearest(Vector3d near)
    {
        DoorState? nearest = null;
        // A distance of -1 means nothing has been found yet, so the first door is always taken;
        // with no doors the result is null.
        double nearestDistance = -1;
        foreach (PlacedDoor door in _doors)
        {
            double dx = door.Position.X - near.X;
            double dy = door.Position.Y - near.Y;
            double dz = door.Position.Z - near.Z;
            double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // On a tie the earlier door in the list is kept.
            if (nearestDistance < 0 || distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = door.State;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Returns the current visual transform for a door task's model.
    /// </summary>
    public bool TryGetDrawTransform(
        GameTask task,
        out Vector3d position,
        out Matrix3f orientation) =>
        TryGetDrawTransform(task, tickFraction: 1f, smooth: false,
            out position, out orientation);

    /// <summary>Whether a loaded door is recorded for this task.</summary>
    /// <param name="task">The game task whose model placement is being asked for.</param>
    public bool Claims(GameTask task) => _doorsByTask.ContainsKey(task);

    /// <summary>
    /// Returns a door's presented pose. Setting
    /// <paramref name="smooth"/> asks for the between-tick visual.
    /// </summary>
    public bool TryGetDrawTransform(
        GameTask task,
        float tickFraction,
        bool smooth,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Tasks with no registered door return false with default pose values.
        if (_doorsByTask.TryGetValue(task, out PlacedDoor? door))
        {
            (position, orientation) = door.PresentedPose(
                tickFraction, smooth);
            return true;
        }

        position = default;
        orientation = default;
        return false;
    }
}
