/*
 * Builds elevators from a level's task tree, steps them each tick and reports their sound events,
 * collision transforms and the offsets of riding tasks, passengers and the player. Collect walks
 * the tree depth first. For each Elevator task whose spline yields at least one waypoint, it
 * creates a PlacedElevator with an ElevatorState and a private ElevatorCommand that holds that
 * elevator's script conditions and exterior switches. Tick, RequestFromSwitch and the script
 * bindings all feed the same ElevatorState, and Sound turns state changes into sink events.
 * MarkLevelStart snapshots the command and state values that ResetToLevelStart later restores.
 */
using FentaTec.Core.Assets;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

public sealed class ElevatorRegistry : ILevelReset
{
    /// <summary>
    /// Horizontal radius of the cylinder used by IsPlayerInsideElevator and by the fallback
    /// passenger test: 8192 state units, which is 2 model units under the /4096 scale used
    /// elsewhere in this class.
    /// </summary>
    public const double PlayerInsideHorizontalRadius = 8 * 1024;
    /// <summary>
    /// Half-height of that cylinder: a point counts only if its Z lies within ±16384 units of the
    /// elevator origin.
    /// </summary>
    public const double PlayerInsideVerticalTolerance = 16 * 1024;

    /// <summary>
    /// Kept in the order Collect found them, so every lookup below that returns on the first match
    /// favours elevators earlier in the tree.
    /// </summary>
    private readonly List<PlacedElevator> _elevators = [];
    /// <summary>
    /// Only filled by Collect, so a registry created with either constructor has no commands, and
    /// Tick does nothing for it.
    /// </summary>
    private readonly List<ElevatorCommand> _commands = [];
    /// <summary>
    /// Compared by reference, and filled only by ApplyCollision on a tick where the transform did
    /// not change, so that a stationary elevator pushes its transform to the index once and is
    /// skipped afterwards.
    /// </summary>
    private readonly HashSet<PlacedElevator> _collisionPlaced = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Optional; while it is null, Sound returns early and leaves IsSounding untouched, and Restore
    /// sends nothing.
    /// </summary>
    private Action<PlacedElevator, ElevatorSoundEvent>? _sounds;
    private Func<Vector3d>? _playerPositionProvider;

    public ElevatorRegistry()
    {
    }

    /// <summary>
    /// Takes existing elevators without building commands or script bindings, so ticking and switch
    /// requests do nothing for them.
    /// </summary>
    public ElevatorRegistry(IEnumerable<PlacedElevator> elevators)
    {
        ArgumentNullException.ThrowIfNull(elevators);
        _elevators.AddRange(elevators);
        PlacementClaims.Changed();
    }

    public IReadOnlyList<PlacedElevator> Elevators => _elevators;

    public void SetSoundSink(Action<PlacedElevator, ElevatorSoundEvent>? sink) => _sounds = sink;

    public void SetPlayerPositionProvider(Func<Vector3d>? provider) => _playerPositionProvider = provider;

    public static ElevatorRegistry Build(GameTask root, ScriptVarRegistry variables) =>
        Build(root, variables, null);

