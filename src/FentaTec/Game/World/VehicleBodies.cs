using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Active vehicle bodies for mountable game tasks: cars use the retail rigid body and a standing
/// on-wheel probe, trains report their route sound, and planes and helicopters use their retail
/// bodies. These bodies are queried by the level scene, sound loop, and cutscenes.
/// </summary>
internal sealed class VehicleBodies
{
    /// <summary>Magic types that <see cref="BindVehicleWheels"/> binds to a body's wheel array
    /// (inst_car_data). A car's other parts use <see cref="DoorTransform.TypeName"/>
    /// (TASKTYPE_DOOR) and <see cref="TaskBindingParser.WorldProcessorTypeName"/>, so wheels
    /// are the only bindings of this type.</summary>
    internal const string WheelTaskTypeName = "TASKTYPE_WHEEL";
    /// <summary>
    /// Extra reach past the body's front edge, in world units (4096 per metre, as the probe heights
    /// are scaled).
    /// </summary>
    private const double CarProbeMarginUnits = 128.0;
    /// <summary>
    /// Two probe heights catch both low and tall obstacles. A hit at the first skips the second.
    /// </summary>
    private static readonly double[] CarProbeHeightsMetres = [0.75, 1.95];
    private readonly LevelMotionContext _context;
    /// <summary>Owns the standing drawable-floor probe and the actor animation proxies; the
    /// drive step reads it for the ground support height.</summary>
    private readonly VehicleGroundSupport _ground;
    private readonly Func<GameTask, Vector3d, Vector3d, (GameTask, WorldRayHit, string World)?>? _vehicleObstacleHit;
    private readonly Func<GameTask, bool>? _vehicleObstacleReleased;
    private readonly Dictionary<GameTask, CarWheel[]> _carWheels = [];
    /// <summary>
    /// Keyed by placement identity, not value equality, so two equal-looking placements keep
    /// separate indices.
    /// </summary>
    private readonly Dictionary<WorldPlacement, int> _carWheelIndices = new(ReferenceEqualityComparer.Instance);
    private readonly List<RetailRayModel> _retailVehicleModels = [];
    /// <summary>
    /// Caches null too, so a car without a mesh is not looked up again on every query.
    /// </summary>
    private readonly Dictionary<GameTask, RetailRayModel?> _standingCars = [];
    /// <summary>The car retail stepper. Installed per level by
    /// <see cref="ConfigureRetailCars"/>; null in fixtures and in levels whose cars have no
    /// native body, where the heuristic drive runs.</summary>
    private IRetailCarWorld? _retailCarWorld;
    private Func<string, MefModel?>? _retailCarModels;
    private Func<string, MagicObjectDefinition?>? _retailMagic;

    public VehicleBodies(
        LevelMotionContext context,
        VehicleGroundSupport ground,
        Func<GameTask, Vector3d, Vector3d, (GameTask Task, WorldRayHit Hit, string World)?>? vehicleObstacleHit,
        Func<GameTask, bool>? vehicleObstacleReleased)
    {
        _context = context;
        _ground = ground;
        _vehicleObstacleHit = vehicleObstacleHit;
        _vehicleObstacleReleased = vehicleObstacleReleased;
    }

    /// <summary>The installed retail car stepper, or null when bodies run the heuristic.</summary>
    public IRetailCarWorld? RetailWorld => _retailCarWorld;

    public IReadOnlyDictionary<GameTask, CarWheel[]> CarWheels => _carWheels;

    public IReadOnlyDictionary<WorldPlacement, int> CarWheelIndices => _carWheelIndices;

