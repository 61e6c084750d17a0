using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
namespace FentaTec.Game.Igi2.Interaction;
/// <summary>Vertically travelling <c>Tlift</c>/<see cref="Igi2FloorTask"/> platform.</summary>
/// <remarks>
/// The platform holds one authoritative pose and pushes it to its collision bodies, rather than
/// reconstructing the pose from a matrix read back off the bodies.
/// </remarks>
public sealed class Igi2LiftTask : Igi2Task, IIgi2PlacedTask, IIgi2Mover, IAttachParent, ISavedState
{
    /// <summary>Script-visible task type.</summary>
    public const string TypeName = "Lift";

    /// <summary>Share of the segment at whose end the platform slows down.</summary>
    public const float SlowingShare = 0.1f;

    /// <summary>Least speed while slowing down.</summary>
    public const float LeastSpeed = 0.001f;
    /// <summary>
    /// One tick is a thirtieth of a second; Move uses this to turn a per-second speed into a
    /// per-tick step.
    /// </summary>
    private const float PerTick = 1f / 30f;

    /// <summary>Orientation at the start of the active floor segment.</summary>
    private float[] _startOrientation = EngineEuler.Rotation(0f, 0f, 0f);

    /// <summary>Orientation at the end of the active floor segment.</summary>
    private float[] _stopOrientation = EngineEuler.Rotation(0f, 0f, 0f);

    /// <summary>Current orientation of the platform.</summary>
    private float[] _orientation = EngineEuler.Rotation(0f, 0f, 0f);

    /// <summary>Previous-frame orientation of the platform.</summary>
    private float[] _lastOrientation = EngineEuler.Rotation(0f, 0f, 0f);

    /// <summary>Last CanStart state, used for counting inactive frames; reset to true.</summary>
    private byte _isLastCanStart = 1;

    /// <summary>The <see cref="Run"/> tick already resolved; a platform is referenced as its child <em>and</em> as
    /// another task's anchor, which would otherwise move it twice in one frame.</summary>
    private int _runTick = -1;

    /// <summary>The collision bodies the platform reposes.</summary>
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();

    /// <summary>The <c>Tlift</c> component's model name.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's start floor task id.</summary>
    [ScriptParam(ScriptParamType.Int32, "Start floor task ID")]
    public int FirstFloorId { get; set; }

    /// <summary>The <c>Tlift</c> component's maximum speed.</summary>
    [ScriptParam(ScriptParamType.Real32, "Max speed")]
    public float MaxSpeed { get; set; } = 5f;

    /// <summary>The <c>Tlift</c> component's speed inertia.</summary>
    [ScriptParam(ScriptParamType.Real32, "Speed inertia")]
    public float SpeedInertia { get; set; } = 0.99f;

