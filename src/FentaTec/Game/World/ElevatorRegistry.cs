/*
 * Builds elevator records from a level's task tree and steps them each tick. The recursive walk
 * keeps each elevator task that has a spline with waypoint children, turns the waypoints into
 * floors, wraps the elevator's script conditions in delegates, and binds its script variables.
 * Each tick, every command evaluates those conditions, steps the motion state and raises sound
 * events; in mirrored mode the state only coasts. Other callers read positions to update the
 * collision index, carry passengers and place drawn children. Level-start marks, resets and saved
 * states record the exterior-request flag and motion state, then reapply collision and silence
 * sounds.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Start is raised on every tick that State.IsStart holds. Move is raised only when a movement
/// request begins, and Stop when State.IsStop holds or when a reset or load silences a sounding
/// elevator.
/// </summary>
public enum ElevatorSoundEvent { Start, Move, Stop }

public sealed class ElevatorRegistry : ILevelReset, ISavedStateSource
{
    /// <summary>
    /// Compared with the horizontal XY distance from an elevator position, in the same raw units as
    /// State.Position. For example, a player 8000 units to the side and 10000 above counts as
    /// inside, because 8000 &lt;= 8192 and 10000 &lt;= 16384.
    /// </summary>
    public const double PlayerInsideHorizontalRadius = 8192;
    public const double PlayerInsideVerticalTolerance = 16384;
    /// <summary>
    /// Save adapter for one elevator. Exchange handles the motion state first and then the
    /// command's exterior-request flag.
    /// </summary>
    private sealed class SavedLift(ElevatorRegistry registry, PlacedElevator elevator,
        ElevatorCommand? command, ObjectCollisionIndex? solids) : IExchangedState
    {
        public void Exchange(StateExchange exchange)
        {
            ((IExchangedState)elevator.State).Exchange(exchange);
            // An elevator with no command still exchanges one bool, so every saved entry has the
            // same layout.
            if (command is null) exchange.Bool(false);
            else command.Exchange(exchange);
        }
        /// <summary>
        /// Runs after loading. It reposts the loaded pose to the collision index and stops any
        /// sound still flagged, because the loaded state need not be moving.
        /// </summary>
        public void LoadDone()
        {
            if (solids is not null) registry.ApplyCollision(solids, elevator);
            if (elevator.IsSounding) { elevator.IsSounding = false; registry._sounds?.Invoke(elevator, ElevatorSoundEvent.Stop); }
        }
    }
    /// <summary>
    /// When this is null, Sound returns before touching IsSounding, so the sounding flags are only
    /// kept up to date while a sink is set.
    /// </summary>
    private Action<PlacedElevator, ElevatorSoundEvent>? _sounds;
    private readonly List<PlacedElevator> _elevators = [];
    private readonly List<ElevatorCommand> _commands = [];
    /// <summary>
    /// Compares by reference and is never cleared. After an elevator's first post, ApplyCollision
    /// skips it on every tick its transform did not change.
    /// </summary>
    private readonly HashSet<PlacedElevator> _collisionPlaced =
        new(ReferenceEqualityComparer.Instance);

    public ElevatorRegistry()
    {
    }

    /// <summary>
    /// Only adds the given elevators and creates no commands. Tick therefore never steps them,
    /// switches cannot request them, and TickElevator throws for them.
    /// </summary>
    public ElevatorRegistry(IEnumerable<PlacedElevator> elevators)
    {
        ArgumentNullException.ThrowIfNull(elevators);
        _elevators.AddRange(elevators);
        _elevators.FirstOrDefault()?.Task.PlacementsChanged();
    }

    public IReadOnlyList<PlacedElevator> Elevators => _elevators;
    public void SetSoundSink(Action<PlacedElevator, ElevatorSoundEvent>? sink) => _sounds = sink;

    public static ElevatorRegistry Build(GameTask root, ScriptVarRegistry variables)
        => Build(root, variables, null);

    /// <summary>
    /// Creates an expression runtime over the variables when none is given. It then walks the whole
    /// tree from root, collecting elevators, commands and variable bindings.
    /// </summary>
    public static ElevatorRegistry Build(
        GameTask root, ScriptVarRegistry variables, DoorRegistry? doors,
        LevelExpressionRuntime? expressions = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(variables);
        var registry = new ElevatorRegistry();
        expressions ??= new LevelExpressionRuntime(variables);
        Collect(root, root, registry, expressions, variables);
        return registry;
    }

    /// <summary>
    /// Counts only doors strictly below the elevator task. When there are none, All returns true.
    /// </summary>
    public static bool AreAllDoorsFullyClosed(GameTask elevator, DoorRegistry doors)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        ArgumentNullException.ThrowIfNull(doors);
        return doors.Doors
            .Where(door => IsDescendantOf(door.Task, elevator))
            .All(door => door.State.IsFullyClosed);
    }

    /// <summary>
    /// Steps each command in the order Collect found the elevators.
    /// </summary>
    public void Tick()
    {
        foreach (var command in _commands) TickCommand(command);
    }

    public void TickElevator(PlacedElevator elevator)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        // First throws InvalidOperationException when the elevator has no command, for example one
        // added through the enumerable constructor.
        var command = _commands.First(c => c.Elevator == elevator);
        TickCommand(command);
    }

    /// <summary>
    /// A remote peer drives elevators; this authority does not step them.
    /// </summary>
    public bool Mirrored { get; set; }

    private void TickCommand(ElevatorCommand command)
    {
        if (Mirrored)
        {
            // Read before Coast so that Sound can tell when a remote update started or ended the
            // movement.
            var wasRemotelyMoving = command.Elevator.State.HasMovementRequest;
            // Hold the arrived pose without touching the motion epoch, so a
            // live-entity present is never marked for resynchronisation.
            command.Elevator.State.Coast();
            Sound(command.Elevator, wasRemotelyMoving);
            return;
        }

        // Sampled before Tick so that Sound raises Move only on the tick movement begins.
        var wasMoving = command.Elevator.State.HasMovementRequest;
        // When several wanted-floor conditions hold, the last one wins. With floors 2 and 5 both
        // true, wantedIndex is 5; with none true it stays null.
        int? wantedIndex = null;
        for (var i = 0; i < command.WantedFloors.Count; i++)
            if (command.WantedFloors[i]()) wantedIndex = i;
        // Evaluated once, so both arguments see the same answer within a tick.
        var canStart = command.CanStart();
        command.Elevator.State.Tick(canStart, command.FloorUp(),
            command.FloorDown(), wantedIndex, canStart);
        // Must follow Tick, which is what sets IsStart. A start this tick consumes the pending
        // exterior request.
        command.ClearExteriorRequestAfterStart();
        Sound(command.Elevator, wasMoving);
    }

    /// <summary>
    /// A single call can raise Start, Move and Stop together, checked in that order. Move depends
    /// on the movement transition; Start and Stop depend on the state's own flags.
    /// </summary>
    private void Sound(PlacedElevator elevator, bool wasMoving)
    {
        if (_sounds is null) return;
        if (elevator.State.IsStart) _sounds(elevator, ElevatorSoundEvent.Start);
        if (!wasMoving && elevator.State.HasMovementRequest)
        {
            elevator.IsSounding = true;
            _sounds(elevator, ElevatorSoundEvent.Move);
        }
        if (elevator.State.IsStop)
        {
            elevator.IsSounding = false;
            _sounds(elevator, ElevatorSoundEvent.Stop);
        }
    }

    /// <summary>
    /// Pairs with ResetToLevelStart. The command flags and motion states recorded here are what a
    /// reset restores.
    /// </summary>
    public void MarkLevelStart()
    {
        foreach (var command in _commands) command.MarkLevelStart();
        foreach (var elevator in _elevators) elevator.State.MarkLevelStart();
    }

    public void ResetToLevelStart(ObjectCollisionIndex? solids)
    {
        // Commands are restored before states. Collision is then reposted and sounding elevators
        // get Stop, because the reset pose may differ from the live one.
        foreach (var command in _commands) command.ResetToLevelStart();
        foreach (var elevator in _elevators)
        {
            elevator.State.ResetToLevelStart();
            if (solids is not null) ApplyCollision(solids, elevator);
            if (!elevator.IsSounding) continue;
            elevator.IsSounding = false;
            _sounds?.Invoke(elevator, ElevatorSoundEvent.Stop);
        }
    }

    /// <summary>
    /// Lazily enumerated, one entry per elevator keyed by its task, with a new adapter on each
    /// enumeration. An elevator without a command gets a null command.
    /// </summary>
    public IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex? solids)
        => _elevators.Select(elevator => new KeyValuePair<GameTask, ISavedState>(
            elevator.Task,
            new SavedLift(this, elevator, _commands.FirstOrDefault(c => c.Elevator == elevator), solids)));

    /// <summary>
    /// Sound is raised only when the restore changes HasMovementRequest. For example, going from
    /// stopped to moving sets IsSounding and raises Move; going from moving to stopped clears it
    /// and raises Stop.
    /// </summary>
    public void Restore(PlacedElevator elevator, ElevatorMotion motion, ObjectCollisionIndex? solids)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        var wasMoving = elevator.State.HasMovementRequest;
        elevator.State.Restore(motion);
        if (solids is not null) ApplyCollision(solids, elevator);
        if (_sounds is null || wasMoving == elevator.State.HasMovementRequest) return;
        elevator.IsSounding = !wasMoving;
        _sounds(elevator, wasMoving ? ElevatorSoundEvent.Stop : ElevatorSoundEvent.Move);
    }

    /// <summary>
    /// For each command in order, a mapped exterior switch is tried first. Otherwise, when the
    /// switch lies inside that elevator, the lowest true wanted floor is requested. The search
    /// stops at the first success. A mirrored registry requests nothing.
    /// </summary>
    public bool RequestFromSwitch(DeclaredTask switchTask)
    {
        ArgumentNullException.ThrowIfNull(switchTask);
        if (Mirrored) return false;
        foreach (var command in _commands)
        {
            if (command.TryRequestFromExteriorSwitch(switchTask)) return true;
            if (!IsDescendantOf(switchTask, command.Elevator.Task)) continue;
            if (command.RequestFromSwitch()) return true;
        }
        return false;
    }

    public bool? EvaluateWantedFloor(DeclaredTask elevatorTask, int floorIndex)
    {
        foreach (var command in _commands)
        {
            if (command.Elevator.Task != elevatorTask) continue;
            // The uint cast also rejects negative indexes. For example, -1 becomes 4294967295,
            // which is never below the count.
            if ((uint)floorIndex >= (uint)command.WantedFloors.Count) continue;
            return command.WantedFloors[floorIndex]();
        }
        // Null means no command has that task or the index is out of range. It is not the same as
        // a false condition.
        return null;
    }

    /// <summary>
    /// Returns the total number of collider changes reported for all elevators.
    /// </summary>
    public int ApplyCollision(ObjectCollisionIndex solids)
    {
        ArgumentNullException.ThrowIfNull(solids);
        var changes = 0;
        foreach (var elevator in _elevators) changes += ApplyCollision(solids, elevator);
        return changes;
    }

    public int ApplyCollision(ObjectCollisionIndex solids, PlacedElevator elevator)
    {
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(elevator);

        // If the motion state was not stepped this engine tick, the collider is
        // already at its latest world position. Reposting the same elevator and
        // child transforms is redundant and, on large levels, dominant in the
        // host profile. Moving elevators remain exact every tick.
        if (!elevator.State.TransformChangedThisTick && !_collisionPlaced.Add(elevator)) return 0;

        // This tick's movement in world units. Raw positions are 4096 per unit, so a rise of 8192
        // translates descendants by 2.
        var changes = 0;
        var elevatorDelta =
            (elevator.State.Position - elevator.State.PreviousPosition) / 4096.0;
        // Translate the elevator and every solid inside it, including the doors
        // ElevatorFC drives as children. The doors return to identity every
        // tick, so no rotation those children carry is lost.
        if (solids.UpdateTransform(elevator.Task, elevator.DrawPosition, elevator.Orientation))
            changes++;
        // IsDoorTask is passed as the filter for descendant translation. The returned count adds
        // to the one counted for the elevator's own transform.
        changes += solids.UpdateDescendantTranslation(
            elevator.Task, elevatorDelta, IsDoorTask);
        return changes;
    }

    /// <summary>
    /// Without a collision index, the contact test falls back to the radius around the previous
    /// position.
    /// </summary>
    public bool TryGetPassengerDisplacement(Vector3d passenger, out Vector3d displacement)
        => TryGetPassengerDisplacement(passenger, null, out displacement);

    /// <summary>
    /// The first elevator in list order that yields a displacement wins.
    /// </summary>
    public bool TryGetPassengerDisplacement(
        Vector3d passenger, ObjectCollisionIndex? solids, out Vector3d displacement)
    {
        foreach (var elevator in _elevators)
        {
            if (TryGetPassengerDisplacement(elevator, passenger, solids, out displacement))
                return true;
        }

        displacement = default;
        return false;
    }

    /// <summary>
    /// The displacement is the raw position delta, not divided by 4096. A stationary elevator
    /// returns false before any contact test.
    /// </summary>
    public static bool TryGetPassengerDisplacement(
        PlacedElevator elevator, Vector3d passenger,
        ObjectCollisionIndex? solids, out Vector3d displacement)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        var delta = elevator.State.Position - elevator.State.PreviousPosition;
        if (delta == Vector3d.Zero ||
            !IsPassengerOn(elevator, passenger, solids))
        {
            displacement = default;
            return false;
        }

        displacement = delta;
        return true;
    }

    /// <summary>
    /// Tests against the current position. IsPassengerOn instead falls back to the previous
    /// position, measured before this tick's move.
    /// </summary>
    public bool IsPlayerInsideElevator(Vector3d playerPosition, out PlacedElevator? containingElevator)
    {
        foreach (var elevator in _elevators)
        {
            Vector3d elevatorPosition = elevator.State.Position;
            double dx = playerPosition.X - elevatorPosition.X;
            double dy = playerPosition.Y - elevatorPosition.Y;
            double dz = playerPosition.Z - elevatorPosition.Z;
            double radial = Math.Sqrt((dx * dx) + (dy * dy));
            if (radial <= PlayerInsideHorizontalRadius &&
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
    /// True for the elevator task itself or any task below it.
    /// </summary>
    public bool Claims(GameTask task)
    {
        foreach (var elevator in _elevators)
        {
            if (elevator.Task == task || IsDescendantOf(task, elevator.Task))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The elevator task gets its interpolated draw position. A descendant gets its authored
    /// position plus the elevator's offset from its start. A zero offset keeps searching, so the
    /// caller may end up with false and its authored transform.
    /// </summary>
    public bool TryGetDrawTransform(
        GameTask task, Vector3d authoredPosition, Matrix3f authoredOrientation,
        float tickFraction, bool smooth,
        out Vector3d position, out Matrix3f orientation)
    {
        foreach (var elevator in _elevators)
        {
            if (elevator.Task == task)
            {
                position = elevator.DrawPositionAt(tickFraction, smooth);
                orientation = elevator.Orientation;
                return true;
            }
            if (IsDescendantOf(task, elevator.Task))
            {
                var displacement = GetDisplacement(elevator, tickFraction, smooth);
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
    /// Only descendants qualify, not the elevator task itself. The first ancestor elevator decides.
    /// When its offset is zero, the method returns false but still sets the out value.
    /// </summary>
    public bool TryGetDisplacement(
        GameTask task, float tickFraction, bool smooth, out Vector3d displacement)
    {
        foreach (var elevator in _elevators)
        {
            if (!IsDescendantOf(task, elevator.Task)) continue;
            displacement = GetDisplacement(elevator, tickFraction, smooth);
            return displacement != Vector3d.Zero;
        }

        displacement = default;
        return false;
    }

    /// <summary>
    /// Offset from the start position at the full tick, in world units.
    /// </summary>
    public Vector3d GetCurrentDisplacement(GameTask task)
    {
        foreach (var elevator in _elevators)
        {
            if (IsDescendantOf(task, elevator.Task))
                return GetDisplacement(elevator, 1f, false);
        }

        return default;
    }

    /// <summary>
    /// Offset from the start position in raw units, with no 4096 division.
    /// </summary>
    public Vector3d GetCurrentDisplacementInUnits(GameTask task)
    {
        foreach (var elevator in _elevators)
        {
            if (IsDescendantOf(task, elevator.Task))
                return elevator.State.Position - elevator.State.StartPosition;
        }

        return default;
    }

    /// <summary>
    /// Blends between the previous and current positions, then converts to world units. For
    /// example, previous 0, current 4096, start 0 and fraction 0.5 give 2048 raw units, which is
    /// 0.5.
    /// </summary>
    private static Vector3d GetDisplacement(
        PlacedElevator elevator, float tickFraction, bool smooth)
    {
        double fraction = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1.0;
        Vector3d current = elevator.State.PreviousPosition +
            ((elevator.State.Position - elevator.State.PreviousPosition) * fraction);
        return (current - elevator.State.StartPosition) / 4096.0;
    }

    /// <summary>
    /// Strict ancestry: the walk starts at the parent, so a task is never its own descendant.
    /// </summary>
    private static bool IsDescendantOf(GameTask task, GameTask ancestor)
    {
        for (var parent = task.Parent; parent is not null; parent = parent.Parent)
            if (parent == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Depth-first over every task, so elevators nested under other tasks are found. Recursion
    /// continues below each elevator.
    /// </summary>
    private static void Collect(
        GameTask root, GameTask task, ElevatorRegistry registry,
        LevelExpressionRuntime expressions, ScriptVarRegistry variables)
    {
        if (task is ElevatorTask declared)
        {
            // The spline is found by id anywhere under root, not only under the elevator.
            var spline = declared.SplineTaskId is { } splineId
                ? FindById(root, splineId)
                : null;
            // Only the spline's direct children named SplineObjWaypoint count. Their order sets
            // the floor indexes.
            var waypoints = spline?.Children
                .OfType<DeclaredTask>()
                .Where(child => string.Equals(
                    child.Type.Name, "SplineObjWaypoint", StringComparison.Ordinal))
                .ToList() ?? [];
            var floors = waypoints
                .Select((child, i) => new ElevatorFloor(
                    child.Id,
                    DeclaredTaskValues.Vector(child, "Position", default))
                {
                    SegmentLength = i > 0 && spline is DeclaredTask declaredSpline
                        ? SegmentLength(declaredSpline, waypoints[i - 1], child)
                        : null
                })
                .ToList();

            // An elevator without waypoints gets no record, no command and no script bindings.
            if (floors.Count > 0)
            {
                var initialPosition = declared.Position ?? floors[0].Position;
                // Speeds are scaled by 4096 to match the raw position units.
                var state = new ElevatorState(
                    initialPosition, floors,
                    declared.MaxSpeed * 4096.0,
                    declared.SpeedInertia * 4096.0);
                var placed = new PlacedElevator(
                    declared, state, declared.Orientation, declared.Model,
                    declared.StartSound, declared.StopSound, declared.MoveSound,
                    ElevatorSplineFrame.For(declared, spline));
                registry._elevators.Add(placed);
                declared.PlacementsChanged();

                // Always ten wanted-floor expressions, indexes 0 to 9, whatever the floor count.
                // Missing conditions evaluate to false, while canStart defaults to true.
                var wantedExpressions = Enumerable.Range(0, 10)
                    .Select(declared.WantedFloor)
                    .ToList();
                var wantedFloors = wantedExpressions
                    .Select(expression => new Func<bool>(() =>
                        expressions.EvaluateCondition(expression, false, declared)))
                    .ToList();
                var canStart = declared.CanStart;
                var floorUp = declared.FloorUp;
                var floorDown = declared.FloorDown;
                var exteriorSwitches = FindExteriorSwitchCalls(
                    root, declared, floors, wantedExpressions);
                registry._commands.Add(new ElevatorCommand(
                    placed,
                    () => expressions.EvaluateCondition(canStart, true, declared),
                    () => expressions.EvaluateCondition(floorUp, false, declared),
                    () => expressions.EvaluateCondition(floorDown, false, declared),
                    wantedFloors,
                    exteriorSwitches));

                // Expose the ElevatorFC variables to level scripts. Only
                // nWantedFloor accepts writes, as a floor request.
                variables.BindReal(declared, "vFloor", () => state.FloorPosition, _ => { });
                variables.BindReal(declared, "vLastFloor", () => state.LastFloorPosition, _ => { });
                variables.BindInt(
                    declared, "nWantedFloor", () => state.WantedFloorIndex,
                    value =>
                    {
                        // Writes are ignored while mirrored or when out of range. The uint cast
                        // turns negative values into huge ones, so they fail too.
                        if (!registry.Mirrored && (uint)value < (uint)state.FloorCount)
                            state.RequestFloor(value);
                    });
                for (var floorIndex = 0; floorIndex < wantedFloors.Count; floorIndex++)
                {
                    // The loop variable is shared by all iterations. Each getter needs its own
                    // copy, or every isWantedFloor would read the final index.
                    int captured = floorIndex;
                    variables.BindBool(
                        declared, $"isWantedFloor{captured}",
                        () => wantedFloors[captured](), _ => { });
                }
                variables.BindBool(
                    declared, "isMoving", () => state.HasMovementRequest, _ => { });
                variables.BindBool(declared, "isStart", () => state.IsStart, _ => { });
                variables.BindBool(declared, "isStop", () => state.IsStop, _ => { });
                variables.BindInt(
                    declared, "nInactive", () => state.InactiveTicks, _ => { });
            }
        }

        foreach (var child in task.Children)
            Collect(root, child, registry, expressions, variables);
    }

    /// <summary>
    /// Public entry point that adds a null check on the elevator before the contact test.
    /// </summary>
    public static bool IsPassenger(
        PlacedElevator elevator, Vector3d passenger, ObjectCollisionIndex? solids)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        return IsPassengerOn(elevator, passenger, solids);
    }

    private static bool IsPassengerOn(
        PlacedElevator elevator, Vector3d passenger, ObjectCollisionIndex? solids)
    {
        // The elevator counts as touching when its volume holds the feet or the probe 2048 above.
        // It also counts when the dynamic owner at either point is the elevator or lies below it.
        // Each owner test is one &&-group within the ||.
        if (solids is not null)
        {
            // Contact uses the same player probe as the existing solid query.
            var probe = new Vector3d(passenger.X, passenger.Y, passenger.Z + 2048);
            if (solids.IsPointInTaskVolume(passenger, elevator.Task) ||
                solids.IsPointInTaskVolume(probe, elevator.Task) ||
                solids.TryFindContainingDynamicOwner(passenger, false, out var owner) &&
                    owner is not null && owner.IsSelfOrDescendantOf(elevator.Task) ||
                solids.TryFindContainingDynamicOwner(probe, false, out var headOwner) &&
                    headOwner is not null &&
                    headOwner.IsSelfOrDescendantOf(elevator.Task))
                return true;
        }

        // Fallback cylinder around the previous position, so a passenger standing where the
        // elevator was before this tick's move still counts.
        Vector3d previous = elevator.State.PreviousPosition;
        double dx = passenger.X - previous.X;
        double dy = passenger.Y - previous.Y;
        double dz = passenger.Z - previous.Z;
        return Math.Sqrt((dx * dx) + (dy * dy)) <= PlayerInsideHorizontalRadius &&
            dz >= -PlayerInsideVerticalTolerance && dz <= PlayerInsideVerticalTolerance;
    }

    /// <summary>
    /// Matches the declared type name Door exactly, case-sensitively.
    /// </summary>
    private static bool IsDoorTask(GameTask task)
        => task is DeclaredTask declared && string.Equals(
            declared.Type.Name, "Door", StringComparison.Ordinal);

    /// <summary>
    /// Maps a switch outside the elevator to the floor index it requests.
    /// </summary>
    private sealed record ExteriorSwitchCall(DeclaredTask Switch, int FloorIndex);

    /// <summary>
    /// Holds one elevator's evaluated conditions and its exterior switch mapping. It also keeps a
    /// flag marking a pending exterior request, which a start consumes.
    /// </summary>
    private sealed class ElevatorCommand(
        PlacedElevator Elevator,
        Func<bool> CanStart,
        Func<bool> FloorUp,
        Func<bool> FloorDown,
        List<Func<bool>> WantedFloors,
        List<ExteriorSwitchCall> ExteriorCalls)
    {
        public PlacedElevator Elevator { get; } = Elevator;
        public Func<bool> CanStart { get; } = CanStart;
        public Func<bool> FloorUp { get; } = FloorUp;
        public Func<bool> FloorDown { get; } = FloorDown;
        public List<Func<bool>> WantedFloors { get; } = WantedFloors;
        public List<ExteriorSwitchCall> ExteriorCalls { get; } = ExteriorCalls;
        public bool HasExteriorRequest { get; private set; }
        /// <summary>
        /// Value of HasExteriorRequest at the last level-start mark.
        /// </summary>
        private bool _startRequest;

        public void MarkLevelStart() => _startRequest = HasExteriorRequest;
        public void ResetToLevelStart() => HasExteriorRequest = _startRequest;

        /// <summary>
        /// Takes whatever exchange.Bool returns for this slot. This is the slot that SavedLift
        /// fills with false when there is no command.
        /// </summary>
        public void Exchange(StateExchange exchange)
            => HasExteriorRequest = exchange.Bool(HasExteriorRequest);

        public void ClearExteriorRequestAfterStart()
        {
            if (Elevator.State.IsStart) HasExteriorRequest = false;
        }

        /// <summary>
        /// The first mapping for the switch wins and returns true, even when the car is already at
        /// that floor. In that case the floor is still requested but no exterior request is
        /// flagged.
        /// </summary>
        public bool TryRequestFromExteriorSwitch(DeclaredTask switchTask)
        {
            foreach (var call in ExteriorCalls)
            {
                if (!ReferenceEquals(call.Switch, switchTask)) continue;
                Elevator.State.RequestFloor(call.FloorIndex);
                if (call.FloorIndex != Elevator.State.CurrentFloorIndex)
                    HasExteriorRequest = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requests the lowest true wanted floor. This differs from TickCommand, where the highest
        /// true index wins.
        /// </summary>
        public bool RequestFromSwitch()
        {
            for (var i = 0; i < WantedFloors.Count; i++)
            {
                if (!WantedFloors[i]()) continue;
                Elevator.State.RequestFloor(i);
                return true;
            }
            return false;
        }
    }

    private static List<ExteriorSwitchCall> FindExteriorSwitchCalls(
        GameTask root, DeclaredTask elevator,
        IReadOnlyList<ElevatorFloor> floors,
        IReadOnlyList<string> wantedExpressions)
    {
        var elevatorName = elevator.Name;
        // A door is related when it lies below the elevator or either of its expressions contains
        // the elevator's name as a substring. Only its non-empty expressions are kept.
        var doorExpressions = root.Descendants()
            .OfType<DeclaredTask>()
            .Where(task => string.Equals(task.Type.Name, "Door", StringComparison.Ordinal))
            .SelectMany(task =>
            {
                var expressions = new[]
                {
                    DeclaredTaskValues.TextOrEmpty(task, "Close door expression"),
                    DeclaredTaskValues.TextOrEmpty(task, "Open door expression")
                };
                var related = IsDescendantOf(task, elevator) |
                    expressions.Any(expression =>
                        expression.Contains(elevatorName, StringComparison.Ordinal));
                return related
                    ? expressions.Where(expression => expression.Length > 0)
                    : Enumerable.Empty<string>();
            })
            .ToArray();
        var switches = root.Descendants()
            .OfType<DeclaredTask>()
            .Where(task => string.Equals(task.Type.Name, "Switch", StringComparison.Ordinal))
            .ToList();
        var desiredByName = new Dictionary<DeclaredTask, int>(ReferenceEqualityComparer.Instance);
        // A switch named in several wanted-floor expressions maps to the last one. Named in floors
        // 1 and 3, it requests 3.
        for (var wantedFloor = 0; wantedFloor < wantedExpressions.Count; wantedFloor++)
        {
            var expression = wantedExpressions[wantedFloor];
            if (expression.Length == 0) continue;
            foreach (var switchTask in switches)
            {
                if (IsDescendantOf(switchTask, elevator)) continue;
                var name = switchTask.Name + ".isLastPressed";
                if (!expression.Contains(name, StringComparison.Ordinal)) continue;
                desiredByName[switchTask] = wantedFloor;
            }
        }
        var result = new List<ExteriorSwitchCall>();
        // Switches inside the elevator are excluded. Those named only in related door expressions
        // fall through to the nearest-floor search.
        foreach (var switchTask in switches)
        {
            if (IsDescendantOf(switchTask, elevator)) continue;
            if (desiredByName.TryGetValue(switchTask, out var floorIndex))
            {
                result.Add(new ExteriorSwitchCall(switchTask, floorIndex));
                continue;
            }
            var name = switchTask.Name + ".isLastPressed";
            if (!doorExpressions.Any(expression => expression.Contains(name, StringComparison.Ordinal)))
                continue;

            var position = DeclaredTaskValues.Vector(
                switchTask, "Position", default);
            var nearest = 0;
            var nearestDistance = double.MaxValue;
            // The strict comparison keeps the lower index on ties. Collect only calls this with at
            // least one floor, so nearest always names a real floor.
            for (var i = 0; i < floors.Count; i++)
            {
                var distance = Vector3d.Distance(position, floors[i].Position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = i;
            }
            result.Add(new ExteriorSwitchCall(switchTask, nearest));
        }
        return result;
    }

    /// <summary>
    /// Depth-first in child order, returning the first task with the id.
    /// </summary>
    private static GameTask? FindById(GameTask task, int id)
    {
        if (task.Id == id) return task;
        foreach (var child in task.Children)
        {
            if (FindById(child, id) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Null means no length could be computed. A curved segment with automatic orientation on the
    /// spline or the waypoint gets null, as does one with fewer than one sample.
    /// </summary>
    private static double? SegmentLength(
        DeclaredTask spline, DeclaredTask previous, DeclaredTask waypoint)
    {
        var linear = DeclaredTaskValues.BoolStrict(spline, "Linear Segments") ||
            DeclaredTaskValues.BoolStrict(waypoint, "Align");
        if (!linear &&
            (DeclaredTaskValues.BoolStrict(spline, "Automatic Orientation") ||
             DeclaredTaskValues.BoolStrict(waypoint, "Automatic Orientation")))
            return null;
        // Each sample count defaults to 20, and the smallest wins, capped at 20. For example,
        // NumAreas 8 with a spline value of 30 gives 8.
        var samples = Math.Min(Math.Min(
            DeclaredTaskValues.IntStrictOrNull(waypoint, "NumAreas") ?? 20,
            DeclaredTaskValues.IntStrictOrNull(spline, "Number of Matrices / Segment") ?? 20), 20);
        if (!linear && samples < 1) return null;

        // A missing Orientation, or one that is not a Vector3f, counts as zero angles.
        var previousAngles = previous.TryGetValue("Orientation", out var a) && a is Vector3f av
            ? av : default;
        var currentAngles = waypoint.TryGetValue("Orientation", out var b) && b is Vector3f bv
            ? bv : default;
        return RetailSplineSegment.Length(
            DeclaredTaskValues.Vector(previous, "Position", default),
            DeclaredTaskValues.Vector(waypoint, "Position", default),
            RetailSplineSegment.AnglesToMatrix(
                previousAngles.X, previousAngles.Y, previousAngles.Z),
            RetailSplineSegment.AnglesToMatrix(
                currentAngles.X, currentAngles.Y, currentAngles.Z),
            samples, linear);
    }
}
