using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

// How mounted vehicle bodies are driven and sounded by the cutscene stepper.
internal sealed class CutsceneVehicleBodies
{
    internal const string WheelTaskTypeName = "TASKTYPE_WHEEL";

    private const double RetailCoordinateScale = 4096d;

    // Retained wheel assemblies keyed by the Car task that owns them (the engine binds them into Car rows).
    private readonly Dictionary<GameTask, CarWheel[]> _carWheels = new();
    private readonly Dictionary<WorldPlacement, int> _carWheelIndices = new(ReferenceEqualityComparer.Instance);

    private readonly CutsceneContext _context;
    private readonly CutsceneGroundSupport _ground;
    private readonly Func<GameTask, Vector3d, Vector3d, (GameTask Owner, WorldRayHit Hit, string MaterialName)?> _vehicleObstacleHit;
    private readonly Func<GameTask, bool> _vehicleObstacleReleased;
    private readonly List<RetailRayModel> _retailVehicleModels = new();
    private readonly Dictionary<GameTask, RetailRayModel?> _standingCars = new();
    private IRetailCarWorld? _retailCarWorld;
    private Func<string, MefModel?>? _retailCarModels;
    private Func<string, MagicObjectDefinition?>? _retailMagic;

    public CutsceneVehicleBodies(
        CutsceneContext context,
        CutsceneGroundSupport ground,
        Func<GameTask, Vector3d, Vector3d, (GameTask Owner, WorldRayHit Hit, string MaterialName)?> vehicleObstacleHit,
        Func<GameTask, bool> vehicleObstacleReleased)
    {
        _context = context;
        _ground = ground;
        _vehicleObstacleHit = vehicleObstacleHit;
        _vehicleObstacleReleased = vehicleObstacleReleased;
    }

    public IRetailCarWorld? RetailWorld => _retailCarWorld;

    public IReadOnlyDictionary<GameTask, CarWheel[]> CarWheels => _carWheels;

    public IReadOnlyDictionary<WorldPlacement, int> CarWheelIndices => _carWheelIndices;

    private const string DefaultEngineSet = "";

    // Vehicle-like tasks that own a running engine loop.
    public IEnumerable<VehicleSoundSource> VehicleSoundSources()
    {
        foreach (var (target, transform) in _context.TaskTransforms)
        {
            // Only active, undestroyed vehicle types loop an engine; a null destructibles registry
            // counts as not destroyed.
            if (target is not DeclaredTask declared || declared.Type.Name is not ("Car" or "Heli" or "Plane" or "Train")
                || !ConditionalContainerGate.IsTaskActive(declared) || _context.Destructibles?.IsDestroyed(declared) is true)
            {
                continue;
            }

            if (declared.Type.Name == "Train")
            {
                yield return TrainSound(declared, transform);
                continue;
            }

            var sound = declared.Type.Name == "Heli" ? "helicopter_1"
                : declared.Type.Name == "Plane" ? "su27"
                : _context.VehiclePhysics is not null && _context.VehiclePhysics.TryGetCar(
                    DeclaredTaskValues.TextOrEmpty(declared, "Model"), out var car) ? car.EngineSoundSet : DefaultEngineSet;
            var playSound = DeclaredTaskValues.TextOrEmpty(declared, "Play sound");
            // An empty condition means the sound is always on; otherwise the condition defaults to
            // true when it cannot decide.
            var playSoundOn = string.IsNullOrWhiteSpace(playSound) || _context.Expressions.EvaluateCondition(playSound, true, declared);
            // PS1 drives the engine loop from the controls: instant turbo jumps to 1.0 on throttle and a
            // retained remix target decays at source rate, so throttle is the primary signal and forward
            // speed only supplements it (the follow camera rides close to the ground, so a grounded vehicle
            // may read as parked while accelerating). Thrust is also what the mounted body integrates.
            var engineThrottle = declared.Type.Name == "Heli" ? transform.RetailHeli?.Collective ?? 0f
                : declared.Type.Name == "Plane" ? transform.RetailPlane?.Thrust ?? 0f
                : transform.RetailBody?.Throttle ?? 0f;
            var engineFrequency = declared.Type.Name is "Heli" or "Plane" ? 0f
                : MathF.Min((transform.RetailBody?.Speed ?? 0f) * 0.001f, 1f);
            // Amplitude is a gate: 1 above 0.01 throttle and 0 otherwise.
            yield return new VehicleSoundSource(declared, sound, transform.Position, engineThrottle, engineThrottle > 0.01f ? 1f : 0f, engineFrequency, playSoundOn);
        }
    }