    public IEnumerable<VehicleSoundSource> VehicleSoundSources()
    {
        foreach (var (car, state) in _context.TaskTransforms)
        {
            // Only active, undestroyed motor vehicles, planes and trains produce sound.
            if (car is not VehicleTask vehicle
                || car is not (MotorVehicleTask or PlaneTask or TrainTask)
                || !ConditionalContainerGate.IsTaskActive(car)
                || _context.Destructibles is { } destructibles && destructibles.IsDestroyed(car))
            {
                continue;
            }

            if (car is TrainTask)
            {
                yield return TrainSound(vehicle, state);
                continue;
            }

            var isHelicopter = car is HeliTask;
            var isPlane = car is PlaneTask;
            string engineSound;
            if (isHelicopter)
            {
                engineSound = "helicopter_1";
            }
            else if (isPlane)
            {
                engineSound = "su27";
            }
            else
            {
                // A car's engine sound set comes from its physics line in the registry.
                engineSound = _context.VehiclePhysics is { } registry
                    && registry.TryGetCar(DeclaredTaskValues.TextOrEmpty(vehicle, "Model"), out var carPhysics)
                    ? carPhysics.EngineSoundSet
                    : string.Empty;
            }
            var playSound = car is PlaneTask planeTask ? planeTask.PlaySound : DeclaredTaskValues.TextOrEmpty(vehicle, "Play sound");
            // The engine plays unless the Play sound condition evaluates false.
            var enginePlaying = string.IsNullOrWhiteSpace(playSound) || _context.Expressions.EvaluateCondition(playSound, true, car);
            var intensity = isPlane
                ? state.RetailPlane is { } plane ? plane.Thrust : 0f
                : isHelicopter
                    ? state.RetailHeli is { } heli ? heli.Collective : 0f
                    : state.RetailBody?.Throttle ?? 0f;
            var driveFactor = isHelicopter || isPlane
                ? 0f
                : Math.Min((state.RetailBody?.Speed ?? 0f) * 0.001f, 1f);
            yield return new VehicleSoundSource(
                vehicle,
                engineSound,
                state.Position,
                intensity,
                intensity > 0.01f ? 1f : 0f,
                driveFactor,
                enginePlaying);
        }
    }

    private VehicleSoundSource TrainSound(DeclaredTask car, TaskTransformState state)
    {
        // Trains that pull wagons use loop 1, and others use loop 2.
        var pullsWagons = car is TrainTask { PullsWagons: true };
        var playSound = car is TrainTask train ? train.PlaySound : DeclaredTaskValues.TextOrEmpty(car, "Play Sound");
        var enginePlaying = string.IsNullOrWhiteSpace(playSound) || _context.Expressions.EvaluateCondition(playSound, true, car);
        // The wagons key off the route value (the lead's frame when one is loaded).
        var thrust = (state.TrainRoot ?? state).Thrust;
        // Volume is ~= 5 x intensity with the 0.8 floor.
        var speedFactor = thrust * 5.0;
        // Volume is 5 × thrust with a floor of 0.8 and a cap of 1: thrust 0.1 gives 0.8, thrust
        // 0.3 gives 1.0.
        var volume = speedFactor < 0.8 ? 0.8f : (float)Math.Min(speedFactor, 1.0);
        return new VehicleSoundSource(
            car,
            pullsWagons ? "train_loop_1" : "train_loop_2",
            state.Position,
            volume,
            thrust > 0.001f ? 1f : 0f,
            0f,
            enginePlaying);
    }

    public IReadOnlyList<VehicleOccupant> VehicleOccupants()
    {
        var occupants = new List<VehicleOccupant>();
        foreach (var (car, state) in _context.TaskTransforms)
        {
            if (car is CarTask or HeliTask)
            {
                occupants.Add(new VehicleOccupant(car.Id, state.Position));
            }
        }

        return occupants;
    }

    /// <summary>Installs the retail car stepper, its descriptor source, and the magic object
    /// table. Every placement already waiting for a reset resets on install; placements that
    /// wake later reset through the pending flag.</summary>
    public void ConfigureRetailCars(IRetailCarWorld world, Func<string, MefModel?> models, Func<string, MagicObjectDefinition?>? magic = null)
    {
        // The stepper and model source are required; the magic table may be null, in which case
        // planes and helicopters get no retail body.
        _retailCarWorld = world ?? throw new ArgumentNullException(nameof(world));
        _retailCarModels = models ?? throw new ArgumentNullException(nameof(models));
        _retailMagic = magic;
        // Installing flushes every deferred reset now; later wakes reset directly.
        foreach (var (task, state) in _context.TaskTransforms)
        {
            if (state.RetailResetPending)
            {
                ResetRetailBody(task, state);
            }
        }
    }

