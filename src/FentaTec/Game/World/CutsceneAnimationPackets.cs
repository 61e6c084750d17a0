/*
 * Drives vehicles that a cutscene animation program controls, one call per target per simulation
 * step, using the program's float channels as commands. Apply finds the target's transform state
 * and task type, then hands off to a routine for Train, Car, Heli or Plane; any other type, or an
 * unknown id, is ignored. In each routine, program.Tick zero is a reset that restores the starting
 * pose and writes starting values back into some channels. Later ticks move thrust, pose and
 * velocity forward. Helicopters and planes use a retail body from VehicleBodies when a retail
 * world, a physics definition and a body are all available, and otherwise use the simpler flight
 * models here.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

internal sealed class CutsceneAnimationPackets
{
    private readonly VehicleParts _parts;
    private readonly LevelMotionContext _context;
    private readonly VehicleBodies _bodies;
    private readonly VehicleGroundSupport _ground;

    public CutsceneAnimationPackets(
        LevelMotionContext context,
        VehicleBodies bodies,
        VehicleGroundSupport ground,
        VehicleParts parts)
    {
        _parts = parts;
        _context = context;
        _bodies = bodies;
        _ground = ground;
    }

    /// <summary>
    /// Returns without any change when targetId is negative or has no transform in the level
    /// context. simulationOrder is passed on to CutscenePoses.SnapshotDynamicPose, or to DriveCar
    /// for cars.
    /// </summary>
    public void Apply(
        int targetId,
        int simulationOrder,
        AnimDataProgram program)
    {
        if (targetId < 0 || !_context.Transforms.TryGetValue(targetId, out var transform))
            return;

        // The lookup may yield null; the type name then becomes empty and the check below returns.
        var target = _context.Root.Tree.FromId(targetId);
        var taskType = target?.Type.Name ?? string.Empty;
        // Only a DeclaredTask whose type name is exactly one of these four strings gets through,
        // so the target is known to be non-null after this check.
        if (target is not DeclaredTask ||
            taskType != "Train" &&
            taskType != "Car" &&
            taskType != "Heli" &&
            taskType != "Plane")
        {
            return;
        }

        var c = program.Channels;
        // A Train whose transform has no consist matches none of the later branches, so nothing
        // happens for it this step.
        if (string.Equals(taskType, "Train", StringComparison.Ordinal) &&
            transform.Consist is { } trainConsist)
        {
            ApplyTrain(transform, trainConsist, simulationOrder, program, c);
            return;
        }

        if (string.Equals(taskType, "Car", StringComparison.Ordinal))
        {
            ApplyCar(target!, transform, simulationOrder, program, c);
        }
        else if (string.Equals(taskType, "Heli", StringComparison.Ordinal))
        {
            ApplyHeli(targetId, target!, transform, simulationOrder, program);
        }
        else if (string.Equals(taskType, "Plane", StringComparison.Ordinal))
        {
            ApplyPlane(targetId, target!, transform, simulationOrder, program, c);
        }
    }

    /// <summary>
    /// Advances a train along its railroad by moving thrust toward the value commanded in channel
    /// 0, then placing the consist at the new track position.
    /// </summary>
    private static void ApplyTrain(
        TaskTransformState transform,
        RailroadConsist trainConsist,
        int simulationOrder,
        AnimDataProgram program,
        ReadOnlySpan<float> channels)
    {
        // On the reset tick, thrust and target thrust go back to their original value and speed is
        // derived from them, but the train is not moved along the track.
        if (program.Tick == 0)
        {
            program.WriteChannel(1, -2f);
            // Reset thrust and target thrust
            transform.Thrust = transform.OriginalThrust;
            transform.TargetThrust = transform.OriginalThrust;
            // For example, MaxSpeed 2 and Thrust 0.5 give a speed of 2 × 0.5 × 37.925926 ≈ 37.93
            // per tick.
            transform.Speed = transform.MaxSpeed * transform.Thrust * 37.925926f;
            transform.IsDynamic = true;
            return;
        }

        // The snapshot is taken before any pose field changes in this step.
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        // A value of exactly -1 keeps the current target thrust; any other value, negatives
        // included, replaces it.
        if (channels[0] != -1f)
            transform.TargetThrust = channels[0];

        // For example, thrust 0.2, target 1 and ThrustStep 0.05 give 0.25 after one tick.
        transform.Thrust = MoveTowards(
            transform.Thrust,
            transform.TargetThrust,
            transform.ThrustStep);

        transform.Speed =
            transform.MaxSpeed * transform.Thrust * 37.925926f;

        // On a flipped railroad, positive speed moves the train toward lower track positions.
        transform.TrackPosition += trainConsist.Railroad.Flipped
            ? -transform.Speed
            : transform.Speed;

        // If placement fails, the pose keeps last tick's values, but the track position has
        // already been advanced.
        if (trainConsist.TryPlace(
                transform.TrackPosition,
                transform.ConsistIndex,
                out var position,
                out var orientation))
        {
            transform.Position = position;
            transform.Orientation = orientation;
        }

        transform.IsDynamic = true;
    }

    /// <summary>
    /// Tick zero fully resets the car and its retail body, and seeds channels 1 and 2. Later ticks
    /// pass channels 0, 1 and 3 to VehicleBodies.DriveCar, which does all of the driving; channel 2
    /// is not passed on.
    /// </summary>
    private void ApplyCar(
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program,
        ReadOnlySpan<float> channels)
    {
        if (program.Tick == 0)
        {
            transform.Position = transform.OriginPosition;
            transform.Orientation = transform.AuthoredOrientation;
            // With the previous pose equal to the current one, the first driven step starts from
            // rest and shows no motion from before the reset.
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Speed = 0f;
            transform.Steering = 0f;
            transform.TargetSteering = 0f;
            transform.Thrust = transform.OriginalThrust;
            transform.TargetThrust = transform.OriginalThrust;
            transform.ParkingBrake = false;
            // Heading starts from the Z Euler angle, unlike the helicopter and plane resets, which
            // set it to zero.
            transform.Heading = transform.Euler.Z;
            transform.VehicleLatchedObstacle = null;
            transform.VehicleGateReleased = false;
            transform.CarMotion.Reset();
            _bodies.ResetRetailBody(target, transform);
            program.WriteChannel(1, -1f);
            program.WriteChannel(2, -2f);
            transform.IsDynamic = true;
            return;
        }

        _bodies.DriveCar(
            target,
            transform,
            simulationOrder,
            channels[0],
            channels[1],
            channels[3]);
    }

    /// <summary>
    /// Parts are rebuilt on tick zero and run on later ticks. This happens before the retail or
    /// local choice below, so both flight paths get it.
    /// </summary>
    private void ApplyHeli(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program)
    {
        if (target is not null)
        {
            if (program.Tick == 0)
                _parts.Remake(target);
            else
                _parts.Run(target, transform);
        }
        // This built-in definition is used only by the local flight path. The retail path below
        // requires transform.HelicopterPhysics to be non-null.
        var physics = transform.HelicopterPhysics ?? new HelicopterPhysicsDefinition(
            3000f,
            new Vector3f(2.2f, 7.8f, 3f),
            new Vector3f(50, 50, 50),
            new Vector3f(.4f, .4f, .4f), .027f, .003f, 200f,
            [
                new Wing(20f, Vector3f.Zero, Vector3f.UnitX),
                new Wing(3f, Vector3f.Zero, Vector3f.UnitY),
                new Wing(50f, Vector3f.Zero, Vector3f.UnitZ)
            ])
        {
            MaximumThrust = 3000f
        };
        var retailWorld = _bodies.RetailWorld;
        // The retail body is used only when all four conditions hold; otherwise the local model
        // below flies the helicopter.
        if (retailWorld is not null &&
            target is DeclaredTask retailHeliTask &&
            transform.HelicopterPhysics is { } retailHeliPhysics &&
            _bodies.RetailHeliFor(retailHeliTask, transform, retailHeliPhysics) is { } retailHeli)
        {
            ApplyRetailHeli(targetId, target, transform, simulationOrder, program, retailWorld, retailHeliTask, retailHeliPhysics, retailHeli);
            return;
        }

        // Tick zero is checked first, so a reset clears a terminal landing latch. A latched
        // helicopter then stays pinned until the next reset.
        if (program.Tick == 0)
        {
            ResetHeli(targetId, target, transform, program, physics);
        }
        else if (transform.TerminalLandingLatched)
        {
            HoldTerminalLanding(targetId, target, transform);
        }
        else
        {
            FlyHeli(targetId, target, transform, simulationOrder, program, physics);
        }
    }

    /// <summary>
    /// Mirrors the retail body's state into the transform state each tick, and also tracks rotor
    /// phase and physics ticks.
    /// </summary>
    private void ApplyRetailHeli(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program,
        IRetailCarWorld retailWorld,
        DeclaredTask retailHeliTask,
        HelicopterPhysicsDefinition retailHeliPhysics,
        RetailHeliBody retailHeli)
    {
        // Channels are handed to the body before the tick check, so the body sees them on the
        // reset tick too.
        retailHeli.Receive(program.Channels);
        if (program.Tick == 0)
        {
            // Resetting at the task's spawn placement, and then copying the body's pose, means the
            // transform starts exactly where the body does.
            RetailHeliSpawn.Reset(retailHeli, retailHeliPhysics, RetailHeliSpawn.Placement(retailHeliTask));
            program.WriteChannel(0, 0f);
            program.WriteChannel(1, 0f);
            program.WriteChannel(2, 0f);
            // Channel 3 set to -1 is the same "keep target thrust" value that the local flight
            // path reads.
            program.WriteChannel(3, -1f);
            program.WriteChannel(4, -2f);
            VehicleBodies.CopyRetailPose(transform, retailHeli);
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Thrust = retailHeli.Collective;
            transform.TargetThrust = retailHeli.CollectiveTarget;
            transform.RotorPhase = 0f;
            transform.RotorPhaseTick = _context.SimulationTick;
            transform.IsDynamic = true;
            return;
        }
        transform.TakeSavedBodyMotion();
        // The saved body motion is taken and the pose is snapshotted before the body ticks, so
        // PreviousPosition still holds the pose from before this step.
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        // The rotor is ticked before the body, so the body steps with this tick's rotor state.
        retailHeli.RotorTick();
        retailHeli.Tick(retailWorld);
        VehicleBodies.CopyRetailPose(transform, retailHeli);
        transform.Thrust = retailHeli.Collective;
        transform.TargetThrust = retailHeli.CollectiveTarget;
        transform.Speed = retailHeli.Speed;
        // Velocity here is this tick's displacement, not a value read from the body.
        transform.Velocity = transform.Position - transform.PreviousPosition;
        transform.RotorPhase += transform.Thrust;
        transform.RotorPhaseTick = _context.SimulationTick;
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Heli", target, transform);
    }

    /// <summary>
    /// Resets the local helicopter model to its authored pose and clears motion, controls, contact
    /// flags and the landing latch. It also sets the ground rest offset used later by ground
    /// support.
    /// </summary>
    private void ResetHeli(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        AnimDataProgram program,
        HelicopterPhysicsDefinition physics)
    {
        transform.Position = transform.OriginPosition;
        transform.Orientation = transform.AuthoredOrientation;
        transform.Velocity = default;
        transform.Control = default;
        transform.Heading = 0f;
        transform.RotorPhase = 0f;
        transform.RotorPhaseTick = _context.SimulationTick;
        transform.AngularMomentum = default;
        transform.QueuedRotorForce = default;
        transform.QueuedRotorTorque = default;
        transform.PhysicsTicks = 0;
        transform.GroundContact = false;
        transform.GroundContactEventLogged = false;
        transform.GroundContactLogged = false;
        transform.TerminalLandingLatched = false;
        transform.TerminalLandingEventLogged = false;
        transform.TerminalLandingPosition = transform.OriginPosition;
        // Target thrust is set to the current thrust, so the reset keeps whatever collective the
        // transform already had rather than zeroing it.
        transform.TargetThrust = transform.Thrust;

        var measured = _ground.MeasureGroundRestOffset(
            transform.OriginPosition,
            target);
        // A plausible measurement is never allowed below the default. For example, a measured 1.2
        // with a default of 1.5 gives 1.5. An implausible measurement falls back to the default
        // only if no offset has been set yet; otherwise the earlier offset stays.
        if (VehicleGroundSupport.IsPlausibleGroundRestOffset(measured, physics))
        {
            transform.GroundRestOffset = Math.Max(
                measured,
                VehicleGroundSupport.DefaultGroundRestOffset(physics));
        }
        else if (double.IsNaN(transform.GroundRestOffset))
        {
            transform.GroundRestOffset =
                VehicleGroundSupport.DefaultGroundRestOffset(physics);
            _context.Note(
                $"heli-rest-fallback id={targetId} measured={measured:R} " +
                $"offset={transform.GroundRestOffset:R}");
        }

        if (!double.IsNaN(transform.GroundRestOffset))
        {
            _context.Note(
                $"heli-park-rest id={targetId} offset={transform.GroundRestOffset:R}");
        }
        // Channels 0 to 2 are zeroed and channel 3 gets -1, so the first flight tick applies no
        // stick input and keeps the target thrust.
        program.WriteChannel(0, 0f);
        program.WriteChannel(1, 0f);
        program.WriteChannel(2, 0f);
        program.WriteChannel(3, -1f);
        program.WriteChannel(4, -2f);
        // Rotor forces are queued from the reset pose so that the first physics step has forces to
        // apply.
        RetailHelicopterPhysics.QueueRotorForces(transform, transform.Orientation, physics);
        transform.IsDynamic = true;
    }

    /// <summary>
    /// Holds a landed helicopter at its stored landing position. Every tick it zeroes motion,
    /// thrust and controls, while still counting the tick and logging the path.
    /// </summary>
    private void HoldTerminalLanding(
        int targetId,
        GameTask? target,
        TaskTransformState transform)
    {
        transform.Position = transform.TerminalLandingPosition;
        transform.PreviousPosition = transform.Position;
        transform.Velocity = default;
        transform.Speed = 0f;
        transform.Thrust = 0f;
        transform.TargetThrust = 0f;
        transform.Control = default;
        transform.AngularMomentum = default;
        transform.QueuedRotorForce = default;
        transform.QueuedRotorTorque = default;
        transform.IsDynamic = true;
        transform.PhysicsTicks++;
        _ground.LogAirframePath(targetId, "Heli", target, transform);
    }

    /// <summary>
    /// Flies the local helicopter model. Stick input is smoothed, collective is stepped toward its
    /// target, physics is applied, and the helicopter is moved and kept above the ground.
    /// </summary>
    private void FlyHeli(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program,
        HelicopterPhysicsDefinition physics)
    {
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        var c = program.Channels;
        var commanded = new Vector3f(
            c[0],
            c[1],
            c[2]);
        // Each axis blends the new command with the last control value by the smoothing factor s.
        // With s = 0.4, a previous value of 0 and a command of 1, the result is 0.6.
        transform.Control = new Vector3f(
            (1 - physics.Smoothing.X) * commanded.X + physics.Smoothing.X * transform.Control.X,
            (1 - physics.Smoothing.Y) * commanded.Y + physics.Smoothing.Y * transform.Control.Y,
            (1 - physics.Smoothing.Z) * commanded.Z + physics.Smoothing.Z * transform.Control.Z);
        if (c[3] != -1f)
            transform.TargetThrust = c[3];

        // At or above 0.8 collective, the high step is used; below it, the low step.
        var collectiveStep = transform.Thrust >= .8f
            ? physics.HighCollectiveStep
            : physics.LowCollectiveStep;
        transform.Thrust = MoveTowards(
            transform.Thrust,
            transform.TargetThrust,
            collectiveStep);
        // Snaps tiny leftovers to exactly zero, but only when the target is exactly zero.
        if (transform.Thrust < .001f && transform.TargetThrust == 0f)
            transform.Thrust = 0f;

        transform.RotorPhase += transform.Thrust;
        transform.RotorPhaseTick = _context.SimulationTick;
        if (target is DeclaredTask helicopter)
        {
            transform.CollisionEnabled = DeclaredTaskValues.BoolStrict(
                helicopter,
                "Collision detection");
        }
        // The physics step sets the velocity, and position then advances by that whole velocity in
        // one tick, before the ground check can push it up.
        RetailHelicopterPhysics.Apply(transform, physics);
        transform.Position += transform.Velocity;
        if (target is not null)
            _ground.KeepHelicopterAboveGround(target, transform);
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Heli", target, transform);
    }

    /// <summary>
    /// Retail planes need a retail world, a declared task, a PlanePhysics definition and a body
    /// from VehicleBodies. Otherwise the local model is used, and there PlanePhysics may be null.
    /// </summary>
    private void ApplyPlane(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program,
        ReadOnlySpan<float> channels)
    {
        var planeWorld = _bodies.RetailWorld;
        if (planeWorld is not null &&
            target is DeclaredTask retailPlaneTask &&
            transform.PlanePhysics is { } retailPlanePhysics &&
            _bodies.RetailPlaneFor(retailPlaneTask, transform, retailPlanePhysics) is { } retailPlane)
        {
            ApplyRetailPlane(targetId, target, transform, simulationOrder, program, planeWorld, retailPlaneTask, retailPlanePhysics, retailPlane);
            return;
        }

        if (program.Tick == 0)
            ResetPlane(transform);
        else
            FlyPlane(targetId, target, transform, simulationOrder, channels);
    }

    /// <summary>
    /// Works like the retail helicopter path, but seats the plane's parts before the spawn reset
    /// and writes no channels on tick zero.
    /// </summary>
    private void ApplyRetailPlane(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        AnimDataProgram program,
        IRetailCarWorld planeWorld,
        DeclaredTask retailPlaneTask,
        PlanePhysicsDefinition retailPlanePhysics,
        RetailPlaneBody retailPlane)
    {
        retailPlane.Receive(program.Channels);
        if (program.Tick == 0)
        {
            retailPlane.SeatParts();
            RetailPlaneSpawn.Reset(retailPlane, retailPlanePhysics, RetailPlaneSpawn.Placement(retailPlaneTask));
            VehicleBodies.CopyRetailPose(transform, retailPlane);
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Thrust = retailPlane.Thrust;
            transform.TargetThrust = retailPlane.ThrustTarget;
            transform.IsDynamic = true;
            return;
        }
        transform.TakeSavedBodyMotion();
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        retailPlane.Tick(planeWorld);
        VehicleBodies.CopyRetailPose(transform, retailPlane);
        transform.Thrust = retailPlane.Thrust;
        transform.TargetThrust = retailPlane.ThrustTarget;
        transform.Speed = retailPlane.Speed;
        transform.Velocity = transform.Position - transform.PreviousPosition;
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Plane", target, transform);
    }

    /// <summary>
    /// Unlike the helicopter reset, this zeroes thrust and target thrust and leaves the ground rest
    /// offset alone.
    /// </summary>
    private static void ResetPlane(TaskTransformState transform)
    {
        transform.Position = transform.OriginPosition;
        transform.Orientation = transform.AuthoredOrientation;
        transform.Velocity = default;
        transform.Control = default;
        transform.Heading = 0f;
        transform.Speed = 0f;
        transform.Thrust = 0f;
        transform.TargetThrust = 0f;
        transform.GroundContact = false;
        transform.GroundContactEventLogged = false;
        transform.GroundContactLogged = false;
        transform.IsDynamic = true;
    }

    /// <summary>
    /// A kinematic plane model: it smooths controls, steps thrust, turns the heading by yaw
    /// control, tilts by pitch and roll, and moves along the nose direction at an eased speed.
    /// </summary>
    private void FlyPlane(
        int targetId,
        GameTask target,
        TaskTransformState transform,
        int simulationOrder,
        ReadOnlySpan<float> channels)
    {
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        var commanded = new Vector3f(channels[0], channels[1], channels[2]);
        if (transform.PlanePhysics is { } physics)
        {
            var retention = physics.ControlRetention;
            // Each axis keeps the retention share of the old control and then damps the result by
            // 0.995. With retention 0.9, old 0 and command 1, one tick gives 0.1 × 0.995 = 0.0995.
            transform.Control = new Vector3f(
                (retention.X * transform.Control.X + (1 - retention.X) * commanded.X) * .995f,
                (retention.Y * transform.Control.Y + (1 - retention.Y) * commanded.Y) * .995f,
                (retention.Z * transform.Control.Z + (1 - retention.Z) * commanded.Z) * .995f);
        }
        else
        {
            // Without a physics definition, the control closes 12% of the gap each tick.
            transform.Control += (commanded - transform.Control) * .12f;
        }
        if (channels[3] != -1f)
            transform.TargetThrust = channels[3];
        if (target is DeclaredTask plane)
        {
            transform.CollisionEnabled = DeclaredTaskValues.BoolStrict(
                plane,
                "Collision detection");
        }
        // With no PlanePhysics, both lookups yield null, and the step falls back to 0.001.
        var stepSize = transform.PlanePhysics?.LowThrustStep;
        if (transform.Thrust >= .8f)
            stepSize = transform.PlanePhysics?.HighThrustStep;
        stepSize ??= .001f;
        transform.Thrust = MoveTowards(
            transform.Thrust,
            transform.TargetThrust,
            stepSize.Value);
        transform.Heading += transform.Control.Z * .004f;
        // The tilt is applied relative to the authored orientation, so zero controls and zero
        // heading reproduce the authored pose.
        transform.Orientation = Matrix3f.FromEngineEulerAngles(
                transform.Control.X * .1f,
                transform.Control.Y * .18f,
                transform.Heading) *
            transform.AuthoredOrientation;
        var forward = transform.Orientation.Column2;
        // Negative target thrust counts as zero. For example, a target thrust of 0.5 gives a
        // target speed of 750, and from rest the first tick reaches 18.75.
        var targetSpeed = Math.Max(0f, transform.TargetThrust) * 1500f;
        transform.Speed += (targetSpeed - transform.Speed) * .025f;
        var previous = transform.Position;
        transform.Position += new Vector3d(forward.X, forward.Y, forward.Z) * transform.Speed;
        transform.Velocity = transform.Position - previous;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Plane", target, transform);
    }

    /// <summary>
    /// Returns the value moved by at most step toward target, without overshooting. A step of zero
    /// or less jumps straight to the target. For example, 0.95 toward 1 with step 0.1 gives 1, not
    /// 1.05.
    /// </summary>
    private static float MoveTowards(
        float value,
        float target,
        float step)
    {
        if (step <= 0f || value == target)
            return target;

        return value < target
            ? Math.Min(value + step, target)
            : Math.Max(value - step, target);
    }
}