    private VehicleSoundSource TrainSound(DeclaredTask car, CutsceneTransformState state)
    {
        // Trainb.mef carries a Train child (the steam locomotive model); Train1.mef does not.
        var steam = car.Children.Any(child => child.Type.Name == "Train");
        var playSound = DeclaredTaskValues.TextOrEmpty(car, "Play Sound");
        var playSoundOn = string.IsNullOrWhiteSpace(playSound) || _context.Expressions.EvaluateCondition(playSound, true, car);

        // PS1 trains cross distance toward the remixed target at a fixed 256 units per 16 frames
        // (TdTrain__TaskFunction_Normal), so thrust is binary and the body decelerates discontinuously at
        // the target - the loop's frequency and amplitude follow that thrust directly.
        var thrust = (state.TrainRoot ?? state).Thrust;
        // Frequency is clamped to 0.8..1.0. Thrust 0.1 gives 0.8, thrust 0.18 gives 0.9, and
        // anything at 0.2 or above gives 1.0.
        var frequency = (float)Math.Min(Math.Max(thrust * 5.0, 0.8), 1.0);
        return new VehicleSoundSource(car, steam ? "train_loop_1" : "train_loop_2", state.Position,
            frequency, thrust > 0.001f ? 1f : 0f, 0f, playSoundOn);
    }

    public IReadOnlyList<VehicleOccupant> VehicleOccupants()
    {
        var occupants = new List<VehicleOccupant>();
        foreach (var (target, transform) in _context.TaskTransforms)
        {
            // Planes and trains carry no occupants here.
            if (target.Type.Name is "Car" or "Heli")
            {
                occupants.Add(new VehicleOccupant(target.Id, transform.Position));
            }
        }

        return occupants;
    }

    // Retail rigid-body world: the host's retail bodies (HERO, and any mounted Car they drive) run as real
    // per-frame bodies against a per-tick packed frame of GIZMOSTART/GIZMOFACE rows.
    public void ConfigureRetailCars(IRetailCarWorld world, Func<string, MefModel?> models, Func<string, MagicObjectDefinition?>? magic = null)
    {
        _retailCarWorld = world ?? throw new ArgumentNullException(nameof(world));
        _retailCarModels = models ?? throw new ArgumentNullException(nameof(models));
        _retailMagic = magic;

        // Bodies a dispose graph (SoC normal-torus descent) reset before the engine was wired: no frame exists
        // yet, so the reset is deferred to first retail use rather than lost.
        foreach (var (target, transform) in _context.TaskTransforms)
        {
            if (transform.RetailResetPending)
            {
                ResetRetailBody(target, transform);
            }
        }
    }