    /// <summary>
    /// Binds each car placement's wheel children into the car's descriptor order. Wheels match
    /// the descriptor's contact points by their Y signature (inst_car_data types 0 to 4).
    /// </summary>
    /// <remarks>
    /// A placement's wheel centre is its position mapped back into the car's frame; the model
    /// radius rests the wheel's axle on the ground.
    /// </remarks>
    public void BindVehicleWheels(WorldScene scene, Func<string, float>? modelRadius = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Rebinding clears both tables first, so wheels from a previous scene never survive.
        _carWheels.Clear();
        _carWheelIndices.Clear();
        var byCar = new Dictionary<GameTask, List<WorldPlacement>>();
        foreach (var placement in scene.Placements)
        {
            if (string.Equals(placement.MagicTaskTypeName, WheelTaskTypeName, StringComparison.Ordinal))
            {
                if (!byCar.TryGetValue(placement.Owner, out var bound))
                {
                    bound = [];
                    byCar[placement.Owner] = bound;
                }

                bound.Add(placement);
            }
        }

        foreach (var (carTask, wheels) in byCar)
        {
            if (!_context.TaskTransforms.TryGetValue(carTask, out var state) || state.CarPhysics is not { } physics)
            {
                continue;
            }

            var nodeYOffsets = new Vector3d[wheels.Count];
            var maxCmdHeight = 0.0;
            for (var i = 0; i < wheels.Count; i++)
            {
                // Wheel placements are scaled by 4096 into the body's units before being mapped
                // into the car frame.
                var offsetInitial = wheels[i].Position * 4096.0;
                nodeYOffsets[i] = state.AuthoredOrientation.Transform(offsetInitial - state.OriginPosition);
                maxCmdHeight += Math.Abs(nodeYOffsets[i].X);
            }
            // With no wheels the mean is 0 rather than a division by zero.
            var commandHeight = wheels.Count > 0 ? maxCmdHeight / wheels.Count : 0.0;

            var contactYOffsets = new Dictionary<int, Vector3d>();
            for (var i = 0; i < wheels.Count && i < physics.Wheels.Count; i++)
            {
                var bodyDef = physics.Wheels[i];
                // A negative contact point maps to an index by -10 - value, so -12 gives 2 and -10
                // gives 0. Bound wheels and the contact table below use the same mapping, so they
                // must stay identical.
                var contactIndex = bodyDef.ContactPoint >= 0 ? bodyDef.ContactPoint : -10 - bodyDef.ContactPoint;
                // Every wheel takes the mean absolute X of all wheels, with its own sign. This
                // makes left and right track widths equal: offsets of 3 and -5 both become ±4.
                var width = Math.Sign(nodeYOffsets[i].X) * commandHeight;
                var target = new Vector3d(width, nodeYOffsets[i].Y, nodeYOffsets[i].Z);
                // Per contact point, the wheel furthest along Y wins, so wheels sharing a contact
                // point take the outermost one.
                if (!contactYOffsets.TryGetValue(contactIndex, out var best) || Math.Abs(target.Y) > Math.Abs(best.Y))
                {
                    contactYOffsets[contactIndex] = target;
                }
            }

            var physicalWheelCount = 0;
            for (var i = 0; i < physics.Wheels.Count; i++)
            {
                if (physics.Wheels[i].HasContactPoint)
                {
                    physicalWheelCount++;
                }
            }

            var descriptor = new CarWheel[wheels.Count];
            for (var i = 0; i < wheels.Count; i++)
            {
                // Placements beyond the descriptor's wheel list get a contactless default whose
                // contact point -1 maps to index 9.
                var bodyDef = i < physics.Wheels.Count
                    ? physics.Wheels[i]
                    : new CarWheelTypeDefinition(false, false, 0f, -1, 0f, 0f);
                var contactIndex = bodyDef.ContactPoint >= 0 ? bodyDef.ContactPoint : -10 - bodyDef.ContactPoint;

                var center = contactYOffsets.TryGetValue(contactIndex, out var bounced) ? bounced : nodeYOffsets[i];
                var radius = 0.0;
                var modelRest = modelRadius?.Invoke(wheels[i].Instance.Name) ?? 0f;
                var modelClearance = Math.Max(radius, modelRest);
                var spring = bodyDef.MaxSpringDistance;
                var stiffness = bodyDef.SpringStiffness;
                // The spring sags by its travel shared over the physical wheels and their
                // stiffness, capped at full travel. For example, spring 0.5 with 4 wheels at
                // stiffness 0.5 gives 0.5 / 2 = 0.25. With no physical wheels or zero stiffness it
                // does not sag, which also keeps the division from running by zero.
                var restDeflection = physicalWheelCount > 0 && stiffness > 0.0
                    ? Math.Min(spring, spring / (physicalWheelCount * stiffness))
                    : 0.0;
                // Only Z is rebuilt: the wheel's own height minus its rest clearance and sag. X
                // and Y keep the shared contact-point centre chosen above.
                center = new Vector3d(center.X, center.Y, nodeYOffsets[i].Z - modelClearance - restDeflection);

                PhysicsContactPointType? contact = null;
                for (var j = 0; j < physics.Bodies.Count; j++)
                {
                    if (physics.Bodies[j].MagicVertex == contactIndex)
                    {
                        contact = physics.Bodies[j];
                        break;
                    }
                }

                // A registry wheel type's drawn radius takes precedence; otherwise the model
                // clearance serves as the spin radius.
                var wheelRadius = _context.VehiclePhysics?.Types.TryFind(wheels[i].Instance.Name, out var wheelType) == true
                    ? DrawnWheel.RadiusOf(wheelType)
                    : 0f;
                descriptor[i] = new CarWheel(
                    bodyDef,
                    center,
                    contact?.FrictionX ?? 0.95f,
                    contact?.FrictionY ?? 0.05f,
                    wheelRadius > 0f ? wheelRadius : (float)modelClearance);
            }

            _carWheels[carTask] = descriptor;
            for (var i = 0; i < wheels.Count; i++)
            {
                _carWheelIndices[wheels[i]] = i;
            }
        }
    }