    /// <summary>
    /// Every closure built for this level shares one LevelExpressionRuntime over the given
    /// variables, and the whole tree is searched from root.
    /// </summary>
    public static ElevatorRegistry Build(GameTask root, ScriptVarRegistry variables, DoorRegistry? doors)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        ElevatorRegistry registry = new();
        LevelExpressionRuntime expressions = new(variables);
        Collect(root, root, registry, expressions, variables);
        return registry;
    }

    /// <summary>
    /// Counts only doors that are strict descendants of the elevator task, so this returns true
    /// when the cabin has no doors at all.
    /// </summary>
    public static bool AreAllDoorsFullyClosed(GameTask elevator, DoorRegistry doors)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        ArgumentNullException.ThrowIfNull(doors);
        foreach (PlacedDoor door in doors.Doors)
        {
            if (IsDescendantOf(door.Task, elevator) && !door.State.IsFullyClosed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Commands run in tree order, and each one reads its conditions at the moment it is ticked.
    /// </summary>
    public void Tick()
    {
        foreach (ElevatorCommand command in _commands)
        {
            TickCommand(command);
        }
    }

    public void TickElevator(PlacedElevator elevator)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        // Precondition: the elevator must have a command; First throws InvalidOperationException
        // otherwise, for example for elevators passed to the constructor.
        ElevatorCommand command = _commands.First(c => ReferenceEquals(c.Elevator, elevator));
        TickCommand(command);
    }

    /// <summary>
    /// While set, TickCommand only coasts, RequestFromSwitch returns false and writes to
    /// nWantedFloor are ignored, so no local input can move an elevator.
    /// </summary>
    public bool Mirrored { get; set; }

    private void TickCommand(ElevatorCommand command)
    {
        if (Mirrored)
        {
            // Captured before Coast so that Sound can still report a Stopped event or a start of
            // travel.
            bool wasMovingMirrored = command.Elevator.State.HasMovementRequest;
            command.Elevator.State.Coast();
            Sound(command.Elevator, wasMovingMirrored);
            return;
        }

        // Read before State.Tick, because Sound emits Traveling only on a change from not moving
        // to moving.
        bool wasMoving = command.Elevator.State.HasMovementRequest;
        int? floorButton = null;
        // Scans every wanted-floor condition without breaking, so the highest true index wins: if
        // floors 2 and 5 are both wanted, floorButton ends as 5. RequestFromSwitch picks the
        // lowest instead.
        for (int i = 0; i < command.WantedFloors.Count; i++)
        {
            if (command.WantedFloors[i]())
            {
                floorButton = i;
            }
        }

        // CanStart is evaluated once and the same value goes in both the first and fifth argument
        // positions, so the two cannot disagree within a tick. It is evaluated with true as the
        // second argument, where the floor conditions pass false.
        bool startReady = command.CanStart();
        command.Elevator.State.Tick(
            startReady,
            command.FloorUp(),
            command.FloorDown(),
            floorButton,
            startReady);
        // Runs after State.Tick so that it sees whether this tick started the elevator.
        command.ClearExteriorRequestAfterStart();
        Sound(command.Elevator, wasMoving);
    }

    /// <summary>
    /// The three checks are independent, so one call can raise several events, for example Started
    /// and Traveling on the same tick. IsSounding tracks whether a Traveling event is waiting for
    /// its Stopped event.
    /// </summary>
    private void Sound(PlacedElevator elevator, bool wasMoving)
    {
        if (_sounds is null)
        {
            return;
        }

        if (elevator.State.IsStart)
        {
            _sounds(elevator, ElevatorSoundEvent.Started);
        }

        if (!wasMoving && elevator.State.HasMovementRequest)
        {
            elevator.IsSounding = true;
            _sounds(elevator, ElevatorSoundEvent.Traveling);
        }

        if (elevator.State.IsStop)
        {
            elevator.IsSounding = false;
            _sounds(elevator, ElevatorSoundEvent.Stopped);
        }
    }

    /// <summary>
    /// Commands snapshot their exterior-request flag and states their own values. ResetToLevelStart
    /// restores both of these.
    /// </summary>
    public void MarkLevelStart()
    {
        foreach (ElevatorCommand command in _commands)
        {
            command.MarkLevelStart();
        }

        foreach (PlacedElevator elevator in _elevators)
        {
            elevator.State.MarkLevelStart();
        }
    }

    /// <summary>
    /// If ResetToLevelStart runs before any MarkLevelStart, every command's exterior flag returns
    /// to false.
    /// </summary>
    public void ResetToLevelStart(ObjectCollisionIndex? solids)
    {
        foreach (ElevatorCommand command in _commands)
        {
            command.ResetToLevelStart();
        }

        foreach (PlacedElevator elevator in _elevators)
        {
            elevator.State.ResetToLevelStart();
            // Collision is reapplied after the state reset so that the index matches the restored
            // position. Without solids the index keeps its old transforms.
            if (solids is not null)
            {
                ApplyCollision(solids, elevator);
            }

            // Any elevator still marked as sounding gets a Stopped event so that its travel sound
            // does not outlive the reset. The flag is cleared even when no sink is set.
            if (elevator.IsSounding)
            {
                elevator.IsSounding = false;
                _sounds?.Invoke(elevator, ElevatorSoundEvent.Stopped);
            }
        }
    }

    /// <summary>
    /// Sets the state straight from a saved motion, and only emits a sound when the moving flag
    /// flips.
    /// </summary>
    public void Restore(PlacedElevator elevator, ElevatorMotion motion, ObjectCollisionIndex? solids)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        bool wasMoving = elevator.State.HasMovementRequest;
        elevator.State.Restore(motion);
        if (solids is not null)
        {
            ApplyCollision(solids, elevator);
        }

        if (_sounds is not null && wasMoving != elevator.State.HasMovementRequest)
        {
            // Moving to stopped sends Stopped and clears IsSounding; stopped to moving sends
            // Traveling and sets it.
            elevator.IsSounding = !wasMoving;
            _sounds(elevator, wasMoving
                ? ElevatorSoundEvent.Stopped
                : ElevatorSoundEvent.Traveling);
        }
    }

    /// <summary>
    /// For each command, a mapped exterior switch is tried before a switch inside the cabin, and
    /// the first command that accepts ends the search. A switch mapped for two elevators therefore
    /// calls only the earlier one.
    /// </summary>
    public bool RequestFromSwitch(DeclaredTask switchTask)
    {
        ArgumentNullException.ThrowIfNull(switchTask);
        if (Mirrored)
        {
            return false;
        }

        foreach (ElevatorCommand command in _commands)
        {
            if (command.TryRequestFromExteriorSwitch(switchTask))
            {
                return true;
            }

            // For a switch inside this cabin, RequestFromSwitch asks for the lowest wanted floor
            // whose condition is currently true; if none is true, the search moves on.
            if (IsDescendantOf(switchTask, command.Elevator.Task) && command.RequestFromSwitch())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates the condition live. It returns null when no command belongs to elevatorTask or the
    /// index is outside 0..9, the ten slots Collect always builds.
    /// </summary>
    public bool? EvaluateWantedFloor(DeclaredTask elevatorTask, int floorIndex)
    {
        foreach (ElevatorCommand command in _commands)
        {
            if (ReferenceEquals(command.Elevator.Task, elevatorTask) &&
                floorIndex >= 0 &&
                floorIndex < command.WantedFloors.Count)
            {
                return command.WantedFloors[floorIndex]();
            }
        }

        return null;
    }

    /// <summary>
    /// Total of transform and descendant updates reported by the index across all elevators.
    /// </summary>
    public int ApplyCollision(ObjectCollisionIndex solids)
    {
        ArgumentNullException.ThrowIfNull(solids);
        int transforms = 0;
        foreach (PlacedElevator elevator in _elevators)
        {
            transforms += ApplyCollision(solids, elevator);
        }

        return transforms;
    }

    public int ApplyCollision(ObjectCollisionIndex solids, PlacedElevator elevator)
    {
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(elevator);
        // The elevator is updated when its transform changed this tick or when it is added to the
        // set for the first time. Because of the short-circuit, a changed tick does not add it, so
        // the first later still tick still pushes one final update.
        if (!elevator.State.TransformChangedThisTick && !_collisionPlaced.Add(elevator))
        {
            return 0;
        }

        int transforms = 0;
        // Converts state units to model units: a move of 8192 units up gives a delta of (0,0,2).
        Vector3d deltaModelUnits = (elevator.State.Position - elevator.State.PreviousPosition) / 4096d;
        if (solids.UpdateTransform(elevator.Task, elevator.DrawPosition, elevator.Orientation))
        {
            transforms++;
        }

        // The cabin gets an absolute transform, and its descendant tasks are shifted by the delta,
        // with IsDoorTask passed so the index can single out Door tasks.
        transforms += solids.UpdateDescendantTranslation(elevator.Task, deltaModelUnits, IsDoorTask);
        return transforms;
    }

    public bool TryGetPassengerDisplacement(Vector3d passenger, out Vector3d displacement) =>
        TryGetPassengerDisplacement(passenger, null, out displacement);

    /// <summary>
    /// Returns the displacement of the first elevator that moved this tick and carries the
    /// passenger.
    /// </summary>
    public bool TryGetPassengerDisplacement(
        Vector3d passenger,
        ObjectCollisionIndex? solids,
        out Vector3d displacement)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (TryGetPassengerDisplacement(elevator, passenger, solids, out displacement))
            {
                return true;
            }
        }

        displacement = default;
        return false;
    }

    /// <summary>
    /// The displacement is the raw state-unit delta, not divided by 4096, so it can be added
    /// directly to positions in the same units. A zero delta returns false before any volume probe
    /// runs.
    /// </summary>
    public static bool TryGetPassengerDisplacement(
        PlacedElevator elevator,
        Vector3d passenger,
        ObjectCollisionIndex? solids,
        out Vector3d displacement)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        Vector3d delta = elevator.State.Position - elevator.State.PreviousPosition;
        if (delta == Vector3d.Zero || !IsPassengerOn(elevator, passenger, solids))
        {
            displacement = default;
            return false;
        }

        displacement = delta;
        return true;
    }

    /// <summary>
    /// Tests an upright cylinder around the current Position. For example, a player offset (6000,
    /// 6000, 0) is about 8485 units away horizontally, which is over 8192, so it is outside.
    /// </summary>
    public bool IsPlayerInsideElevator(Vector3d playerPosition, out PlacedElevator? containingElevator)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            Vector3d origin = elevator.State.Position;
            double dx = playerPosition.X - origin.X;
            double dy = playerPosition.Y - origin.Y;
            double dz = playerPosition.Z - origin.Z;
            if (Math.Sqrt(dx * dx + dy * dy) <= PlayerInsideHorizontalRadius &&
                dz >= -PlayerInsideVerticalTolerance &&
                dz <= PlayerInsideVerticalTolerance)
            {
                containingElevator = elevator;
                return true;
            }
        }

        containingElevator = null;
        return false;
    }

    /// <summary>
    /// True for the elevator task itself or anything beneath it.
    /// </summary>
    public bool Claims(GameTask task)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (ReferenceEquals(elevator.Task, task) || IsDescendantOf(task, elevator.Task))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The elevator task gets its interpolated draw position. A descendant gets its authored
    /// position plus the cabin's model-unit displacement only while that displacement is nonzero;
    /// otherwise the loop goes on, and false tells the caller to keep the authored transform.
    /// </summary>
    public bool TryGetDrawTransform(
        GameTask task,
        Vector3d authoredPosition,
        Matrix3f authoredOrientation,
        float tickFraction,
        bool smooth,
        out Vector3d position,
        out Matrix3f orientation)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (ReferenceEquals(elevator.Task, task))
            {
                position = elevator.DrawPositionAt(tickFraction, smooth);
                orientation = elevator.Orientation;
                return true;
            }

            if (IsDescendantOf(task, elevator.Task))
            {
                Vector3d displacement = GetDisplacement(elevator, tickFraction, smooth);
                if (displacement != Vector3d.Zero)
                {
                    position = authoredPosition + displacement;
                    orientation = authoredOrientation;
                    return true;
                }
            }
        }

        position = default;
        orientation = default;
        return false;
    }

    /// <summary>
    /// Stops at the first elevator that contains the task, so a zero displacement returns false
    /// without checking the others. TryGetDrawTransform keeps looking instead.
    /// </summary>
    public bool TryGetDisplacement(GameTask task, float tickFraction, bool smooth, out Vector3d displacement)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (IsDescendantOf(task, elevator.Task))
            {
                displacement = GetDisplacement(elevator, tickFraction, smooth);
                return displacement != Vector3d.Zero;
            }
        }

        displacement = default;
        return false;
    }

    /// <summary>
    /// Uses the end-of-tick position without smoothing: (Position - StartPosition) / 4096 in model
    /// units.
    /// </summary>
    public Vector3d GetCurrentDisplacement(GameTask task)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (IsDescendantOf(task, elevator.Task))
            {
                return GetDisplacement(elevator, 1f, false);
            }
        }

        return default;
    }

    /// <summary>
    /// Same offset as GetCurrentDisplacement but in raw state units, not divided by 4096.
    /// </summary>
    public Vector3d GetCurrentDisplacementInUnits(GameTask task)
    {
        foreach (PlacedElevator elevator in _elevators)
        {
            if (IsDescendantOf(task, elevator.Task))
            {
                return elevator.State.Position - elevator.State.StartPosition;
            }
        }

        return default;
    }

    /// <summary>
    /// Interpolates between the previous and current positions and measures from the start position
    /// in model units. For example, prev 0, pos 4096, start 0 and fraction 0.5 give 2048 / 4096 =
    /// 0.5.
    /// </summary>
    private static Vector3d GetDisplacement(PlacedElevator elevator, float tickFraction, bool smooth)
    {
        double alpha = smooth ? Math.Clamp((double)tickFraction, 0, 1) : 1;
        return (elevator.State.PreviousPosition +
            (elevator.State.Position - elevator.State.PreviousPosition) * alpha -
            elevator.State.StartPosition) / 4096;
    }

    /// <summary>
    /// Strict ancestry: it starts at the parent, so a task is never its own descendant.
    /// </summary>
    private static bool IsDescendantOf(GameTask task, GameTask ancestor)
    {
        for (GameTask? current = task.Parent; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recurses into every child, including the children of an elevator, so nested elevators are
    /// also collected.
    /// </summary>
    private static void Collect(
        GameTask root,
        GameTask task,
        ElevatorRegistry registry,
        LevelExpressionRuntime expressions,
        ScriptVarRegistry variables)
    {
        if (task is DeclaredTask declared &&
            string.Equals(declared.Type.Name, "Elevator", StringComparison.Ordinal))
        {
            // The spline is looked up by id anywhere under root. A missing id or task gives no
            // waypoints, hence no floors, and the elevator is skipped.
            GameTask? spline = DeclaredTaskValues.IntStrictOrNull(declared, "SplineObj taskid") is { } splineId
                ? FindById(root, splineId)
                : null;
            // Only direct SplineObjWaypoint children count, and their child order becomes the
            // floor index order.
            List<DeclaredTask> waypoints = spline?.Children
                .OfType<DeclaredTask>()
                .Where(child => string.Equals(child.Type.Name, "SplineObjWaypoint", StringComparison.Ordinal))
                .ToList() ??
                [];
            // The first floor has no segment length. Later floors measure the segment from the
            // previous waypoint, but only when the spline is a DeclaredTask.
            List<ElevatorFloor> floors = waypoints
                .Select((child, i) => new ElevatorFloor(
                    child.Id,
                    DeclaredTaskValues.Vector(child, "Position", default))
                {
                    SegmentLength = i > 0 && spline is DeclaredTask splineTask
                        ? SegmentLength(splineTask, waypoints[i - 1], child)
                        : null,
                })
                .ToList();
            // Zero floors means no state, command or bindings, so the task is neither ticked nor
            // claimed.
            if (floors.Count > 0)
            {
                // Without its own Position, the cabin starts at the first floor.
                Vector3d start = DeclaredTaskValues.Vector(declared, "Position", floors[0].Position);
                // Speed and inertia are scaled into state units; the default of 1 becomes 4096.
                ElevatorState state = new(
                    start,
                    floors,
                    DeclaredTaskValues.DoubleFromNumber(declared, "Max speed", 1) * 4096,
                    DeclaredTaskValues.DoubleFromNumber(declared, "Speed inertia", 1) * 4096,
                    DeclaredTaskValues.IntStrictOrNull(declared, "Start floor task ID"));
                PlacedElevator placed = new(
                    declared,
                    state,
                    ReadOrientation(declared, "Orientation"),
                    DeclaredTaskValues.TextOrEmpty(declared, "Model"),
                    DeclaredTaskValues.TextOrEmpty(declared, "Start sound"),
                    DeclaredTaskValues.TextOrEmpty(declared, "Stop sound"),
                    DeclaredTaskValues.TextOrEmpty(declared, "Move sound"),
                    ElevatorSplineFrame.For(declared, spline));
                registry._elevators.Add(placed);
                PlacementClaims.Changed();

                // Always ten slots, indices 0..9, keeping empty strings so that each slot index
                // stays the floor index.
                List<string> wantedExpressions = Enumerable.Range(0, 10)
                    .Select(i => DeclaredTaskValues.TextOrEmpty(declared, $"Wanted floor {i}"))
                    .ToList();
                // Each closure evaluates its expression at call time with false as the second
                // argument.
                List<Func<bool>> wantedFloors = wantedExpressions
                    .Select(expression => new Func<bool>(() =>
                        expressions.EvaluateCondition(expression, false, declared)))
                    .ToList();
                string canStart = DeclaredTaskValues.TextOrEmpty(declared, "Can start");
                string floorUp = DeclaredTaskValues.TextOrEmpty(declared, "Floor up");
                string floorDown = DeclaredTaskValues.TextOrEmpty(declared, "Floor down");
                // Exterior switches are resolved once, at build time, from the tree as it is now.
                List<ExteriorSwitchCall> exteriorCalls = FindExteriorSwitchCalls(
                    root, declared, floors, wantedExpressions);
                registry._commands.Add(new ElevatorCommand(
                    placed,
                    () => expressions.EvaluateCondition(canStart, true, declared),
                    () => expressions.EvaluateCondition(floorUp, false, declared),
                    () => expressions.EvaluateCondition(floorDown, false, declared),
                    wantedFloors,
                    exteriorCalls));
                // Read-only to scripts: the setters discard what is written.
                variables.BindReal(declared, "vFloor", () => state.FloorPosition, _ => { });
                variables.BindReal(declared, "vLastFloor", () => state.LastFloorPosition, _ => { });
                variables.BindInt(
                    declared,
                    "nWantedFloor",
                    () => state.WantedFloorIndex,
                    value =>
                    {
                        // A write requests a floor only in range and while not mirrored; with
                        // three floors, writing 3 or -1 is ignored.
                        if (!registry.Mirrored && value >= 0 && value < state.FloorCount)
                        {
                            state.RequestFloor(value);
                        }
                    },
                    4);
                for (int i = 0; i < wantedFloors.Count; i++)
                {
                    // The copy gives each closure its own index; the for variable is shared across
                    // iterations.
                    int captured = i;
                    variables.BindBool(
                        declared,
                        $"isWantedFloor{captured}",
                        () => wantedFloors[captured](),
                        _ => { });
                }

                variables.BindBool(declared, "isMoving", () => state.HasMovementRequest, _ => { });
                variables.BindBool(declared, "isStart", () => state.IsStart, _ => { });
                variables.BindBool(declared, "isStop", () => state.IsStop, _ => { });
                variables.BindInt(declared, "nInactive", () => state.InactiveTicks, _ => { }, 4);
            }
        }

        foreach (GameTask child in task.Children)
        {
            Collect(root, child, registry, expressions, variables);
        }
    }

    /// <summary>
    /// Public entry for the same test that TryGetPassengerDisplacement uses, without checking
    /// whether the elevator moved.
    /// </summary>
    public static bool IsPassenger(PlacedElevator elevator, Vector3d passenger, ObjectCollisionIndex? solids)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        return IsPassengerOn(elevator, passenger, solids);
    }

    private static bool IsPassengerOn(PlacedElevator elevator, Vector3d passenger, ObjectCollisionIndex? solids)
    {
        // With solids, the passenger counts if either its own point or a point 2048 units above it
        // lies in the cabin's volume, or in a dynamic volume owned by the cabin or one of its
        // descendants.
        if (solids is not null)
        {
            Vector3d deckProbe = new(
                passenger.X,
                passenger.Y,
                passenger.Z + 2048d);
            if (solids.IsPointInTaskVolume(passenger, elevator.Task) ||
                solids.IsPointInTaskVolume(deckProbe, elevator.Task) ||
                (solids.TryFindContainingDynamicOwner(passenger, false, out GameTask? owner) &&
                 owner?.IsSelfOrDescendantOf(elevator.Task) == true) ||
                (solids.TryFindContainingDynamicOwner(deckProbe, false, out GameTask? deckOwner) &&
                 deckOwner?.IsSelfOrDescendantOf(elevator.Task) == true))
            {
                return true;
            }
        }

        // Fallback cylinder test around PreviousPosition, the cabin's place before this tick's
        // move, so a rider standing where the deck was still counts. It also runs when the solids
        // tests fail.
        Vector3d origin = elevator.State.PreviousPosition;
        double dx = passenger.X - origin.X;
        double dy = passenger.Y - origin.Y;
        double dz = passenger.Z - origin.Z;
        return Math.Sqrt(dx * dx + dy * dy) <= PlayerInsideHorizontalRadius &&
            dz >= -PlayerInsideVerticalTolerance &&
            dz <= PlayerInsideVerticalTolerance;
    }

    private static bool IsDoorTask(GameTask task) =>
        task is DeclaredTask declared && string.Equals(declared.Type.Name, "Door", StringComparison.Ordinal);

    /// <summary>
    /// Maps switches outside the cabin to floor indices. A switch named in a wanted-floor
    /// expression maps to that floor. Otherwise, a switch named in a relevant door expression maps
    /// to the floor nearest its Position.
    /// </summary>
    private static List<ExteriorSwitchCall> FindExteriorSwitchCalls(
        GameTask root,
        DeclaredTask elevator,
        List<ElevatorFloor> floors,
        List<string> wantedExpressions)
    {
        string elevatorName = elevator.Name;
        // A door's non-empty expressions are relevant when the door is inside the cabin or either
        // expression contains the elevator's name as an ordinal substring.
        string[] doorExpressions = root.Descendants()
            .OfType<DeclaredTask>()
            .Where(task => string.Equals(task.Type.Name, "Door", StringComparison.Ordinal))
            .SelectMany(task =>
            {
                string[] expressions =
                [
                    DeclaredTaskValues.TextOrEmpty(task, "Close door expression"),
                    DeclaredTaskValues.TextOrEmpty(task, "Open door expression"),
                ];
                bool isCabinDoor = IsDescendantOf(task, elevator);
                bool referencesElevator = expressions.Any(expression =>
                    expression.Contains(elevatorName, StringComparison.Ordinal));
                return isCabinDoor || referencesElevator
                    ? expressions.Where(expression => expression.Length > 0)
                    : Array.Empty<string>();
            })
            .ToArray();
        // Only a Switch that drives this Elevator's Wanted floor or Cabin doors is an
        // exterior call point.
        List<DeclaredTask> switches = root.Descendants()
            .OfType<DeclaredTask>()
            .Where(task => string.Equals(task.Type.Name, "Switch", StringComparison.Ordinal))
            .ToList();
        Dictionary<DeclaredTask, int> byWantedFloor = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < wantedExpressions.Count; i++)
        {
            string wanted = wantedExpressions[i];
            if (wanted.Length == 0)
            {
                continue;
            }

            // Later wanted slots overwrite earlier ones, so a switch named in both floor 1 and
            // floor 4 maps to 4.
            foreach (DeclaredTask sw in switches)
            {
                if (!IsDescendantOf(sw, elevator) &&
                    wanted.Contains(sw.Name + ".isLastPressed", StringComparison.Ordinal))
                {
                    byWantedFloor[sw] = i;
                }
            }
        }

        List<ExteriorSwitchCall> calls = [];
        foreach (DeclaredTask switchTask in switches)
        {
            // Switches inside the cabin are handled by the cabin path in RequestFromSwitch
            // instead.
            if (IsDescendantOf(switchTask, elevator))
            {
                continue;
            }

            if (byWantedFloor.TryGetValue(switchTask, out int mapped))
            {
                calls.Add(new ExteriorSwitchCall(switchTask, mapped));
                continue;
            }

            if (!doorExpressions.Any(expression =>
                    expression.Contains(switchTask.Name + ".isLastPressed", StringComparison.Ordinal)))
            {
                continue;
            }

            Vector3d position = DeclaredTaskValues.Vector(switchTask, "Position", default);
            int nearest = 0;
            double best = double.MaxValue;
            // Nearest floor by straight distance, with ties kept at the lower index. Floors is
            // never empty here, because Collect only calls this when floors exist.
            for (int i = 0; i < floors.Count; i++)
            {
                double distance = Vector3d.Distance(position, floors[i].Position);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }

            calls.Add(new ExteriorSwitchCall(switchTask, nearest));
        }

        return calls;
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first task with a matching id.
    /// </summary>
    private static GameTask? FindById(GameTask task, int id)
    {
        if (task.Id == id)
        {
            return task;
        }

        foreach (GameTask child in task.Children)
        {
            GameTask? match = FindById(child, id);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private static double? SegmentLength(DeclaredTask? spline, DeclaredTask previous, DeclaredTask waypoint)
    {
        // A segment is linear if the spline sets Linear Segments or the waypoint sets Align.
        // Non-linear segments with automatic orientation on either have no fixed length and return
        // null.
        bool linear = DeclaredTaskValues.BoolStrict(spline, "Linear Segments") ||
            DeclaredTaskValues.BoolStrict(waypoint, "Align");
        if (!linear &&
            (DeclaredTaskValues.BoolStrict(spline, "Automatic Orientation") ||
             DeclaredTaskValues.BoolStrict(waypoint, "Automatic Orientation")))
        {
            return null;
        }

        // Divisions take the smaller of the two settings, each defaulting to 20 and capped at 20:
        // NumAreas 8 with spline 30 gives 8.
        int divisions = Math.Min(
            Math.Min(
                DeclaredTaskValues.IntStrictOrNull(waypoint, "NumAreas") ?? 20,
                DeclaredTaskValues.IntStrictOrNull(spline, "Number of Matrices / Segment") ?? 20),
            20);
        if (!linear && divisions < 1)
        {
            return null;
        }

        // Missing or non-vector orientations fall back to zero angles.
        Vector3f from = previous.TryGetValue("Orientation", out object? f) && f is Vector3f fromAngles
            ? fromAngles
            : default;
        Vector3f to = waypoint.TryGetValue("Orientation", out object? t) && t is Vector3f toAngles
            ? toAngles
            : default;
        return RetailSplineSegment.Length(
            DeclaredTaskValues.Vector(previous, "Position", default),
            DeclaredTaskValues.Vector(waypoint, "Position", default),
            RetailSplineSegment.AnglesToMatrix(from.X, from.Y, from.Z),
            RetailSplineSegment.AnglesToMatrix(to.X, to.Y, to.Z),
            divisions,
            linear);
    }

    /// <summary>
    /// Tasks without a vector orientation draw unrotated.
    /// </summary>
    private static Matrix3f ReadOrientation(DeclaredTask task, string name)
    {
        return task.TryGetValue(name, out object? value) && value is Vector3f angles
            ? WorldScene.ToOrientation(angles)
            : Matrix3f.Identity;
    }

    /// <summary>
    /// Holds one elevator's script conditions and exterior switch map, plus a flag for an exterior
    /// call that is still waiting for the elevator to start.
    /// </summary>
    private sealed class ElevatorCommand
    {
        public ElevatorCommand(
            PlacedElevator Elevator,
            Func<bool> CanStart,
            Func<bool> FloorUp,
            Func<bool> FloorDown,
            List<Func<bool>> WantedFloors,
            List<ExteriorSwitchCall> ExteriorCalls)
        {
            this.Elevator = Elevator;
            this.CanStart = CanStart;
            this.FloorUp = FloorUp;
            this.FloorDown = FloorDown;
            this.WantedFloors = WantedFloors;
            this.ExteriorCalls = ExteriorCalls;
        }

        public PlacedElevator Elevator { get; }
        public Func<bool> CanStart { get; }
        public Func<bool> FloorUp { get; }
        public Func<bool> FloorDown { get; }
        public List<Func<bool>> WantedFloors { get; }
        public List<ExteriorSwitchCall> ExteriorCalls { get; }
        public bool HasExteriorRequest { get; private set; }
        private bool _startRequest;

        public void MarkLevelStart()
        {
            // Snapshot that ResetToLevelStart copies back.
            _startRequest = HasExteriorRequest;
        }

        public void ResetToLevelStart()
        {
            HasExteriorRequest = _startRequest;
        }

        public void ClearExteriorRequestAfterStart()
        {
            // The pending exterior call counts as served once the elevator reports a start.
            if (Elevator.State.IsStart)
            {
                HasExteriorRequest = false;
            }
        }

        /// <summary>
        /// A matching switch always requests its floor and returns true. The pending flag is set
        /// only when the target differs from the current floor, so a call at the floor the elevator
        /// is already on leaves nothing pending.
        /// </summary>
        public bool TryRequestFromExteriorSwitch(DeclaredTask switchTask)
        {
            foreach (ExteriorSwitchCall call in ExteriorCalls)
            {
                if (!ReferenceEquals(call.Switch, switchTask))
                {
                    continue;
                }

                Elevator.State.RequestFloor(call.FloorIndex);
                if (call.FloorIndex != Elevator.State.CurrentFloorIndex)
                {
                    HasExteriorRequest = true;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Lowest true index wins, unlike TickCommand, which keeps the highest.
        /// </summary>
        public bool RequestFromSwitch()
        {
            for (int i = 0; i < WantedFloors.Count; i++)
            {
                if (WantedFloors[i]())
                {
                    Elevator.State.RequestFloor(i);
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Pairs a switch task with the floor index it calls the elevator to.
    /// </summary>
    private sealed record ExteriorSwitchCall(DeclaredTask Switch, int FloorIndex);
}