    // Binds retained wheel assemblies to engine-driven Car rows (retail GIZMOSTART/TASKTYPE_WHEEL gizmos that
    // the caller resolved onto each Car). One assembly per Car paired with its TASKTYPE_WHEEL gizmos in
    // ascending authored order before the engine simulates the wheel bodies. Cars without wheel gizmos fall
    // back to the derived assembly.
    public void BindVehicleWheels(WorldScene scene, Func<string, float>? modelRadius = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Rebinding discards every earlier assembly, so each call must pass the full scene.
        _carWheels.Clear();
        _carWheelIndices.Clear();
        var wheelsByOwner = new Dictionary<GameTask, List<WorldPlacement>>();
        foreach (var placement in scene.Placements)
        {
            if (!string.Equals(placement.MagicTaskTypeName, WheelTaskTypeName, StringComparison.Ordinal))
            {
                continue;
            }

            if (!wheelsByOwner.TryGetValue(placement.Owner, out var owned))
            {
                owned = new List<WorldPlacement>();
                wheelsByOwner[placement.Owner] = owned;
            }

            owned.Add(placement);
        }

        foreach (var (owner, wheels) in wheelsByOwner)
        {
            // Wheel gizmos whose owner has no transform or no car physics are dropped without an
            // assembly.
            if (!_context.TaskTransforms.TryGetValue(owner, out var transform)
                || transform.CarPhysics is not { } physics)
            {
                continue;
            }

            // Local rest offsets resolved like the host camera joints (EulerMatrix(rot) * offset with X
            // accumulated pitch, Y accumulated roll, Z accumulated heading).
            var rest = new Vector3d[wheels.Count];
            double halfTrackRaw = 0;
            for (var index = 0; index < wheels.Count; index++)
            {
                var offsetRaw = wheels[index].Position * RetailCoordinateScale;
                rest[index] = transform.AuthoredOrientation.Transform(offsetRaw - transform.OriginPosition);
                halfTrackRaw += Math.Abs(rest[index].X);
            }

            // The mean absolute lateral offset. Two wheels at X = +3000 and -3200 give a half
            // track of 3100, so contact points become symmetric about the centreline.
            var halfTrack = wheels.Count > 0 ? halfTrackRaw / wheels.Count : 0;

            // Axle rows paired to their contact-point bodies: authored ascending body index, with the
            // frontmost-left wheel of a drive/driven axle (second of the chassis-local pair, ps1/levels/levela
            // .prj gizmos 2292-2335) contacting the lower front unit. Absent rows replicate PS1's
            // hierarchy-absent velocity scan and fire the reset spans on their own.
            var contactBodies = new Dictionary<int, Vector3d>();
            for (var index = 0; index < wheels.Count && index < physics.Wheels.Count; index++)
            {
                var wheelType = physics.Wheels[index];
                // Negative contact points are encoded as -10 - n. -10 maps to 0 and -12 maps to 2,
                // so both encodings share a vertex key.
                var vertex = wheelType.ContactPoint >= 0 ? wheelType.ContactPoint : -10 - wheelType.ContactPoint;
                var candidate = new Vector3d(Math.Sign(rest[index].X) * halfTrack, rest[index].Y, rest[index].Z);
                // When wheels share a vertex, the one with the largest absolute Y, the one
                // farthest from the centre along the length, wins.
                if (!contactBodies.TryGetValue(vertex, out var existing) || Math.Abs(candidate.Y) > Math.Abs(existing.Y))
                {
                    contactBodies[vertex] = candidate;
                }
            }

            // The counter adds up wheels whose HasContactPoint is true, despite its name; only
            // that count divides the spring reserve below.
            var absentAxles = 0;
            for (var index = 0; index < physics.Wheels.Count; index++)
            {
                if (physics.Wheels[index].HasContactPoint)
                {
                    absentAxles++;
                }
            }

            var built = new CarWheel[wheels.Count];
            for (var index = 0; index < wheels.Count; index++)
            {
                // Wheels beyond the physics table get a neutral type with contact point -1 (vertex
                // 9) and no spring.
                var wheelType = index < physics.Wheels.Count ? physics.Wheels[index] : new CarWheelTypeDefinition(false, false, 0f, -1, 0f, 0f);
                var vertex = wheelType.ContactPoint >= 0 ? wheelType.ContactPoint : -10 - wheelType.ContactPoint;
                var bodyOffset = contactBodies.TryGetValue(vertex, out var shared) ? shared : rest[index];
                var contactRadius = 0.0;
                if (modelRadius is not null)
                {
                    contactRadius = Math.Max(contactRadius, modelRadius(wheels[index].Instance.Name));
                }

                var maxCompression = wheelType.MaxSpringDistance;
                var stiffness = wheelType.SpringStiffness;
                // The static spring sag is the travel divided by the wheel count and stiffness,
                // capped at the full travel. Travel 1228.8, stiffness 0.5 and 4 wheels give 614.4.
                var absentSpring = absentAxles > 0 && stiffness > 0
                    ? Math.Min(maxCompression, maxCompression / (absentAxles * stiffness))
                    : 0;
                bodyOffset = new Vector3d(bodyOffset.X, bodyOffset.Y, rest[index].Z - contactRadius - absentSpring);

                // PS1 brakes through the matching surface-type slot (Car__BrakeFrictionX/Y): Tarmac lows turn the
                // slip into a straight lock-up (x=-6553600 overflow) while rally route tiles (0x08000000 bit for
                // wheel material 0 - level_a.rdt) stay near unity.
                PhysicsContactPointType? binding = null;
                for (var gizmo = 0; gizmo < physics.Bodies.Count; gizmo++)
                {
                    if (physics.Bodies[gizmo].MagicVertex == vertex)
                    {
                        binding = physics.Bodies[gizmo];
                        break;
                    }
                }

                // PS1 draws each authored dtype 9 wheel from its Law_WheelData Radius (Law_Draw
                // WHEELOBJEC, law.c:2600); the STR sled's 25.6-unit .bik compat radius misdraws the tyre.
                float drawRadius;
                if (_context.VehiclePhysics?.Types.TryFind(wheels[index].Instance.Name, out var carType) == true
                    && DrawnWheel.RadiusOf(carType) is var law && law > 0)
                {
                    drawRadius = law;
                }
                else
                {
                    drawRadius = (float)contactRadius;
                }

                built[index] = new CarWheel(
                    wheelType,
                    bodyOffset,
                    binding?.FrictionX ?? 0.95f,
                    binding?.FrictionY ?? 0.05f,
                    drawRadius);
            }

            // Bound indices let callers map a wheel placement back to its slot in the assembly.
            _carWheels[owner] = built;
            for (var index = 0; index < wheels.Count; index++)
            {
                _carWheelIndices[wheels[index]] = index;
            }
        }
    }