    /// <summary>The car retention factor; NaN or out-of-range input takes the stock 0.95.</summary>
    private static float CarRetention(float? retention) =>
        retention is { } value && float.IsFinite(value) && value is >= 0f and <= 1f ? value : 0.95f;

    /// <summary>Reduce a placement axis to the ground plane; an edge-on axis falls back.</summary>
    private static Vector3d FlattenAxis(Vector3f axis, Vector3d fallback)
    {
        var flat = new Vector3d(axis.X, axis.Y, 0.0);
        var length = flat.Length;
        // The length threshold of 1e-6 guards against normalising a near-zero vector.
        return length > 1e-6 ? flat / length : fallback;
    }

    private CarWheel[] CarWheelsFor(GameTask? task, in CarPhysicsDefinition physics)
    {
        if (task is not null && _carWheels.TryGetValue(task, out var bound) && bound.Length > 0)
        {
            return bound;
        }

        // No child wheel objects bound (a malformed level): synthesise one wheel per type at
        // the body-relative layout.
        var synthesised = new CarWheel[Math.Max(1, physics.Wheels.Count)];
        // Alternate wheels go front and back by half of Dimensions.X, and steering wheels go to +Y
        // by a quarter of Dimensions.Y. For 2.2 and 7.8 that is ±4505.6 and ±7987.2 units.
        var radius = physics.Dimensions.Y * 0.25 * 4096.0;
        var front = physics.Dimensions.X * 0.5 * 4096.0;
        for (var i = 0; i < synthesised.Length; i++)
        {
            var wheelDef = i < physics.Wheels.Count
                ? physics.Wheels[i]
                : new CarWheelTypeDefinition(false, true, 0f, 0, 0f, 0f);
            synthesised[i] = new CarWheel(
                wheelDef,
                new Vector3d(
                    i % 2 == 0 ? front : -front,
                    wheelDef.IsSteering ? radius : -radius,
                    0.0),
                0.95f,
                0.05f,
                RadiusUnits: 0f);
        }

        return synthesised;
    }

    /// <summary>Builds or resets the retail rigid body for a car placement with its collision
    /// mesh. <see cref="RetailRigidBody.Owner"/> is bound to the vehicle task so signal queries
    /// skip the body's own geometry.</summary>
    internal void ResetRetailBody(GameTask task, TaskTransformState state)
    {
        // No retail stepper installed yet: the reset waits for one.
        if (_retailCarWorld == null)
        {
            // The reset is deferred: ConfigureRetailCars performs it once a stepper is installed.
            state.RetailResetPending = true;
            return;
        }

        // The pending flag clears before the early returns, so a car without physics is not
        // retried on every install.
        state.RetailResetPending = false;
        if (task is not DeclaredTask declaredCar || state.CarPhysics is not { } physics)
        {
            return;
        }

        _ = _carWheels.TryGetValue(task, out var wheels);
        // The wheel count comes from the bound wheels; 0 when none are bound.
        var placement = RetailCarSpawn.Placement(declaredCar, wheels?.Length ?? 0);
        if (state.RetailBody is { } body)
        {
            RetailCarSpawn.Reset(body, ref placement);
        }
        else
        {
            // A car with no model gets no body.
            var cell = _retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(declaredCar, "Model"));
            if (cell is not { } mef)
            {
                return;
            }

            var created = RetailCarSpawn.Create(ref physics, mef, ref placement);
            created.Owner = task;
            // Its collision mesh, collidable for probes and signal ray triggers. No mesh: the
            // body gets no ray model.
            if (MefCollisionMesh.TryRead(mef.Container, 0, out var mesh) && mesh is not null && mesh.Faces.Length > 0)
            {
                created.RayModel = new RetailRayModel(task, new RetailRayMesh(mesh), mef.NativeMarkerBound);
            }

            state.RetailBody = created;
        }

