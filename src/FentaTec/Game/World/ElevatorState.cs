/*
 * Simulates a lift car moving along an ordered list of floor stops, one call to Tick per game
 * tick. Button edges and floor requests are first held as a pending target or direction, and
 * become the active TargetFloorIndex only while the car is idle and canStart is true. The speed
 * then ramps by inertia toward the maximum, or follows a braking formula near the target, and
 * AdvanceToward moves Position segment by segment, snapping onto floors. FloorPosition gives a
 * continuous floor coordinate, which FinishExports compares before and after each tick to set
 * IsStart, IsStop and InactiveTicks. A Start snapshot taken by MarkLevelStart can be reapplied by
 * ResetToLevelStart, and Exchange moves that same snapshot shape through a StateExchange.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// A floor stop of a lift: the task that defines it and its position.
/// </summary>
public sealed record ElevatorFloor(int TaskId, Vector3d Position)
{
    /// <summary>
    /// Optional travel length of the segment from the previous floor; when positive it scales
    /// travel along that segment.
    /// </summary>
    public double? SegmentLength { get; init; }
}

/// <summary>
/// Snapshot of a lift's position, floor, target floor and speed.
/// </summary>
public readonly record struct ElevatorMotion(
    Vector3d Position,
    int Floor,
    int? Target,
    double Speed);

public sealed class ElevatorState : FentaTec.Game.Saves.IExchangedState, FentaTec.Game.Saves.ISavedState
{
    /// <summary>
    /// Seconds per tick, so a speed of 900 units per second moves the car 30 units per tick.
    /// </summary>
    private const double TickSeconds = 1.0d / 30.0d;
    /// <summary>
    /// Within this scaled travel distance of the target, Tick sets the speed from the remaining
    /// distance instead of ramping it.
    /// </summary>
    private const double BrakeDistanceUnits = 16384.0d;
    private const double BrakeGain = 1.0d / 16384.0d;
    private const double MinBrakeSpeedUnits = 409.6d;
    /// <summary>
    /// Level-start snapshot, written by MarkLevelStart and reapplied by ResetToLevelStart; Exchange
    /// swaps it out only for the length of the call.
    /// </summary>
    private Start _start;
    private readonly IReadOnlyList<ElevatorFloor> _floors;
    private readonly double _maxSpeed;
    private readonly double _inertia;
    /// <summary>
    /// Signed floor step applied to the current floor once the car may start; RequestFloor and
    /// Coast clear it.
    /// </summary>
    private int _pendingDirection;
    /// <summary>
    /// Requested floor held until the car is idle and canStart is true.
    /// </summary>
    private int? _pendingTargetFloor;
    /// <summary>
    /// Button states from the previous tick, kept so that a held button counts as one press.
    /// </summary>
    private bool _lastUp;
    private bool _lastDown;
    /// <summary>
    /// canStart value recorded at the last tick that reset InactiveTicks; a change to it resets the
    /// count again.
    /// </summary>
    private bool _lastCanStart;
    private double _speed;

    /// <summary>
    /// Negative speed and inertia are clamped to zero. The floor list is stored by reference. The
    /// start floor is found before MarkLevelStart runs, so the initial state becomes the level
    /// start.
    /// </summary>
    public ElevatorState(
        Vector3d startPosition,
        IReadOnlyList<ElevatorFloor> floors,
        double maxSpeedUnitsPerSecond,
        double speedInertiaUnitsPerSecondPerTick,
        int? startFloorTaskId = null)
    {
        ArgumentNullException.ThrowIfNull(floors);
        if (floors.Count == 0)
        {
            throw new ArgumentException("A lift must have at least one floor.", nameof(floors));
        }

        _floors = floors;
        _maxSpeed = Math.Max(0.0d, maxSpeedUnitsPerSecond);
        _inertia = Math.Max(0.0d, speedInertiaUnitsPerSecondPerTick);
        StartPosition = startPosition;
        Position = startPosition;
        PreviousPosition = startPosition;
        CurrentFloorIndex = FindStartFloor(startPosition, startFloorTaskId);
        LastFloorPosition = CurrentFloorIndex;
        MarkLevelStart();
    }

    public Vector3d StartPosition { get; }
    public Vector3d Position { get; private set; }
    public Vector3d PreviousPosition { get; private set; }
    public int CurrentFloorIndex { get; private set; }
    public int FloorCount => _floors.Count;
    public IReadOnlyList<ElevatorFloor> Floors => _floors;
    public int? TargetFloorIndex { get; private set; }
    public double LastFloorPosition { get; private set; }
    public bool IsStart { get; private set; }
    public bool IsStop { get; private set; }
    public int InactiveTicks { get; private set; }
    /// <summary>
    /// Priority is active target, then pending target, then current floor plus the pending step
    /// clamped to the list. Up and down presses step from this value, so while the car heads to
    /// floor 3 an up press asks for floor 4.
    /// </summary>
    public int WantedFloorIndex => TargetFloorIndex ?? _pendingTargetFloor
        ?? (_pendingDirection == 0 ? CurrentFloorIndex : Math.Clamp(CurrentFloorIndex + _pendingDirection, 0, _floors.Count - 1));
    /// <summary>
    /// A pending target equal to the current floor does not count, nor does a step that would leave
    /// the floor range.
    /// </summary>
    public bool HasMovementRequest =>
        TargetFloorIndex is not null
        || (_pendingTargetFloor is { } pending && pending != CurrentFloorIndex)
        || (_pendingDirection > 0 && CurrentFloorIndex + 1 < _floors.Count)
        || (_pendingDirection < 0 && CurrentFloorIndex > 0);

    /// <summary>
    /// Continuous floor coordinate: the current floor index plus the progress made toward the
    /// next floor on the way to the target.
    /// </summary>
    public double FloorPosition
    {
        get
        {
            if (TargetFloorIndex is not int target || target == CurrentFloorIndex)
            {
                return CurrentFloorIndex;
            }

            // Example: current floor 2, target 4, floors 2 and 3 are 100 units apart, and the car
            // is 25 units from floor 2, which gives 2.25; heading down to floor 0 it gives 1.75.
            // This uses straight-line distance, without segment scaling.
            int step = target > CurrentFloorIndex ? 1 : -1;
            int next = CurrentFloorIndex + step;
            Vector3d from = _floors[CurrentFloorIndex].Position;
            Vector3d to = _floors[next].Position;
            double distance = Vector3d.Distance(from, to);
            if (distance == 0.0d)
            {
                return next;
            }

            double progress = Math.Clamp(Vector3d.Distance(from, Position) / distance, 0.0d, 1.0d);
            return CurrentFloorIndex + step * progress;
        }
    }
    public bool TransformChangedThisTick => Position != PreviousPosition;
    public double SpeedUnitsPerSecond => _speed;
    public ElevatorMotion Motion => new(Position, CurrentFloorIndex, TargetFloorIndex, _speed);

    public void Restore(ElevatorMotion motion)
    {
        // PreviousPosition takes the old position, so TransformChangedThisTick reports the jump.
        PreviousPosition = Position;
        Position = motion.Position;
        CurrentFloorIndex = Math.Clamp(motion.Floor, 0, _floors.Count - 1);
        // A target that is out of range or equal to the clamped floor is dropped, and an idle car
        // gets zero speed.
        TargetFloorIndex = motion.Target is { } target
            && target >= 0
            && target < _floors.Count
            && target != CurrentFloorIndex
                ? target
                : null;
        _speed = TargetFloorIndex is null ? 0.0d : motion.Speed;
        _pendingTargetFloor = null;
        _pendingDirection = 0;
        LastFloorPosition = FloorPosition;
    }

    /// <summary>
    /// Replays this lift's own forward simulation without a player command.
    /// </summary>
    public ElevatorMotion Project(ElevatorMotion motion, int ticks)
    {
        // A separate instance with the same floors and limits; Restore overrides its start floor,
        // so this lift is not touched.
        ElevatorState state = new(StartPosition, _floors, _maxSpeed, _inertia);
        state.Restore(motion);
        for (int tick = 0; tick < ticks && state.TargetFloorIndex is not null; tick++)
        {
            state.Coast();
        }

        return state.Motion;
    }

    public void Coast()
    {
        // With no pending requests and no buttons, Tick only continues an existing trip. Passing
        // false for both buttons also clears the remembered button states.
        _pendingTargetFloor = null;
        _pendingDirection = 0;
        Tick(true, false, false, null, true);
    }

    public void MarkLevelStart() => _start = new(
        Motion,
        _pendingDirection,
        _pendingTargetFloor,
        _lastUp,
        _lastDown,
        _lastCanStart,
        LastFloorPosition,
        InactiveTicks);

    /// <summary>
    /// Restore clears the pending requests and recomputes LastFloorPosition, so the snapshot values
    /// must be assigned after it.
    /// </summary>
    public void ResetToLevelStart()
    {
        Restore(_start.Motion);
        _pendingDirection = _start.PendingDirection;
        _pendingTargetFloor = _start.PendingTarget;
        _lastUp = _start.LastUp;
        _lastDown = _start.LastDown;
        _lastCanStart = _start.LastCanStart;
        LastFloorPosition = _start.LastFloor;
        InactiveTicks = _start.Inactive;
        IsStart = false;
        IsStop = false;
    }

    void FentaTec.Game.Saves.IExchangedState.Exchange(FentaTec.Game.Saves.StateExchange exchange)
    {
        // The live state is captured into _start so that a write stores it; the saved level
        // snapshot is put back at the end.
        Start level = _start;
        MarkLevelStart();
        ElevatorMotion motion = _start.Motion;
        // The same call sequence serves both reading and writing, so the order of these calls
        // fixes the stored layout.
        _start = new(
            new ElevatorMotion(
                exchange.Position(motion.Position),
                exchange.Int(motion.Floor),
                exchange.Int(motion.Target),
                exchange.Real64(motion.Speed)),
            exchange.Int(_start.PendingDirection),
            exchange.Int(_start.PendingTarget),
            exchange.Bool(_start.LastUp),
            exchange.Bool(_start.LastDown),
            exchange.Bool(_start.LastCanStart),
            exchange.Real64(_start.LastFloor),
            exchange.Int(_start.Inactive));
        // On read, the values just read become the live state through ResetToLevelStart.
        if (exchange.IsReading)
        {
            ResetToLevelStart();
        }
        _start = level;
    }

    public void Tick(
        bool canStart,
        bool floorUp,
        bool floorDown,
        int? wantedFloor = null,
        bool enabled = true)
    {
        // Both values are taken before any request is handled, so FinishExports can compare this
        // tick's start with its end.
        double paramBefore = FloorPosition;
        int wantedBefore = WantedFloorIndex;
        LastFloorPosition = paramBefore;
        PreviousPosition = Position;
        IsStart = false;
        IsStop = false;

        // Up takes precedence over down, and either takes precedence over wantedFloor in the same
        // tick. A press past the top or bottom floor does nothing.
        bool upPressed = floorUp && !_lastUp;
        bool downPressed = floorDown && !_lastDown;
        _lastUp = floorUp;
        _lastDown = floorDown;

        if (upPressed)
        {
            int next = WantedFloorIndex + 1;
            if (next < _floors.Count)
            {
                RequestFloor(next);
            }
        }
        else if (downPressed)
        {
            int next = WantedFloorIndex - 1;
            if (next >= 0)
            {
                RequestFloor(next);
            }
        }
        else if (wantedFloor is int requested)
        {
            RequestFloor(requested);
        }

        // A pending target equal to the current floor is discarded instead of starting a trip.
        if (TargetFloorIndex is null && canStart)
        {
            if (_pendingTargetFloor is int pending)
            {
                _pendingTargetFloor = null;
                TargetFloorIndex = pending == CurrentFloorIndex ? null : pending;
            }
        }
        // The pending step is consumed even when it would leave the floor range.
        if (TargetFloorIndex is null && canStart && _pendingDirection != 0)
        {
            int requested = CurrentFloorIndex + _pendingDirection;
            _pendingDirection = 0;
            if (requested >= 0 && requested < _floors.Count)
            {
                TargetFloorIndex = requested;
            }
        }
        // With a maximum speed of zero the car cannot move, so the trip is cancelled at once.
        if (TargetFloorIndex is int target && target != CurrentFloorIndex && _maxSpeed == 0.0d)
        {
            _speed = 0;
            TargetFloorIndex = null;
        }
        else if (TargetFloorIndex is int activeTarget && activeTarget != CurrentFloorIndex && enabled)
        {
            double distance = DistanceAlongFloors(CurrentFloorIndex, activeTarget);
            if (distance <= BrakeDistanceUnits)
            {
                // Example: max 2000 and 8192 units left gives 8192 × 2000 / 16384 = 1000. With
                // 1000 units left the result, 122, is raised to 409.6, and that is capped again at
                // max.
                _speed = Math.Min(_maxSpeed, Math.Max(MinBrakeSpeedUnits, distance * _maxSpeed * BrakeGain));
            }
            else if (_speed < _maxSpeed)
            {
                _speed = Math.Min(_maxSpeed, _speed + _inertia);
            }
            else
            {
                // Reached only when the speed is at or above the maximum (after Restore, for
                // instance); the speed falls by inertia but not below the maximum.
                _speed = Math.Max(_maxSpeed, _speed - _inertia);
            }
            AdvanceToward(_speed * TickSeconds);
        }
        else if (TargetFloorIndex is null || TargetFloorIndex == CurrentFloorIndex)
        {
            TargetFloorIndex = null;
            _speed = 0;
        }

        FinishExports(paramBefore, wantedBefore, canStart);
    }

    private void FinishExports(double paramBefore, int wantedBefore, bool canStart)
    {
        double paramAfter = FloorPosition;
        // IsStart needs the tick to begin exactly on the floor wanted at that time; IsStop needs
        // it to end exactly on the floor wanted now. Both need the car to have moved.
        IsStart = paramBefore == wantedBefore && paramBefore != paramAfter;
        IsStop = paramAfter == WantedFloorIndex && paramBefore != paramAfter;
        // InactiveTicks only counts while the car rests on its wanted floor, with no request and
        // canStart unchanged.
        if (paramAfter == WantedFloorIndex && !HasMovementRequest && canStart == _lastCanStart)
        {
            InactiveTicks++;
            return;
        }

        InactiveTicks = 0;
        _lastCanStart = canStart;
    }

    public void RequestFloor(int floorIndex)
    {
        // The unsigned compare rejects negative and too-large indices in one test.
        if ((uint)floorIndex >= (uint)_floors.Count)
        {
            return;
        }

        _pendingDirection = 0;
        if (TargetFloorIndex is int moving)
        {
            // Between floors, the floor being approached becomes the current floor so that the
            // car can travel back to the floor it just left.
            if (floorIndex == CurrentFloorIndex && moving != CurrentFloorIndex
                && Position != _floors[floorIndex].Position)
            {
                // Example: current floor 2, target 4, car between 2 and 3. A request for floor 2
                // makes 3 the current floor and 2 the target.
                CurrentFloorIndex += moving > CurrentFloorIndex ? 1 : -1;
            }
            // Retargeting while moving cancels the trip only if the car already sits exactly on
            // the requested floor. Otherwise the car heads for it.
            TargetFloorIndex = floorIndex == CurrentFloorIndex && Position == _floors[floorIndex].Position
                ? null
                : floorIndex;
            if (TargetFloorIndex is null)
            {
                _speed = 0;
            }
            return;
        }

        // While idle, a stale pending target on the current floor is cleared. A request for the
        // current floor then leaves any other pending target in place.
        if (_pendingTargetFloor == CurrentFloorIndex)
        {
            _pendingTargetFloor = null;
        }
        if (floorIndex == CurrentFloorIndex)
        {
            return;
        }

        _pendingTargetFloor = floorIndex;
    }

    private void AdvanceToward(double stepUnits)
    {
        // The guard bounds the loop to one more than the number of floors.
        int guard = _floors.Count + 1;
        while (stepUnits > 0 && TargetFloorIndex is int target && target != CurrentFloorIndex && guard-- > 0)
        {
            int next = target > CurrentFloorIndex ? CurrentFloorIndex + 1 : CurrentFloorIndex - 1;

            Vector3d nextPos = _floors[next].Position;
            Vector3d toNext = nextPos - Position;
            double toNextLength = toNext.Length;
            double segmentScale = SegmentScale(CurrentFloorIndex, next);
            double stepToNext = toNextLength * segmentScale;
            // A zero-length segment is snapped through without using any of the step. Reaching the
            // target discards the leftover step.
            if (toNextLength == 0 || stepUnits >= stepToNext)
            {
                stepUnits = toNextLength == 0 ? stepUnits : stepUnits - stepToNext;
                Position = nextPos;
                CurrentFloorIndex = next;
                if (next == target)
                {
                    TargetFloorIndex = null;
                    _speed = 0;
                    return;
                }
            }
            else
            {
                // Scaled travel is turned back into straight units: with scale 2 a 50-unit step
                // moves the car 25 units.
                Position += toNext / toNextLength * (stepUnits / segmentScale);
                return;
            }
        }
    }

    private double DistanceAlongFloors(int fromIndex, int toIndex)
    {
        if (fromIndex == toIndex)
        {
            return Vector3d.Distance(Position, _floors[toIndex].Position);
        }

        int step = toIndex > fromIndex ? 1 : -1;
        // The first part runs from the actual position to the next floor; the loop adds each
        // following whole segment, all scaled.
        double distance = Vector3d.Distance(Position, _floors[fromIndex + step].Position)
            * SegmentScale(fromIndex, fromIndex + step);
        for (int i = fromIndex + step; i != toIndex; i += step)
        {
            distance += Vector3d.Distance(_floors[i].Position, _floors[i + step].Position)
                * SegmentScale(i, i + step);
        }
        return distance;
    }

    private double SegmentScale(int a, int b)
    {
        int upper = Math.Max(a, b);
        // The length for a segment is read from its upper floor. A null, zero, negative or NaN
        // value gives scale 1.
        double recordLength = _floors[upper].SegmentLength ?? 0.0d;
        if (a == b || !(recordLength > 0.0d))
        {
            return 1;
        }

        // Example: floors 150 units apart with SegmentLength 300 give 2, so that segment costs
        // twice its straight length.
        double lineLength = Vector3d.Distance(_floors[a].Position, _floors[b].Position);
        return lineLength > 0 ? recordLength / lineLength : 1.0d;
    }

    private int FindStartFloor(Vector3d startPosition, int? startFloorTaskId)
    {
        // A task id match wins, and the first match is used. Otherwise the nearest floor is taken,
        // and ties go to the lower index because the compare is strict.
        if (startFloorTaskId is int taskId)
        {
            for (int i = 0; i < _floors.Count; i++)
            {
                if (_floors[i].TaskId == taskId)
                {
                    return i;
                }
            }
        }

        int bestIndex = 0;
        double best = double.MaxValue;
        for (int i = 0; i < _floors.Count; i++)
        {
            double distance = Vector3d.Distance(startPosition, _floors[i].Position);
            if (distance < best)
            {
                best = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Everything ResetToLevelStart reapplies, in the order Exchange passes it through.
    /// </summary>
    private readonly record struct Start(
        ElevatorMotion Motion,
        int PendingDirection,
        int? PendingTarget,
        bool LastUp,
        bool LastDown,
        bool LastCanStart,
        double LastFloor,
        int Inactive);
}