    // Per-axis friction: W38 wheel gizmos store Law_WheelData Slip as a 0..1 damping factor (−1 keeps road
    // grip) and the slip speed applied up to MaxSpringDistance.
    private static float CarRetention(float? retention)
        => retention is { } value && float.IsFinite(value) && value >= 0f && value <= 1f ? value : 0.95f;

    /// <summary>
    /// Drops the vertical component and normalises the result. A near-vertical axis has no usable
    /// horizontal direction and returns the fallback.
    /// </summary>
    private static Vector3d FlattenAxis(Vector3f axis, Vector3d fallback)
    {
        var flattened = new Vector3d(axis.X, axis.Y, 0);
        var length = flattened.Length;
        return length > 1e-6 ? flattened / length : fallback;
    }

    // Retail chassis travel is bounded by the world hull, a sibling's hull, and a latched authored gate
    // (MagicFramework gate tasks supply MEF.Car bounding data); those block the whole body and are ignored
    // rather than matched by name so ordinary sharp geometry keeps driving.
    private static readonly double[] CarProbeHeightsMetres = [0.75, 1.95];
    private const double CarProbeMarginUnits = 128d;
    private static readonly CarPhysicsDefinition DefaultCarPhysics = new(
        3000f,
        new Vector3f(2.2f, 7.8f, 3f),
        0,
        Array.Empty<PhysicsContactPointType>(),
        0.95f,
        5000f,
        0.95f,
        0,
        [new CarWheelTypeDefinition(false, true, 0f, 0, 1228.8f, 0.5f)],
        string.Empty,
        Array.Empty<FentaTec.Scripting.Runtime.QvmValue>());

