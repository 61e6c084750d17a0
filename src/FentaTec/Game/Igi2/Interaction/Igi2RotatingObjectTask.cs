/*
 * Runs a scripted object that turns on three axes each level tick. Script parameters are read in a
 * fixed order, and OnParsed resets the motion state. Each Run then picks target speeds from the on
 * expression and the destroyed flag, and steps each axis's speed and angle. It rebuilds the
 * orientation on top of the placed rotation and feeds a shared level value to one looping sound.
 * Finally it reposes any bound solids and moves attached children. Position never changes, so only
 * orientation differs between the current and last values it reports.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Objects;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using static FentaTec.Game.EngineEuler;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>A rigid piece turning on its three pivot axes towards a target speed at a set acceleration. While its on expression is false, or once it is destroyed, it slows to a stop. Its solids are reposed and anything attached to it turns with it. Shooting a destructable one destroys it.</summary>
public sealed class Igi2RotatingObjectTask : Igi2Task, IIgi2PlacedTask, IIgi2Mover, IAttachParent, IWeaponHitTarget
{
    public const string TypeName = "RotatingObject";

    /// <summary>
    /// One-element buffer captured by the sound's level callback; Run overwrites element zero every
    /// tick, so the sound always reads the latest level without being requested again.
    /// </summary>
    private readonly float[] _level = new float[1];
    /// <summary>
    /// Built from Position and Orientation on the first read of Built and kept after that.
    /// </summary>
    private Igi2Pose? _built;
    /// <summary>
    /// The rotation from the script orientation, set in OnParsed; each tick's angles are composed
    /// onto it rather than onto the previous tick's result.
    /// </summary>
    private Matrix3f _placed = Matrix3f.Identity;
    /// <summary>
    /// Nine floats in the same M11..M33 order that Rotation returns and that OnParsed reads back
    /// into a Matrix3f.
    /// </summary>
    private float[] _orientation = Rotation(0, 0, 0);
    /// <summary>
    /// Holds the previous tick's array. Run replaces _orientation with a new array instead of
    /// writing into it, so this reference keeps the old values.
    /// </summary>
    private float[] _lastOrientation = Rotation(0, 0, 0);
    /// <summary>
    /// Compiled on the first Run and reused, so OnScript is read only once.
    /// </summary>
    private LevelExpression? _on;
    /// <summary>
    /// Ensures the rotate sound is requested at most once per parse; OnParsed clears it.
    /// </summary>
    private bool _soundAsked;
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();
    /// <summary>
    /// Per-axis speeds Run steers towards: the scripted speeds while on, zero while off or
    /// destroyed.
    /// </summary>
    private float _targetX, _targetY, _targetZ;

    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Fixed for the task's life here, which is why CurrentPosition, LastPosition and
    /// AttachPosition all return it.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The level-sound entry played while it turns.</summary>
    [ScriptParam(ScriptParamType.VarString, "Rotate sound")]
    public string RotateSound { get; set; } = string.Empty;

    /// <summary>The on expression; an empty one leaves it always on.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On expression")]
    public string OnScript { get; set; } = string.Empty;

    /// <summary>Target speed on the X pivot axis, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Degrees per second X-axis")]
    public float SpeedX { get; set; }

    /// <summary>Target speed on the Y pivot axis, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Degrees per second Y-axis")]
    public float SpeedY { get; set; }

    /// <summary>Target speed on the Z pivot axis, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Degrees per second Z-axis")]
    public float SpeedZ { get; set; }

    /// <summary>Acceleration towards the target X speed, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Acceleration, degrees per second X-axis")]
    public float AccelerationX { get; set; }

    /// <summary>Acceleration towards the target Y speed, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Acceleration, degrees per second Y-axis")]
    public float AccelerationY { get; set; }

    /// <summary>Acceleration towards the target Z speed, degrees a second.</summary>
    [ScriptParam(ScriptParamType.Real32, "Acceleration, degrees per second Z-axis")]
    public float AccelerationZ { get; set; }

    /// <summary>Whether a weapon hit destroys it.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Destructable")]
    public bool Destructable { get; set; }

    /// <summary>Current turn speed on each pivot axis, degrees a second.</summary>
    public Vector3f Speed { get; private set; }

    /// <summary>The current turn angle on each pivot axis.</summary>
    public Vector3f Angles { get; private set; }

    /// <summary>Set once a shot has destroyed it.</summary>
    public bool IsDestroyed { get; private set; }

    /// <summary>
    /// May also be filled by BindLevelServices; while null, no rotate sound is requested.
    /// </summary>
    [LevelService] public Igi2Sounds? Sounds { get; set; }

    /// <summary>Loads a model by name, only needed when solids are bound to repose.</summary>
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>Surface codes for the solids' faces, when the caller has them.</summary>
    public Igi2MagicObjTypes Magic { get; set; }

    /// <summary>The placement built from its position and orientation.</summary>
    public Igi2Pose Built => _built ??= Igi2Pose.FromAngles(Position, Orientation);

    /// <summary>
    /// As a mover it reports the same position for now and last tick, so only orientation differs
    /// between ticks.
    /// </summary>
    public Vector3d CurrentPosition => Position;
    public IReadOnlyList<float> CurrentOrientation => _orientation;
    public Vector3d LastPosition => Position;
    public IReadOnlyList<float> LastOrientation => _lastOrientation;

    int IIgi2Mover.Id => Id;

    /// <summary>
    /// Attached children follow the fixed position and this tick's orientation.
    /// </summary>
    public Vector3d AttachPosition => Position;
    public IReadOnlyList<float> AttachOrientation => _orientation;

    /// <summary>Binds the solids riding it; reposed only when a model source is also bound.</summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        // The list is kept as given, not copied.
        _solids = solids ?? throw new ArgumentNullException(nameof(solids));
    }

    /// <inheritdoc />
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        _on ??= Igi2LevelExpressions.Create(OnScript, Name, level.Natives);
        // && binds tighter than ||, so it is off when a non-empty expression truncates to a zero
        // byte, or when destroyed. An empty expression leaves only destruction to stop it.
        if (!_on.IsEmpty && (byte)LevelExpression.Truncate(level.Evaluate(_on)) == 0 || IsDestroyed)
        {
            // Targets are cleared while it is off and restored from SpeedX to SpeedZ once it is on
            // again.
            _targetX = 0;
            _targetY = 0;
            _targetZ = 0;
        }
        else
        {
            _targetX = SpeedX;
            _targetY = SpeedY;
            _targetZ = SpeedZ;
        }

        // Each axis steps independently from its current speed towards its target at its own
        // acceleration.
        var speed = new Vector3f(
            RotationRule.StepSpeed(Speed.X, _targetX, AccelerationX),
            RotationRule.StepSpeed(Speed.Y, _targetY, AccelerationY),
            RotationRule.StepSpeed(Speed.Z, _targetZ, AccelerationZ));
        // Stored first so the angle steps below use this tick's new speed.
        Speed = speed;

        // Angles accumulate from last tick's values; they are never reset except in OnParsed.
        Angles = new Vector3f(
            RotationRule.StepAngle(Angles.X, speed.X),
            RotationRule.StepAngle(Angles.Y, speed.Y),
            RotationRule.StepAngle(Angles.Z, speed.Z));
        // Must run before _orientation is replaced, or last and current would be the same array.
        _lastOrientation = _orientation;

        Matrix3f matrix = RotationRule.Orientation(_placed, Angles.X, Angles.Y, Angles.Z);
        // Flattened row by row to match the layout of _placed and Rotation's output.
        _orientation = [matrix.M11, matrix.M12, matrix.M13, matrix.M21, matrix.M22, matrix.M23, matrix.M31, matrix.M32, matrix.M33];

        if (!_soundAsked)
        {
            // Set even when RotateSound is empty or Sounds is null, so no later tick requests the
            // sound.
            _soundAsked = true;
            if (RotateSound.Length > 0)
            {
                // The callback returns the shared buffer rather than a copied value, so the level
                // written each tick reaches the playing sound.
                Sounds?.New(RotateSound, Position, null, null, () => _level);
            }
        }
        // Derived from current against scripted speeds on all three axes; updated every tick
        // whether or not a sound exists.
        _level[0] = RotationRule.SoundLevel(speed.X, speed.Y, speed.Z, SpeedX, SpeedY, SpeedZ);

        // Reposing needs both bound solids and a model source; without Models the solids stay
        // where they are.
        if (_solids.Count > 0 && Models is not null)
        {
            // Built from this tick's matrix rather than _orientation, with the fixed position.
            Igi2CollisionWorld.Repose(_solids, Models, Model, Igi2Pose.FromMatrix(Position, matrix), Magic);
        }
        // Runs after the new orientation is stored so children take this tick's turn, not last
        // tick's.
        Igi2Attachment.UpdateChildren(this);
    }

    /// <summary>Marks it destroyed when it is destructable.</summary>
    public void WeaponHit(in WeaponHit hit)
    {
        // Hits on a non-destructable object are ignored. Once set, IsDestroyed stays until the
        // next OnParsed, and Run keeps the targets at zero.
        if (Destructable)
        {
            IsDestroyed = true;
        }
    }

    /// <summary>
    /// Explicit interface entry that forwards to the public method, so both paths apply the same
    /// rule.
    /// </summary>
    void IWeaponHitTarget.WeaponHit(in WeaponHit hit)
    {
        WeaponHit(in hit);
    }

    /// <inheritdoc />
    protected override void OnParsed()
    {
        // The same array seeds the placed matrix and both orientation buffers, so the first Run's
        // last orientation equals the placement.
        float[] matrix = Rotation(Orientation.X, Orientation.Y, Orientation.Z);
        _placed = new Matrix3f(matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5], matrix[6], matrix[7], matrix[8]);
        _orientation = matrix;
        _lastOrientation = matrix;
        _targetX = SpeedX;
        _targetY = SpeedY;
        _targetZ = SpeedZ;
        // Speed starts at the full scripted speed, not zero. With SpeedX 90 and any acceleration,
        // it turns at 90 degrees a second from the first tick instead of speeding up from rest.
        Speed = new Vector3f(SpeedX, SpeedY, SpeedZ);
        // Angles start at zero, so the first orientation is the placed one plus one tick's step.
        Angles = new Vector3f();
        IsDestroyed = false;
        _soundAsked = false;
    }

    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        // A catalog without Igi2Sounds leaves Sounds as it was, so one assigned directly stays.
        if (services.TryGet<Igi2Sounds>(out Igi2Sounds found))
        {
            Sounds = found;
        }
    }

    /// <summary>
    /// The order here is the order BindScriptParameters reads in, which differs from the property
    /// order. Reordering one without the other misreads every later value.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x3),
        new("Model", ScriptParamType.VarString),
        new("Rotate sound", ScriptParamType.VarString),
        new("Degrees per second X-axis", ScriptParamType.Real32),
        new("Degrees per second Y-axis", ScriptParamType.Real32),
        new("Degrees per second Z-axis", ScriptParamType.Real32),
        new("Acceleration, degrees per second X-axis", ScriptParamType.Real32),
        new("Acceleration, degrees per second Y-axis", ScriptParamType.Real32),
        new("Acceleration, degrees per second Z-axis", ScriptParamType.Real32),
        new("Destructable", ScriptParamType.Bool8),
        new("On expression", ScriptParamType.LevelExpression),
    ];

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Reads are strictly sequential; each call consumes the next argument in the order of
        // GeneratedScriptParameters.
        Position = reader.ReadReal64x3();
        // The Real32x9 orientation takes three reals, read into a Vector3f.
        Orientation = reader.ReadReal32x9();
        Model = reader.ReadString();
        RotateSound = reader.ReadString();
        SpeedX = reader.ReadReal32();
        SpeedY = reader.ReadReal32();
        SpeedZ = reader.ReadReal32();
        AccelerationX = reader.ReadReal32();
        AccelerationY = reader.ReadReal32();
        AccelerationZ = reader.ReadReal32();
        Destructable = reader.ReadBool8();
        // The expression text is read last; it is compiled only on the first Run.
        OnScript = reader.ReadString();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object value)
    {
        // Keys are the ScriptParam labels; any other name falls through to the base task.
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Model":
                value = Model;
                return true;
            case "Rotate sound":
                value = RotateSound;
                return true;
            case "Degrees per second X-axis":
                value = SpeedX;
                return true;
            case "Degrees per second Y-axis":
                value = SpeedY;
                return true;
            case "Degrees per second Z-axis":
                value = SpeedZ;
                return true;
            case "Acceleration, degrees per second X-axis":
                value = AccelerationX;
                return true;
            case "Acceleration, degrees per second Y-axis":
                value = AccelerationY;
                return true;
            case "Acceleration, degrees per second Z-axis":
                value = AccelerationZ;
                return true;
            case "Destructable":
                value = Destructable;
                return true;
            case "On expression":
                value = OnScript;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object value)
    {
        // Each case accepts only the exact boxed type. A boxed double for a speed returns false
        // and leaves SpeedX unchanged. A speed set here applies on the next Run, which reloads the
        // targets from SpeedX to SpeedZ. A new Orientation reaches the turning only after OnParsed
        // rebuilds _placed.
        switch (name)
        {
            case "Position":
                if (value is Vector3d position)
                {
                    Position = position;
                    return true;
                }
                return false;
            case "Orientation":
                if (value is Vector3f orientation)
                {
                    Orientation = orientation;
                    return true;
                }
                return false;
            case "Model":
                if (value is string model)
                {
                    Model = model;
                    return true;
                }
                return false;
            case "Rotate sound":
                if (value is string rotateSound)
                {
                    RotateSound = rotateSound;
                    return true;
                }
                return false;
            case "Degrees per second X-axis":
                if (value is float speedX)
                {
                    SpeedX = speedX;
                    return true;
                }
                return false;
            case "Degrees per second Y-axis":
                if (value is float speedY)
                {
                    SpeedY = speedY;
                    return true;
                }
                return false;
            case "Degrees per second Z-axis":
                if (value is float speedZ)
                {
                    SpeedZ = speedZ;
                    return true;
                }
                return false;
            case "Acceleration, degrees per second X-axis":
                if (value is float accelerationX)
                {
                    AccelerationX = accelerationX;
                    return true;
                }
                return false;
            case "Acceleration, degrees per second Y-axis":
                if (value is float accelerationY)
                {
                    AccelerationY = accelerationY;
                    return true;
                }
                return false;
            case "Acceleration, degrees per second Z-axis":
                if (value is float accelerationZ)
                {
                    AccelerationZ = accelerationZ;
                    return true;
                }
                return false;
            case "Destructable":
                if (value is bool destructable)
                {
                    Destructable = destructable;
                    return true;
                }
                return false;
            case "On expression":
                if (value is string on)
                {
                    OnScript = on;
                    return true;
                }
                return false;
            default:
                // Unknown names go to the base task, which decides whether the set succeeds.
                return base.TrySetScriptValue(name, value);
        }
    }
}