    /// <summary>The <c>Tlift</c> component's floor-down expression, source text.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Floor down")]
    public string FloorDownScript { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's floor-up expression, source text.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Floor up")]
    public string FloorUpScript { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's can-start expression, source text.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Can start")]
    public string CanStartScript { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's start sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Start sound")]
    public string StartSound { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's stop sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Stop sound")]
    public string StopSound { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's move sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Move sound")]
    public string MoveSound { get; set; } = string.Empty;

    /// <summary>The <c>Tlift</c> component's start position.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Start Position")]
    public Vector3d StartPosition { get; set; }

    /// <summary>The <c>Tlift</c> component's start orientation.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Start Orientation")]
    public Vector3f StartOrientation { get; set; }

    /// <summary>The floor the platform is at or travelling towards; <c>null</c> when there is none —
    /// see <see cref="SetPositionToFirstFloor"/>.</summary>
    public Igi2FloorTask? ActiveFloor => _activeFloor;

    /// <summary>How far between the segment start and the active floor the platform is, <c>0</c> to <c>1</c>.</summary>
    public float Along => _along;

    /// <summary>The current speed.</summary>
    public float Speed => _speed;

    /// <summary>The index of the floor the platform is at.</summary>
    public int CurrentFloor => _currentFloor;

    /// <summary>The number of frames the platform has been inactive.</summary>
    public int Inactive => _inactive;

    /// <summary>Whether the platform moved this frame.</summary>
    public bool IsMoving => _isMoving != 0;

    /// <inheritdoc />
    public Vector3f Delta => _delta;

    /// <inheritdoc />
    public Vector3d CurrentPosition => _position;

    /// <inheritdoc />
    public IReadOnlyList<float> CurrentOrientation => _orientation;

    /// <inheritdoc />
    public Vector3d LastPosition => _lastPosition;

    /// <inheritdoc />
    public IReadOnlyList<float> LastOrientation => _lastOrientation;

    /// <summary>The pose the script placed the platform at, before any motion.</summary>
    public Igi2Pose Built => _built ??= Igi2Pose.FromAngles(StartPosition, StartOrientation);

    /// <summary>Where the platform's riders attach — its own transform, so a rider rides <em>with</em> it.</summary>
    public Vector3d AttachPosition => _position;

    /// <summary>The attach-frame orientation, the platform's own transform.</summary>
    public IReadOnlyList<float> AttachOrientation => _orientation;

    /// <summary>The model cache, for the bodies the platform reposes.</summary>
    [LevelService]
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>The <c>MAGIC.OBJ</c> type table of the level being run.</summary>
    [LevelService]
    public Igi2MagicObjTypes? Magic { get; set; }

    /// <summary>The sound mixer, for the start, stop and moving sounds.</summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <inheritdoc />
    int IIgi2Mover.Id => base.Id;

    /// <summary>The sound the platform owns, while it owns one.</summary>
    private Igi2Sound? _moveSound;

    /// <summary>The pose the script placed the platform at.</summary>
    private Igi2Pose? _built;

    /// <summary>One-time script setup guard.</summary>
    private bool _started;

    /// <summary>Binds the physics bodies of the platform.</summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        ArgumentNullException.ThrowIfNull(solids);

        _solids = solids;
        // Reposes at once, so the bodies match the current pose before the first tick.
        Repose();
    }

    /// <summary>One simulation tick. Safe to run more than once for the same tick — the platform is the
    /// child of its script and the anchor of whatever rides it, so the level can reach it from two places.</summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // A second call in the same tick returns here, so Move, sounds and counters advance only
        // once per tick.
        if (_runTick == level.Ticks)
        {
            return;
        }

        _runTick = level.Ticks;
        // Expressions are compiled lazily on the first tick, because they need level.Natives,
        // which only the running level provides.
        Start(level);

        // Children run first.
        level.RunChildren(this);

        // With no can-start expression the platform may always move. Up and down default to 0,
        // which means no request.
        int canStart = 1;
        if (!_canStart.IsEmpty)
        {
            canStart = (int)LevelExpression.Truncate(level.Evaluate(_canStart));
        }

        int floorUp = _floorUp.IsEmpty ? 0 : (int)LevelExpression.Truncate(level.Evaluate(_floorUp));
        int floorDown = _floorDown.IsEmpty ? 0 : (int)LevelExpression.Truncate(level.Evaluate(_floorDown));

        // A new floor is chosen only while the platform is stopped. Requests made mid-travel are
        // ignored, not queued.
        if (_isMoving == 0 && _activeFloor is { } active)
        {
            Igi2FloorTask? destination = null;
            var located = false;

            // _floorCache follows the chosen direction now, but _currentFloor only takes it once
            // Move stops reporting motion.
            if (floorUp != 0 && Sibling(active, 1) is { } up)
            {
                _floorCache++;
                destination = up;
            }

            // When both conditions are true, floor-down is evaluated second and overrides
            // floor-up. If there is no lower floor, located blocks the move entirely, even when an
            // upper floor was found.
            if (floorDown != 0)
            {
                destination = Sibling(active, -1);
                if (destination is null)
                {
                    located = true;
                }
                else
                {
                    _floorCache--;
                }
            }

            // A new segment starts from the active floor's pose, not from the current interpolated
            // pose. This only happens while stopped, when the two coincide.
            if (!located && destination is not null)
            {
                _startPosition = active.Position;
                _startOrientation = active.Frame.ToArray();

                _activeFloor = destination;
                _stopPosition = destination.Position;
                _stopOrientation = destination.Frame.ToArray();
                // Resetting _along to 0 lets the next Move leave the floor. _speed is kept, so
                // inertia starts from the last value.
                _along = 0f;
            }
        }

        // The previous pose is snapshotted before Move, so _delta and LastPosition describe this
        // tick's step. The orientation is copied because UpdatePosition replaces the array.
        _lastPosition = _position;
        _lastOrientation = _orientation.ToArray();
        _isMovingLastFrame = _isMoving;

        if (canStart != 0)
        {
            _isMoving = Move() ? (byte)1 : (byte)0;
            if (_isMoving == 0)
            {
                // The floor index is published only when the platform is at rest, so nCurrentFloor
                // holds the old floor during travel.
                _currentFloor = _floorCache;
            }
        }
        else
        {
            // A false can-start freezes the platform mid-segment; _along and _speed are kept for
            // when it resumes.
            _isMoving = 0;
        }

        // The difference is taken in single precision through X87Single, so riders see the same
        // step the float interpolation produced rather than a double-precision difference.
        _delta = new(((X87Single)_position.X - (X87Single)_lastPosition.X).F,
            ((X87Single)_position.Y - (X87Single)_lastPosition.Y).F,
            ((X87Single)_position.Z - (X87Single)_lastPosition.Z).F);

        bool wasMoving = _isMovingLastFrame != 0;
        bool isMoving = _isMoving != 0;
        // isStart and isStop are one-tick edges taken from the moving flag of the previous tick.
        _isStop = wasMoving && !isMoving ? (byte)1 : (byte)0;
        _isStart = !wasMoving && isMoving ? (byte)1 : (byte)0;

        Sound(isMoving);

        // Counts ticks spent idle at the start of a segment with an unchanged can-start value. Any
        // change in can-start, or any motion, resets the count to 0.
        if (_along == 0f && !isMoving && canStart == _isLastCanStart)
        {
            _inactive++;
        }
        else
        {
            _inactive = 0;
        }

        _isLastCanStart = (byte)canStart;
    }

    /// <summary>Resets the motion state and puts the platform back at its first floor.</summary>
    public void UpdateInternalData()
    {
        _inactive = 0;
        _speed = 0f;
        SetPositionToFirstFloor();
    }

    /// <inheritdoc />
    public bool TryGetValue(string name, out object? value)
    {
        value = name switch
        {
            "Model" => Model,
            "Start floor task ID" => FirstFloorId,
            "Max speed" => MaxSpeed,
            "Speed inertia" => SpeedInertia,
            "Floor down" => FloorDownScript,
            "Floor up" => FloorUpScript,
            "Can start" => CanStartScript,
            "Start sound" => StartSound,
            "Stop sound" => StopSound,
            "Move sound" => MoveSound,
            "Start Position" => StartPosition,
            "Start Orientation" => StartOrientation,
            _ => null,
        };

        // Unknown names report false. Known names have non-null values, because the string
        // properties start empty and the setters accept only strings.
        return value is not null;
    }

    /// <summary>Exports the script-visible int variables.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // The widths, 4 and 1, match the int and byte fields behind each variable. Writes to the
        // byte fields keep only the low byte.
        variables.BindInt(this, "nInactive", () => _inactive, value => _inactive = value, 4);
        variables.BindInt(this, "nCurrentFloor", () => _currentFloor, value => _currentFloor = value, 4);
        variables.BindInt(this, "isMoving", () => _isMoving, value => _isMoving = (byte)value, 1);
        variables.BindInt(this, "isStart", () => _isStart, value => _isStart = (byte)value, 1);
        variables.BindInt(this, "isStop", () => _isStop, value => _isStop = (byte)value, 1);
    }

    /// <summary>After script parsing.</summary>
    protected override void OnParsed()
    {
        // When a first floor exists, UpdateInternalData below overwrites this snapshot with that
        // floor's pose. It only remains in use when there is no floor.
        _startPosition = StartPosition;
        _startOrientation = EngineEuler.Rotation(
            StartOrientation.X,
            StartOrientation.Y,
            StartOrientation.Z);
        _built = Igi2Pose.FromAngles(StartPosition, StartOrientation);

        // Leaves the platform at the first floor.
        UpdateInternalData();
    }

    /// <summary>Seats the platform on its first floor and resets the per-frame state.</summary>
    private void SetPositionToFirstFloor()
    {
        _currentFloor = 0;
        _activeFloor = null;

        Igi2FloorTask? first;
        // A FirstFloorId of zero or less means the first floor child in script order. Ids of 4096
        // and above find no floor.
        if (FirstFloorId <= 0)
        {
            first = Floors().FirstOrDefault();
        }
        else if (FirstFloorId < 4096)
        {
            first = Floors().FirstOrDefault(f => f.Id == FirstFloorId);
            // The starting floor index is the number of floor children before the chosen floor.
            for (Igi2FloorTask? sibling = first is null ? null : Sibling(first, -1);
                 sibling is not null;
                 sibling = Sibling(sibling, -1))
            {
                _currentFloor++;
            }
        }
        else
        {
            // A foreign task id: absent.
            first = null;
        }

        _activeFloor = first;
        _floorCache = _currentFloor;

        // With no floor found, the previous start snapshot is kept, and UpdatePosition places the
        // platform there.
        if (first is not null)
        {
            _startPosition = first.Position;
            _startOrientation = first.Frame.ToArray();
            _stopPosition = first.Position;
            _stopOrientation = first.Frame.ToArray();
            // _along of 1 with equal start and stop poses seats the platform on the floor and
            // keeps Move from reporting motion.
            _along = 1f;
        }

        UpdatePosition();

        _lastPosition = _position;
        _lastOrientation = _orientation.ToArray();
        _isStart = 0;
        _isStop = 0;
        // Resetting these keeps the first tick after placement from reporting a start or stop
        // edge, or a false change in can-start.
        _isLastCanStart = 1;
        UpdateAttachments();
    }

    /// <summary>Advances the platform along its floor segment, capped when it has completed it.
    /// Returns whether the platform moved.</summary>
    private bool Move()
    {
        float beforeAlong = _along;

        float deltaX = ((X87Single)_stopPosition.X - (X87Single)_startPosition.X).F;
        float deltaY = ((X87Single)_stopPosition.Y - (X87Single)_startPosition.Y).F;
        var distance = (X87Single)_stopPosition.Z - (X87Single)_startPosition.Z;

        float deltaZ = 1f - _along;
        // Converts MaxSpeed into a share of the segment per tick. For example, MaxSpeed 5 gives 5
        // * 4096 / 30 ≈ 682.7 units a tick, and on a segment 6827 units long that is about 0.1 of
        // the segment per tick. _speed and _along are both in these segment shares, not in world
        // units.
        var speed = (X87Single)MaxSpeed * (X87Single)4096f * (X87Single)PerTick
            / X87Single.Sqrt(
                (X87Single)deltaX * (X87Single)deltaX
                + (X87Single)deltaY * (X87Single)deltaY
                + distance * distance);

        var delta = Math.Abs(deltaZ);
        // Within the last tenth of the segment, speed scales down with what remains, ignoring
        // inertia. With 0.05 left the speed is 0.5 of full (0.05 * 10), and it never drops below
        // LeastSpeed, so the platform always reaches 1.
        if (delta < SlowingShare)
        {
            var slowed = speed * (X87Single)delta * (X87Single)10f;
            _speed = slowed.Value > LeastSpeed ? slowed.F : LeastSpeed;
        }
        else if (speed.Value > _speed)
        {
            // Outside the slowing zone, speed moves towards the full rate by at most SpeedInertia
            // a tick, in either direction, and never overshoots it. SpeedInertia is added directly
            // to a segment share.
            var raised = (X87Single)_speed + (X87Single)SpeedInertia;
            _speed = raised.Value <= speed.Value ? raised.F : speed.F;
        }
        else if (speed.Value < _speed)
        {
            var lowered = (X87Single)_speed - (X87Single)SpeedInertia;
            _speed = lowered.Value >= speed.Value ? lowered.F : speed.F;
        }

        var along = (X87Single)_speed + (X87Single)_along;
        // _along is clamped at exactly 1, so a platform already at its floor computes no change
        // and Move reports it as not moving.
        _along = along.Value < 1d ? along.F : 1f;

        UpdatePosition();
        UpdateAttachments();

        // Exact float comparison is intended: a clamped _along of 1 stays equal to its previous
        // value.
        return _along != beforeAlong;
    }

    /// <summary>Places the platform between the segment start and the active floor, and the bodies on it.</summary>
    private void UpdatePosition()
    {
        if (_activeFloor is not null)
        {
            Vector3d start = _startPosition;
            Vector3d stop = _stopPosition;

            _position = new(
                (((X87Single)stop.X - (X87Single)start.X) * (X87Single)_along + (X87Single)start.X).Value,
                (((X87Single)stop.Y - (X87Single)start.Y) * (X87Single)_along + (X87Single)start.Y).Value,
                (((X87Single)stop.Z - (X87Single)start.Z) * (X87Single)_along + (X87Single)start.Z).Value);

            Quaternion32 start32 = Igi2Pose.ToQuaternion(_startOrientation);
            Quaternion32 stop32 = Igi2Pose.ToQuaternion(_stopOrientation);
            // Orientation is slerped between the two floor frames with the same _along as the
            // position.
            _orientation = Igi2Pose.FromQuaternion(Igi2ClipSampler.Slerp(start32, stop32, _along));
        }
        else
        {
            // Without a floor the platform stays at the start snapshot.
            _position = _startPosition;
            _orientation = _startOrientation.ToArray();
        }

        Repose();
    }

    /// <summary>Moves every task riding the platform to the platform's <em>new</em> anchor.</summary>
    private void UpdateAttachments()
    {
        // Riders are refreshed after the pose changes, so they attach to this tick's anchor.
        foreach (GameTask child in Children)
        {
            if (child is IIgi2Attached attached)
            {
                attached.UpdateAttachment();
            }
        }
    }

    /// <summary>Pushes the platform's one authoritative pose onto its bodies.</summary>
    private void Repose()
    {
        // Nothing is reposed until bodies are bound and a model cache exists.
        if (_solids.Count > 0 && Models is { } resolve)
        {
            // _orientation holds a 3x3 matrix as nine floats, row by row.
            float[] rows = _orientation;
            Igi2CollisionWorld.Repose(
                _solids,
                resolve,
                Model,
                Igi2Pose.FromMatrix(_position, new Matrix3f(
                    rows[0], rows[1], rows[2],
                    rows[3], rows[4], rows[5],
                    rows[6], rows[7], rows[8])),
                Magic);
        }
    }

    /// <summary>The start/stop/moving sound handoff: the state-change sound is started when
    /// the platform begins or ends moving, and the moving loop is started while it moves. The loop is
    /// restarted once it is no longer alive.</summary>
    private void Sound(bool moving)
    {
        string? next = null;
        if (_isStart != 0)
        {
            next = StartSound;
        }
        else if (moving)
        {
            // One sound slot is shared by the start, stop and moving sounds. While the start sound
            // still plays, the loop is not started; it takes over once that sound is no longer
            // alive.
            Igi2Sound? loop = _moveSound;
            if (loop is null || !loop.IsAlive)
            {
                next = MoveSound;
            }
        }
        else if (_isStop != 0)
        {
            next = StopSound;
        }

        if (next is null)
        {
            return;
        }

        // Starting any sound deletes the one in the slot, so a stop sound cuts the loop and a
        // start sound cuts a stop sound. The sound follows the platform through the position
        // callback.
        _moveSound?.Delete();
        _moveSound = Sounds?.New(
            next,
            _position,
            () => _position,
            null,
            null);
    }

    /// <summary>The platform's floor-marker children, in script order.</summary>
    private IEnumerable<Igi2FloorTask> Floors() => Children.OfType<Igi2FloorTask>();

    /// <summary>The next floor in <paramref name="direction"/> along the platform's children from
    /// <paramref name="floor"/>, skipping children that are not floors.</summary>
    private Igi2FloorTask? Sibling(Igi2FloorTask floor, int direction)
    {
        // The children are copied so the walk sees one fixed list.
        List<GameTask> siblings = [.. Children];
        int index = siblings.IndexOf(floor);
        // A floor that is not a child gives index -1, and the index >= 0 test makes the result
        // null. The walk skips non-floor children in between.
        for (int i = index + direction; index >= 0 && i >= 0 && i < siblings.Count; i += direction)
        {
            if (siblings[i] is Igi2FloorTask sibling)
            {
                return sibling;
            }
        }

        return null;
    }

    /// <summary>Compiles the script-source expressions once parsing is complete.</summary>
    private void Start(Igi2LevelRun level)
    {
        if (_started)
        {
            return;
        }

        _floorUp = Igi2LevelExpressions.Create(FloorUpScript, Name, level.Natives);
        _floorDown = Igi2LevelExpressions.Create(FloorDownScript, Name, level.Natives);
        _canStart = Igi2LevelExpressions.Create(CanStartScript, Name, level.Natives);
        _started = true;
    }

    private Vector3d _startPosition;
    private Vector3d _stopPosition;
    private Vector3d _position;
    private Vector3d _lastPosition;
    private Igi2FloorTask? _activeFloor;
    private float _speed;
    private float _along;
    private int _inactive;
    private byte _isMovingLastFrame;
    private byte _isMoving;
    private byte _isStart;
    private byte _isStop;
    private int _currentFloor;
    private int _floorCache;
    private Vector3f _delta;
    private LevelExpression _floorUp = default;
    private LevelExpression _floorDown = default;
    private LevelExpression _canStart = default;

    /// <summary>Writes the saved state: the model pose, the active floor, the start, stop and previous
    /// positions, the script, start, stop and previous orientations, speed, along, inactive counter,
    /// the moving, start and stop flags, the current and cached floor indices and the last CanStart state.</summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // The read order in ReadState must match this write order field for field.
        Igi2ModelObjState.Write(writer, _position, _orientation, isInWorld: true);
        writer.TaskReference(_activeFloor);
        writer.Real64x3(_startPosition);
        writer.Real64x3(_stopPosition);
        writer.Real64x3(_lastPosition);
        // The script orientation is written so the layout stays fixed; ReadState reads it and
        // discards it.
        writer.Real9(EngineEuler.Rotation(StartOrientation.X, StartOrientation.Y, StartOrientation.Z));
        writer.Real9(_startOrientation);
        writer.Real9(_stopOrientation);
        writer.Real9(_lastOrientation);
        writer.Real(_speed);
        writer.Real(_along);
        writer.Int(_inactive);
        writer.Bool(_isMovingLastFrame != 0);
        writer.Bool(_isMoving != 0);
        writer.Bool(_isStart != 0);
        writer.Bool(_isStop != 0);
        writer.Int(_currentFloor);
        writer.Int(_floorCache);
        writer.Bool(_isLastCanStart != 0);
    }

    /// <inheritdoc />
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The model pose written first is consumed here to keep the stream aligned. The position
        // comes from UpdatePosition instead.
        Igi2ModelObjState.Read(reader);
        // A missing or non-floor reference keeps the current active floor.
        var active = reader.TaskReference() as Igi2FloorTask;    // the floor child
        _startPosition = reader.Real64x3();
        _stopPosition = reader.Real64x3();
        _lastPosition = reader.Real64x3();
        _ = reader.Real9();     // the script orientation is not restored
        _startOrientation = reader.Real9();
        _stopOrientation = reader.Real9();
        _lastOrientation = reader.Real9();
        _speed = reader.Real();
        _along = reader.Real();
        _inactive = reader.Int();
        _isMovingLastFrame = reader.Bool() ? (byte)1 : (byte)0;
        _isMoving = reader.Bool() ? (byte)1 : (byte)0;
        _isStart = reader.Bool() ? (byte)1 : (byte)0;
        _isStop = reader.Bool() ? (byte)1 : (byte)0;
        _currentFloor = reader.Int();
        _floorCache = reader.Int();
        _isLastCanStart = reader.Bool() ? (byte)1 : (byte)0;
        _activeFloor = active ?? _activeFloor;
        // The pose is rebuilt from the restored segment and _along rather than read back, and then
        // pushed to the bodies and riders.
        UpdatePosition();
        UpdateAttachments();
    }