    /// <summary>
    /// Bound assemblies take priority. Otherwise one wheel per definition entry is synthesised,
    /// always at least one: even indices at +half track and odd at -half, steering wheels on the
    /// front axle. With the default 2.2 x 7.8 dimensions the half track is 4505.6 units and the
    /// axle offset is 7987.2 units.
    /// </summary>
    private CarWheel[] CarWheelsFor(GameTask? task, in CarPhysicsDefinition physics)
    {
        if (task is not null && _carWheels.TryGetValue(task, out var built) && built.Length > 0)
        {
            return built;
        }

        var wheels = new CarWheel[Math.Max(1, physics.Wheels.Count)];
        var axleOffset = physics.Dimensions.Y * 0.25 * RetailCoordinateScale;
        var trackHalf = physics.Dimensions.X * 0.5 * RetailCoordinateScale;
        for (var index = 0; index < wheels.Length; index++)
        {
            var wheel = index < physics.Wheels.Count ? physics.Wheels[index] : new CarWheelTypeDefinition(false, true, 0f, 0, 0f, 0f);
            wheels[index] = new CarWheel(
                wheel,
                new Vector3d(index % 2 == 0 ? trackHalf : -trackHalf, wheel.IsSteering ? axleOffset : -axleOffset, 0),
                0.95f,
                0.05f,
                0f);
        }

        return wheels;
    }

    // Builds the row's retail body from its spawn data, or re-arms a live body at its first-activation pose (a
    // sled moved by a framework entity-move is not restored, modelling PS1's relative-position parenting).
    internal void ResetRetailBody(GameTask task, CutsceneTransformState state)
    {
        // Without a world there is nothing to build against, so the reset is flagged and replayed
        // by ConfigureRetailCars.
        if (_retailCarWorld is null)
        {
            state.RetailResetPending = true;
            return;
        }

        state.RetailResetPending = false;
        if (task is not DeclaredTask declared || state.CarPhysics is not { } physics)
        {
            return;
        }

        // The wheel count comes from the bound assemblies; a car reset before BindVehicleWheels
        // spawns with zero wheels.
        var wheelCount = _carWheels.TryGetValue(task, out var built) ? built.Length : 0;
        var placement = RetailCarSpawn.Placement(declared, wheelCount);
        if (state.RetailBody is { } body)
        {
            RetailCarSpawn.Reset(body, placement);
        }
        else
        {
            var model = _retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(declared, "Model"));
            // An unresolved model leaves the body absent, so DriveCar falls back to the simplified
            // dynamics for this row.
            if (model is null)
            {
                return;
            }

            body = RetailCarSpawn.Create(physics, model, placement);
            body.Owner = task;
            // The ray model is attached only when the chassis mesh has faces; bodies without one
            // drive, but never appear in RetailVehicleModels.
            if (MefCollisionMesh.TryRead(model.Container, 0, out var chassisMesh) && chassisMesh is { Faces.Length: > 0 })
            {
                body.RayModel = new RetailRayModel(task, new RetailRayMesh(chassisMesh), model.NativeMarkerBound);
            }

            state.RetailBody = body;
        }

