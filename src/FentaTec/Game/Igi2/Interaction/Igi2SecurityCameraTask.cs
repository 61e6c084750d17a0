using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// A mounted security camera rig (`SCamera`): a holder model plus a lens that
/// sweeps between its rotate limits, follows visible targets, raises detection
/// and can be destroyed by bullets or explosions.
/// </summary>
public sealed partial class Igi2SecurityCameraTask : Igi2Task, ISavedState, IIgi2PlacedTask, IAiDetectable, IIgi2WeaponHitTarget, IIgi2ExplosionTarget, IIgi2PartMover
{
    /// <summary>The native class program name ("SCamera").</summary>
    public const string TypeName = "SCamera";

    /// <summary>The camera's detection team.</summary>
    public const int CameraTeam = 1;

    /// <summary>Radians the alpha tilt moves toward its target per tick (2.5 degrees).</summary>
    public const float TiltStep = 0.043633234f;

    /// <summary>The idle alpha tilt after the camera is switched off (-75 degrees).</summary>
    public const float OffTilt = -1.3089969f;

    /// <summary>Follow-mode heading is accepted without correction inside a five-degree cone.</summary>
    public const float FollowDeadband = 0.08726647f;

    /// <summary>Maximum radians per tick in follow mode.</summary>
    public const float FollowStep = 0.013089969f;

    /// <summary>Degrees-to-radians.</summary>
    public const float DegreesToRadians = 0.017453292f;

    /// <summary>The tick interval in seconds.</summary>
    public const float TickSeconds = 1f / 30f;

    /// <summary>Ticks of target absence before sweeping again.</summary>
    public const int TrackTimeout = 60;

    /// <summary>Ticks a destroyed camera waits between resending its AI event.</summary>
    public const int DestroyedEventTicks = 30;

    private readonly Lens _lens = new();
    private float[] _holderFrame = EngineEuler.Rotation(0f, 0f, 0f);
    private float _radius = 1f;
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();
    private LevelExpression? _on;
    private Vector3d _position;
    private byte _isOn;
    private byte _isDetection;
    private byte _isLastDetection;
    private byte _isDestroyed;
    private int _detectionTime;
    private int _destroyedEventTimer;
    private bool _isDeadFriend;
    private int _lightTicks;