    /// <summary>Resolves the model cache, the object type table and the sound mixer from the level catalog.</summary>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);

        if (services.TryGet<Func<string, MefModel?>>(out var models))
        {
            Models = models;
        }

        if (services.TryGet<Igi2MagicObjTypes>(out var magic))
        {
            Magic = magic;
        }

        if (services.TryGet<Igi2Sounds>(out var sounds))
        {
            Sounds = sounds;
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new TaskParameter("Model", ScriptParamType.VarString),
        new TaskParameter("Start floor task ID", ScriptParamType.Int32),
        new TaskParameter("Max speed", ScriptParamType.Real32),
        new TaskParameter("Speed inertia", ScriptParamType.Real32),
        new TaskParameter("Floor down", ScriptParamType.LevelExpression),
        new TaskParameter("Floor up", ScriptParamType.LevelExpression),
        new TaskParameter("Can start", ScriptParamType.LevelExpression),
        new TaskParameter("Start sound", ScriptParamType.VarString),
        new TaskParameter("Stop sound", ScriptParamType.VarString),
        new TaskParameter("Move sound", ScriptParamType.VarString),
        new TaskParameter("Start Position", ScriptParamType.Real64x3),
        new TaskParameter("Start Orientation", ScriptParamType.Real32x3),
    ];

