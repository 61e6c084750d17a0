using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Vehicles;

/// <summary>
/// <c>Igi2ObjCarTask</c> (task type <c>"Car"</c>).
/// The playable vehicles IGI-2 scatters across a level — cars, jeeps, trucks.
/// <para>
/// <b>Body.</b> The chassis is a physics object built from the matching
/// <c>PhysicsObjectTypes</c> record, whose parameters parse into a
/// <see cref="CarTypeDefinition"/>; every driven frame adds the suspension, wheel,
/// friction and wing forces before the body steps.
/// </para>
/// <para>
/// <b>Wheels and gun.</b> The model's <c>Wheel</c> attachments are the wheels; the first
/// <c>AIStationaryGun</c> attachment mounts an auto-aiming gun.
/// </para>
/// <para>
/// <b>Canned behaviour.</b> The <c>Open door</c>, <c>Can fire</c> and <c>Play sound</c>
/// expressions drive <c>Igi2ObjCarTask::Run</c>'s three side effects: the doors swing
/// (<see cref="Igi2CarDoor"/>), the view cone is run against the scene-wide detection world,
/// and the type's <c>EngineSound</c> is looped.
/// </para>
/// </summary>
public sealed class Igi2CarTask : Igi2Task, IIgi2PlacedTask, IIgi2Mover, IIgi2PartMover,
    IIgi2ExplosionTarget, FentaTec.Game.Weapons.IExplosionHitTarget, IIgi2Destructible, IIgi2AnimTarget, ISavedState
{
    /// <summary><c>'CAR'</c>.</summary>
    public const string TypeName = "Car";

    /// <summary>The model attachment type of a wheel.</summary>
    public const string WheelType = "Wheel";

    /// <summary>The collision-group mask a car body collides under (0x98000000).</summary>
    public const uint CarCollisionGroups = 2_550_136_832u;

    /// <summary>The channel value that carries no command.</summary>
    public const float HoldChannel = -1f;

    /// <summary><c>Igi2ObjCarTask_Destructor</c>'s destroyed-debris model.</summary>
    public const string FragmentModel = "1009_01_1";

    /// <summary><c>Igi2ObjCarTask_Destructor</c>'s blast sound index.</summary>
    public const string ExplosionSound = "explo_03_l";

    /// <summary>The gravity the body steps under.</summary>
    public const float Gravity = 44.600887f;

    /// <summary>The body's linear air resistance.</summary>
    public const float AirResistance = 0.97f;

    /// <summary>The body's spin resistance.</summary>
    public const float SpinResistance = 0.9f;

    /// <summary>The wing drag coefficient.</summary>
    public const float WingCoefficient = 0.000327f;

    /// <summary>How far above a wheel's contact point the suspension ray starts.</summary>
    public const double SuspensionReach = 4096d;

    /// <summary>How far below the spring's travel the suspension ray reaches.</summary>
    public const double SuspensionDrop = 2048d;

    /// <summary>The lift of a wheel's force point above its contact point.</summary>
    public const float ContactLift = 1638.4f;

    /// <summary>The script-parameter schema, in documented binary field order.</summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Original Thrust", ScriptParamType.Real32),
        new("Speed", ScriptParamType.Real32x3),
        new("Model", ScriptParamType.VarString),
        new("Collision detection", ScriptParamType.Bool8),
        new("Force Z", ScriptParamType.Bool8),
        new("Open door", ScriptParamType.LevelExpression),
        new("Can fire", ScriptParamType.LevelExpression),
        new("Play sound", ScriptParamType.LevelExpression),
        new("ViewCone Alpha (degrees)", ScriptParamType.Angle),
        new("ViewCone Gamma (degrees)", ScriptParamType.Angle),
        new("ViewCone Length (meter)", ScriptParamType.Real32),
        new("Barrel model", ScriptParamType.VarString),
        new("Rotationsound", ScriptParamType.VarString),
        new("Min Alpha (deg)", ScriptParamType.Real32),
        new("Max Alpha (deg)", ScriptParamType.Real32),
        new("Max Gamma (deg)", ScriptParamType.Real32),
        new("Ammo", ScriptParamType.Int32),
        new("Alpha speed (deg/sec)", ScriptParamType.Real32),
        new("Gamma speed (deg/sec)", ScriptParamType.Real32),
        new("Beta speed (deg/sec)", ScriptParamType.Real32),
        new("Accuracy", ScriptParamType.Real32),
        new("WeaponID", ScriptParamType.VarString),
    ];

    private readonly Igi2CarWheel[] _wheels = new Igi2CarWheel[16];
    private readonly Dictionary<WorldPlacement, Igi2CarWheel?> _wheelPlacements = new(ReferenceEqualityComparer.Instance);
    private readonly WorldLineTrace _suspension = new(16);
    private readonly int[] _suspensionWheels = new int[16];

    private CarTypeDefinition? _type;
    private PhysicsObjectType? _physicsType;
    private Igi2PhysicsObject? _body;
    private Igi2PhysicsWorld? _physicsWorld;
    private MefModel? _model;
    private Igi2Pose? _built;
    private MefAttachment? _gunAttachment;
    private LevelExpression? _playSound;
    private LevelExpression? _openDoor;
    private LevelExpression? _canFire;
    private Igi2Sound? _engineSound;
    private Igi2AiDetection? _detection;
    private Igi2DetectionWorld? _detectionWorld;
    private Vector3d _lastPosition;
    private float[] _lastOrientation = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();
    private IReadOnlyList<Igi2DeathZone> _deathZones = Array.Empty<Igi2DeathZone>();
    private IReadOnlyList<Igi2CarDoor> _doors = Array.Empty<Igi2CarDoor>();
    private int _engineWheels;
    private int _attachedWheels;
    private int _movedTick = int.MinValue;
    private int _runTick = -1;
    private int _ticksToDie = -1;
    private bool _isExplode;
    private bool _isFire;
    private byte _isExploded;
    private bool _isWeaponSystemsRun;

    public Igi2CarTask()
    {
        for (int i = 0; i < _wheels.Length; i++)
            _wheels[i] = new Igi2CarWheel();
    }

    /// <summary><c>+0x5c</c> model name (nul-terminated 0x4c bytes).</summary>
    [ScriptParam(ScriptParamType.VarString, "Model")]
    public string Model { get; set; } = string.Empty;

    /// <summary><c>+0xe4</c> collision detection ON/OFF.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Collision detection")]
    public bool CollisionDetection { get; set; } = true;

    /// <summary><c>+0x100</c> Open door (nul-terminated 0x40 bytes).</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Open door")]
    public string OpenDoorExpression { get; set; } = string.Empty;

    /// <summary><c>+0x140</c> Can fire.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Can fire")]
    public string CanFireExpression { get; set; } = string.Empty;

    /// <summary><c>+0x180</c> Play sound.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Play sound")]
    public string PlaySoundExpression { get; set; } = string.Empty;

    /// <summary><c>+0x1c0</c> ViewCone ALPHA.</summary>
    [ScriptParam(ScriptParamType.Angle, "ViewCone Alpha (degrees)")]
    public float ViewconeAlpha { get; set; } = 90f;

    /// <summary><c>+0x1c4</c> ViewCone GAMMA.</summary>
    [ScriptParam(ScriptParamType.Angle, "ViewCone Gamma (degrees)")]
    public float ViewconeGamma { get; set; } = 90f;

    /// <summary><c>+0x1c8</c> ViewCone LENGTH.</summary>
    [ScriptParam(ScriptParamType.Real32, "ViewCone Length (meter)")]
    public float ViewconeLength { get; set; } = 50f;

    /// <summary><c>+0x1cc</c> Barrel model, a bounded 0x4c-byte string.</summary>
    [ScriptParam(ScriptParamType.VarString, "Barrel model")]
    public string BarrelModel { get; set; } = "661_04_1";

    /// <summary><c>+0x208</c> Rotationsound, a bounded 0x4c-byte string.</summary>
    [ScriptParam(ScriptParamType.VarString, "Rotationsound")]
    public string RotationSound { get; set; } = string.Empty;

    /// <summary><c>+0x244</c> Min ALPHA in degrees.</summary>
    [ScriptParam(ScriptParamType.Real32, "Min Alpha (deg)")]
    public float MinAlpha { get; set; }

    /// <summary><c>+0x248</c> Max ALPHA in degrees.</summary>
    [ScriptParam(ScriptParamType.Real32, "Max Alpha (deg)")]
    public float MaxAlpha { get; set; } = 90f;

    /// <summary><c>+0x24c</c> Max GAMMA in degrees.</summary>
    [ScriptParam(ScriptParamType.Real32, "Max Gamma (deg)")]
    public float MaxGamma { get; set; } = 360f;

    /// <summary><c>+0x250</c> Ammo.</summary>
    [ScriptParam(ScriptParamType.Int32, "Ammo")]
    public int Ammo { get; set; } = 10000;

    /// <summary><c>+0x254</c> Alpha speed (deg/sec).</summary>
    [ScriptParam(ScriptParamType.Real32, "Alpha speed (deg/sec)")]
    public float AlphaSpeed { get; set; } = 90f;

    /// <summary><c>+0x258</c> Gamma speed (deg/sec).</summary>
    [ScriptParam(ScriptParamType.Real32, "Gamma speed (deg/sec)")]
    public float GammaSpeed { get; set; } = 360f;

    /// <summary><c>+0x25c</c> Beta speed.</summary>
    [ScriptParam(ScriptParamType.Real32, "Beta speed (deg/sec)")]
    public float BetaSpeed { get; set; } = 1000f;

    /// <summary><c>+0x260</c> Accuracy.</summary>
    [ScriptParam(ScriptParamType.Real32, "Accuracy")]
    public float Accuracy { get; set; } = 0.3f;

    /// <summary><c>+0x264</c> WeaponID.</summary>
    [ScriptParam(ScriptParamType.VarString, "WeaponID")]
    public string WeaponId { get; set; } = "WEAPON_ID_M2HB";

    /// <summary>The detection view, re-aimed every run while the car may fire.</summary>
    public Igi2DetectionView View { get; } = new();

    /// <inheritdoc/>
    public IReadOnlyList<float> SoundChannels { get; } = new float[3];

    /// <summary>
    /// The humans standing around for the AI to pick a target from — they are what the car
    /// aims at (<see cref="Igi2AiDetection"/>'s <c>Igi2ObjHumanAITask::TopDetection</c>).
    /// FentaTec-assembled: the game wires the level's humans here directly.
    /// </summary>
    public IReadOnlyList<Igi2Human> Humans { get; set; } = Array.Empty<Igi2Human>();

    /// <summary>The authored origin.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The authored orientation.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The thrust the car starts and resets with.</summary>
    [ScriptParam(ScriptParamType.Real32, "Original Thrust")]
    public float OriginalThrust { get; set; }

    /// <summary>The car script <c>Speed</c> triple: X, Y, Z.</summary>
    [ScriptParam(ScriptParamType.Real32x3, "Speed")]
    public Vector3f Speed { get; set; }

    /// <summary><c>+0x24e</c> force Z.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Force Z")]
    public bool ForceZ { get; set; }

    /// <summary>The workshop's <c>CarType</c> file.</summary>
    public CarTypeDefinition? CarType => _type;

    /// <summary>The task's own body — a <see cref="Igi2PhysicsObject"/> running against its type's forces.</summary>
    public Igi2PhysicsObject? Body => _body;

    /// <summary>The attached wheels, in attachment order.</summary>
    public IReadOnlyList<Igi2CarWheel> Wheels => _type is null ? [] : _wheels.AsSpan(0, _type.Wheels.Count).ToArray();

    /// <summary><c>Igi2ObjCarTask::AttachedWheelNum</c>.</summary>
    public int AttachedWheels => _attachedWheels;

    /// <summary>The vehicle's auto-aiming gun, mounted on its attachment before each run.</summary>
    public Igi2AiStationaryGun? Gun { get; private set; }

    /// <summary>Owned by the shared detection world while <see cref="IsFire"/> is armed.</summary>
    public Igi2AiDetection? Detection => _detection;

    /// <summary>Whether the <c>Can fire</c> expression held on the last run.</summary>
    public bool IsFire => _isFire;

    /// <summary><c>+0x19c</c>.</summary>
    public bool IsDoorOpen { get; private set; }

    /// <summary><c>+0x1f4</c>.</summary>
    public bool IsExploding => _isExplode;

    /// <summary><c>+0x1f8</c>.</summary>
    public bool IsExploded => _isExploded != 0;

    /// <summary><c>Igi2ObjCarTask::IsDestroyed</c> reads the same byte.</summary>
    public bool IsDestroyed => _isExploded != 0;

    /// <summary>The engine thrust actually being applied after eased convergence.</summary>
    public float RealThrust { get; private set; }

    /// <summary><c>+0x134</c>.</summary>
    public float RealDeltaGamma { get; private set; }

    /// <summary><c>+0x128</c>.</summary>
    public float IdealThrust { get; private set; }

    /// <summary><c>+0x12c</c>.</summary>
    public float IdealDeltaGamma { get; private set; }

    /// <summary><c>+0x140</c>, channel-three BREAK.</summary>
    public bool IsBreak { get; private set; }

    /// <summary>The flow's model cache — attachments are resolved against it.</summary>
    public Func<string, MefModel?>? Models { get; set; }

    /// <summary>The flow name file's name → task type table, for the attachment types.</summary>
    public Igi2MagicObjTypes? Magic { get; set; }

    /// <summary>The flow's sound emitters.</summary>
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>
    /// The model's <c>DEZ</c> attachments — the <c>DEZ</c> type's zones
    /// (<c>MEPHisObject::AttachObject</c> with type 6, <c>0x004213c9</c> and its
    /// <c>DetectHitZoneObjDestroy</c> handler), resolved at <see cref="Prepare"/>.
    /// </summary>
    public IReadOnlyList<Igi2DeathZone> DeathZones => _deathZones;

    /// <summary>The model's <c>DOR</c> attachments, resolved at <see cref="Prepare"/>.</summary>
    public IReadOnlyList<Igi2CarDoor> Doors => _doors;

    /// <summary>The flow's explosion emitter — an exploding car throws fragments.</summary>
    public Igi2ExplosionWorld? Explosions { get; set; }

    /// <summary>The authored pose the flow places the body and its geometry at.</summary>
    public Igi2Pose Built => _built ?? Igi2Pose.FromAngles(Position, Orientation);

    /// <summary>
    /// The pose every consumer reads — the body's settled position once the task runs,
    /// which writes back into the C <c>ModelObj</c>.
    /// </summary>
    public Vector3d CurrentPosition => _body?.Position ?? Position;

    /// <inheritdoc/>
    public IReadOnlyList<float> CurrentOrientation => _body?.Orientation ?? Built.ToArray();

    /// <summary><c>LastPosition</c>: the position before the last body step.</summary>
    public Vector3d LastPosition => _body is not null ? _lastPosition : Position;

    /// <summary><c>LastOrientation</c>.</summary>
    public IReadOnlyList<float> LastOrientation => _body is not null ? _lastOrientation : Built.ToArray();

    /// <summary>The radius a blast tests the car's centre against — the model's own.</summary>
    public float Radius => _model?.NativeMarkerBound ?? 1f;

    /// <summary>
    /// Attach the type's attachments from its flow model and build the physics.
    /// <paramref name="models"/> resolves a condenser-file name to a model and may throw
    /// for a missing entry, exactly as its C++ counterpart does.
    /// </summary>
    public void Prepare(PhysicsObjectTypes types, Func<string, MefModel?> models, Igi2PhysicsWorld world, Igi2HumanWeapons? weapons,
        Igi2DetectionWorld? detection, IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(world);

        Models = models;
        _detectionWorld = detection;
        // Detection exists only when a detection world is given; otherwise firing runs with no
        // detection.
        _detection = detection is not null ? NewDetection(detection) : null;
        View.ConeAlpha = ViewconeAlpha * (double)0.017453292f;
        View.ConeGamma = ViewconeGamma * (double)0.017453292f;
        // The cone length is given in metres and scaled by 4096 to world units. Example: 50 m
        // gives 204800.
        View.ConeLength = (double)ViewconeLength * Math.Pow(2.0, 12.0);
        View.IsSecondaryViewUsed = false;
        _isExplode = false;
        _isExploded = 0;
        _isFire = false;
        _ticksToDie = -1;
        _model = models(Model);
        _built = Igi2Pose.FromAngles(Position, Orientation);
        int selfId = Id;
        // This world copy wraps the includes filter, so the suspension rays and the body skip this
        // car's own collision owner, matched by type name and level id.
        _physicsWorld = world with
        {
            Includes = owner => world.Includes?.Invoke(owner) != false
                && (owner is not Igi2CollisionOwner collision || collision.TypeName != TypeName || collision.LevelId != selfId),
        };

        _type = null;
        // A model with no physics type leaves _type null. The car then has no body, wheels or
        // forces, and Explode does nothing.
        _physicsType = types.TryFind(Model, out PhysicsObjectType? physicsType) ? physicsType : null;
        if (_physicsType is not null)
        {
            _type = CarTypeDefinition.Parse<X87Single>(_physicsType.Parameters);
            _engineWheels = _type.Wheels.Count(w => w.IsEngine);
        }

        // Attachment must follow the type parse, because whether wheels come from attachments
        // depends on IsWheelsAttachObject.
        AttachWheelsAndGun(types, weapons, models, random);

        _deathZones = _model is not null && Magic is { } zoneTypes
            ? Igi2DeathZone.Find(_model, zoneTypes, models, _solids)
            : [];
        _doors = _model is not null && Magic is { } doorTypes
            ? Igi2CarDoor.Find(_model, doorTypes, models, _solids)
            : [];

        // Reset runs last so the body is built after the wheels, solids and doors are known.
        Reset();
    }

    /// <summary>
    /// The workshop <c>Car::Datasrcload</c> permanently binds the geometry the flow's mesh
    /// pass gave the model's instance to this task, so a blast or an exploding vehicle
    /// changes <i>that</i> mesh.
    /// </summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
        => _solids = solids ?? throw new ArgumentNullException(nameof(solids));

    /// <summary>
    /// <c>Igi2ObjCarTask::Run</c>: once per flow tick, while the car is not exploded, the
    /// engine sound, doors, detection, children, wheels, death zones, gun and explosion.
    /// </summary>
    /// <remarks>
    /// The <c>canFire</c> segment is the analysis's 0x3e8-0x3f1 detection patch: whenever
    /// a car has an armed view cone it aims the detection view by its pose and runs it
    /// against the scene world. In the original that world is
    /// <c>__Igi2DetectionWorld::Instance</c>; here it is passed explicitly (never a
    /// singleton). FentaTec currently omits the original's max-object "damage" diagnostic box.
    /// </remarks>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Without a level flow the tick simply advances, so every call runs. With a flow, a second
        // call in the same tick does nothing.
        int runTick = level.LevelFlow?.Tick ?? _runTick + 1;
        if (runTick == _runTick)
            return;
        _runTick = runTick;

        // Once exploded, the car does nothing more, not even its sound or doors; Remove has
        // already stopped them.
        if (_isExploded != 0)
            return;

        RunEngineSound(level);

        _openDoor ??= Igi2LevelExpressions.Create(OpenDoorExpression, Name, level.Natives);
        if (!_openDoor.IsEmpty)
            IsDoorOpen = LevelExpression.Truncate(level.Evaluate(_openDoor)) != 0;

        RunDetection(level);
        level.RunChildren(this);
        RunWheels();
        foreach (var door in _doors)
            door.Run(IsDoorOpen);

        // DetectHitZoneObjDestroy's vehicle-position half: each zone is tested against the
        // moving body.
        if (_deathZones.Count > 0 && _body is { } body && !body.IsIdle())
        {
            var carPose = Igi2Pose.FromMatrix(body.Position, Rows(body.Orientation));

            foreach (var zone in _deathZones)
                zone.HitTest(carPose, body.Body.Velocity, Humans);
        }

        // Drive mounts the gun and sets this flag in the same tick. Without a driven frame the gun
        // is mounted here, so it always fires from the current pose.
        if (!_isWeaponSystemsRun)
            MountGun();

        Gun?.Run(_detection, runTick);
        // Cleared so the next tick mounts the gun again unless Drive runs first.
        _isWeaponSystemsRun = false;
        // Explode runs last so the gun and death zones act on this tick's pose before any removal.
        Explode();
    }

    /// <summary>
    /// Accept a local frame's brackets: <c>Igi2FlowProgram::Execute</c> leaves the
    /// channels in the annex, <c>Igi2ObjCarTask_MovingTask</c> hands the first four to
    /// <see cref="Drive"/>.
    /// </summary>
    public void UpdateAnimData(Igi2AnimUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update.Program);

        var channels = update.Program.Channels;
        // At most four channels are passed on: steer, thrust, an unused slot, and brake.
        var values = channels[..Math.Min(4, channels.Length)].ToArray();
        Drive(update.Time, values, update.FlowTick);

        // Igi2FlowProgram::ResetProgram: channels 1/2 restart at -1/-2 every reset.
        if (update.Time == 0)
        {
            update.Program.WriteChannel(1, HoldChannel);
            update.Program.WriteChannel(2, HoldChannel - 1f);
        }
    }

    /// <summary>
    /// <c>Igi2ObjCarTask_MovingTask</c>: takes the steering, thrust and brake channels;
    /// the first frame resets the car, every later one caches the last pose once per flow
    /// run, mounts the gun and steps the body.
    /// </summary>
    public void Drive(int time, IReadOnlyList<float> channels, int flowTick)
    {
        ArgumentNullException.ThrowIfNull(channels);

        // A thrust channel left at −1 keeps the last ideal thrust. Steering has no hold value and
        // falls back to 0.
        if (channels.Count > 1 && channels[1] != HoldChannel)
            IdealThrust = channels[1];

        IdealDeltaGamma = channels.Count > 0 ? channels[0] : 0f;
        // Any brake value other than −1 counts as braking, including 0.
        IsBreak = channels.Count > 3 && channels[3] != HoldChannel;

        // Frame 0 resets the car instead of stepping it, and the reset restores OriginalThrust
        // over the thrust just read.
        if (time == 0)
        {
            // ResetMetaTask re-syncs both toward the reset value.
            Reset();
            MountGun();
            return;
        }

        // Igi2FlowCore::GetCurrentFrameNumber: the bracket cache is refreshed only when
        // a new flow run begins.
        if (flowTick != _movedTick && _body is { } cached)
        {
            _movedTick = flowTick;
            _lastPosition = cached.Position;
            _lastOrientation = cached.Orientation.ToArray();
        }

        MountGun();
        _isWeaponSystemsRun = true;
        Move();
    }

    /// <summary>
    /// <c>Igi2ObjCarTask::ExplosionHit</c>: a car dies only to the rockets this engine
    /// knows — the <c>RPG</c> family, <c>WEAPON_ID_RPG7</c> and <c>WEAPON_ID_RPG18</c>.
    /// </summary>
    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        var weapon = hit.WeaponType;
        // Only rocket weapons whose id contains RPG7 or RPG18 count. Any other weapon, or a hit
        // with no weapon type, is ignored.
        if (weapon is null
            || (!weapon.WeaponId.Contains("WEAPON_ID_RPG7", StringComparison.Ordinal)
                && !weapon.WeaponId.Contains("WEAPON_ID_RPG18", StringComparison.Ordinal)))
        {
            return;
        }

        // Only a hit that resolves to a non-zero value arms the explosion; the car is removed some
        // ticks later in Explode.
        if (hit.Resolve(CurrentPosition, Radius, this).Value != 0.0)
            _isExplode = true;
    }

    /// <summary>
    /// <c>Igi2ObjCarTask_WhileHitZoneObjDestroy</c>, one DEZ's share: a destroyed zone is
    /// the same <c>IsExplode</c> a rocket hit is.
    /// </summary>
    public void HitZoneDestroyed() => _isExplode = true;

    /// <inheritdoc/>
    public bool TryMovePart(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        foreach (var door in _doors)
        {
            if (door.Model is not null && ReferenceEquals(placement.Model, door.Model) && placement.LevelId == Id)
            {
                var doorPose = door.Pose(Igi2Pose.FromMatrix(CurrentPosition, Rows(CurrentOrientation)));
                positionMetres = WorldScene.ToMetres(doorPose.Position);
                orientation = doorPose.ToMatrix();
                return true;
            }
        }

        if (WheelOf(placement) is { } wheel)
        {
            var (position, matrix) = WheelPose(wheel);
            positionMetres = position;
            orientation = matrix;
            return true;
        }

        if (Gun is { } gun)
            return gun.TryMovePart(placement, out positionMetres, out orientation);

        positionMetres = default;
        orientation = placement.Orientation;
        return false;
    }

    /// <summary>
    /// <c>Igi2ObjCarTask_UpdateWheels</c>: each attached wheel adds its spin to its roll,
    /// spins faster with the contact point's speed, and a steering wheel turns by its
    /// authored steering maximum scaled by the real steering ratio.
    /// </summary>
    internal void RunWheels()
    {
        if (_type is null || _body is null)
            return;

        // The attached count is capped by the type's wheel list, because _type.Wheels is indexed
        // by the same slot.
        int attached = Math.Min(_attachedWheels, _type.Wheels.Count);
        for (int w = 0; w < attached; w++)
        {
            var wheel = _wheels[w];
            if (wheel.Attachment is null)
                continue; // MEPHisObject::DetachObject ran

            var type = _type.Wheels[w];
            int cp = ContactPointOf(type);
            double spin = 0.0;
            // A wheel in contact spins from the ground speed at its contact point, so its spin
            // matches how fast it is rolling.
            if (cp < _body.ContactPoints.Count && _body.ContactPoints[cp].IsContact)
            {
                var velocity = _body.Body.PointVelocity(_body.ContactPoints[cp].LocalPosition);
                spin = Math.Sqrt((double)velocity.X * velocity.X + (double)velocity.Y * velocity.Y + (double)velocity.Z * velocity.Z);
            }
            else if (type.IsEngine && _engineWheels > 0)
            {
                // A driven wheel off the ground spins from the engine share alone, at 60% of its
                // thrust force.
                spin = RealThrust * Gravity * _type.Vehicle.MaxThrust / _engineWheels * (double)0.6f;
            }

            // The crawler scale also slows the drawn spin of the inner track.
            if (_type.IsCrawler && cp < _body.ContactPoints.Count)
                spin *= CrawlerScale(_body, cp);

            wheel.SpinRate = DrawnWheel.NextSpinRate(spin, wheel.Radius, wheel.SpinRate);

            if (type.IsSteering)
                wheel.Steer = -(type.MaxAngle * RealDeltaGamma * (double)0.017453292f);

            // The brake locks the wheel's drawn spin for this frame, after the steer has been set.
            if (IsBreak)
                wheel.SpinRate = 0.0;

            wheel.Roll -= wheel.SpinRate;
        }
    }

    /// <summary>
    /// <c>CarWheelType::ContactPoint</c>: what the wheel type authored, a negative one
    /// mapped to <c>-10 − ContactPoint</c>.
    /// </summary>
    private static int ContactPointOf(CarWheelTypeDefinition wheel)
        => wheel.ContactPoint >= 0 ? wheel.ContactPoint : -10 - wheel.ContactPoint;

    /// <summary>
    /// <c>Igi2ObjCarTask_GetModel_Wheel</c>: the wheel the caller's placement matches. A
    /// placement's wrapper still carries its attachment's instance name, so the attachment
    /// is found by that name — and where several attachments share it the nearest to the
    /// placement wins, which is the one the flow placed it at. Only this car's level id
    /// matches.
    /// </summary>
    private Igi2CarWheel? WheelOf(WorldPlacement placement)
    {
        if (placement.LevelId != Id || _attachedWheels == 0 || _built is null)
            return null;

        // The cache also stores null results, so a placement that matches no wheel is not searched
        // again.
        if (_wheelPlacements.TryGetValue(placement, out var cached))
            return cached;

        Igi2CarWheel? match = null;
        double best = double.MaxValue;
        var worldPosition = WorldScene.ToUnits(placement.Position);
        for (int w = 0; w < _attachedWheels; w++)
        {
            var wheel = _wheels[w];
            if (wheel.Attachment is not { } slot)
                continue;

            // Attachments are matched by instance name, ignoring case. Among several matches the
            // one nearest the placement's position in the built pose wins.
            if (!string.Equals(wheel.Model, placement.Instance.Name, StringComparison.OrdinalIgnoreCase))
                continue;

            double distance = (_built.Attach(slot).Position - worldPosition).Length;
            if (distance < best)
            {
                best = distance;
                match = wheel;
            }
        }

        _wheelPlacements[placement] = match;
        return match;
    }

    /// <summary>
    /// A wheel part's pose: its attachment slot composed with the drawn matrix rungs of
    /// <see cref="DrawnWheel.Rotation"/>, with a wheel on a contact point placed at that
    /// point's displaced height.
    /// </summary>
    private (Vector3d Position, Matrix3f Matrix) WheelPose(Igi2CarWheel wheel)
    {
        var pose = Igi2Pose.FromMatrix(CurrentPosition, Rows(CurrentOrientation)).Attach(wheel.Attachment!.Value);
        var origin = pose.Position;

        // The live orientation is always the right frame to drop the wheel onto.
        int slot = Array.IndexOf(_wheels, wheel);
        if (_type is { } type && _body is { } body && slot >= 0 && slot < type.Wheels.Count)
        {
            int cp = ContactPointOf(type.Wheels[slot]);
            if (cp < body.ContactPoints.Count)
            {
                var contact = body.ContactPoints[cp];
                var frame = contact.LocalPosition;
                // The wheel centre sits one radius above the displaced contact, plus the type's
                // lowering, which cancels what AdjustWheelContactPoints removed.
                double height = frame.Z + (double)contact.ZDisplacement + wheel.Radius + type.WheelContactLowering;
                var a = CurrentOrientation;
                origin = new Vector3d(
                    CurrentPosition.X + (double)a[0] * frame.X + (double)a[1] * frame.Y + a[2] * height,
                    CurrentPosition.Y + (double)a[3] * frame.X + (double)a[4] * frame.Y + a[5] * height,
                    CurrentPosition.Z + (double)a[6] * frame.X + (double)a[7] * frame.Y + a[8] * height);
            }
        }

        return (WorldScene.ToMetres(origin),
            pose.ToMatrix() * DrawnWheel.Rotation(wheel.Roll, wheel.Steer));
    }

    /// <summary>
    /// <c>Igi2ObjCarTask::Wreck</c>: the debris model and its lying-still transform, or
    /// nothing when the type has none on disk.
    /// </summary>
    public TitleWorldModel? Wreck()
    {
        // No wreck exists until the car has exploded, nor when the type's destroyed model is empty
        // or not found in the model cache.
        if (_isExploded == 0 || _type is not { DestroyedModel: { Length: > 0 } destroyedModel } car || Models?.Invoke(car.DestroyedModel) is null)
        {
            return null;
        }

        return new TitleWorldModel(
            car.DestroyedModel,
            CurrentPosition, // Igi2ObjRigidBodyState::GetPosition — the body as it stands
            Rows(CurrentOrientation));
    }

    /// <summary><c>Igi2ObjCarTask_ExportVars</c>.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // <c>Igi2ObjCarTask_ExportVars</c> exports the exploded flag as an int.
        variables.BindInt(this, "isExploded", () => _isExploded, value => _isExploded = (byte)value, 1);
    }

    /// <summary>A detection view with the car's ordinary reaction mask and this ObjCar's fixed self mask.</summary>
    private static Igi2AiDetection NewDetection(Igi2DetectionWorld world)
        => new(world, 1, 4, AiDetectableKind.Human, 4, 8);

    // ------------------------------------------------------------------ internals

    private static Matrix3f Rows(IReadOnlyList<float> m) => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);

    /// <summary>
    /// Igi2ObjCarTask_SetDataSource's wheel/gun walk. A type that does not attach its own
    /// objects (<c>CarType:Car ( 0 )</c>) counts each attached one inside
    /// <c>MEPHisObject::AttachObject</c>; for those types the count is the type's wheel
    /// list, which is all any of them declare.
    /// </summary>
    private void AttachWheelsAndGun(PhysicsObjectTypes types, Igi2HumanWeapons? weapons, Func<string, MefModel?> models, IgiRandom? random)
    {
        _attachedWheels = 0;
        _gunAttachment = null;
        Gun = null;
        foreach (var w in _wheels)
        {
            w.IsAttached = false;
            w.Attachment = null;
            w.Model = null;
            w.Radius = 0f;
            w.Roll = 0.0;
            w.SpinRate = 0.0;
            w.Steer = 0.0;
        }

        _wheelPlacements.Clear();

        if (_type is { } type && !type.IsWheelsAttachObject)
        {
            // For types that do not attach their own objects, every declared wheel counts as
            // attached even with no model attachment, so these wheels have springs but no drawn
            // part.
            _attachedWheels = _type.Wheels.Count;
            for (int w = 0; w < _type.Wheels.Count; w++)
                _wheels[w].IsAttached = true;
        }

        if (_model is null || Magic is not { } magic)
            return;

        foreach (var attachment in _model.Attachments)
        {
            var entry = magic.Find(attachment.Name);
            switch (entry?.TaskType)
            {
                // Wheel attachments fill slots in model order, up to the type's wheel count; any
                // beyond that are ignored.
                case WheelType when _type is { IsWheelsAttachObject: true } && _attachedWheels < _type.Wheels.Count:
                {
                    var wheel = _wheels[_attachedWheels];
                    wheel.IsAttached = true;
                    wheel.Attachment = attachment;
                    wheel.Model = entry.Model;
                    if (types.TryFind(wheel.Model, out var wheelType))
                        wheel.Radius = DrawnWheel.RadiusOf(wheelType);
                    _attachedWheels++;
                    break;
                }

                // Only the first gun attachment is used, and no gun is built without a weapons
                // table.
                case "AIStationaryGun" when Gun is null && weapons is not null:
                    _gunAttachment = attachment;
                    var parameters = new Igi2AiGunParameters(BarrelModel, RotationSound, MinAlpha, MaxAlpha, MaxGamma, AlphaSpeed, GammaSpeed, BetaSpeed, Accuracy, WeaponId);
                    Gun = new Igi2AiStationaryGun(parameters, entry.Model, weapons, models)
                    {
                        Sounds = Sounds,
                        Random = random ?? new IgiRandom(1u),
                        Holder = this,
                    };
                    break;
            }
        }
    }

    /// <summary>0x004bf510: mount the gun on its MEA attachment.</summary>
    private void MountGun()
    {
        if (Gun is { } gun && _gunAttachment is { } slot)
            gun.Mount(Igi2Pose.FromMatrix(CurrentPosition, Rows(CurrentOrientation)).Attach(slot));
    }

    /// <summary>The play-sound expression starts and stops one looped engine emitter.</summary>
    private void RunEngineSound(Igi2LevelRun level)
    {
        _playSound ??= Igi2LevelExpressions.Create(PlaySoundExpression, Name, level.Natives);
        // An empty play-sound expression counts as always true. A false result deletes the emitter
        // so it restarts fresh the next time it is true.
        if (!_playSound.IsEmpty && LevelExpression.Truncate(level.Evaluate(_playSound)) == 0)
        {
            _engineSound?.Delete();
            _engineSound = null;
            return;
        }

        _engineSound ??= _type is { EngineSound.Length: > 0 } kind
            ? Sounds?.New(kind.EngineSound!, CurrentPosition, () => CurrentPosition, null, () => SoundChannels)
            : null;
    }

    /// <summary>
    /// The car's 0x3e8-0x3f1 block: fire-condition evaluation and view-cone testing, then,
    /// once firing stops, a fresh detection in place of the armed one. FentaTec omits
    /// the original's first max-object diagnostic box.
    /// </summary>
    private void RunDetection(Igi2LevelRun level)
    {
        _canFire ??= Igi2LevelExpressions.Create(CanFireExpression, Name, level.Natives);
        // An empty can-fire expression leaves firing off and the detection untouched.
        if (_canFire.IsEmpty)
            return;

        bool wasFiring = _isFire;
        _isFire = LevelExpression.Truncate(level.Evaluate(_canFire)) != 0;
        if (_isFire)
        {
            // Once the gun is mounted, the cone aims down the barrel; otherwise it falls back to
            // the car's pose.
            if (Gun is { IsMounted: true } gun)
            {
                View.Position = gun.Muzzle;
                View.Orientation = gun.BarrelFrame.ToArray();
            }
            else
            {
                View.Position = CurrentPosition;
                View.Orientation = CurrentOrientation.ToArray();
            }

            View.IsSecondaryViewUsed = false;
            _detection?.Run(View, source: null, 1);
            return;
        }

        // Only the transition from firing to not firing swaps in a fresh detection, so targets
        // found while armed do not carry over.
        if (wasFiring && _detectionWorld is { } world)
        {
            _detection?.Clear();
            _detection = NewDetection(world);
        }
    }

    /// <summary>The <c>IsExplode</c> branch of <c>Igi2ObjCarTask::Run</c>.</summary>
    private void Explode()
    {
        if (!_isExplode || _type is not { } type)
            return;

        float radius = Radius;
        // −1 means not yet detonated. The blast fires once, and then the countdown runs one tick
        // per Run.
        if (_ticksToDie == -1)
        {
            if (type.ExplodeVertices.Count == 0)
            {
                // Igi2ExplosionWorld::NewExplosion: a point blast at the body's position,
                // radius 0.25·r, damage 0.05·r, physics 0.005·r.
                Explosions?.New(CurrentPosition, 1, 0, 1f,
                    ((X87Single)radius * (X87Single)0.25).F,
                    ((X87Single)radius * (X87Single)0.05f).F,
                    ((X87Single)radius * (X87Single)0.005f).F,
                    3, 1, null, FragmentModel, ExplosionSound, 20, 1026, 307200f, null, null, Igi2ExplosionFalloff.Linear);
                // A point blast removes the car 10 ticks later; vertex blasts take 30.
                _ticksToDie = 10;
            }
            else
            {
                var orientation = CurrentOrientation.ToArray();
                foreach (int vertex in type.ExplodeVertices)
                {
                    // Each vertex blast picks a random drawing model below 30. Without an emitter
                    // the index stays 0 and no blast is made.
                    int drawingModel = Explosions is { } emitter ? (int)emitter.Random.NextBounded(30u) : 0;
                    // The model is non-null here because ExplodeVertices came from a type that was
                    // matched to the model.
                    var position = Igi2MagicVertex.Position(_model!, vertex, orientation, CurrentPosition);
                    Explosions?.New(position, 1, drawingModel, 3f, 24576f, 6144f, 6144f,
                        3, 2, null, FragmentModel, ExplosionSound, 20, 1026, 307200f, null, null, Igi2ExplosionFalloff.Linear);
                }

                _ticksToDie = 30;
            }
        }
        else if (--_ticksToDie == 0)
        {
            Remove();
            _isExploded = 1;
        }
    }

    /// <summary>
    /// <c>Igi2ObjCarTask::Remove</c> — the engine sound stopped, the gun's sound stopped
    /// and the gun dropped, and the solids turned off
    /// (<c>Igi2RigidObject::ChangeModel(…, 0)</c>).
    /// </summary>
    private void Remove()
    {
        _engineSound?.Delete();
        _engineSound = null;

        Gun?.StopSound();
        Gun = null;

        foreach (var solid in _solids)
            solid.ChangeModel([], 0f);
    }

    /// <summary>
    /// <c>Igi2ObjCarTask::Reset</c>: the body at the authored transform, at rest, through
    /// the type's forces, colliding under the car's collision groups.
    /// </summary>
    private void Reset()
    {
        var built = Built;
        // The body is cleared first, so a missing physics type leaves no stale body from an
        // earlier Prepare.
        _body = null;

        if (_physicsType is { } type)
        {
            var body = new Igi2PhysicsObject(type, _model!, built.Position, Vector3f.One)
            {
                CollisionGroups = CarCollisionGroups,
                IsCollisionDetectionEnabled = CollisionDetection,
                IsForceZ = ForceZ,
            };

            // The orientation is copied into the body's own array, and ResetLast makes the last
            // pose equal this pose, so the first step does not see a jump.
            Array.Copy(built.ToArray(), body.Orientation, 9); // Igi2::RigidBody::SetMatrix + SetLastOrientation
            body.ResetLast();
            _body = body;

            // The type's contact points sit lower by its wheel-contact lowering; the body
            // copy places them where they really touch down.
            AdjustWheelContactPoints();
        }

        RealDeltaGamma = 0f;
        IdealDeltaGamma = 0f;
        IsBreak = false;
        RealThrust = OriginalThrust;
        IdealThrust = OriginalThrust;
        // Reset clears the explosion flags, so a reset brings back a car that was mid-explosion.
        _isExplode = false;
        _isExploded = 0;
        _lastPosition = built.Position;
        _lastOrientation = built.ToArray();
        foreach (var wheel in _wheels)
            wheel.IsContact = false;

        // SetDataSource's range loop: the solids take the mesh the pass captured, at the
        // authored pose.
        if (_body is not null && _solids.Count > 0 && Models is { } models)
        {
            Igi2CollisionWorld.Repose(_solids, models, Model, built, Magic);
            PlaceDoors(built);
        }
    }

    /// <summary><c>Igi2ObjCarTask::AdjustWheelContactPoints</c>.</summary>
    private void AdjustWheelContactPoints()
    {
        if (_body is null || _type is null)
            return;

        foreach (var wheel in _type.Wheels)
        {
            // Negative contact indices are skipped here, so their points are never lowered.
            if (wheel.ContactPoint < 0)
                continue;

            var contact = _body.ContactPoints[wheel.ContactPoint];
            var position = contact.LocalPosition;
            contact.LocalPosition = new Vector3f(position.X, position.Y, (float)((double)position.Z - _type.WheelContactLowering));
        }
    }

    /// <summary><c>Igi2ObjCarTask_Move</c> followed by <c>Igi2ObjPhysicObjectTask::Run</c>.</summary>
    private void Move()
    {
        if (_type is not { } type)
            return;

        var vehicle = type.Vehicle;
        // Thrust and steering ease toward their ideals as an exponential blend. Example: inertia
        // 0.9, ideal 1 and real 0 give a real value of 0.1 after one frame and 0.19 after two.
        RealThrust = (float)((1.0 - vehicle.ThrustInertia) * IdealThrust + vehicle.ThrustInertia * RealThrust);
        RealDeltaGamma = (float)((1.0 - vehicle.DeltaGammaInertia) * IdealDeltaGamma + RealDeltaGamma * vehicle.DeltaGammaInertia);
        // Without this snap the eased thrust would never reach exactly zero, and the engine sound
        // channel 1 and the wheel spin would linger.
        if (IdealThrust == 0f && Math.Abs(RealThrust) < 0.01f)
            RealThrust = 0f;

        // An exploded car still eases its thrust and feeds its sound channels but no longer steps
        // the body.
        if (_isExploded == 0 && _body is { } body && _physicsWorld is { } world)
        {
            AddSpringForces(body, type, world);

            if (vehicle.Wings.Count > 0)
            {
                var velocity = body.Body.Velocity;
                ApplyAirResistance(body, vehicle.Wings, new Vector3f(-velocity.X, -velocity.Y, -velocity.Z));
            }

            // Gravity, drag and spin resistance are applied inside the step after the spring,
            // wheel and wing forces are summed.
            body.Update(Gravity, AirResistance, SpinResistance, world);
            // The solids and doors follow the stepped body, so collision geometry never lags the
            // drawn pose by a frame.
            if (_solids.Count > 0 && Models is { } models)
            {
                var built = Igi2Pose.FromMatrix(body.Position, Rows(body.Orientation));
                Igi2CollisionWorld.Repose(_solids, models, Model, built, Magic);
                PlaceDoors(built);
            }
        }

        // SoundChannels was built as a float[3], so the cast and the writes below update the same
        // list the engine emitter reads.
        var channels = (float[])SoundChannels;
        channels[0] = RealThrust;
        channels[1] = RealThrust > 0.01f ? 1f : 0f;
        // Speed is scaled by 0.001 and clamped to 1. A speed of 500 gives 0.5; 1000 or more gives
        // 1.
        float speed = (_body?.Body.Speed ?? 0f) * 0.001f;
        channels[2] = speed >= 1f ? 1f : speed;
    }

    /// <summary>
    /// <c>Igi2ObjPhysicObjectTask::AddSpringForces</c>: per attached wheel a downward ray
    /// whose close-in half keeps the fixed strength — the bimodal figure that strengthens
    /// as the car sinks — with no lateral friction and no damping.
    /// </summary>
    private void AddSpringForces(Igi2PhysicsObject body, CarTypeDefinition type, Igi2PhysicsWorld world)
    {
        var orientation = body.Orientation;
        var position = body.Position;

        int traceCount = 0;
        bool wheelTouchesGround = false;
        double lowestEmbedding = double.MinValue;

        // ---- recorded contact projection ----
        for (int w = 0; w < type.Wheels.Count; w++)
        {
            var wheel = type.Wheels[w];
            int cp = wheel.ContactPoint;
            if (cp < 0)
                continue;

            var contact = body.ContactPoints[cp];
            // An unattached wheel's contact point is handed back to the body as active and casts
            // no ray, so it gets no spring force.
            if (!_wheels[w].IsAttached)
            {
                contact.IsActive = true;
                continue;
            }

            var frame = contact.LocalPosition;
            double x = orientation[0] * frame.X + orientation[1] * frame.Y + orientation[2] * frame.Z;
            double y = orientation[3] * frame.X + orientation[4] * frame.Y + orientation[5] * frame.Z;
            double height = orientation[6] * frame.X + orientation[7] * frame.Y + orientation[8] * frame.Z + position.Z;

            var start = new Vector3d(x + position.X, y + position.Y, wheel.MaxSpringDistance + height + SuspensionReach);
            double reachDistance = wheel.MaxSpringDistance + SuspensionDrop;

            // Trace slots and _suspensionWheels share an index. Both hold 16 entries, so a type
            // may not declare more than 16 wheels with contact points.
            _suspension.Starts[traceCount] = start;
            _suspension.Ends[traceCount] = new Vector3d(start.X, start.Y, start.Z - reachDistance - SuspensionReach);
            // Marked inactive so the body's own contact handling leaves this point to the spring.
            contact.IsActive = false;

            _suspensionWheels[traceCount] = w;
            traceCount++;
        }

        _suspension.Count = traceCount;
        _suspension.Includes = world.Includes;
        // Skipped when there is nothing to trace, so with no attached contact wheels the loop
        // below runs zero times.
        if (traceCount > 0)
            world.Query.TraceLines(_suspension, body.CollisionGroups);

        // Igi2::RigidBody::AddForce multiplies the twelve-byte directed cm field by Mass.
        float mass = _physicsType!.Mass;
        for (int t = 0; t < traceCount; t++)
        {
            int w = _suspensionWheels[t];
            var wheel = type.Wheels[w];
            var contact = body.ContactPoints[wheel.ContactPoint];
            var intersection = _suspension.Intersections[t];

            float embedding = 0f;
            bool presses = false; 
            if (intersection.IsHit)
            {
                double distance = intersection.Distance;
                bool wasAboveCeiling = false;
                // This comparison is against the distance from the raised ray start, not from the
                // wheel.
                if (distance < SuspensionReach)
                {
                    wasAboveCeiling = true;
                    presses = true;
                    wheelTouchesGround = true;
                    embedding = wheel.MaxSpringDistance;
                    // A ray that hits within the first SuspensionReach units struck ground above
                    // the wheel's contact point, so the wheel is bottomed out; the body is later
                    // lifted by the largest such overshoot. Example: distance 3000 gives a jack-up
                    // of 4096 − 3000 = 1096 units.
                    double jackUp = SuspensionReach - distance;
                    if (lowestEmbedding < jackUp)
                        lowestEmbedding = jackUp;
                }
                else
                {
                    double boundary = wheel.MaxSpringDistance + SuspensionReach;
                    // Between the reach and reach + MaxSpringDistance the spring is partly
                    // compressed. Example: MaxSpringDistance 1000 and distance 4596 give an
                    // embedding of 5096 − 4596 = 500, half travel. A hit at exactly
                    // SuspensionReach falls through both branches and does not press.
                    if (distance > SuspensionReach && boundary > distance)
                    {
                        presses = true;
                        embedding = (float)(boundary - distance);
                    }
                }

                if (presses)
                {
                    // The force scales linearly with compression: half travel with stiffness 2
                    // gives 0.5 · 2 · mass · g upward at the contact point.
                    float embeddingRatio = embedding / wheel.MaxSpringDistance;
                    float magnitude = embeddingRatio * wheel.SpringStiffness * mass * Gravity;
                    if (wasAboveCeiling)
                        magnitude = (float)((2.0 - distance * 0.000244140625) * magnitude);

                    body.Body.AddForce(new PointForce(new Vector3f(0f, 0f, magnitude), contact.LocalPosition));
                }
            }

            float previous = contact.ZDisplacement;
            if (Math.Abs(embedding - previous) > 0.001f)
                contact.ZDisplacement = embedding > previous ? previous * 0.05f + embedding * 0.95f : embedding;

            var weels = _wheels[w];
            weels.IsContact = presses;
            contact.IsContact = presses;
            if (presses)
            {
                weels.ContactNormal = RigidBodyKernels.Normalise<X87Single>(intersection.Normal);
                var point = contact.LocalPosition;
                weels.ContactPoint = new Vector3f(point.X, point.Y, point.Z + ContactLift);
                body.NoteContact();
                AddWheelForces(body, type, w, wheel.ContactPoint);
            }
        }

        // Igi2ObjPhysicObjectTask_ChangeForce13: when a wheel bottoms out, the body
        // is lifted by the deepest embedding seen in the batch.
        if (wheelTouchesGround)
        {
            // A single lift by the deepest bottomed-out wheel, applied after all forces, not one
            // lift per wheel.
            var p = body.Position;
            body.Position = new Vector3d(p.X, p.Y, p.Z + lowestEmbedding);
        }
    }

    /// <summary>
    /// <c>Igi2ObjPhysicObjectTask::AddWheelForces</c>: the ground reaction. A driven wheel
    /// in contact pushes
    /// along its contact normal by <c>MaxThrust · RealThrust · g / EngineWheelsCount</c>;
    /// every wheel in contact grips — the across friction by design, the along friction
    /// only while braking, at a 0.24 damping — all optionally re-aimed by the wheel's own
    /// steering angle.
    /// </summary>
    private void AddWheelForces(Igi2PhysicsObject body, CarTypeDefinition type, int w, int cp)
    {
        var wheel = type.Wheels[w];
        var runningWheel = _wheels[w];
        var orientation = body.Orientation;
        // The steering angle in radians: MaxAngle degrees times the eased steering ratio. For
        // example, 30° at a ratio of 0.5 gives about 0.262 rad.
        float gamma = (float)((double)wheel.MaxAngle * 0.017453292384743690 * RealDeltaGamma);

        if (wheel.IsEngine)
        {
            // With ForceZ set, an engine wheel pushes even when it is off the ground or the thrust
            // is zero.
            if ((runningWheel.IsContact && RealThrust != 0f) || body.IsForceZ)
            {
                // multLocation + Zvec + lVec + xor zeroing + StackForce(1) + the constant
                // + StackForce(0) + AddForce: the multiply-add chain reads back as the
                // engine's thrust direction — the wheel's contact normal crossed with the
                // three body matrix rows.
                var thrust = (float)((double)type.Vehicle.MaxThrust * RealThrust * Gravity / _engineWheels);
                var normal = runningWheel.ContactNormal;
                float r00 = orientation[1];
                float r10 = orientation[4];
                float r20 = orientation[7];
                float right0 = r20 * normal.Y - r10 * normal.Z;
                float right1 = -(r20 * normal.X - r00 * normal.Z);
                float right2 = r10 * normal.X - r00 * normal.Y;
                float up0 = right1 * normal.Z - right2 * normal.Y;
                float up1 = -(right0 * normal.Z - right2 * normal.X);
                float up2 = right0 * normal.Y - right1 * normal.X;

                if (type.IsCrawler)
                    thrust *= CrawlerScale(body, cp);

                // MoveLine only sums the three body-row-dotted direction terms: there is
                // no roll/steer rotation or steering ratio in engine force.
                float forward = thrust - body.Body.Speed;
                float sideways = right1 * forward;
                float verticalRight = right2 * forward;
                float verticalUp = up2 * forward;
                float bodyForward = up0 * forward;
                float bodySide = up1 * forward;
                float twist0 = orientation[0] * sideways + bodySide * orientation[6] + verticalRight * orientation[3];
                float twist1 = orientation[1] * sideways + verticalRight * orientation[4] + bodySide * orientation[7];
                float twist2 = orientation[2] * sideways + bodySide * orientation[8] + verticalRight * orientation[5];
                double sin = Math.Sin(-gamma);
                double cos = Math.Cos(-gamma);

                var force = new Vector3f((float)(twist0 * cos + twist1 * -sin + verticalUp * 0d),
                    (float)(twist1 * cos + twist0 * sin + verticalUp * 0d),
                    (float)((twist1 + twist0) * 0d + verticalUp));
                body.Body.AddForce(new PointForce(force, runningWheel.ContactPoint));
            }
        }

        if (runningWheel.IsContact && cp >= 0)
        {
            var contact = body.ContactPoints[cp];
            float across = wheel.IsSteering ? gamma : 0f;
            float damping = contact.FrictionX;
            float along = contact.FrictionY;
            // Braking swaps the along-track grip for the across value and bleeds 5% of the real
            // thrust on every contact wheel each frame.
            if (IsBreak)
            {
                along = contact.FrictionX;
                RealThrust = (float)(RealThrust * 0.95);
            }

            AddFriction(body, runningWheel.ContactPoint, runningWheel.ContactNormal, across, damping, along);
        }
    }

    /// <summary><c>Igi2ObjPhysicObjectTask::AddFriction</c></summary>
    private static void AddFriction(Igi2PhysicsObject body, Vector3f point, Vector3f n, float gamma, float across, float along)
    {
        var o = body.Orientation;
        float mass = body.Body.Mass;
        // The normal load is only the weight's share along the contact normal's Z; the X and Y
        // terms are multiplied by zero.
        float supported = ((n.Y + n.X) * 0f + mass * Gravity * n.Z);

        var moment = new Vector3f((float)(o[0] * (double)point.X + point.Y * o[1] + (double)point.Z * o[2]),
            (float)(o[5] * (double)point.Z + o[3] * (double)point.X + o[4] * (double)point.Y),
            (float)(point.Z * o[8] + point.X * o[6] + point.Y * o[7]));

        var velocity = body.Body.PointVelocity(moment);
        float normalSpeed = velocity.Z * n.Z + velocity.Y * n.Y + velocity.X * n.X;
        float reflX = n.X * normalSpeed - velocity.X;
        float reflY = n.Y * normalSpeed - velocity.Y;
        float reflZ = n.Z * normalSpeed - velocity.Z;
        float length = (float)Math.Sqrt((double)reflX * reflX + (double)reflY * reflY + (double)reflZ * reflZ);
        // The slip direction is normalised unless it is the zero vector, so length is either 1 or
        // 0. With zero slip the force below comes out zero.
        if (reflX != 0f || reflY != 0f || reflZ != 0f)
        {
            float scale = 1f / length;
            reflX *= scale;
            reflY *= scale;
            reflZ *= scale;
            length = 1f;
        }

        float right0 = reflY * o[3] + reflX * o[0] + reflZ * o[6];
        float right1 = reflY * o[4] + reflZ * o[7] + reflX * o[1];
        float right2 = reflY * o[5] + reflX * o[2] + reflZ * o[8];
        double sin = Math.Sin(gamma);
        double cos = Math.Cos(gamma);
        float along0 = (float)(right0 * cos + right1 * -sin + right2 * 0d);
        float along1 = (float)(right1 * cos + right0 * sin + right2 * 0d);
        float along2 = (float)((right1 + right0) * 0d + right2);
        float s0 = along0 * across;
        float s1 = along1 * along;
        float s2 = (float)(along2 * 0d);
        // Below a quarter of the supported load per unit mass the grip uses a 0.1·mass scale;
        // otherwise it is capped at 0.24 of the supported load.
        var force = supported / (mass * 4f) >= length
            ? new Vector3f((float)((s1 * right0 + s2 * right2 + s0 * right1) * length * mass * 0.1),
                (float)((s1 * right1 + s2 * right0 + s0 * right2) * length * mass * 0.1),
                (float)((s1 * right2 + s2 * right1 + s0 * right0) * length * mass * 0.1))
            : new Vector3f((float)((s1 * right0 + s2 * right2 + s0 * right1) * supported * 0.24),
                (float)((s1 * right1 + s2 * right0 + s0 * right2) * supported * 0.24),
                (float)((s1 * right2 + s2 * right1 + s0 * right0) * supported * 0.24));

        body.Body.AddForce(new PointForce(force, point));
    }

    /// <summary>
    /// <c>Igi2ObjPhysicObjectTask::CrawlerScale</c>: a crawler's drive matches only its
    /// paired wheel type's materials — a wheel on the far edge keeps the full drive, the
    /// near edge the remaining half (ramping up from full at DeltaGamma −0.5).
    /// </summary>
    private float CrawlerScale(Igi2PhysicsObject body, int cp)
    {
        float deltaGamma = RealDeltaGamma;
        int material = cp >= 0 ? body.ContactPoints[cp].Type : -1;

        if (deltaGamma <= 0.01f)
        {
            // Turning left (below −0.01) thins only material-0 contacts: 2·(Δγ + 0.5), so Δγ −0.25
            // gives 0.5 and −0.5 gives 0.
            if (deltaGamma >= -0.01f || material != 0)
                return 1f;

            return (float)((deltaGamma + 0.5 + deltaGamma + 0.5));
        }

        // Turning right (above 0.01) thins only material-1 contacts: 2·(0.5 − Δγ), so Δγ 0.25
        // gives 0.5. A negative contact index reads as material −1 and always keeps full drive.
        if (material == 1)
            return (float)(0.5 - deltaGamma + 0.5 - deltaGamma);

        return 1f;
    }

    /// <summary>
    /// <c>Igi2ObjPhysicObjectTask::AddAirResistance</c>: wind in the body frame, squared,
    /// over the type's wings.
    /// </summary>
    private static void ApplyAirResistance(Igi2PhysicsObject body, IReadOnlyList<Wing> wings, Vector3f wind)
    {
        var o = body.Orientation;
        var bodyWind = new Vector3f((float)(o[6] * (double)wind.Z + o[3] * (double)wind.Y + o[0] * (double)wind.X),
            (float)(o[7] * (double)wind.Z + o[1] * (double)wind.X + o[4] * (double)wind.Y),
            (float)(o[8] * (double)wind.Z + o[2] * (double)wind.X + o[5] * (double)wind.Y));
        float speed = Igi2RigidBody.FastLength(bodyWind).F;
        // The dynamic pressure is speed² · WingCoefficient. Example: speed 1000 gives 327. Zero
        // wind returns before the normalise.
        float dynamic = (float)(speed * speed * WingCoefficient);
        if (dynamic <= 0f)
            return;

        var dir = RigidBodyKernels.Normalise<X87Single>(bodyWind);
        foreach (var wing in wings)
        {
            // Wings with zero or negative area are skipped.
            if (wing.Area <= 0f)
                continue;

            var n = wing.Normal;
            var incidence = ((dir.Y * n.Y + dir.Z * n.Z + dir.X * n.X) * wing.Area * dynamic);
            body.Body.AddForce(new PointForce(new Vector3f(n.X * incidence, n.Y * incidence, n.Z * incidence), wing.Position));
        }
    }

    /// <summary>
    /// <c>Igi2ObjRigidBodyState::ChangeMatrix</c>'s per-frame repose (0x0051af90): every
    /// attached door's solid follows its hinge as the frame finishes — the closed car pose
    /// before the first logic step, the body's step result after one.
    /// </summary>
    private void PlaceDoors(Igi2Pose car)
    {
        foreach (var door in _doors)
        {
            if (door.Solid is not { } solid)
                continue;

            var pose = door.Pose(car);
            solid.Position = pose.Position;
            for (int i = 0; i < solid.Orientation.Length; i++)
                solid.Orientation[i] = pose.Orientation[i];
        }
    }

    /// <summary>
    /// <c>Igi2ObjCarTask_WriteState</c> — the body's current position and orientation,
    /// then the velocity components, the exploded flag and the two thrust channels.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // The third argument passes true only while the car has not exploded.
        Igi2ModelObjState.Write(writer, CurrentPosition, CurrentOrientation, _isExploded == 0);
        writer.Real3(_body?.Body.Velocity ?? default);
        writer.Real3(_body?.Body.VelocityDirection ?? default);
        writer.Bool(_isExploded != 0);
        writer.Real(RealThrust);
        writer.Real(IdealThrust);
    }

    /// <summary>
    /// <c>Igi2ObjCarTask_ReadState</c>: the saved pose and velocity onto the body (set and
    /// re-cached, the <c>SetMatrix</c>-family pair), then the thrust channels. A saved
    /// exploded flag removes the car.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var (position, orientation, _) = Igi2ModelObjState.Read(reader);
        var velocity = reader.Real3();
        reader.Real3(); // VelocityDirection
        bool exploded = reader.Bool();
        RealThrust = reader.Real();
        IdealThrust = reader.Real();

        // Without a body only the thrust values and the exploded flag are applied.
        if (_body is { } body)
        {
            body.Position = position;
            Array.Copy(orientation, body.Orientation, 9);
            body.ResetLast(); // the cache and SetLastPosition/SetLastOrientation
            body.Body.Velocity = velocity;
            body.Body.UpdateSpeedApproximation();
            _lastPosition = position;
            _lastOrientation = orientation.ToArray();

            if (_solids.Count > 0 && Models is { } models)
                Igi2CollisionWorld.Repose(_solids, models, Model, Igi2Pose.FromMatrix(position, Rows(orientation)), Magic);
        }

        // A saved explosion removes the car at once, with no blast. A car already exploded is not
        // removed twice.
        if (exploded && _isExploded == 0)
        {
            Remove();
            _isExploded = 1;
        }
    }

    /// <inheritdoc/>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The read order must match GeneratedScriptParameters field for field.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        OriginalThrust = reader.ReadReal32();
        Speed = reader.ReadReal32x3();
        Model = reader.ReadString();
        CollisionDetection = reader.ReadBool8();
        ForceZ = reader.ReadBool8();
        OpenDoorExpression = reader.ReadString();
        CanFireExpression = reader.ReadString();
        PlaySoundExpression = reader.ReadString();
        ViewconeAlpha = reader.ReadReal32();
        ViewconeGamma = reader.ReadReal32();
        ViewconeLength = reader.ReadReal32();
        BarrelModel = reader.ReadString();
        RotationSound = reader.ReadString();
        MinAlpha = reader.ReadReal32();
        MaxAlpha = reader.ReadReal32();
        MaxGamma = reader.ReadReal32();
        Ammo = reader.ReadInt32();
        AlphaSpeed = reader.ReadReal32();
        GammaSpeed = reader.ReadReal32();
        BetaSpeed = reader.ReadReal32();
        Accuracy = reader.ReadReal32();
        WeaponId = reader.ReadString();
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Original Thrust": value = OriginalThrust; return true;
            case "Speed": value = Speed; return true;
            case "Model": value = Model; return true;
            case "Collision detection": value = CollisionDetection; return true;
            case "Force Z": value = ForceZ; return true;
            case "Open door": value = OpenDoorExpression; return true;
            case "Can fire": value = CanFireExpression; return true;
            case "Play sound": value = PlaySoundExpression; return true;
            case "ViewCone Alpha (degrees)": value = ViewconeAlpha; return true;
            case "ViewCone Gamma (degrees)": value = ViewconeGamma; return true;
            case "ViewCone Length (meter)": value = ViewconeLength; return true;
            case "Barrel model": value = BarrelModel; return true;
            case "Rotationsound": value = RotationSound; return true;
            case "Min Alpha (deg)": value = MinAlpha; return true;
            case "Max Alpha (deg)": value = MaxAlpha; return true;
            case "Max Gamma (deg)": value = MaxGamma; return true;
            case "Ammo": value = Ammo; return true;
            case "Alpha speed (deg/sec)": value = AlphaSpeed; return true;
            case "Gamma speed (deg/sec)": value = GammaSpeed; return true;
            case "Beta speed (deg/sec)": value = BetaSpeed; return true;
            case "Accuracy": value = Accuracy; return true;
            case "WeaponID": value = WeaponId; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d position)
                    return false;
                Position = position;
                return true;
            case "Orientation":
                if (value is not Vector3f orientation)
                    return false;
                Orientation = orientation;
                return true;
            case "Original Thrust":
                if (value is not float thrust)
                    return false;
                OriginalThrust = thrust;
                return true;
            case "Speed":
                if (value is not Vector3f speed)
                    return false;
                Speed = speed;
                return true;
            case "Model":
                if (value is not string model)
                    return false;
                Model = model;
                return true;
            case "Collision detection":
                if (value is not bool collision)
                    return false;
                CollisionDetection = collision;
                return true;
            case "Force Z":
                if (value is not bool forceZ)
                    return false;
                ForceZ = forceZ;
                return true;
            case "Open door":
                if (value is not string openDoor)
                    return false;
                OpenDoorExpression = openDoor;
                return true;
            case "Can fire":
                if (value is not string canFire)
                    return false;
                CanFireExpression = canFire;
                return true;
            case "Play sound":
                if (value is not string playSound)
                    return false;
                PlaySoundExpression = playSound;
                return true;
            case "ViewCone Alpha (degrees)":
                if (value is not float coneAlpha)
                    return false;
                ViewconeAlpha = coneAlpha;
                return true;
            case "ViewCone Gamma (degrees)":
                if (value is not float coneGamma)
                    return false;
                ViewconeGamma = coneGamma;
                return true;
            case "ViewCone Length (meter)":
                if (value is not float coneLength)
                    return false;
                ViewconeLength = coneLength;
                return true;
            case "Barrel model":
                if (value is not string barrel)
                    return false;
                BarrelModel = barrel;
                return true;
            case "Rotationsound":
                if (value is not string rotation)
                    return false;
                RotationSound = rotation;
                return true;
            case "Min Alpha (deg)":
                if (value is not float minAlpha)
                    return false;
                MinAlpha = minAlpha;
                return true;
            case "Max Alpha (deg)":
                if (value is not float maxAlpha)
                    return false;
                MaxAlpha = maxAlpha;
                return true;
            case "Max Gamma (deg)":
                if (value is not float maxGamma)
                    return false;
                MaxGamma = maxGamma;
                return true;
            case "Ammo":
                if (value is not int ammo)
                    return false;
                Ammo = ammo;
                return true;
            case "Alpha speed (deg/sec)":
                if (value is not float alphaSpeed)
                    return false;
                AlphaSpeed = alphaSpeed;
                return true;
            case "Gamma speed (deg/sec)":
                if (value is not float gammaSpeed)
                    return false;
                GammaSpeed = gammaSpeed;
                return true;
            case "Beta speed (deg/sec)":
                if (value is not float betaSpeed)
                    return false;
                BetaSpeed = betaSpeed;
                return true;
            case "Accuracy":
                if (value is not float accuracy)
                    return false;
                Accuracy = accuracy;
                return true;
            case "WeaponID":
                if (value is not string weaponId)
                    return false;
                WeaponId = weaponId;
                return true;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