        // Previous pose is set equal to the new pose so the next Velocity reads zero rather than a
        // jump from the old position.
        CopyRetailPose(state, state.RetailBody);
        state.PreviousPosition = state.Position;
        state.PreviousOrientation = state.Orientation;
    }

    private void DriveRetailCar(GameTask? target, CutsceneTransformState transform, RetailCarBody body,
        IRetailCarWorld world, float channel0, float channel1, float channel3)
    {
        body.SteeringTarget = channel0;
        // A value of -1 on channel 1 means "no new demand" and keeps the previous throttle target;
        // any other value, including 0, replaces it.
        if (channel1 != -1f)
        {
            body.ThrottleTarget = channel1;
        }

        // Channel 3 is a flag: any value other than -1 engages the handbrake.
        body.Handbrake = channel3 != -1f;
        body.Tick(world);
        CopyRetailPose(transform, body);
        transform.TargetSteering = body.SteeringTarget;
        transform.TargetThrust = body.ThrottleTarget;
        transform.Steering = body.Steering;
        transform.Thrust = body.Throttle;
        transform.ParkingBrake = body.Handbrake;
        transform.Speed = body.Speed;
        // The velocity is the per-tick displacement taken from PreviousPosition, so it depends on
        // the pose snapshot taken before this call.
        transform.Velocity = transform.Position - transform.PreviousPosition;

        // Run-pass wheel animation and header capture read the widened motion state; the body file remains the
        // IDA-verified source of the steered pose.
        transform.CarMotion.Velocity = new Vector3d(body.Velocity[0], body.Velocity[1], body.Velocity[2]);
        if (transform.CarPhysics is { } physics)
        {
            CarDynamics.AnimateWheels(transform.CarMotion, body, CarWheelsFor(target, physics));
        }

        transform.IsDynamic = true;
    }

    // Collision meshes for every retail body that drove or reset this tick (remix chassis contact targets).
    public IReadOnlyList<RetailRayModel> RetailVehicleModels()
    {
        _retailVehicleModels.Clear();
        foreach (var (target, transform) in _context.TaskTransforms)
        {
            if (transform.CarPhysics is null || !ConditionalContainerGate.IsTaskActive(target))
            {
                continue;
            }

            if (transform.RetailBody is { RayModel: { } live } body)
            {
                // Refresh from the body's own pose so a reset after this tick's sensor pass cannot leak a stale
                // pose into a later sweep.
                Array.Copy(body.Position, live.Position, 3);
                Array.Copy(body.M, live.M, 9);
                _retailVehicleModels.Add(live);
                continue;
            }

            if (transform.RetailBody is null && StandingCarModel(target) is { } standing)
            {
                // A standing (never driven) body still owns a spawned GIZMOSTART instance in retail; the authored
                // enable flag does not remove it (PS1 AddMRMSFileInstList, magicf2.c:1873).
                _retailVehicleModels.Add(standing);
            }
        }

        return _retailVehicleModels;
    }

    private RetailRayModel? StandingCarModel(GameTask task)
    {
        // A null result is cached as well, so a model that fails to load is not retried.
        if (_standingCars.TryGetValue(task, out var cached))
        {
            return cached;
        }

        RetailRayModel? built = null;
        if (task is DeclaredTask declared
            && _retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(declared, "Model")) is { } model
            && MefCollisionMesh.TryRead(model.Container, 0, out var mesh) && mesh is { Faces.Length: > 0 })
        {
            var placement = RetailCarSpawn.Placement(declared, 0);
            built = new RetailRayModel(task, new RetailRayMesh(mesh), model.NativeMarkerBound)
            {
                Position = { [0] = placement.Position.X, [1] = placement.Position.Y, [2] = placement.Position.Z },
            };
            RetailSplineSegment.AnglesToMatrix(placement.Orientation.X, placement.Orientation.Y, placement.Orientation.Z)
                .CopyTo(built.M, 0);
        }

        _standingCars[task] = built;
        return built;
    }

    internal RetailPlaneBody? RetailPlaneFor(DeclaredTask task, CutsceneTransformState state, in PlanePhysicsDefinition physics)
    {
        // The body is created once per transform state; later calls return it unchanged even if
        // the physics argument differs.
        if (state.RetailPlane is { } existing)
        {
            return existing;
        }

        var models = _retailCarModels;
        // Both a model and the magic lookup are required; without either no plane body is made and
        // null is returned.
        if (models?.Invoke(DeclaredTaskValues.TextOrEmpty(task, "Model")) is not { } model || _retailMagic is null)
        {
            return null;
        }

        var plane = RetailPlaneSpawn.Create(physics, model, RetailPlaneSpawn.Placement(task), _retailMagic,
            name => models(name));
        plane.Owner = task;
        state.RetailPlane = plane;
        return plane;
    }

    internal RetailHeliBody? RetailHeliFor(DeclaredTask task, CutsceneTransformState state, in HelicopterPhysicsDefinition physics)
    {
        if (state.RetailHeli is { } existing)
        {
            return existing;
        }

        if (_retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(task, "Model")) is not { } model || _retailMagic is null)
        {
            return null;
        }

        var registry = _context.VehiclePhysics;
        var heli = RetailHeliSpawn.Create(physics, model, RetailHeliSpawn.Placement(task), _retailMagic,
            name => registry is not null && registry.TryGetRotor(name, out var rotor) ? rotor : null);
        heli.Owner = task;
        state.RetailHeli = heli;
        return heli;
    }

    internal static void CopyRetailPose(CutsceneTransformState state, RetailRigidBody body)
    {
        var matrix = body.M;
        state.Position = new Vector3d(body.Position[0], body.Position[1], body.Position[2]);
        state.Orientation = new Matrix3f(
            matrix[0], matrix[1], matrix[2],
            matrix[3], matrix[4], matrix[5],
            matrix[6], matrix[7], matrix[8]);
        // The heading is derived from the first column's X and Y terms, atan2(m3, m0), so it
        // tracks only the yaw of the body matrix.
        state.Heading = MathF.Atan2(matrix[3], matrix[0]);
    }

    internal void DriveCar(GameTask? target, CutsceneTransformState transform, int simulationOrder, float channel0, float channel1, float channel3)
    {
        // Overlay snapshot: the host copy holds the body's previous pose so the remix camera and run passes can
        // interpolate; the overlay keeps the authored matrices that the PS1 body integration (Gizmo__AddMul and
        // the ray sensor) consumes this tick.
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);

        // Retail boxes run the authoritative GIZMOBOX rigid body (TASKTYPE_CAR). Wheel gizmos are purely visual
        // (DrawWheel only, local scale 0.5125); their MaxSpringDistance is the ray-sensor probe length.
        if (transform.RetailBody is { } retail && _retailCarWorld is { } carWorld)
        {
            DriveRetailCar(target, transform, retail, carWorld, channel0, channel1, channel3);
            return;
        }

        transform.TargetSteering = channel0;
        if (channel1 != -1f)
        {
            transform.TargetThrust = channel1;
        }

        transform.ParkingBrake = channel3 != -1f;
        var physics = transform.CarPhysics;

        // PS1 sterr/thrust are 4096-scale Laws blended by Car__Steering Retention per frame; -1 retention reuses
        // the previous Law (Law_Set weights keep their value), so null/negative entries keep the prior demand.
        var steeringRetention = CarRetention(physics?.SteeringRetention);
        var throttleRetention = CarRetention(physics?.ThrottleRetention);
        // Exponential blend toward the target. With retention 0.95, steering 0 and target 1 give
        // 0.05 after one tick, and about 0.64 after twenty ticks.
        transform.Steering = transform.Steering * steeringRetention + transform.TargetSteering * (1f - steeringRetention);
        transform.Thrust = transform.Thrust * throttleRetention + transform.TargetThrust * (1f - throttleRetention);
        // Snaps a coasting thrust to exactly zero so the blend cannot leave a small residual drive
        // forever.
        if (transform.TargetThrust == 0f && MathF.Abs(transform.Thrust) < 0.01f)
        {
            // PS1 parks a coasting car once the blended thrust drops below quant_basic (ai.c:2186).
            transform.Thrust = 0f;
        }

        // Captured before integration so a blocked step can restore them.
        var headingBeforeStep = transform.Heading;
        var orientationBeforeStep = transform.Orientation;

        // Forward/side from the authored orientation, flattened and unit-normalised (TdCar__Build .vZ/.vX with
        // Vxy_Normalise after clearing .vy). Heading rides the physics yaw delta, matching PS1's Law integration
        // and the retail sled exception.
        var forward = FlattenAxis(transform.Orientation.Column2, new Vector3d(0, 1, 0));
        var side = FlattenAxis(transform.Orientation.Column1, new Vector3d(1, 0, 0));
        var definition = physics ?? DefaultCarPhysics;
        var (translation, yawDelta) = CarDynamics.Step(
            transform.CarMotion,
            definition,
            CarWheelsFor(target, definition),
            transform.Position,
            forward,
            side,
            transform.Steering,
            transform.Thrust,
            transform.ParkingBrake,
            at => _ground.TryFindSupportHeight(at, target, allowAmbiguous: false, out var height, out _) ? height : double.NaN);
        // Pitch and roll still come from the Euler angles; only the heading is integrated here,
        // and the matrix is rebuilt from them.
        transform.Heading += (float)yawDelta;
        transform.Orientation = Matrix3f.FromEngineEulerAngles(transform.Euler.X, transform.Euler.Y, transform.Heading);
        transform.Speed = (float)transform.CarMotion.Velocity.Length;

        // PS1 walls block the whole body (Car__CheckObstacles, ai.c:3493): TdCar__Run takes its maximum
        // deflections over body.gf and every wheel sensor (ai.c:2944-3007), so one probe at chassis height
        // plus a second above the spring cap stands in here - an 80-unit kerb fails neither and falls through
        // to the per-wheel ground/curb push-ups.
        var nextPosition = transform.Position + translation;
        // The chassis probe Y is Law_MaxDeflection (3200 unit test), X/Z Law_SafetyMargin (ai.c:2966-2968):
        // a margin, never the full dimensions (rally straights are 800 wide; the full-X probe hits sibling
        // route wall segments seam-on two-sidedly and parked cars everywhere else).
        var chassisRadiusY = definition.Dimensions.Y * 0.5 * RetailCoordinateScale;
        var hitBarrier = false;
        GameTask? hitTask = null;
        // Probes only run when the step actually moves the body; a zero translation has no
        // direction to normalise, and a null target has no owner to exclude from its own hit test.
        if (target is not null && _vehicleObstacleHit is not null && translation.Length > 0)
        {
            var direction = translation / translation.Length;
            foreach (var probeHeight in CarProbeHeightsMetres)
            {
                // Probe heights are authored in metres and scaled to raw units, so 0.75 m becomes
                // 3072 units and 1.95 m becomes 7987.2 units above the chassis origin.
                var heightOffset = new Vector3d(0, 0, probeHeight * RetailCoordinateScale);
                var start = transform.Position + direction * chassisRadiusY + heightOffset;
                // The probe runs from the body's leading edge now to its leading edge plus the
                // margin after the step. With Dimensions.Y = 7.8 the half-length is 15974.4 units,
                // so the end sits 16102.4 units ahead of the next position.
                var end = nextPosition + direction * (chassisRadiusY + CarProbeMarginUnits) + heightOffset;
                if (_vehicleObstacleHit(target, start, end) is { } obstacle)
                {
                    hitTask = obstacle.Owner;
                    hitBarrier = true;
                    break;
                }
            }
        }

        // An authored gate holds while latched (DOOR_TASK Event collision 0 - BarrierHinge opens on unlock
        // state; SoC's doorhing* volumes the same) and releases permanently once its event state clears.
        if (_vehicleObstacleReleased is not null && hitTask is not null && string.Equals(hitTask.Type.Name, "Door", StringComparison.Ordinal))
        {
            transform.VehicleLatchedObstacle = hitTask;
        }

        // A latched gate blocks every later step, even when neither probe touches it, until the
        // release callback reports it open.
        if (transform.VehicleLatchedObstacle is { } latched)
        {
            if (_vehicleObstacleReleased?.Invoke(latched) == true)
            {
                transform.VehicleLatchedObstacle = null;
                transform.VehicleGateReleased = true;
                // On release the barrier is cleared only if this tick's hit was the gate itself; a
                // different obstacle found by the probes still blocks.
                if (ReferenceEquals(hitTask, latched))
                {
                    hitBarrier = false;
                    hitTask = null;
                }
            }
            else
            {
                hitBarrier = true;
                hitTask ??= latched;
            }
        }

        // A blocked step restores the heading and orientation from before the step and zeroes
        // every velocity term, so the body stops dead rather than sliding along the face.
        if (hitBarrier)
        {
            transform.Heading = headingBeforeStep;
            transform.Orientation = orientationBeforeStep;
            transform.CarMotion.Velocity = default;
            transform.CarMotion.YawRate = 0;
            transform.Speed = 0;

            // The ground still supports the chassis height-for-height even when a perpendicular
            // face seals the horizontal path: keep only the suspension Z claim (PS1 keeps
            // Law_CarBody_Pos.z, never .x/.y, on a blocked run - LAW.C:1503-1506).
            transform.Position += new Vector3d(0, 0, translation.Z);
        }
        else
        {
            transform.Position = nextPosition;
            transform.Velocity = transform.Position - transform.PreviousPosition;
        }
        transform.IsDynamic = true;
    }
}
