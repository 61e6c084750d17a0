using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using FentaTec.Engine.Titles;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// A level door. It slides a model between its closed pose and the pose <see cref="Slider"/>
/// units out along its <c>StopX</c>/<c>StopY</c> directions, turning through
/// <see cref="MaxAngle"/>, opens and closes with its expressions, and reports that state to the
/// soldiers and portals around it.
/// </summary>
public sealed class Igi2DoorTask : Igi2Task, IIgi2Door, IIgi2Activatable, IIgi2PlacedTask, IIgi2Mover, IIgi2Attached, IAiDoor, ISavedState
{
    /// <summary>The door's type name; portal traces skip collision owners of this type.</summary>
    public const string TypeName = "Door";

    /// <summary>Ticks the door is held still after a soldier walks into it.</summary>
    public const int HoldTicks = 15;

    /// <summary>Ticks per second, which sets the slide rate from <see cref="OpenTime"/>.</summary>
    public const float TicksPerSecond = 30f;

    /// <summary>The slide fraction past which a door counts open.</summary>
    public const float OpenEnough = 0.6f;

    /// <summary>The lower bound of the activation box's horizontal span.</summary>
    private const double FindLeft = -4096d;
    /// <summary>The upper bound of the activation box's horizontal span.</summary>
    private const double FindRight = 1843.2;
    /// <summary>The lower bound of the activation box's vertical span.</summary>
    private const double FindDown = -4096d;
    /// <summary>The upper bound of the activation box's vertical span.</summary>
    private const double FindUp = 4096d;

    private Vector3d _start;
    private Vector3d _position;
    private Vector3d _lastPosition;
    private float _authoredMaxAngle;

    private float _idealPos;
    private float _distance;

    private int _openTicks;
    private int _holdTimer;
    private byte _isLocked;
    private byte _isOpen;
    private byte _isLastOpen;
    private byte _isLastClosed;
    private byte _isClosed = 1;
    private byte _isPicked;
    private byte _isOpenDoorChanged;
    private byte _isOpenDoor;

    private LevelExpression _open;
    private LevelExpression _close;
    private LevelExpression _locked;

    // The three compiled expressions as value delegates. Null when the expression is empty.
    private Func<bool>? _opens;
    private Func<bool>? _closes;
    private Func<double>? _lockedValue;
    private Igi2Sound? _moveSound;
    private bool _started;

    private float[] _base = EngineEuler.Rotation(0f, 0f, 0f);
    private float[] _orientation = EngineEuler.Rotation(0f, 0f, 0f);
    private float[] _lastOrientation = EngineEuler.Rotation(0f, 0f, 0f);
    private IReadOnlyList<Igi2RigidObject> _solids = [];
    private Igi2Pose? _built;
    private readonly Igi2Attachment _attachment = new();

    /// <summary>Where the door sits shut: "Position start".</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position start")]
    public Vector3d Position { get; set; }

    /// <summary>How far its slider slides along X: "Position stop X".</summary>
    [ScriptParam(ScriptParamType.Real32, "Position stop X")]
    public float StopX { get; set; }

    /// <summary>How far its slider slides along Y: "Position stop Y".</summary>
    [ScriptParam(ScriptParamType.Real32, "Position stop Y")]
    public float StopY { get; set; }

    /// <summary>The slide fraction; 1 is fully open: "Position slider".</summary>
    [ScriptParam(ScriptParamType.Real32, "Position slider")]
    public float Slider { get; set; }

    /// <summary>The door's base rotation, in degrees: "Orientation".</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The model the door moves.</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>The angle the door turns through when fully open, in degrees (default 90).</summary>
    [ScriptParam(ScriptParamType.Real32, "Max angle")]
    public float MaxAngle { get; set; } = 90f;

    /// <summary>Seconds the door takes to open or close.</summary>
    [ScriptParam(ScriptParamType.Real32, "Open time")]
    public float OpenTime { get; set; } = 0.5f;

    /// <summary>Whether the lock can be picked at the door: "Pickable".</summary>
    [ScriptParam(ScriptParamType.Bool8, "Pickable")]
    public bool Pickable { get; set; }

    /// <summary>
    /// Whether the door swings away from whoever opens it: "Open Both Ways".
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Open Both Ways")]
    public bool OpenBothWays { get; set; }

    /// <summary>Seconds per lock stage when picking: "Pick lock time (s)".</summary>
    [ScriptParam(ScriptParamType.Real32, "Pick lock time (s)")]
    public float PickLockTime { get; set; }

    /// <summary>The locked expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Locked expression")]
    public string LockedScript { get; set; } = string.Empty;

    /// <summary>The open-door expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Open door expression")]
    public string OpenScript { get; set; } = string.Empty;

    /// <summary>The close-door expression.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Close door expression")]
    public string CloseScript { get; set; } = string.Empty;

    /// <summary>Whether a soldier walking into its model stops it there: "StopOnCollision".</summary>
    [ScriptParam(ScriptParamType.Bool8, "StopOnCollision")]
    public bool StopOnCollision { get; set; } = true;

    /// <summary>
    /// Whether the door links up to the portals it sits between, opening and closing with them:
    /// "Link up to a portal".
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Link up to a portal")]
    public bool LinkUpToPortal { get; set; } = true;

    /// <summary>
    /// The scale placed on the offset from the model's centre to its portal position;
    /// "Delta scale factor", default 1.0.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Delta scale factor")]
    public float DeltaScaleFactor { get; set; } = 1f;

    /// <summary>The sound played on opening: "Open sound".</summary>
    [ScriptParam(ScriptParamType.VarString, "Open sound")]
    public string OpenSound { get; set; } = string.Empty;