    /// <summary>The lens is saved as its own part.</summary>
    public IReadOnlyList<SavedPart> SavedParts =>
    [
        new SavedPart("SCameraLens", new LensState(_lens), -1)
    ];

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Igi2ModelObjState.Write(writer, _position, _holderFrame, true);
        writer.Bool(_isDeadFriend);
        writer.Bool(_isOn != 0);
        writer.Bool(_isDetection != 0);
        writer.Bool(_isLastDetection != 0);
        // The field order here must match ReadState exactly, since the stream carries no field
        // names.
        writer.Int(_detectionTime);
        writer.Bool(_isDestroyed != 0);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Igi2ModelObjState.Read(reader);
        // Reads in the same order WriteState wrote; the holder pose read above is not applied to
        // any field.
        _isDeadFriend = reader.Bool();
        _isOn = reader.Bool() ? (byte)1 : (byte)0;
        _isDetection = reader.Bool() ? (byte)1 : (byte)0;
        _isLastDetection = reader.Bool() ? (byte)1 : (byte)0;
        _detectionTime = reader.Int();
        _isDestroyed = reader.Bool() ? (byte)1 : (byte)0;
    }

    /// <summary>The holder's placement.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Holder Position")]
    public Vector3d HolderPosition { get; set; }

    /// <summary>The holder's yaw, radians.</summary>
    [ScriptParam(ScriptParamType.Angle, "Holder Gamma")]
    public float HolderGamma { get; set; }

    /// <summary>The holder model key.</summary>
    [ScriptParam(ScriptParamType.VarString, "Holder Model")]
    public string HolderModel { get; set; } = "335_01_1";

    /// <summary>Whether the camera shows on the computer map.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Camera Visible on Computer")]
    public bool IsVisibleOnComputer { get; set; } = true;

    /// <summary>The lens pitch, radians.</summary>
    [ScriptParam(ScriptParamType.Angle, "Camera Alpha")]
    public float CameraAlpha { get; set; }

    /// <summary>The lens yaw offset, radians.</summary>
    [ScriptParam(ScriptParamType.Angle, "Camera Gamma")]
    public float CameraGamma { get; set; }

    /// <summary>The lens model key.</summary>
    [ScriptParam(ScriptParamType.VarString, "Camera Model")]
    public string CameraModel { get; set; } = "335_02_1";

    /// <summary>The destroyed lens model key.</summary>
    [ScriptParam(ScriptParamType.VarString, "Camera Destroyed Model")]
    public string CameraDestroyedModel { get; set; } = "335_03_1";

    /// <summary>Left rotate extent, degrees.</summary>
    [ScriptParam(ScriptParamType.Int16, "Rotate Gamma Left(d)")]
    public short RotateLeft { get; set; } = 45;

    /// <summary>Right rotate extent, degrees.</summary>
    [ScriptParam(ScriptParamType.Int16, "Rotate Gamma Right(d)")]
    public short RotateRight { get; set; } = 45;

    /// <summary>Sweep speed, degrees per second.</summary>
    [ScriptParam(ScriptParamType.Int16, "Rotate Gamma Speed (d/s)")]
    public short RotateSpeed { get; set; } = 45;

    /// <summary>Pause between sweep reversals, seconds.</summary>
    [ScriptParam(ScriptParamType.Real32, "Gamma Delay (s)")]
    public float GammaDelay { get; set; } = 1f;

    /// <summary>Viewcone full pitch angle, degrees.</summary>
    [ScriptParam(ScriptParamType.Int16, "Viewcone Alpha (d)")]
    public short ViewconeAlpha { get; set; } = 90;

    /// <summary>Viewcone full yaw angle, degrees.</summary>
    [ScriptParam(ScriptParamType.Int16, "Viewcone Gamma (d)")]
    public short ViewconeGamma { get; set; } = 90;

    /// <summary>Viewcone length, metres.</summary>
    [ScriptParam(ScriptParamType.Real32, "Viewcone length (m)")]
    public float ViewconeLength { get; set; } = 10f;

    /// <summary>The on/off expression; blank means it keeps its current state.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On Expression")]
    public string OnScript { get; set; } = string.Empty;

    /// <summary>Damage at which the lens is destroyed.</summary>
    [ScriptParam(ScriptParamType.Real32, "Max damage factor")]
    public float MaxDamageFactor { get; set; } = 0.5f;

    /// <summary>The difficulty that picks the <see cref="DetectionShare"/> entry.</summary>
    public AiDifficulty Difficulty { get; set; } = AiDifficulty.Normal;

    /// <summary>Seconds-scaled detection delay factor, by difficulty.</summary>
    public static readonly IReadOnlyList<float> DetectionShare = [2f, 1f, 0.75f];

    public bool IsOn => _isOn != 0;

    public bool IsDetection => _isDetection != 0;

    public bool IsDestroyed => _isDestroyed != 0;

    public int DetectionTime => _detectionTime;

    public bool IsDeadFriend => _isDeadFriend;

    /// <summary>The camera's lens bookkeeping: its rotation, damage, detection counters and sound references.</summary>
    private sealed class Lens
    {
        /// <summary>The lens pivot position.</summary>
        public Vector3d Position { get; set; }

        /// <summary>The lens model key, switched to the destroyed model on an explosion.</summary>
        public string Model { get; set; } = null!;

        /// <summary>The camera's pitch (alpha) in radians.</summary>
        public float Alpha { get; set; }

        /// <summary>The camera's yaw (gamma), turned between the rotate limits.</summary>
        public float Gamma { get; set; }

        /// <summary>The yaw <see cref="Gamma"/> is heading for, recomputed with every sweep reversal.</summary>
        public float IdealGamma { get; set; }

        /// <summary>Ticks before <see cref="Gamma"/> may start moving again after a reversal.</summary>
        public int GammaDelay { get; set; }

        /// <summary>The sweep direction - 1 is the right extent, -1 the left extent; 0 is not yet started.</summary>
        public int RotateDirection { get; set; }

        /// <summary>Damage taken so far.</summary>
        public float Damage { get; set; }

        /// <summary>Set when damage reaches <see cref="MaxDamage"/>; the next tick swaps the lens model for the destroyed one.</summary>
        public bool IsExplode { get; set; }

        /// <summary>Ticks of target absence before the sweep takes over.</summary>
        public int TrackTimeout { get; set; }

        /// <summary>The current detection target.</summary>
        public IAiDetectable? Target { get; set; }

        /// <summary>The lens sensor's detection controller.</summary>
        public Igi2AiDetection? Detection { get; set; }

        /// <summary>The looping rotation motor sound, killed the moment the gamma stops changing.</summary>
        public Igi2Sound? MoveSound { get; set; }

        /// <summary>The search beep, played while the detection countdown runs.</summary>
        public Igi2Sound? SearchSound { get; set; }

        /// <summary>The detection beep, killed on any non-detection tick.</summary>
        public Igi2Sound? DetectionSound { get; set; }

        /// <summary>Whether a detection beep was already started for this detection.</summary>
        public bool HasDetectionSound { get; set; }

        /// <summary>The lens's world frame.</summary>
        public float[] Frame { get; set; } = EngineEuler.Rotation(0f, 0f, 0f);

        /// <summary>The damage at which <see cref="IsExplode"/> is set.</summary>
        public float MaxDamage { get; set; } = 0.5f;

        /// <summary>The camera's view frustum, relocated every tick.</summary>
        public Igi2DetectionView View { get; } = new();
    }

    /// <summary>The target the lens is following.</summary>
    public IAiDetectable? Target => _lens.Target;

    /// <summary>AI events raised by the camera, delivered by the hosting level.</summary>
    public Action<Igi2AiEvent>? AiEvents { get; set; }

    /// <summary>Whether the alarm is currently sounding.</summary>
    public Func<bool>? IsAlarmSounding { get; set; }

    /// <summary>The current lens pitch.</summary>
    public float LensAlpha => _lens.Alpha;

    /// <summary>The current lens yaw relative to the holder.</summary>
    public float LensGamma => _lens.Gamma;

    /// <summary>The lens pivot position.</summary>
    public Vector3d LensPosition => _lens.Position;

    /// <summary>The current lens world rotation.</summary>
    public Matrix3f LensOrientation => new(
        _lens.Frame[0], _lens.Frame[1], _lens.Frame[2],
        _lens.Frame[3], _lens.Frame[4], _lens.Frame[5],
        _lens.Frame[6], _lens.Frame[7], _lens.Frame[8]);

    /// <summary>The bright half of the indicator light's toggle.</summary>
    public bool LightBright { get; private set; }

    /// <summary>
    /// The indicator light sprite: red while detecting or tracking, yellow on
    /// holders whose model starts with "313", green otherwise; none while the
    /// camera is off or destroyed.
    /// </summary>
    public TitleWorldSprite? Indicator()
    {
        if (!IsOn || IsDestroyed) return null;
        // Vertex 0 of the lens model marks where the light is drawn. Vertex 1 is used as the view
        // origin.
        Vector3d point = Igi2MagicVertex.Position(Models?.Invoke(_lens.Model ?? CameraModel), 0, _lens.Frame, _lens.Position);
        bool red = IsDetection || Target != null;
        // Holder models starting with "313" get the yellow colour when not red.
        bool armed = HolderModel.StartsWith("313", StringComparison.Ordinal);
        byte bright = red ? (byte)128 : armed ? (byte)100 : (byte)0;
        byte mid = red ? (byte)0 : armed ? (byte)100 : (byte)128;
        if (!LightBright && !red)
        {
            // Only non-red lights dim on the off phase. A red light keeps full colour and pulses
            // only in sprite size.
            bright /= 2;
            mid /= 2;
        }

        return new TitleWorldSprite(
            "alarmlight.spr",
            point,
            LightBright ? 1024f : 512f,
            Bgra32.FromRgba(bright, mid, 0, 128));
    }

    /// <summary>Moves the lens model's placement along with the live lens rotation.</summary>
    public bool TryMovePart(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        positionMetres = placement.Position;
        orientation = placement.Orientation;
        // Only the lens model placement of this task is moved. Other placements come back
        // unchanged with false.
        if (placement.LevelId != Id || !string.Equals(placement.Instance.Name, CameraModel, StringComparison.OrdinalIgnoreCase))
            return false;

        // base02 is the authored lens rotation with no sweep. Undoing it and applying the live
        // rotation about the lens pivot carries the placed model along with the sweep.
        Matrix3f base02 = Igi2Pose.FromAngles(default, new Vector3f(CameraAlpha, 0f, ((X87Single)HolderGamma + (X87Single)CameraGamma).F)).ToMatrix();
        Matrix3f live02 = LensOrientation;
        // The placement is in metres while the lens pivot is in world units, hence the conversion
        // in and back out.
        Vector3d localOrigin = base02.Transform(WorldScene.ToUnits(placement.Position) - LensPosition);
        positionMetres = WorldScene.ToMetres(live02.Transposed().Transform(localOrigin) + LensPosition);
        orientation = live02 * (base02.Transposed() * placement.Orientation);
        return true;
    }

    public float Damage => _lens.Damage;

    public Igi2DetectionView View => _lens.View;

    public Igi2AiDetection? Detection => _lens.Detection;

    /// <summary>The host's level-model lookup.</summary>
    [LevelService]
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>The host's level sound service.</summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>The host's explosion service.</summary>
    [LevelService]
    public Igi2ExplosionWorld? Explosions { get; set; }

    /// <summary>The holder position.</summary>
    public Vector3d DetectablePosition => _position;

    /// <summary>The holder model's marker bound.</summary>
    public float DetectableRadius => _radius;

    public float? VisibilityFactor => null;

    /// <summary>Whether the task has been deleted.</summary>
    public bool IsGone => IsDeleted;

    /// <summary>Creates the camera's detection controller on <paramref name="world"/> and makes this task the handler of the owned collision solids.</summary>
    public void Bind(Igi2DetectionWorld world, IReadOnlyList<Igi2RigidObject> solids)
    {
        ArgumentNullException.ThrowIfNull(world);
        _solids = solids ?? throw new ArgumentNullException(nameof(solids));
        // The lens sensor detects on behalf of CameraTeam.
        _lens.Detection = new Igi2AiDetection(world, CameraTeam, 6, AiDetectableKind.Human, 4, 8)
        {
            Flags = 0x01,
        };
        // Only solids with owner depth above zero route their hits to this task.
        foreach (Igi2RigidObject solid in solids)
            if (solid.Owner is Igi2CollisionOwner branch && branch.Depth > 0) solid.Handler = this;
    }

    /// <summary>Computes the holder frame, radius, lens position and frame, and the view cone from the parsed parameters.</summary>
    public void Prepare()
    {
        _position = HolderPosition;
        X87Single sin = X87Single.Sin((X87Single)HolderGamma);
        X87Single cos = X87Single.Cos((X87Single)HolderGamma);
        // A row-major rotation about the vertical axis by the holder yaw.
        _holderFrame = new float[] { cos.F, (-sin).F, 0f, sin.F, cos.F, 0f, 0f, 0f, 1f };
        _radius = Models?.Invoke(HolderModel)?.NativeMarkerBound ?? 1f;
        _lens.MaxDamage = MaxDamageFactor;
        _lens.Position = Igi2MagicVertex.Position(Models?.Invoke(HolderModel), 0, _holderFrame, HolderPosition);
        // Alpha is wrapped before it becomes both the starting tilt and the tilt that RunLens aims
        // for while on.
        CameraAlpha = LimitAngle(CameraAlpha);
        _lens.Alpha = CameraAlpha;
        _lens.Frame = EngineEuler.Rotation(_lens.Alpha, 0f, ((X87Single)HolderGamma + (X87Single)CameraGamma).F);
        _lens.View.Position = Igi2MagicVertex.Position(Models?.Invoke(_lens.Model ?? CameraModel), 1, _lens.Frame, _lens.Position);
        _lens.View.Orientation = _lens.Frame;
        // Integer halving happens before conversion, so the cone is the half-angle: 90° becomes
        // 45° (0.785 rad), and an odd 45 becomes 22°.
        _lens.View.ConeAlpha = ((X87Single)(double)(ViewconeAlpha / 2) * (X87Single)0.017453292).Value;
        _lens.View.ConeGamma = ((X87Single)(double)(ViewconeGamma / 2) * (X87Single)0.017453292).Value;
        // Metres are scaled by 4096 into world units, so the default 10 m cone is 40960 units
        // long.
        _lens.View.ConeLength = ((X87Single)ViewconeLength * (X87Single)4096.0).Value;
        // Negative rotate limits are clamped to zero, so the sweep never crosses to the wrong side
        // of the heading.
        RotateLeft = Math.Max(RotateLeft, (short)0);
        RotateRight = Math.Max(RotateRight, (short)0);
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        RunLens();
        level.RunChildren(this);
        // A destroyed camera fires its AI event at once. After that it decrements a 30-tick timer,
        // so the event repeats every 31st tick for as long as the task runs.
        if (_isDestroyed != 0)
        {
            // Destruction forces the camera off every tick, overriding the on expression, which is
            // no longer evaluated.
            _isOn = 0;
            if (_destroyedEventTimer != 0)
            {
                _destroyedEventTimer--;
                return;
            }
            AiEvents?.Invoke(new Igi2AiEvent(0x23, -1, 131, 40960f, _position, default, null));
            _destroyedEventTimer = DestroyedEventTicks;
            return;
        }
        // The expression is built lazily on the first live tick. A blank script gives an empty
        // expression, leaving _isOn at its saved or script-set value.
        _on ??= Igi2LevelExpressions.Create(OnScript, Name, level.Natives);
        // The expression result is truncated and stored as a byte, and any nonzero value counts as
        // on.
        if (!_on.IsEmpty) _isOn = (byte)LevelExpression.Truncate(level.Evaluate(_on));
    }

    public AiDetectionInfo DetectionInfo()
        => new(AiDetectableKind.SecurityCamera, _position, _position, _position, 1, _isDestroyed == 0, true);

    /// <summary>Toggles the indicator light every eight ticks, raises the alarm event on a new detection, then tilts, rotates and runs detection, and handles a pending explosion.</summary>
    private void RunLens()
    {
        // The countdown reloads to 7 after each toggle, so the light flips every eighth tick.
        if (_lightTicks != 0) _lightTicks--;
        else
        {
            LightBright = !LightBright;
            _lightTicks = 7;
        }
        // The alarm event fires only on the rising edge of detection, only while the alarm is
        // sounding, and only with a target in hand.
        if (_isDetection != 0 && _isLastDetection == 0
            && (IsAlarmSounding?.Invoke() ?? false)
            && _lens.Target is { } detection)
        {
            AiEvents?.Invoke(new Igi2AiEvent(0x2d, 1, 0, 0f, OrientationAsPosition(detection), default, null));
        }
        // This must follow the check above, otherwise the rising edge could never be seen.
        _isLastDetection = _isDetection;
        Lens l = _lens;
        // Alpha is wrapped every tick so that Tilt always compares values in the same -π..π range.
        l.Alpha = LimitAngle(l.Alpha);
        if (_isOn != 0)
        {
            l.Alpha = Tilt(l.Alpha, CameraAlpha);
            l.View.Position = Igi2MagicVertex.Position(Models?.Invoke(l.Model ?? CameraModel), 1, l.Frame, l.Position);
            l.View.Orientation = l.Frame;
            l.View.IsSecondaryViewUsed = false;
            l.Detection?.Run(l.View, this, CameraTeam);
            Rotate();
            PlayDetectionSound();
        }
        else
        {
            // While off, the lens droops toward -75° at 2.5° per tick, and all three sounds are
            // stopped.
            l.Alpha = Tilt(LimitAngle(l.Alpha), OffTilt);
            _isDetection = 0;
            l.MoveSound = Kill(l.MoveSound);
            l.SearchSound = Kill(l.SearchSound);
            l.DetectionSound = Kill(l.DetectionSound);
        }
        // Destruction is handled before the frame is rebuilt, so the solids get the destroyed
        // meshes and the current pose in the same tick.
        if (l.IsExplode)
        {
            l.IsExplode = false;
            _isDestroyed = 1;
            l.Model = CameraDestroyedModel;
            MefModel? destroyed = Models?.Invoke(CameraDestroyedModel);
            Igi2CollisionMesh[]? meshes = destroyed == null ? null : Igi2CollisionWorld.Meshes(destroyed);
            // If the destroyed model or its meshes are missing, the solids keep their old
            // collision shape, but the lens is still marked destroyed.
            if (meshes != null)
                foreach (Igi2RigidObject solid in _solids)
                    if (solid.Owner is Igi2CollisionOwner owner && owner.Depth > 0)
                        solid.ChangeModel(meshes, destroyed!.NativeMarkerBound);
            Explosions?.New(l.Position, 1, 0, 0.25f, 2048, 0, 0, 7, 3, null, "1009_01_1", "explo_camera", 20, 1026, 49152, null, null, Igi2ExplosionFalloff.Linear);
        }
        // The lens yaw is the live sweep gamma plus the holder yaw plus the authored lens yaw,
        // summed in that order.
        l.Frame = EngineEuler.Rotation(l.Alpha, 0f, ((X87Single)l.Gamma + (X87Single)HolderGamma + (X87Single)CameraGamma).F);
        // Only solids whose owner has depth above zero follow the lens; the rest stay with the
        // holder.
        foreach (Igi2RigidObject solid in _solids)
            if (solid.Owner is Igi2CollisionOwner owner && owner.Depth > 0)
            {
                solid.Position = l.Position;
                Array.Copy(l.Frame, solid.Orientation, solid.Orientation.Length);
            }
    }

    /// <summary>Steps `alpha` by <see cref="TiltStep"/> toward `aim`, snapping to it once within one step.</summary>
    private static float Tilt(float alpha, float aim)
    {
        if (alpha < aim)
        {
            float step = ((X87Single)alpha + (X87Single)TiltStep).F;
            return step > aim ? aim : step;
        }
        if (alpha > aim)
        {
            float step = ((X87Single)alpha - (X87Single)TiltStep).F;
            return step < aim ? aim : step;
        }
        return alpha;
    }

    /// <summary>
    /// Picks a fully visible dead friend or, with priority, enemy; counts down
    /// the detection delay and follows it, or sweeps once the target has been
    /// gone for <see cref="TrackTimeout"/> ticks. Drives the motor sound.
    /// </summary>
    private void Rotate()
    {
        Lens l = _lens;
        float oldGamma = l.Gamma;
        // Detection and the dead-friend flag are rebuilt from scratch every tick. Losing sight for
        // one tick therefore clears detection, even though tracking lingers through the timeout.
        _isDetection = 0;
        _isDeadFriend = false;
        IAiDetectable? subject = null;
        foreach (Igi2DetectionItem item in l.Detection?.Friends ?? [])
            if (item.IsFullVisible)
            {
                if (item.Target is Igi2HumanSoldier soldier)
                {
                    // A soldier already marked as seen is skipped once no countdown is running, so
                    // the same body does not trigger detection again. While a countdown runs it
                    // can still be picked, so it keeps the lens.
                    if (soldier.IsSeenByCamera && _detectionTime == 0) continue;
                    soldier.IsSeenByCamera = true;
                }
                subject = item.Target;
                _isDeadFriend = true;
                break;
            }
        // Enemies are scanned after friends and overwrite the subject, so a fully visible enemy
        // always wins over a dead friend and clears the dead-friend flag.
        foreach (Igi2DetectionItem item in l.Detection?.Enemies ?? [])
            if (item.IsFullVisible)
            {
                subject = item.Target;
                _isDeadFriend = false;
                break;
            }
        if (subject != null)
        {
            if (!ReferenceEquals(l.Target, subject))
            {
                l.Target = subject;
                // A new target restarts the countdown at DetectionShare × 90 ticks. The index is
                // the clamped difficulty, so Normal's share of 1 gives 90 ticks (3 s at 30
                // ticks/s), 2 gives 180, and 0.75 gives about 68.
                _detectionTime = X87Single.ToInt32((X87Single)DetectionShare[Math.Clamp((int)Difficulty, 0, 2)] * (X87Single)90.0);
            }
            // The countdown reaches zero and raises detection on the same tick. A target that
            // stays the same object keeps counting down rather than restarting.
            if (_detectionTime != 0) _detectionTime--;
            if (_detectionTime == 0) _isDetection = 1;
            Follow(TargetPoint(subject));
        }
        else
        {
            // With no subject the countdown is dropped. A target that reappears after the timeout
            // starts the full delay again.
            _detectionTime = 0;
            if (l.Target != null)
            {
                l.Target = null;
                // Losing the target holds the lens still for TrackTimeout ticks (60 ticks, 2 s)
                // before sweeping resumes.
                l.TrackTimeout = TrackTimeout;
            }
            if (l.TrackTimeout != 0) l.TrackTimeout--;
            if (l.TrackTimeout == 0) Sweep();
        }
        // Gamma is compared with its value at the start of the tick. The motor sound starts once
        // when the lens moves and is killed on the first tick it stands still.
        if (oldGamma == l.Gamma) l.MoveSound = Kill(l.MoveSound);
        else l.MoveSound ??= Sounds?.New("camera_move", l.Position);
    }

    /// <summary>The point a tracked target is followed by: its detection head position.</summary>
    private static Vector3d TargetPoint(IAiDetectable target)
        => target.DetectionInfo().Head;

    /// <summary>Turns the lens toward <paramref name="point"/> by at most <see cref="FollowStep"/>, within the rotate limits.</summary>
    private void Follow(Vector3d point)
    {
        Lens l = _lens;
        float[] frame = l.Frame;
        X87Single dx = (X87Single)point.X - (X87Single)l.Position.X;
        X87Single dy = (X87Single)point.Y - (X87Single)l.Position.Y;
        X87Single dz = (X87Single)point.Z - (X87Single)l.Position.Z;
        // These lines multiply the world offset by the transposed lens frame (columns 0/3/6 and
        // 1/4/7), which gives the target's x/y in lens space. CalcGamma then measures the yaw
        // error relative to where the lens points.
        X87Single x = (X87Single)frame[6] * dz + (X87Single)frame[3] * dy + (X87Single)frame[0] * dx;
        X87Single y = (X87Single)frame[7] * dz + (X87Single)frame[4] * dy + (X87Single)frame[1] * dx;
        float delta = Igi2Pose.CalcGamma(x.Value, y.Value);
        // Inside the five-degree deadband the lens holds still, which keeps it from jittering on a
        // centred target.
        if (Math.Abs(delta) <= FollowDeadband) return;
        // The yaw error is clamped to ±FollowStep (0.75° per tick, about 22.5°/s) before being
        // added to gamma. A 30° error therefore takes roughly 34 ticks to close to within the
        // deadband.
        float heading = ((X87Single)(delta < -FollowStep ? -FollowStep : delta > FollowStep ? FollowStep : delta) + (X87Single)l.Gamma).F;
        // Limits are symmetric about the authored heading: left is negative, right positive. With
        // 45/45 the lens may turn from -0.785 to +0.785 rad.
        float low = ((X87Single)(double)-RotateLeft * (X87Single)DegreesToRadians).F;
        float high = ((X87Single)(double)RotateRight * (X87Single)DegreesToRadians).F;
        l.Gamma = low > heading ? low : high < heading ? high : heading;
    }

    /// <summary>Sweeps between the two rotate limits at <see cref="RotateSpeed"/>, pausing <see cref="GammaDelay"/> seconds at each end.</summary>
    private void Sweep()
    {
        Lens l = _lens;
        // A fresh sweep always heads first to the right limit.
        if (l.RotateDirection == 0)
        {
            l.RotateDirection = 1;
            l.IdealGamma = ((X87Single)(double)RotateRight * (X87Single)DegreesToRadians).F;
        }
        if (l.GammaDelay != 0)
        {
            l.GammaDelay--;
            return;
        }
        // The per-tick step is speed × deg→rad ÷ 30. The default 45°/s gives 1.5° (0.02618 rad)
        // per tick, so the full 90° span takes 60 ticks.
        X87Single step = (X87Single)(double)RotateSpeed * (X87Single)DegreesToRadians * (X87Single)TickSeconds;
        if (l.Gamma < l.IdealGamma)
        {
            float next = (step + (X87Single)l.Gamma).F;
            l.Gamma = next > l.IdealGamma ? l.IdealGamma : next;
        }
        else if (l.Gamma > l.IdealGamma)
        {
            float next = ((X87Single)l.Gamma - step).F;
            l.Gamma = next < l.IdealGamma ? l.IdealGamma : next;
        }
        // Exact equality is reliable because both branches clamp onto IdealGamma rather than
        // stepping past it.
        if (l.Gamma == l.IdealGamma)
        {
            // The pause is GammaDelay × 30 ticks. The default 1 s pauses 30 ticks at each end, and
            // 0 reverses immediately.
            l.GammaDelay = X87Single.ToInt32((X87Single)GammaDelay * (X87Single)30.0);
            // Having just arrived while heading left (-1), the next target is the right limit, and
            // the reverse. The direction and target always flip together.
            bool right = l.RotateDirection == -1;
            l.RotateDirection = right ? 1 : -1;
            l.IdealGamma = ((X87Single)(double)(right ? RotateRight : -RotateLeft) * (X87Single)DegreesToRadians).F;
        }
    }

    /// <summary>The search/detection beeps: the search beep plays while the detection countdown runs; the detection beep starts once per detection, picking the enemy or dead-friend sample.</summary>
    private void PlayDetectionSound()
    {
        Lens l = _lens;
        // A finished search beep is dropped so that the ??= below can start it again while the
        // countdown continues.
        if (l.SearchSound is { IsAlive: false }) l.SearchSound = null;
        if (_detectionTime != 0)
        {
            // Detection flag bit 0x02 is set only while the countdown runs and cleared otherwise.
            if (l.Detection is { } searching) searching.Flags |= 0x02;
            l.SearchSound ??= Sounds?.New("camera_beep_s", l.Position);
        }
        else
        {
            if (l.Detection is { } settled) settled.Flags &= ~0x02;
            l.SearchSound = Kill(l.SearchSound);
        }
        if (_isDetection != 0)
        {
            // The detection beep starts once per continuous detection. HasDetectionSound is
            // cleared on the first non-detection tick, so the next detection beeps again.
            if (!l.HasDetectionSound) { l.DetectionSound = Sounds?.New(_isDeadFriend ? "camera_beep_al" : "camera_beep_l", l.Position); l.HasDetectionSound = true; }
        }
        else { l.DetectionSound = Kill(l.DetectionSound); l.HasDetectionSound = false; }
    }

    /// <summary>Stops and frees a sound.</summary>
    private static Igi2Sound? Kill(Igi2Sound? sound)
    {
        sound?.Delete();
        return null;
    }

    /// <summary>Packs a human target's orientation matrix elements pairwise into the bits of three doubles; other targets give the zero vector.</summary>
    private static Vector3d OrientationAsPosition(IAiDetectable target)
        => target is Igi2Human human
            ? new Vector3d(
                BitConverter.Int64BitsToDouble((long)BitConverter.SingleToInt32Bits(human.Orientation.M12) << 32 | (uint)BitConverter.SingleToInt32Bits(human.Orientation.M11)),
                BitConverter.Int64BitsToDouble((long)BitConverter.SingleToInt32Bits(human.Orientation.M21) << 32 | (uint)BitConverter.SingleToInt32Bits(human.Orientation.M13)),
                BitConverter.Int64BitsToDouble((long)BitConverter.SingleToInt32Bits(human.Orientation.M23) << 32 | (uint)BitConverter.SingleToInt32Bits(human.Orientation.M22)))
            : default;

    /// <summary>Lets scripts observe the runtime detection/hit state.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // The last argument is the stored width in bytes, matching the byte and int fields.
        variables.BindInt(this, "isDetection", () => _isDetection, value => _isDetection = (byte)value, 1);
        variables.BindInt(this, "isLastDetection", () => _isLastDetection, value => _isLastDetection = (byte)value, 1);
        variables.BindInt(this, "nDetectionTime", () => _detectionTime, value => _detectionTime = value, 4);
        variables.BindInt(this, "isExploded", () => _isDestroyed, value => _isDestroyed = (byte)value, 1);
    }

    /// <summary>Builds the lens pose and view.</summary>
    protected override void OnParsed() => Prepare();
    /// <summary>Picks up the model, sound and explosion services from the level.</summary>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        if (services.TryGet<Func<string, MefModel?>>(out Func<string, MefModel?>? models)) Models = models;
        if (services.TryGet<Igi2Sounds>(out Igi2Sounds? sounds)) Sounds = sounds;
        if (services.TryGet<Igi2ExplosionWorld>(out Igi2ExplosionWorld? explosions)) Explosions = explosions;
    }

    /// <summary>The script parameter order.</summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Holder Position", ScriptParamType.Real64x3),
        new("Holder Gamma", ScriptParamType.Angle),
        new("Holder Model", ScriptParamType.VarString),
        new("Camera Visible on Computer", ScriptParamType.Bool8),
        new("Camera Alpha", ScriptParamType.Angle),
        new("Camera Gamma", ScriptParamType.Angle),
        new("Camera Model", ScriptParamType.VarString),
        new("Camera Destroyed Model", ScriptParamType.VarString),
        new("Rotate Gamma Left(d)", ScriptParamType.Int16),
        new("Rotate Gamma Right(d)", ScriptParamType.Int16),
        new("Rotate Gamma Speed (d/s)", ScriptParamType.Int16),
        new("Gamma Delay (s)", ScriptParamType.Real32),
        new("Viewcone Alpha (d)", ScriptParamType.Int16),
        new("Viewcone Gamma (d)", ScriptParamType.Int16),
        new("Viewcone length (m)", ScriptParamType.Real32),
        new("On Expression", ScriptParamType.LevelExpression),
        new("Max damage factor", ScriptParamType.Real32),
    ];

    /// <summary>
    /// Reads the mission file's parameters, in the order of
    /// <see cref="GeneratedScriptParameters"/>.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The read order must match GeneratedScriptParameters and the mission file layout.
        HolderPosition = reader.ReadReal64x3();
        HolderGamma = reader.ReadReal32();
        HolderModel = reader.ReadString();
        IsVisibleOnComputer = reader.ReadBool8();
        CameraAlpha = reader.ReadReal32();
        CameraGamma = reader.ReadReal32();
        CameraModel = reader.ReadString();
        CameraDestroyedModel = reader.ReadString();
        RotateLeft = reader.ReadInt16();
        RotateRight = reader.ReadInt16();
        RotateSpeed = reader.ReadInt16();
        GammaDelay = reader.ReadReal32();
        ViewconeAlpha = reader.ReadInt16();
        ViewconeGamma = reader.ReadInt16();
        ViewconeLength = reader.ReadReal32();
        OnScript = reader.ReadString();
        MaxDamageFactor = reader.ReadReal32();
    }

    /// <summary>Reads one script parameter by name, falling back to the base task.</summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        value = name switch
        {
            "Holder Position" => HolderPosition,
            "Holder Gamma" => HolderGamma,
            "Holder Model" => HolderModel,
            "Camera Visible on Computer" => IsVisibleOnComputer,
            "Camera Alpha" => CameraAlpha,
            "Camera Gamma" => CameraGamma,
            "Camera Model" => CameraModel,
            "Camera Destroyed Model" => CameraDestroyedModel,
            "Rotate Gamma Left(d)" => RotateLeft,
            "Rotate Gamma Right(d)" => RotateRight,
            "Rotate Gamma Speed (d/s)" => RotateSpeed,
            "Gamma Delay (s)" => GammaDelay,
            "Viewcone Alpha (d)" => ViewconeAlpha,
            "Viewcone Gamma (d)" => ViewconeGamma,
            "Viewcone length (m)" => ViewconeLength,
            "On Expression" => OnScript,
            "Max damage factor" => MaxDamageFactor,
            _ => null!,
        };
        // A name missing here gives null and falls through to the base task.
        return value is not null || base.TryGetScriptValue(name, out value);
    }

    /// <summary>Updates one script parameter; a value of the wrong type is refused.</summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Holder Position":
                // A pattern mismatch, including a boxed int for a short parameter, refuses the
                // set.
                if (value is not Vector3d holderPosition) return false;
                HolderPosition = holderPosition;
                return true;
            case "Holder Gamma":
                if (value is not float holderGamma) return false;
                HolderGamma = holderGamma;
                return true;
            case "Holder Model":
                if (value is not string holderModel) return false;
                HolderModel = holderModel;
                return true;
            case "Camera Visible on Computer":
                if (value is not bool isVisible) return false;
                IsVisibleOnComputer = isVisible;
                return true;
            case "Camera Alpha":
                if (value is not float cameraAlpha) return false;
                CameraAlpha = cameraAlpha;
                return true;
            case "Camera Gamma":
                if (value is not float cameraGamma) return false;
                CameraGamma = cameraGamma;
                return true;
            case "Camera Model":
                if (value is not string cameraModel) return false;
                CameraModel = cameraModel;
                return true;
            case "Camera Destroyed Model":
                if (value is not string destroyedModel) return false;
                CameraDestroyedModel = destroyedModel;
                return true;
            case "Rotate Gamma Left(d)":
                if (value is not short rotateLeft) return false;
                RotateLeft = rotateLeft;
                return true;
            case "Rotate Gamma Right(d)":
                if (value is not short rotateRight) return false;
                RotateRight = rotateRight;
                return true;
            case "Rotate Gamma Speed (d/s)":
                if (value is not short rotateSpeed) return false;
                RotateSpeed = rotateSpeed;
                return true;
            case "Gamma Delay (s)":
                if (value is not float gammaDelay) return false;
                GammaDelay = gammaDelay;
                return true;
            case "Viewcone Alpha (d)":
                if (value is not short viewconeAlpha) return false;
                ViewconeAlpha = viewconeAlpha;
                return true;
            case "Viewcone Gamma (d)":
                if (value is not short viewconeGamma) return false;
                ViewconeGamma = viewconeGamma;
                return true;
            case "Viewcone length (m)":
                if (value is not float viewconeLength) return false;
                ViewconeLength = viewconeLength;
                return true;
            case "On Expression":
                if (value is not string onScript) return false;
                OnScript = onScript;
                return true;
            case "Max damage factor":
                if (value is not float maxDamageFactor) return false;
                MaxDamageFactor = maxDamageFactor;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>Applies a weapon hit's damage and credits an accuracy-scored shooter.</summary>
    public void WeaponHit(in Igi2WeaponHit hit)
    {
        BulletDamage(hit.Damage);
        if (hit.Shooter is Igi2Human shooter && hit.AmmoType?.UsedForAccuracyScore == true)
            shooter.HitByYou(this);
    }

    /// <summary>Accumulates <paramref name="damage"/> on the lens; reaching the maximum marks it for destruction.</summary>
    public void BulletDamage(float damage)
    {
        // Damage after destruction is ignored, so the explosion and model swap happen only once.
        if (_isDestroyed != 0) return;
        _lens.Damage = ((X87Single)damage + (X87Single)_lens.Damage).F;
        // Reaching the maximum exactly also counts. The default 0.5 is hit by two 0.25 hits.
        // Destruction itself waits for the next RunLens.
        if (_lens.Damage >= _lens.MaxDamage) _lens.IsExplode = true;
    }

    /// <summary>Applies explosion damage using the owned solid's bounding radius (or the lens model's bound); reaching the maximum marks the lens for destruction.</summary>
    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        if (_isDestroyed != 0) return;
        // The radius is taken from the first lens-following solid, then the lens model's marker
        // bound, then 1.
        float radius = _solids.FirstOrDefault(s => s.Owner is Igi2CollisionOwner o && o.Depth > 0)?.BoundingRadius
            ?? Models?.Invoke(CameraModel)?.NativeMarkerBound ?? 1f;
        _lens.Damage = (hit.Resolve(_lens.Position, radius, this) + (X87Single)_lens.Damage).F;
        if (_lens.Damage >= _lens.MaxDamage) _lens.IsExplode = true;
    }

    /// <summary>Reads the holder placement and lens configuration values.</summary>
    public bool TryGetValue(string name, out object? value) => (value = name switch
    {
        "Holder Position" => HolderPosition,
        "Holder Gamma" => HolderGamma,
        "Holder Model" => HolderModel,
        "Camera Alpha" => CameraAlpha,
        "Camera Gamma" => CameraGamma,
        "Camera Model" => CameraModel,
        "Camera Destroyed Model" => CameraDestroyedModel,
        _ => null,
    }) != null;

    /// <summary>Wraps <paramref name="angle"/> into `-pi..pi` by whole turns.</summary>
    public static float LimitAngle(float angle)
    {
        // 0.15915494 is 1/(2π), so this counts whole turns. For example, 7 rad gives 1 turn and
        // wraps to about 0.717 rad.
        int turns = X87Single.ToInt32((X87Single)angle * (X87Single)0.15915494f);
        X87Single wrapped = (X87Single)angle - (X87Single)(double)turns * (X87Single)6.2831855f;
        // The turn count can land one turn off near odd multiples of π, so these two checks pull
        // the result back inside -π..π.
        if (wrapped.Value < (float)-Math.PI) return (wrapped + (X87Single)6.2831855f).F;
        return wrapped.Value < (float)Math.PI ? wrapped.F : (wrapped - (X87Single)6.2831855f).F;
    }
}