        // Previous pose is set equal to the new pose so the next velocity (position minus
        // previous) starts at zero instead of jumping.
        CopyRetailPose(state, state.RetailBody!);
        state.PreviousPosition = state.Position;
        state.PreviousOrientation = state.Orientation;
    }

    private void DriveRetailCar(
        GameTask target,
        TaskTransformState transform,
        RetailCarBody body,
        IRetailCarWorld world,
        float channel0,
        float channel1,
        float channel3)
    {
        body.SteeringTarget = channel0;
        // -1 on the throttle channel means "no input": the previous target is kept. Any other
        // handbrake value engages the brake.
        if (channel1 != -1f)
        {
            body.ThrottleTarget = channel1;
        }

        body.Handbrake = channel3 != -1f;
        body.Tick(world);
        CopyRetailPose(transform, body);
        transform.TargetSteering = body.SteeringTarget;
        transform.TargetThrust = body.ThrottleTarget;
        transform.Steering = body.Steering;
        transform.Thrust = body.Throttle;
        transform.ParkingBrake = body.Handbrake;
        transform.Speed = body.Speed;
        transform.Velocity = transform.Position - transform.PreviousPosition;
        transform.CarMotion.Velocity = new Vector3d(body.Velocity[0], body.Velocity[1], body.Velocity[2]);
        // The body's descriptor supplies the wheel offsets and wheel radii for the spins.
        if (transform.CarPhysics is { } descriptor)
        {
            CarDynamics.AnimateWheels(transform.CarMotion, body, CarWheelsFor(target, descriptor));
        }

        transform.IsDynamic = true;
    }

    /// <summary>The collision models of every active car: driven bodies with their live pose,
    /// never-driven cars with their standing model.</summary>
    public IReadOnlyList<RetailRayModel> RetailVehicleModels()
    {
        _retailVehicleModels.Clear();
        foreach (var (task, state) in _context.TaskTransforms)
        {
            if (state.CarPhysics is null || !ConditionalContainerGate.IsTaskActive(task))
            {
                continue;
            }

            if (state.RetailBody is { RayModel: { } driven } body)
            {
                // The shared ray model takes the live pose each query: 3 position and 9 matrix
                // values.
                Array.Copy(body.Position, driven.Position, 3);
                Array.Copy(body.M, driven.M, 9);
                _retailVehicleModels.Add(driven);
                continue;
            }

            // A car whose body exists but has no ray model contributes nothing; only never-built
            // bodies fall back to the standing model.
            if (state.RetailBody == null && StandingCarModel(task) is { } standing)
            {
                _retailVehicleModels.Add(standing);
            }
        }

        return _retailVehicleModels;
    }

    /// <summary>A car that was never driven still exists in the retail world at its authored
    /// angles with its mesh. The result, or its absence, is cached per task.</summary>
    private RetailRayModel? StandingCarModel(GameTask task)
    {
        if (_standingCars.TryGetValue(task, out var cached))
        {
            return cached;
        }

        RetailRayModel? model = null;
        if (task is DeclaredTask declaredCar)
        {
            var cell = _retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(declaredCar, "Model"));
            if (cell is { } mef && MefCollisionMesh.TryRead(mef.Container, 0, out var mesh)
                && mesh is not null && mesh.Faces.Length > 0)
            {
                var placement = RetailCarSpawn.Placement(declaredCar, 0);
                model = new RetailRayModel(task, new RetailRayMesh(mesh), mef.NativeMarkerBound);
                model.Position[0] = placement.Position.X;
                model.Position[1] = placement.Position.Y;
                model.Position[2] = placement.Position.Z;
                RetailSplineSegment.AnglesToMatrix(
                    placement.Orientation.X,
                    placement.Orientation.Y,
                    placement.Orientation.Z).CopyTo(model.M, 0);
            }
        }

        _standingCars[task] = model;
        return model;
    }

    internal RetailPlaneBody? RetailPlaneFor(DeclaredTask task, TaskTransformState state, in PlanePhysicsDefinition physics)
    {
        if (state.RetailPlane is { } existing)
        {
            return existing;
        }

        var models = _retailCarModels;
        if (models is null
            || models(DeclaredTaskValues.TextOrEmpty(task, "Model")) is not { } cell
            || _retailMagic is null)
        {
            return null;
        }

        var placement = RetailPlaneSpawn.Placement(task);
        var created = RetailPlaneSpawn.Create(
            in physics,
            cell,
            ref placement,
            _retailMagic,
            name => models(name));
        created.Owner = task;
        state.RetailPlane = created;
        return created;
    }

    internal RetailHeliBody? RetailHeliFor(DeclaredTask task, TaskTransformState state, in HelicopterPhysicsDefinition physics)
    {
        if (state.RetailHeli is { } existing)
        {
            return existing;
        }

        // The same preconditions as for planes; rotors missing from the registry resolve to null.
        if (_retailCarModels?.Invoke(DeclaredTaskValues.TextOrEmpty(task, "Model")) is not { } cell || _retailMagic is null)
        {
            return null;
        }

        var registry = _context.VehiclePhysics;
        var placement = RetailHeliSpawn.Placement(task);
        var created = RetailHeliSpawn.Create(
            in physics,
            cell,
            ref placement,
            _retailMagic,
            rotorName => registry?.TryGetRotor(rotorName, out var rotor) == true ? rotor : null);
        created.Owner = task;
        state.RetailHeli = created;
        return created;
    }

    /// <summary>Projects the body's pose onto the placement fields the scene math reads:
    /// position from the body, orientation from its matrix M, and heading as
    /// atan2(M[3], M[0]).</summary>
    internal static void CopyRetailPose(TaskTransformState state, RetailRigidBody body)
    {
        var m = body.M;
        state.Position = new Vector3d(body.Position[0], body.Position[1], body.Position[2]);
        state.Orientation = new Matrix3f(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
        // Heading comes from the matrix, so it stays consistent with the copied orientation.
        state.Heading = MathF.Atan2(m[3], m[0]);
    }

    internal void DriveCar(GameTask target, TaskTransformState transform, int simulationOrder, float channel0, float channel1, float channel3)
    {
        // Saved motion and the cutscene snapshot are taken before any stepping, so both see the
        // pose from before this tick.
        transform.TakeSavedBodyMotion();
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        // A built retail body steps in the retail map world when one is installed.
        if (transform.RetailBody is { } retail && _retailCarWorld is { } retailWorld)
        {
            DriveRetailCar(target, transform, retail, retailWorld, channel0, channel1, channel3);
            return;
        }

        transform.TargetSteering = channel0;
        if (channel1 != -1f)
        {
            transform.TargetThrust = channel1;
        }

        transform.ParkingBrake = channel3 != -1f;
        // Steering and throttle retain 95% by default. NaN or out-of-range input takes the
        // stock value; the retention math below cannot run with NaN.
        var carPhysics = transform.CarPhysics;
        var steeringRetention = CarRetention(carPhysics?.SteeringRetention);
        var throttleRetention = CarRetention(carPhysics?.ThrottleRetention);
        // Exponential approach to the target: at 0.95 the value moves 5% of the gap per tick, so
        // steering 0 toward 1 reads 0.05 after one tick.
        transform.Steering = transform.Steering * steeringRetention + transform.TargetSteering * (1f - steeringRetention);
        transform.Thrust = transform.Thrust * throttleRetention + transform.TargetThrust * (1f - throttleRetention);
        // Retention never reaches zero on its own, so a small residual thrust snaps to 0 once the
        // target is 0.
        if (transform.TargetThrust == 0f && MathF.Abs(transform.Thrust) < 0.01f)
        {
            transform.Thrust = 0f;
        }

        var previousHeading = transform.Heading;
        var previousOrientation = transform.Orientation;
        // Stepping uses the ground-plane yaw axes.
        var forward = FlattenAxis(transform.Orientation.Column2, new Vector3d(0.0, 1.0, 0.0));
        var right = FlattenAxis(transform.Orientation.Column1, new Vector3d(1.0, 0.0, 0.0));
        // DefaultCarPhysics is the fallback when no descriptor is built.
        var descriptor = transform.CarPhysics ?? DefaultCarPhysics;
        var step = CarDynamics.Step(
            transform.CarMotion,
            ref descriptor,
            CarWheelsFor(target, descriptor),
            transform.Position,
            forward,
            right,
            transform.Steering,
            transform.Thrust,
            transform.ParkingBrake,
            at => _ground.TryFindSupportHeight(at, target, false, out var support, out _) ? support : double.NaN);
        // Heading accumulates the yaw delta, and orientation is rebuilt from Euler angles with the
        // new heading, not rotated incrementally.
        var displacement = step.Position;
        var yawDelta = step.YawRate;
        transform.Heading += (float)yawDelta;
        transform.Orientation = Matrix3f.FromEngineEulerAngles(transform.Euler.X, transform.Euler.Y, transform.Heading);
        transform.Speed = (float)transform.CarMotion.Velocity.Length;

        // Obstacle probes ahead of the body at two heights along the displacement.
        var candidatePosition = transform.Position + displacement;
        // Dimensions.Y is the body length: the default 7.8 gives a half length of 0.5 × 7.8 × 4096
        // = 15974.4 units, so probes start at the front bumper.
        var bodyHalfLength = descriptor.Dimensions.Y * 0.5 * 4096.0;
        var blocked = false;
        (GameTask Task, WorldRayHit Hit, string World)? hit = null;
        // A zero displacement skips the probes, which also keeps the heading normalisation from
        // dividing by zero.
        if (target is not null && _vehicleObstacleHit is not null && displacement.Length > 0)
        {
            var heading = displacement / displacement.Length;
            for (var probe = 0; probe < CarProbeHeightsMetres.Length && !blocked; probe++)
            {
                var heightOffset = new Vector3d(0.0, 0.0, CarProbeHeightsMetres[probe] * 4096.0);
                var rayOrigin = transform.Position + heading * bodyHalfLength + heightOffset;
                // The ray runs from the front at the current position to the front at the
                // candidate position plus the margin, so the whole step is swept.
                var rayTarget = candidatePosition + heading * (bodyHalfLength + CarProbeMarginUnits) + heightOffset;
                if (_vehicleObstacleHit(target, rayOrigin, rayTarget) is { } carHit)
                {
                    hit = carHit;
                    blocked = true;
                }
            }
        }

        // A door hit latches as the obstacle until the door releases it.
        if (_vehicleObstacleReleased is not null && hit?.Task is { } candidate
            && string.Equals(candidate.Type.Name, "Door", StringComparison.Ordinal))
        {
            transform.VehicleLatchedObstacle = candidate;
        }

        var latched = transform.VehicleLatchedObstacle;
        if (latched is not null)
        {
            if (_vehicleObstacleReleased?.Invoke(latched) == true)
            {
                transform.VehicleLatchedObstacle = null;
                transform.VehicleGateReleased = true;
                // The release unblocks this step only when the current hit is the released door
                // itself. A hit on anything else still blocks.
                if (ReferenceEquals(hit?.Task, latched))
                {
                    blocked = false;
                }
            }
            else
            {
                // While the latched door stays unreleased the car is blocked even if no ray hit
                // this tick.
                blocked = true;
            }
        }

        if (blocked)
        {
            // A blocked step restores the pre-step heading and orientation and stops all motion,
            // so the car does not spin in place against the obstacle.
            transform.Heading = previousHeading;
            transform.Orientation = previousOrientation;
            transform.CarMotion.Velocity = default;
            transform.CarMotion.YawRate = 0.0;
            transform.Speed = 0f;
            // Keep vertical movement only.
            transform.Position += new Vector3d(0.0, 0.0, displacement.Z);
        }
        else
        {
            transform.Position = candidatePosition;
            transform.Velocity = transform.Position - transform.PreviousPosition;
        }

        transform.IsDynamic = true;
    }

    /// <summary>
    /// Fallback descriptor with a single steering wheel type, used when a car has no physics line.
    /// </summary>
    private static readonly CarPhysicsDefinition DefaultCarPhysics = new(
        3000f,
        new Vector3f(2.2f, 7.8f, 3f),
        0,
        [],
        0.95f,
        5000f,
        0.95f,
        0,
        [new CarWheelTypeDefinition(false, true, 0f, 0, 1228.8f, 0.5f)],
        string.Empty,
        []);
}