    /// <summary>The sound played on closing: "Close sound".</summary>
    [ScriptParam(ScriptParamType.VarString, "Close sound")]
    public string CloseSound { get; set; } = string.Empty;

    /// <summary>The sound played while it moves: "Move sound".</summary>
    [ScriptParam(ScriptParamType.VarString, "Move sound")]
    public string MoveSound { get; set; } = string.Empty;

    /// <summary>The sound as it begins opening: "Begin open sound".</summary>
    [ScriptParam(ScriptParamType.VarString, "Begin open sound")]
    public string BeginOpenSound { get; set; } = string.Empty;

    /// <summary>The sound as it begins closing: "Begin close sound".</summary>
    [ScriptParam(ScriptParamType.VarString, "Begin close sound")]
    public string BeginCloseSound { get; set; } = string.Empty;

    /// <summary>
    /// The sound played while work is done at it: "Activate Sound"; defaults to "tba_picklock".
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Activate Sound")]
    public string ActivateSound { get; set; } = "tba_picklock";

    /// <summary>Whether the door is locked: "isLocked".</summary>
    public bool IsLocked => _isLocked != 0;

    /// <summary>Whether it has finished opening: "isOpen".</summary>
    public bool IsOpen => _isOpen != 0;

    /// <summary>Whether it is shut: "isClosed".</summary>
    public bool IsClosed => _isClosed != 0;

    /// <summary>Whether it should be open: "isOpenDoor".</summary>
    public bool IsOpenDoor => _isOpenDoor != 0;

    /// <summary>Whether the lock is picked: "isPicked", written by the pick behaviour.</summary>
    public bool IsPicked
    {
        get => _isPicked != 0;
        set => _isPicked = value ? (byte)1 : (byte)0;
    }

    /// <summary>"nDoorOpenTicks".</summary>
    public int OpenTicks => _openTicks;

    /// <summary>"nDoorHoldTimer".</summary>
    public int HoldTimer => _holdTimer;

    /// <summary>
    /// The length of (StopX, StopY), saved with the door's state.
    /// </summary>
    public float Distance => _distance;

    /// <summary>The current placed position snapshot: "current_position".</summary>
    public Vector3d CurrentPosition => _position;
    /// <summary>The current orientation snapshot: "current_orientation".</summary>
    public IReadOnlyList<float> CurrentOrientation => _orientation;

    /// <summary>The door's magic vertex 0.</summary>
    public Vector3d MagicVertex => Igi2MagicVertex.Position(Models?.Invoke(Model), 0, _orientation, _position);

    /// <summary>"last_pos", captured at the start of each run.</summary>
    public Vector3d LastPosition => _lastPosition;

    /// <summary>The attachment-neutral built placement, from Position and Orientation.</summary>
    public Igi2Pose Built => _built ??= Igi2Pose.FromAngles(Position, Orientation);
    /// <summary>"last_orientation", captured at the start of each run.</summary>
    public IReadOnlyList<float> LastOrientation => _lastOrientation;

    /// <summary>
    /// The door state: 0 means open (slider above <c>OpenEnough</c>), 1 closed, 2
    /// moving to open and 3 moving to close.
    /// </summary>
    public int Status => _isOpen != 0 && Slider > OpenEnough ? 0 : _isOpenDoor != 0 ? 2 : _isClosed != 0 ? 1 : 3;

    /// <summary>
    /// Whether there is a lock to pick here right now: not open past <c>OpenEnough</c>, not
    /// wanting to open, shut, and the authored "Pickable" flag is set.
    /// </summary>
    public bool IsPickable =>
        (_isOpen == 0 || !(Slider > OpenEnough)) && _isOpenDoor == 0 && _isClosed != 0 && Pickable;

    /// <summary>The geometry lookup, supplied by the level.</summary>
    [LevelService]
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>Supplies magic-vertex object types. Null preserves placement fallback.</summary>
    [LevelService]
    public Igi2MagicObjTypes? Magic { get; set; }

    /// <summary>Supplies sounds. Null keeps the door silent.</summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>The door's current position.</summary>
    public Vector3d Centre => _position;

    /// <summary>The model's marker bound, or 1 without a model.</summary>
    public float Radius => Models?.Invoke(Model)?.NativeMarkerBound ?? 1f;

    /// <summary>The activatable kind, read by the level's activation on the player's view.</summary>
    public Igi2ActivateKind Kind => Igi2ActivateKind.Door;

    /// <summary>Tells the door which collision objects hold its model geometry.</summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        ArgumentNullException.ThrowIfNull(solids);
        _solids = solids;
        // Only a root-depth owner on the first solid gets the hold trace. The other solids collide
        // but never stop the door.
        if (solids.Count > 0 && solids[0].Owner is Igi2CollisionOwner { Depth: 0 } root)
        {
            solids[0].Traced = trace => TraceLines(solids[0], trace);
        }