    /// <summary>The <c>Tlift</c> script parameter list.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>Binds the Lift parameter block.</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Reads the parameters in the order of GeneratedScriptParameters; the two must stay in
        // step.
        Model = reader.ReadString();
        FirstFloorId = reader.ReadInt32();
        MaxSpeed = reader.ReadReal32();
        SpeedInertia = reader.ReadReal32();
        FloorDownScript = reader.ReadString();
        FloorUpScript = reader.ReadString();
        CanStartScript = reader.ReadString();
        StartSound = reader.ReadString();
        StopSound = reader.ReadString();
        MoveSound = reader.ReadString();
        StartPosition = reader.ReadReal64x3();
        StartOrientation = reader.ReadReal32x9();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Model":
                value = Model;
                return true;
            case "Start floor task ID":
                value = FirstFloorId;
                return true;
            case "Max speed":
                value = MaxSpeed;
                return true;
            case "Speed inertia":
                value = SpeedInertia;
                return true;
            case "Floor down":
                value = FloorDownScript;
                return true;
            case "Floor up":
                value = FloorUpScript;
                return true;
            case "Can start":
                value = CanStartScript;
                return true;
            case "Start sound":
                value = StartSound;
                return true;
            case "Stop sound":
                value = StopSound;
                return true;
            case "Move sound":
                value = MoveSound;
                return true;
            case "Start Position":
                value = StartPosition;
                return true;
            case "Start Orientation":
                value = StartOrientation;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Model":
                // Only a value of the exact property type is accepted; anything else returns false
                // and leaves the property unchanged.
                if (value is string lModel)
                {
                    Model = lModel;
                    return true;
                }