        // Repose is run now so the solids match the pose that OnParsed already set.
        Repose();
    }

    /// <inheritdoc />
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Start(level);
        level.RunChildren(this);

        // The name is misleading: this holds whether the door was shut before this tick, and it is
        // passed to Command as such.
        var wasOpen = _isClosed != 0;
        _isLastOpen = _isOpen;
        // The histories record where the door was before this tick's step.
        _lastPosition = _position;
        // This is a copy, because SetPosition replaces _orientation and RotateGamma would
        // otherwise share the array.
        _lastOrientation = _orientation.ToArray();
        _isLastClosed = _isClosed;

        var openDoor = _isOpenDoor != 0;
        if (DoorExpressions.Command(wasOpen, _isOpen != 0, ref openDoor, ref _openTicks, _opens, _closes))
        {
            _isOpenDoorChanged = 1;
        }

        _isOpenDoor = openDoor ? (byte)1 : (byte)0;
        // Lock runs after the command, so a door opened this tick is still judged against the lock
        // state from the expression.
        DoorExpressions.Lock(ref _isLocked, _isPicked != 0, _lockedValue);

        // While the hold timer counts down, the ideal becomes the current slider, so Move does
        // nothing and the door freezes mid-swing. One hold of HoldTicks freezes the door for 15
        // ticks, which is half a second at 30 ticks per second.
        if (_holdTimer != 0)
        {
            _idealPos = Slider;
            _holdTimer--;
        }
        else
        {
            _idealPos = _isOpenDoor != 0 ? 1f : 0f;
        }

        var moved = Move();
        // The door counts open or shut only once the slider sits exactly on the ideal. A held door
        // is therefore reported as open when its slider is above zero, even partway through a
        // swing.
        if (_idealPos == Slider)
        {
            var closed = _idealPos == 0f;
            _isClosed = closed ? (byte)1 : (byte)0;
            _isOpen = closed ? (byte)0 : (byte)1;
        }
        else
        {
            _isClosed = 0;
            _isOpen = 0;
        }

        // Move has already reposed the door through SetPosition, so this is a second repose of the
        // same pose whenever a model exists.
        if (moved && Models?.Invoke(Model) is not null)
        {
            Repose();
        }

        // Sound must run after the flags are settled, because it compares them with the snapshots
        // taken at the top of the tick.
        Sound();
        // RunPortal comes last so it reads this tick's Status.
        RunPortal();
    }

    /// <summary>Toggles the door for a soldier: flips <c>isOpenDoor</c> and raises the change flag.</summary>
    public void ToggleOpenBySoldier()
    {
        _isOpenDoor ^= 1;
        _isOpenDoorChanged = 1;
    }

    /// <summary>
    /// Soldiers toggle without a position, so MaxAngle keeps whatever the last ToggleOpen chose.
    /// </summary>
    Vector3d IAiDoor.DoorPosition => CurrentPosition;

    int IAiDoor.UseState => Status;

    void IAiDoor.OpenForSoldier() => ToggleOpenBySoldier();

    /// <summary>Holds the door where it is for the given number of ticks.</summary>
    public void HoldOpen(int ticks)
    {
        _holdTimer = ticks;
    }

    /// <summary>
    /// Toggles the door's open state and, when opening, picks <see cref="MaxAngle"/>: the
    /// authored angle, or, when the door opens both ways, an angle that swings it away from
    /// <c>from</c>, by the sign of that point's offset along the door's Y axis.
    /// </summary>
    public void ToggleOpen(Vector3d from)
    {
        _isOpenDoor ^= 1;
        _isOpenDoorChanged = 1;
        // Closing keeps whatever MaxAngle is set, so the door swings back along the same arc it
        // opened on.
        if (_isOpenDoor == 0)
        {
            return;
        }

        if (!OpenBothWays)
        {
            // This restores the authored angle, which an earlier both-ways toggle may have
            // flipped.
            MaxAngle = _authoredMaxAngle;
            return;
        }

        var orientation = _base;
        // Offsets are taken from _start, the door's shut position, not from the current pose, so
        // the side test stays steady while the door swings.
        var dx = (X87Single)from.X - (X87Single)_start.X;
        var dy = (X87Single)from.Y - (X87Single)_start.Y;
        var dz = (X87Single)from.Z - (X87Single)_start.Z;
        var dot = (X87Single)orientation[7] * dz + (X87Single)orientation[4] * dy + (X87Single)orientation[1] * dx;
        var magnitude = _authoredMaxAngle < 0f ? -_authoredMaxAngle : _authoredMaxAngle;
        // The sign of the dot product picks the side, so the door turns away from the point. A
        // point where the dot is exactly zero gets the negative angle.
        MaxAngle = dot.Value < 0d ? magnitude : -magnitude;
    }

    /// <summary>
    /// Offers the door to the player's activation sweep when the view lies inside the door's
    /// activation box, unless it is locked and cannot be picked.
    /// </summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A locked door is offered only if IsPickable, which itself needs the door to be shut.
        if (_isLocked != 0 && !IsPickable)
        {
            return;
        }

        var orientation = _orientation;
        var vertex = MagicVertex;
        var dx = (X87Single)context.ViewPosition.X - (X87Single)vertex.X;
        var dy = (X87Single)context.ViewPosition.Y - (X87Single)vertex.Y;
        var dz = (X87Single)context.ViewPosition.Z - (X87Single)vertex.Z;
        // The view offset is projected onto the door's current axes. The box is lopsided along x:
        // it reaches 1843.2 units on one side and 4096 on the other.
        var x = (X87Single)orientation[0] * dx + (X87Single)orientation[6] * dz + (X87Single)orientation[3] * dy;
        var y = (X87Single)orientation[8] * dz + (X87Single)orientation[2] * dx + (X87Single)orientation[5] * dy;
        if (!(x.Value > FindLeft && x.Value < FindRight && y.Value > FindDown && y.Value < FindUp))
        {
            return;
        }

        context.Resolve(vertex, this);
        // The second point is the view projected back into the door's plane, with its off-plane
        // component set to zero.
        context.Resolve(new Vector3d(((X87Single)orientation[2] * y + (X87Single)orientation[0] * x + (X87Single)orientation[1] * (X87Single)0d + (X87Single)vertex.X).Value, ((X87Single)orientation[5] * y + (X87Single)orientation[3] * x + (X87Single)orientation[4] * (X87Single)0d + (X87Single)vertex.Y).Value, ((X87Single)orientation[8] * y + (X87Single)orientation[6] * x + (X87Single)orientation[7] * (X87Single)0d + (X87Single)vertex.Z).Value), this);
    }

    /// <summary>Returns the authored value of a named field, for the console.</summary>
    public bool TryGetValue(string name, out object? value) =>
        (value = name switch
        {
            "Position start" => Position,
            "Position stop X" => StopX,
            "Position stop Y" => StopY,
            "Position slider" => Slider,
            "Orientation" => Orientation,
            "Model" => Model,
            "Max angle" => MaxAngle,
            "Open time" => OpenTime,
            "Pickable" => Pickable,
            "Open Both Ways" => OpenBothWays,
            "Pick lock time (s)" => PickLockTime,
            "Locked expression" => LockedScript,
            "Open door expression" => OpenScript,
            "Close door expression" => CloseScript,
            "StopOnCollision" => StopOnCollision,
            "Link up to a portal" => LinkUpToPortal,
            "Delta scale factor" => DeltaScaleFactor,
            "Open sound" => OpenSound,
            "Close sound" => CloseSound,
            "Move sound" => MoveSound,
            "Begin open sound" => BeginOpenSound,
            "Begin close sound" => BeginCloseSound,
            "Activate Sound" => ActivateSound,
            _ => null,
        }) is not null;

    /// <summary>Registers the door's script variables.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "isLocked", () => _isLocked, value => _isLocked = (byte)value, 1);
        variables.BindInt(this, "isOpen", () => _isOpen, value => _isOpen = (byte)value, 1);
        variables.BindInt(this, "isClosed", () => _isClosed, value => _isClosed = (byte)value, 1);
        variables.BindInt(this, "isLastClosed", () => _isLastClosed, value => _isLastClosed = (byte)value, 1);
        variables.BindInt(this, "isLastOpen", () => _isLastOpen, value => _isLastOpen = (byte)value, 1);
        variables.BindInt(this, "isPicked", () => _isPicked, value => _isPicked = (byte)value, 1);
        variables.BindInt(this, "nDoorOpenTicks", () => _openTicks, value => _openTicks = value, 4);
    }

    /// <inheritdoc />
    protected override void OnParsed()
    {
        _start = Position;
        _base = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
        _isClosed = 1;
        _isLastClosed = 1;
        _isOpen = 0;
        _isOpenDoor = 0;
        _isLastOpen = 0;
        var stopX = (X87Single)StopX;
        var stopY = (X87Single)StopY;
        var length = X87Single.Sqrt(stopX * stopX + stopY * stopY);
        // The square root is never negative, so this absolute value does not change the result.
        _distance = (length.Value < 0d ? -length : length).F;
        _built = Igi2Pose.FromAngles(Position, Orientation);
        // The parent is attached before SetPosition, so the first pose uses the parent-free base
        // and start. UpdateAttachment later replaces them both.
        AttachToParent();
        SetPosition();
        _lastPosition = _position;
        _lastOrientation = _orientation.ToArray();
        // This captures the authored angle after parsing, so later both-ways flips can be undone.
        _authoredMaxAngle = MaxAngle;
    }

    /// <inheritdoc />
    public void UpdateAttachment()
    {
        if (!_attachment.TryResolve(out var start, out var parentBase))
        {
            return;
        }

        _base = parentBase;
        _start = start;
        Position = _start;
        SetPosition();
    }

    private void AttachToParent() => _attachment.Attach(
        Parent as IAttachParent,
        _start,
        _base);

    /// <summary>Steps the slider towards the ideal value, reporting whether it moved.</summary>
    private bool Move()
    {
        // Exact float equality works here because Move clamps to the ideal, so a finished slide
        // lands exactly on 0 or 1.
        if (Slider == _idealPos)
        {
            Slider = _idealPos;
            return false;
        }

        // One tick's share of a full slide.
        var fraction = (X87Single)1f / ((X87Single)OpenTime * (X87Single)TicksPerSecond);
        if (Slider < _idealPos)
        {
            var next = fraction + (X87Single)Slider;
            Slider = next.F;
            // This check is written as "not <=" so that a NaN step also snaps to the ideal.
            if (!(next.Value <= _idealPos))
            {
                // The step must not pass the ideal.
                Slider = _idealPos;
            }
        }
        else
        {
            var next = (X87Single)Slider - fraction;
            Slider = next.F;
            if (next.Value < _idealPos)
            {
                Slider = _idealPos;
            }
        }

        SetPosition();
        return true;
    }

    /// <summary>Sets position and orientation from the slide offset.</summary>
    private void SetPosition()
    {
        var orientation = _base;
        // StopX and StopY are scaled by 4096. For example, with StopX 0.5 and Slider 1 the door
        // moves 2048 units along the base X axis.
        var dx = (X87Single)StopX * (X87Single)Slider * (X87Single)4096f;
        var dy = (X87Single)StopY * (X87Single)Slider * (X87Single)4096f;
        var dz = (X87Single)0d;

        var x = (X87Single)orientation[1] * dy + (X87Single)orientation[0] * dx + (X87Single)orientation[2] * dz;
        var y = (X87Single)orientation[4] * dy + (X87Single)orientation[3] * dx + (X87Single)orientation[5] * dz;
        var z = (X87Single)orientation[7] * dy + (X87Single)orientation[6] * dx + (X87Single)orientation[8] * dz;

        _position = new Vector3d((x + (X87Single)_start.X).Value, (y + (X87Single)_start.Y).Value, (z + (X87Single)_start.Z).Value);
        // Angles within ±0.001 degrees count as a pure slide. A copy of the base is kept so that
        // later changes to _orientation never alter _base.
        _orientation = MaxAngle is > 0.001f or < -0.001f
            ? Igi2Pose.RotateGamma(
                orientation,
                ((X87Single)MaxAngle * (X87Single)Slider * (X87Single)0.017453292f).F)
            : orientation.ToArray();
        Repose();
    }

    private void Repose()
    {
        if (_solids.Count > 0 && Models is { } lookup)
        {
            Igi2CollisionWorld.Repose(_solids, lookup, Model, Igi2Pose.FromMatrix(_position, Frame(_orientation)), Magic);
        }
    }

    /// <summary>
    /// Plays the door's sounds from this tick's state changes.
    /// </summary>
    private void Sound()
    {
        if (_isOpenDoorChanged != 0)
        {
            // The change flag is cleared only here, so a toggle queued by a soldier plays its
            // begin sound on the next Run.
            Sounds?.New(_isOpenDoor != 0 ? BeginOpenSound : BeginCloseSound, _position);
            _isOpenDoorChanged = 0;
        }

        if (_isClosed != 0 && _isLastClosed == 0)
        {
            Sounds?.New(CloseSound, _position);
        }

        if (_isOpen != 0 && _isLastOpen == 0)
        {
            Sounds?.New(OpenSound, _position);
        }

        // At either end of the swing the loop sound is stopped. It restarts only while the door is
        // between its ends.
        if (_isClosed != 0 || _isOpen != 0)
        {
            _moveSound?.Delete();
            _moveSound = null;
            return;
        }

        // The loop sound is recreated if the old one died. The old handle is dropped only once a
        // new sound exists.
        if (_moveSound is not { IsAlive: true })
        {
            var sound = Sounds?.New(MoveSound, _position);
            if (sound is not null)
            {
                _moveSound?.Delete();
                _moveSound = sound;
            }
        }
    }

    /// <summary>
    /// The line trace attached to the collision object the door's geometry is bound to: holds
    /// the door when a human's trace hits it from the side the door is moving towards.
    /// </summary>
    private void TraceLines(Igi2RigidObject solid, WorldLineTrace trace)
    {
        // A door that only slides while opening is never held. Only humans hold the door.
        if (!StopOnCollision
            || (MaxAngle == 0f && _isOpenDoor != 0)
            || trace.Evaluator is not Igi2Human)
        {
            return;
        }

        var orientation = _orientation;
        for (var i = 0; i < trace.Count; i++)
        {
            var intersection = trace.Intersections[i];
            if (!intersection.IsHit || !ReferenceEquals(intersection.HitObject, solid))
            {
                continue;
            }

            var start = trace.Starts[i];
            var dx = (X87Single)start.X - (X87Single)_position.X;
            var dy = (X87Single)start.Y - (X87Single)_position.Y;
            var dz = (X87Single)start.Z - (X87Single)_position.Z;
            var dot = ((X87Single)orientation[7] * dz + (X87Single)orientation[4] * dy + (X87Single)orientation[1] * dx).Value;
            bool awaySide;
            if (_isOpenDoor != 0)
            {
                // When opening, the door moves towards the side opposite the MaxAngle sign. A hit
                // on the far side returns straight away, skipping the rest of the hits.
                awaySide = (MaxAngle > 0f && dot < 0d) || (MaxAngle < 0f && dot > 0d);
            }
            else
            {
                awaySide = (MaxAngle > 0f && dot > 0d) || (MaxAngle < 0f && dot < 0d);
            }

            if (awaySide)
            {
                return;
            }

            // The soldier is in the door's way: hold the door for the hold delay.
            _holdTimer = HoldTicks;
        }
    }

    private void Start(Igi2LevelRun level)
    {
        if (_started)
        {
            return;
        }

        // The expressions are built once, on the first Run, because level.Natives exists only
        // then. An empty expression leaves its delegate null, and Command and Lock then skip it.
        _open = Igi2LevelExpressions.Create(OpenScript, this.Name, level.Natives);
        _close = Igi2LevelExpressions.Create(CloseScript, this.Name, level.Natives);
        _locked = Igi2LevelExpressions.Create(LockedScript, this.Name, level.Natives);
        var open = _open;
        var close = _close;
        var locked = _locked;
        _opens = open.IsEmpty ? null : () => level.Evaluate(open) != 0d;
        _closes = close.IsEmpty ? null : () => level.Evaluate(close) != 0d;
        _lockedValue = locked.IsEmpty ? null : () => level.Evaluate(locked);
        _started = true;
    }

    // The orientation as a rotation matrix, without the translation.
    private static Matrix3f Frame(float[] m) => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);

    /// <summary>Portal 65535 is none.</summary>
    public const int NoPortal = ushort.MaxValue;

    /// <summary>The reach of the portal traces either side of the model's centre.</summary>
    private const float PortalReach = 2048f;

    private int _portal1 = NoPortal;
    private int _portal2 = NoPortal;
    private Igi2RigidObject? _sector1;
    private Igi2RigidObject? _sector2;
    private Core.Numerics.Vector3d _portalPos;
    private bool _isAttachedToPortal;
    private int _status;

    /// <summary>The host world's sector portals. Null on hosts without them.</summary>
    public Igi2SectorPortals? Portals { get; set; }

    /// <summary>
    /// The active camera's position, queried while linked up. Null leaves the door at its own
    /// position.
    /// </summary>
    public Func<Core.Numerics.Vector3d>? Camera { get; set; }

    /// <summary>Portal 1, or <see cref="NoPortal"/>.</summary>
    public int Portal1 => _portal1;

    /// <summary>Portal 2, or <see cref="NoPortal"/>.</summary>
    public int Portal2 => _portal2;

    /// <summary>The door's position between its two portals, worked out by <see cref="AttachToPortal"/>.</summary>
    public Core.Numerics.Vector3d PortalPosition => _portalPos;

    /// <summary>Whether the door currently sits at its portal position rather than its own.</summary>
    public bool IsAttachedToPortal => _isAttachedToPortal;

    /// <summary>
    /// Links the door to the two sector portals it sits between: resets any earlier links,
    /// traces across its model both ways, records the portals met, sets them to the door's open
    /// state and works out its portal position. Doors with transparent or alpha-tested draw
    /// records are not linked.
    /// </summary>
    public void AttachToPortal(Igi2CollisionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var portals = Portals;
        if (portals is not null)
        {
            // Any portals from an earlier link are forced open before relinking, so a door that
            // stops linking never leaves a portal shut.
            if (_sector1 is { } oldSector1 && _portal1 != NoPortal)
            {
                portals.Set(oldSector1, _portal1, 1);
            }

            if (_sector2 is { } oldSector2 && _portal2 != NoPortal)
            {
                portals.Set(oldSector2, _portal2, 1);
            }
        }

        _portal1 = NoPortal;
        _portal2 = NoPortal;
        _sector1 = null;
        _sector2 = null;
        _isAttachedToPortal = false;
        // Doors with see-through draw records do not occlude, so they never close portals.
        if (!LinkUpToPortal || Portals is null || Models?.Invoke(Model) is not { DrawRecords: var records } model
            || records.Any(r => r.IsTransparent || r.IsAlphaTested))
        {
            return;
        }

        var centre = model.RenderSphereCentre;
        var from = FromModel(new Vector3f(centre.X, centre.Y - PortalReach, centre.Z));
        var to = FromModel(new Vector3f(centre.X, centre.Y + PortalReach, centre.Z));
        var (portalA, sectorA, meetA) = TraceForPortal(world, from, to);
        // Only portal indices 0–63 are accepted. This also rejects NoPortal.
        if ((uint)portalA >= 64u || sectorA is null)
        {
            return;
        }

        var (portalB, sectorB, meetB) = TraceForPortal(world, to, from);
        if ((uint)portalB >= 64u || sectorB is null)
        {
            return;
        }

        _sector1 = sectorA;
        _sector2 = sectorB;
        _portal1 = portalA;
        _portal2 = portalB;
        _status = Status;
        // Only a fully shut door (status 1) closes its portals. Open or moving doors keep them
        // open.
        var open = (byte)(_status == 1 ? 0 : 1);
        Portals.Set(sectorA, portalA, open);
        Portals.Set(sectorB, portalB, open);
        var current = FromModel(centre);
        var factor = DeltaScaleFactor;
        // The portal position is the midpoint of the two meets, taken relative to the model
        // centre, scaled by DeltaScaleFactor, and then moved onto _start. With a factor of 1 the
        // door shifts by exactly that offset.
        _portalPos = new Core.Numerics.Vector3d(
            factor * ((meetA.X + meetB.X) * 0.5d - current.X) + _start.X,
            factor * ((meetA.Y + meetB.Y) * 0.5d - current.Y) + _start.Y,
            factor * ((meetA.Z + meetB.Z) * 0.5d - current.Z) + _start.Z);
    }

    /// <summary>Switches between the door's own and its portal position by the camera, and drives the linked portals as the open status changes.</summary>
    private void RunPortal()
    {
        if (_portal1 == NoPortal)
        {
            return;
        }

        var status = Status;
        if (Camera?.Invoke() is { } camera)
        {
            var nearerPortal = Igi2Real64x3.DistanceSquared(_portalPos, camera).Value
                < Igi2Real64x3.DistanceSquared(Position, camera).Value;
            // The door moves to its portal position only while fully shut and nearer the camera
            // from there. Any other state puts it back at Position.
            if (nearerPortal && status == 1)
            {
                if (!_isAttachedToPortal)
                {
                    _isAttachedToPortal = true;
                    _start = _portalPos;
                    SetPosition();
                }
            }
            else if (_isAttachedToPortal)
            {
                _isAttachedToPortal = false;
                // This uses Position, not the attachment start. UpdateAttachment keeps them equal.
                _start = Position;
                SetPosition();
            }
        }

        if (status == _status)
        {
            return;
        }

        if (Portals is { } portals && _sector1 is { } sector1 && _sector2 is { } sector2)
        {
            // The portals open as soon as the door starts opening (status 2) and close only once
            // it is fully shut. Status 0 and 3 leave them as they are.
            if (status == 2)
            {
                portals.Open(sector1, _portal1);
                portals.Open(sector2, _portal2);
            }
            else if (status == 1)
            {
                portals.Close(sector1, _portal1);
                portals.Close(sector2, _portal2);
            }
        }

        _status = status;
    }

    /// <summary>Traces for a portal of a sector that is not a door, with its meet.</summary>
    private static (int Portal, Igi2RigidObject? Sector, Core.Numerics.Vector3d Meet) TraceForPortal(
        Igi2CollisionWorld world, Core.Numerics.Vector3d from, Core.Numerics.Vector3d to)
    {
        var trace = new WorldLineTrace(1)
        {
            Mesh = 0,
            TracePortals = true,
        };
        trace.Starts[0] = from;
        trace.Ends[0] = to;
        // Door owners are skipped, so the trace passes through this door and any other to reach
        // the walls' sector portals.
        trace.Includes = owner => owner is Igi2CollisionOwner target
            && !string.Equals(target.TypeName, TypeName, StringComparison.Ordinal);
        // A mask with all 31 low bits set is passed to the trace.
        world.TraceLines(trace, 2147483647u);
        var intersection = trace.Intersections[0];
        if (!intersection.IsHit || intersection.Portal == NoPortal
            || intersection.HitObject is not Igi2RigidObject sector
            || !Igi2SectorPortals.IsSector(sector))
        {
            return (NoPortal, null, default);
        }

        return (intersection.Portal, sector, intersection.Position);
    }

    /// <summary>Places a model-space point with the door's base rotation and start.</summary>
    private Vector3d FromModel(Vector3f v)
    {
        // This uses _base and _start, the shut pose without any slide or turn, so the portal
        // traces do not depend on the current slider.
        var o = _base;
        return new Vector3d(
            (double)o[0] * v.X + (double)o[1] * v.Y + (double)o[2] * v.Z + _start.X,
            (double)o[3] * v.X + (double)o[4] * v.Y + (double)o[5] * v.Z + _start.Y,
            (double)o[6] * v.X + (double)o[7] * v.Y + (double)o[8] * v.Z + _start.Z);
    }

    /// <summary>
    /// Writes the door's saved state: its placement, slide, angles, flags, open ticks and the
    /// previous tick's placement.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The field order here must match ReadState exactly.
        Igi2ModelObjState.Write(writer, _position, _orientation, true);
        writer.Real(StopX);
        writer.Real(StopY);
        writer.Real9(_base);
        writer.Real(Slider);
        // Both angle reals are written in radians and skipped on read, because SetPosition derives
        // them again from MaxAngle and Slider.
        writer.Real(((X87Single)MaxAngle * (X87Single)_idealPos * (X87Single)0.017453292f).F);
        writer.Real(((X87Single)MaxAngle * (X87Single)Slider * (X87Single)0.017453292f).F);
        writer.Real(_idealPos);
        writer.Real(_distance);
        writer.Bool(_isLocked != 0);
        writer.Bool(_isOpen != 0);
        writer.Bool(_isClosed != 0);
        writer.Bool(_isLastOpen != 0);
        writer.Bool(_isLastClosed != 0);
        writer.Bool(_isPicked != 0);
        writer.Bool(StopOnCollision);
        writer.Bool(_isOpenDoorChanged != 0);
        writer.Bool(_isOpenDoor != 0);
        // Only the low byte of PickLockTime's bits is written, as a flag, and ReadState discards
        // it.
        writer.Bool((System.BitConverter.SingleToInt32Bits(PickLockTime) & 0xFF) != 0);
        writer.Int(_openTicks);
        writer.Real9(_lastOrientation);
        writer.Real64x3(_lastPosition);
    }

    /// <summary>
    /// Restores <see cref="WriteState"/>'s state.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The model placement is read only to move past it. SetPosition below rebuilds _position
        // and _orientation from _base, Slider and the current MaxAngle.
        Igi2ModelObjState.Read(reader);
        StopX = reader.Real();
        StopY = reader.Real();
        _base = reader.Real9();
        Slider = reader.Real();
        reader.Real();
        reader.Real();
        _idealPos = reader.Real();
        _distance = reader.Real();
        _isLocked = Byte(reader);
        _isOpen = Byte(reader);
        _isClosed = Byte(reader);
        _isLastOpen = Byte(reader);
        _isLastClosed = Byte(reader);
        _isPicked = Byte(reader);
        StopOnCollision = reader.Bool();
        _isOpenDoorChanged = Byte(reader);
        _isOpenDoor = Byte(reader);
        reader.Bool();
        _openTicks = reader.Int();
        _lastOrientation = reader.Real9();
        _lastPosition = reader.Real64x3();
        // SetPosition uses _start, which is not saved, so a restored door takes its start from the
        // current attachment or portal state.
        SetPosition();
    }

    private static byte Byte(StateReader reader) => reader.Bool() ? (byte)1 : (byte)0;

    /// <summary>Installs the level's geometry lookup, magic object types, and sounds.</summary>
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

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Position = reader.ReadReal64x3();
        StopX = reader.ReadReal32();
        StopY = reader.ReadReal32();
        Slider = reader.ReadReal32();
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        MaxAngle = reader.ReadReal32();
        OpenTime = reader.ReadReal32();
        Pickable = reader.ReadBool8();
        OpenBothWays = reader.ReadBool8();
        PickLockTime = reader.ReadReal32();
        LockedScript = reader.ReadString();
        OpenScript = reader.ReadString();
        CloseScript = reader.ReadString();
        StopOnCollision = reader.ReadBool8();
        LinkUpToPortal = reader.ReadBool8();
        DeltaScaleFactor = reader.ReadReal32();
        OpenSound = reader.ReadString();
        CloseSound = reader.ReadString();
        MoveSound = reader.ReadString();
        BeginOpenSound = reader.ReadString();
        BeginCloseSound = reader.ReadString();
        ActivateSound = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position start":
                value = Position;
                return true;
            case "Position stop X":
                value = StopX;
                return true;
            case "Position stop Y":
                value = StopY;
                return true;
            case "Position slider":
                value = Slider;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Max angle":
                value = MaxAngle;
                return true;
            case "Open time":
                value = OpenTime;
                return true;
            case "Pickable":
                value = Pickable;
                return true;
            case "Open Both Ways":
                value = OpenBothWays;
                return true;
            case "Pick lock time (s)":
                value = PickLockTime;
                return true;
            case "Locked expression":
                value = LockedScript;
                return true;
            case "Open door expression":
                value = OpenScript;
                return true;
            case "Close door expression":
                value = CloseScript;
                return true;
            case "StopOnCollision":
                value = StopOnCollision;
                return true;
            case "Link up to a portal":
                value = LinkUpToPortal;
                return true;
            case "Delta scale factor":
                value = DeltaScaleFactor;
                return true;
            case "Open sound":
                value = OpenSound;
                return true;
            case "Close sound":
                value = CloseSound;
                return true;
            case "Move sound":
                value = MoveSound;
                return true;
            case "Begin open sound":
                value = BeginOpenSound;
                return true;
            case "Begin close sound":
                value = BeginCloseSound;
                return true;
            case "Activate Sound":
                value = ActivateSound;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position start":
                if (value is Vector3d vectorValue)
                {
                    Position = vectorValue;
                    return true;
                }
                return false;
            case "Position stop X":
                if (value is float xValue)
                {
                    StopX = xValue;
                    return true;
                }
                return false;
            case "Position stop Y":
                if (value is float yValue)
                {
                    StopY = yValue;
                    return true;
                }
                return false;
            case "Position slider":
                if (value is float sliderValue)
                {
                    Slider = sliderValue;
                    return true;
                }
                return false;
            case "Orientation":
                if (value is Vector3f vectorValue2)
                {
                    Orientation = vectorValue2;
                    return true;
                }
                return false;
            case "Model":
                if (value is string stringValue)
                {
                    Model = stringValue;
                    return true;
                }
                return false;
            case "Max angle":
                if (value is float maxAngleValue)
                {
                    MaxAngle = maxAngleValue;
                    return true;
                }
                return false;
            case "Open time":
                if (value is float openTimeValue)
                {
                    OpenTime = openTimeValue;
                    return true;
                }
                return false;
            case "Pickable":
                if (value is bool enabledValue)
                {
                    Pickable = enabledValue;
                    return true;
                }
                return false;
            case "Open Both Ways":
                if (value is bool openBothValue)
                {
                    OpenBothWays = openBothValue;
                    return true;
                }
                return false;
            case "Pick lock time (s)":
                if (value is float pickTimeValue)
                {
                    PickLockTime = pickTimeValue;
                    return true;
                }
                return false;
            case "Locked expression":
                if (value is string lockedValue)
                {
                    LockedScript = lockedValue;
                    return true;
                }
                return false;
            case "Open door expression":
                if (value is string openScriptValue)
                {
                    OpenScript = openScriptValue;
                    return true;
                }
                return false;
            case "Close door expression":
                if (value is string closeScriptValue)
                {
                    CloseScript = closeScriptValue;
                    return true;
                }
                return false;
            case "StopOnCollision":
                if (value is bool stopValue)
                {
                    StopOnCollision = stopValue;
                    return true;
                }
                return false;
            case "Link up to a portal":
                if (value is bool linkValue)
                {
                    LinkUpToPortal = linkValue;
                    return true;
                }
                return false;
            case "Delta scale factor":
                if (value is float deltaValue)
                {
                    DeltaScaleFactor = deltaValue;
                    return true;
                }
                return false;
            case "Open sound":
                if (value is string openSoundValue)
                {
                    OpenSound = openSoundValue;
                    return true;
                }
                return false;
            case "Close sound":
                if (value is string closeSoundValue)
                {
                    CloseSound = closeSoundValue;
                    return true;
                }
                return false;
            case "Move sound":
                if (value is string moveSoundValue)
                {
                    MoveSound = moveSoundValue;
                    return true;
                }
                return false;
            case "Begin open sound":
                if (value is string beginOpenValue)
                {
                    BeginOpenSound = beginOpenValue;
                    return true;
                }
                return false;
            case "Begin close sound":
                if (value is string beginCloseValue)
                {
                    BeginCloseSound = beginCloseValue;
                    return true;
                }
                return false;
            case "Activate Sound":
                if (value is string activateSoundValue)
                {
                    ActivateSound = activateSoundValue;
                    return true;
                }
                return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[] {
        new("Position start", ScriptParamType.Real64x3),
        new("Position stop X", ScriptParamType.Real32),
        new("Position stop Y", ScriptParamType.Real32),
        new("Position slider", ScriptParamType.Real32),
        new("Orientation", ScriptParamType.Real32x3),
        new("Model", ScriptParamType.VarString),
        new("Max angle", ScriptParamType.Real32),
        new("Open time", ScriptParamType.Real32),
        new("Pickable", ScriptParamType.Bool8),
        new("Open Both Ways", ScriptParamType.Bool8),
        new("Pick lock time (s)", ScriptParamType.Real32),
        new("Locked expression", ScriptParamType.LevelExpression),
        new("Open door expression", ScriptParamType.LevelExpression),
        new("Close door expression", ScriptParamType.LevelExpression),
        new("StopOnCollision", ScriptParamType.Bool8),
        new("Link up to a portal", ScriptParamType.Bool8),
        new("Delta scale factor", ScriptParamType.Real32),
        new("Open sound", ScriptParamType.VarString),
        new("Close sound", ScriptParamType.VarString),
        new("Move sound", ScriptParamType.VarString),
        new("Begin open sound", ScriptParamType.VarString),
        new("Begin close sound", ScriptParamType.VarString),
        new("Activate Sound", ScriptParamType.VarString),
    };
    /// <summary>
    /// The explicit implementation exposes the base task Id through the mover interface.
    /// </summary>
    int IIgi2Mover.Id => base.Id;
}