                return false;
            case "Start floor task ID":
                if (value is int lFirstFloorId)
                {
                    FirstFloorId = lFirstFloorId;
                    return true;
                }

                return false;
            case "Max speed":
                if (value is float lMaxSpeed)
                {
                    MaxSpeed = lMaxSpeed;
                    return true;
                }

                return false;
            case "Speed inertia":
                if (value is float lSpeedInertia)
                {
                    SpeedInertia = lSpeedInertia;
                    return true;
                }

                return false;
            case "Floor down":
                if (value is string lFloorDownScript)
                {
                    FloorDownScript = lFloorDownScript;
                    return true;
                }

                return false;
            case "Floor up":
                if (value is string lFloorUpScript)
                {
                    FloorUpScript = lFloorUpScript;
                    return true;
                }

                return false;
            case "Can start":
                if (value is string lCanStartScript)
                {
                    CanStartScript = lCanStartScript;
                    return true;
                }

                return false;
            case "Start sound":
                if (value is string sStartSound)
                {
                    StartSound = sStartSound;
                    return true;
                }

                return false;
            case "Stop sound":
                if (value is string sStopSound)
                {
                    StopSound = sStopSound;
                    return true;
                }

                return false;
            case "Move sound":
                if (value is string sMoveSound)
                {
                    MoveSound = sMoveSound;
                    return true;
                }

                return false;
            case "Start Position":
                if (value is Vector3d pStartPosition)
                {
                    StartPosition = pStartPosition;
                    return true;
                }

                return false;
            case "Start Orientation":
                if (value is Vector3f pStartOrientation)
                {
                    StartOrientation = pStartOrientation;
                    return true;
                }

                return false;
        }

        return base.TrySetScriptValue(name, value);
    }
}
