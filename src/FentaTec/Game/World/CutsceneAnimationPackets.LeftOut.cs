using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

// Cutscene animations publish their own exact pose packets. Applying them after
// the generic tree callback keeps the vehicle graph's locals available and matches
// the original animation/VM ordering. The consumers remain semantic: a train's
// owner requires a car consist and a helicopter's owner requires rigid-body state.
internal sealed class CutsceneAnimationPackets
{
    private readonly CutsceneVehicleParts _parts;
    private readonly CutsceneContext _context;
    private readonly CutsceneVehicleBodies _bodies;
    private readonly CutsceneGroundSupport _ground;

    public CutsceneAnimationPackets(CutsceneContext context,
        CutsceneVehicleBodies bodies, CutsceneGroundSupport ground,
        CutsceneVehicleParts parts)
    {
        _parts = parts;
        _context = context; _bodies = bodies; _ground = ground;
    }

    public void Apply(int targetId, int simulationOrder, AnimDataProgram program)
    {
        // Only targets that already own a transform state receive packets; a negative id never
        // does.
        if (targetId < 0 || !_context.Transforms.TryGetValue(targetId, out var transform))
            return;

        GameTask? target = _context.Root.Tree.FromId(targetId);
        string type = target?.Type.Name ?? string.Empty;
        // Anything other than the four vehicle types is ignored, so channel indices below are
        // always interpreted by vehicle type.
        if (target is not DeclaredTask || type is not ("Train" or "Car" or "Heli" or "Plane"))
            return;
        ReadOnlySpan<float> channels = program.Channels;

        // A train without a consist has nothing to place on track, so its packet is dropped.
        if (string.Equals(type, "Train", StringComparison.Ordinal) &&
            transform.Consist is { } trainConsist)
        {
            ApplyTrain(transform, trainConsist, simulationOrder, program, channels);
            return;
        }

        if (string.Equals(type, "Car", StringComparison.Ordinal))
        {
            ApplyCar(target!, transform, simulationOrder, program, channels);
            return;
        }
        if (string.Equals(type, "Heli", StringComparison.Ordinal))
        {
            ApplyHeli(targetId, target!, transform, simulationOrder, program);
            return;
        }
        if (string.Equals(type, "Plane", StringComparison.Ordinal))
        {
            ApplyPlane(targetId, target!, transform, simulationOrder, program, channels);
        }
    }

    private static void ApplyTrain(CutsceneTransformState transform, RailroadConsist trainConsist,
        int simulationOrder, AnimDataProgram program, ReadOnlySpan<float> channels)
    {
        // Train.gst primes the declared throttle at start (Thrust = Original
        // Thrust). Snapshot only after that priming so here 1.0 keeps its
        // fresh-vehicle reverse de-primer instead of being restored every step.
        if (program.Tick == 0)
        {
            // Tick 0 only primes state and returns; the snapshot and track advance start on tick
            // 1.
            program.WriteChannel(1, -2f);
            transform.Thrust = transform.OriginalThrust;
            transform.TargetThrust = transform.OriginalThrust;
            // Speed is MaxSpeed times Thrust times 37.925926; for example MaxSpeed 2 at Thrust 0.5
            // gives about 37.93 track units per tick.
            transform.Speed = transform.MaxSpeed * transform.Thrust * 37.925926f;
            transform.IsDynamic = true;
            return;
        }
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        // A channel value of -1 means no new throttle request, so the previous target is kept.
        if (channels[0] != -1f)
            transform.TargetThrust = channels[0];
        transform.Thrust = MoveTowards(transform.Thrust, transform.TargetThrust,
            transform.ThrustStep);
        // Train::Move computes speed after the Build animator refreshes Thrust.
        transform.Speed = transform.MaxSpeed * transform.Thrust * 37.925926f;
        // On a flipped railroad the same positive speed moves the train toward lower track
        // positions.
        transform.TrackPosition +=
            trainConsist.Railroad.Flipped ? -transform.Speed : transform.Speed;

        // If placement fails the previous pose is kept, although TrackPosition has already
        // advanced.
        if (trainConsist.TryPlace(transform.TrackPosition, transform.ConsistIndex,
                out Vector3d position, out Matrix3f orientation))
        {
            transform.Position = position;
            transform.Orientation = orientation;
        }
        transform.IsDynamic = true;
    }

    // Car.gst reads steering, throttle, and the pedal brake together. The pedal
    // additionally sets the engine's parking-brake flag because cutscene vehicles
    // are built from Car, not FCar. Every retained condition is typed in IGI.dll;
    // never recover the values from the gear-shift page's P/R/N/D mnemonics.
    private void ApplyCar(GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program, ReadOnlySpan<float> channels)
    {
        // The retained-mode simulator still reuses its engine object across disappear/
        // appear transitions. Bind the original task's serialized declaration before
        // and after reset so its constructor baseline and spawn-time pose both
        // survive the pooled-object boundary.
        if (program.Tick == 0)
        {
            // Tick 0 restores the authored spawn pose and clears all motion, so a pooled car
            // reused across appear and disappear starts from its baseline.
            transform.Position = transform.OriginPosition;
            transform.Orientation = transform.AuthoredOrientation;
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Speed = 0f;
            transform.Steering = 0f;
            transform.TargetSteering = 0f;
            transform.Thrust = transform.OriginalThrust;
            transform.TargetThrust = transform.OriginalThrust;
            transform.ParkingBrake = false;
            transform.Heading = transform.Euler.Z;
            transform.VehicleLatchedObstacle = null;
            transform.VehicleGateReleased = false;
            transform.CarMotion.Reset();
            _bodies.ResetRetailBody(target, transform);
            // These sentinel writes prime channels 1 and 2 before the first driven tick.
            program.WriteChannel(1, -1f);
            program.WriteChannel(2, -2f);
            transform.IsDynamic = true;
            return;
        }
        // Channel 2 is not passed to the car driver; channels 0, 1 and 3 are.
        _bodies.DriveCar(target, transform, simulationOrder,
            channels[0], channels[1], channels[3]);
    }

    // The primary helicopter's control cascade writes eight floats per tick:
    // pitch/roll/yaw response, then collective, then pitch/roll/yaw rates. The
    // helicopter owns altitude directly, so gravity is compensated before maximum
    // collective applies the body's fall-speed envelope.
    private void ApplyHeli(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program)
    {
        if (target is not null)
        {
            if (program.Tick == 0)
                _parts.Remake(target);
            else
                _parts.Run(target, transform);
        }

        // When the transform carries no helicopter definition, these built-in constants stand in
        // so the fallback flight path always has physics.
        HelicopterPhysicsDefinition physics = transform.HelicopterPhysics ?? new HelicopterPhysicsDefinition(
            3000f, new Vector3f(2.2f, 7.8f, 3f), new Vector3f(50f, 50f, 50f),
            new Vector3f(0.4f, 0.4f, 0.4f), 0.027f, 0.003f, 200f, [
                new Physics.Wing(20f, Vector3f.Zero, Vector3f.UnitX),
                new Physics.Wing(3f, Vector3f.Zero, Vector3f.UnitY),
                new Physics.Wing(50f, Vector3f.Zero, Vector3f.UnitZ)
            ]) { MaximumThrust = 3000f };

        // A fresh HeliPhys object has Collision=FALSE until Heli::updateVehicle
        // runs its mission logic. The retail-world profile replaces this guard
        // with the original rotor agent's actual probe/ResolveCD2 slide contact.
        // Route simulationOrder is the original aMyTick ordinal (zero on the first
        // evaluation), never the renderer/controller frame that also called update().
        if (_bodies.RetailWorld is { } retailWorld &&
            target is DeclaredTask retailHeliTask &&
            transform.HelicopterPhysics is { } retailHeliPhysics &&
            _bodies.RetailHeliFor(retailHeliTask, transform, retailHeliPhysics) is { } retailHeli)
        {
            ApplyRetailHeli(targetId, target, transform, simulationOrder, program,
                retailWorld, retailHeliTask, retailHeliPhysics, retailHeli);
            return;
        }

        if (program.Tick == 0)
        {
            ResetHeli(targetId, target, transform, program, physics);
            return;
        }

        // Once a terminal landing is latched, every later tick holds the landed pose and flying
        // never resumes.
        if (transform.TerminalLandingLatched)
        {
            HoldTerminalLanding(targetId, target, transform);
            return;
        }

        FlyHeli(targetId, target, transform, simulationOrder, program, physics);
    }

    private void ApplyRetailHeli(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program, IRetailCarWorld retailWorld,
        DeclaredTask retailHeliTask, HelicopterPhysicsDefinition retailHeliPhysics,
        RetailHeliBody retailHeli)
    {
        // Channels are handed to the retail body before the tick 0 test, so the spawn tick also
        // receives them.
        retailHeli.Receive(program.Channels);
        if (program.Tick == 0)
        {
            RetailHeliSpawn.Reset(retailHeli, retailHeliPhysics,
                RetailHeliSpawn.Placement(retailHeliTask));
            program.WriteChannel(0, 0f); program.WriteChannel(1, 0f); program.WriteChannel(2, 0f);
            program.WriteChannel(3, -1f); program.WriteChannel(4, -2f);
            CutsceneVehicleBodies.CopyRetailPose(transform, retailHeli);
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Thrust = retailHeli.Collective;
            transform.TargetThrust = retailHeli.CollectiveTarget;
            // Heli.cpp bootstraps the rotor only in Run() after parts exist.
            // It advances the 0..2 visual angle by thrust at the end of tick 0.
            transform.RotorPhase = 0f;
            transform.RotorPhaseTick = _context.SimulationTick;
            transform.IsDynamic = true;
            return;
        }
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        // The rotor ticks before the body so the body sees this tick's rotor state.
        retailHeli.RotorTick();
        retailHeli.Tick(retailWorld);
        CutsceneVehicleBodies.CopyRetailPose(transform, retailHeli);
        transform.Thrust = retailHeli.Collective;
        transform.TargetThrust = retailHeli.CollectiveTarget;
        transform.Speed = retailHeli.Speed;
        // Velocity is derived from the pose copy, so it is the per-tick displacement rather than a
        // body-reported value.
        transform.Velocity = transform.Position - transform.PreviousPosition;
        transform.RotorPhase += transform.Thrust;
        transform.RotorPhaseTick = _context.SimulationTick;
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Heli", target, transform);
    }

    private void ResetHeli(int targetId, GameTask target, CutsceneTransformState transform,
        AnimDataProgram program, HelicopterPhysicsDefinition physics)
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
        // TargetThrust is set from the current Thrust so the collective does not move on the first
        // flying tick.
        transform.TargetThrust = transform.Thrust;
        // A real landing result owns the spawn rest. If collision is momentarily
        // unavailable, retain its resulting offset; otherwise derive the finite
        // fallback earlier and preserve it across every pooled remake.
        double measuredRest = _ground.MeasureGroundRestOffset(
            transform.OriginPosition, target);
        // A plausible measurement is raised to at least the default offset; an implausible one
        // keeps any earlier offset and only a NaN offset takes the default.
        if (CutsceneGroundSupport.IsPlausibleGroundRestOffset(
                measuredRest, physics))
        {
            transform.GroundRestOffset = Math.Max(measuredRest,
                CutsceneGroundSupport.DefaultGroundRestOffset(physics));
        }
        else if (double.IsNaN(transform.GroundRestOffset))
        {
            transform.GroundRestOffset = CutsceneGroundSupport
                .DefaultGroundRestOffset(physics);
            _context.Note(
                $"heli-rest-fallback id={targetId} measured={measuredRest:R} " +
                $"offset={transform.GroundRestOffset:R}");
        }
        if (!double.IsNaN(transform.GroundRestOffset))
        {
            _context.Note(
                $"heli-park-rest id={targetId} offset={transform.GroundRestOffset:R}");
        }
        // Channels 0 to 2 zero the rotor controls, while 3 and 4 hold sentinels; -1 on channel 3
        // reads as no thrust request in FlyHeli.
        program.WriteChannel(0, 0f); program.WriteChannel(1, 0f); program.WriteChannel(2, 0f);
        program.WriteChannel(3, -1f); program.WriteChannel(4, -2f);
        RetailHelicopterPhysics.QueueRotorForces(transform, transform.Orientation, physics);
        transform.IsDynamic = true;
    }

    private void HoldTerminalLanding(int targetId, GameTask target, CutsceneTransformState transform)
    {
        // Real cutscene ground contact ends Heli::updateVehicle's lifeCounter
        // loop and the script task. Keep the landed pose terminal rather than
        // letting the collision-height guard or pooled local motion lift it.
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

    private void FlyHeli(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program, HelicopterPhysicsDefinition physics)
    {
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);

        ReadOnlySpan<float> values = program.Channels;
        Vector3f requested = new(values[0], values[1], values[2]);
        // Each control axis is an exponential blend; with Smoothing 0.4 and a request of 1 from 0,
        // the control becomes 0.6.
        transform.Control = new Vector3f(
            (1f - physics.Smoothing.X) * requested.X + physics.Smoothing.X * transform.Control.X,
            (1f - physics.Smoothing.Y) * requested.Y + physics.Smoothing.Y * transform.Control.Y,
            (1f - physics.Smoothing.Z) * requested.Z + physics.Smoothing.Z * transform.Control.Z);

        if (values[3] != -1f)
            transform.TargetThrust = values[3];
        // Primary cutscene helicopters are ordinary HeliCost::Build objects. The
        // declared collective climbs at 0.02/tick but descends at 0.01/tick.
        float collectiveStep = transform.Thrust >= 0.8f
            ? physics.HighCollectiveStep : physics.LowCollectiveStep;
        transform.Thrust = MoveTowards(transform.Thrust, transform.TargetThrust, collectiveStep);
        // Thrust below 0.001 with a zero target snaps to exactly zero, so a residual step does not
        // leave the rotor creeping.
        if (transform.Thrust < 0.001f && transform.TargetThrust == 0f)
            transform.Thrust = 0f;
        // The original parts animator reads B_MAIN_ROTOR while UpdateParts runs
        // later in the same tick. Thus its visual angle makes one fractional
        // two-pi advance per tick, independent of the fixed veterans-level body
        // integration cadence.
        transform.RotorPhase += transform.Thrust;
        transform.RotorPhaseTick = _context.SimulationTick;

        if (target is DeclaredTask declared)
            transform.CollisionEnabled = DeclaredTaskValues.BoolStrict(
                declared, "Collision detection");
        RetailHelicopterPhysics.Apply(transform, physics);
        // Velocity is added once per tick after physics, so it is a per-tick displacement.
        transform.Position += transform.Velocity;
        // Both the direct body and the retained rotor parts protect against
        // the aircraft's own ground floor; do not make a CUTSCENE anchored
        // to a centimeter parent defeat the retained parts' clearance.
        if (target is not null)
            _ground.KeepHelicopterAboveGround(target, transform);
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Heli", target, transform);
    }

    // The primary plane class is built without horizontal drivers, so it has
    // engines but no lift that can outweigh gravity. A typed start-frame probe
    // separates takeoff_test's left-bank climb wing from any later ground contact;
    // the cockpit input is recorded, but it does not drive its Z orientation.
    // The original plane part is the 3DS cone. It has no drawable texture, so its
    // verified renderer presentation remains the textured fuselage child.
    private void ApplyPlane(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program, ReadOnlySpan<float> channels)
    {
        if (_bodies.RetailWorld is { } retailWorld &&
            target is DeclaredTask retailPlaneTask &&
            transform.PlanePhysics is { } retailPlanePhysics &&
            _bodies.RetailPlaneFor(retailPlaneTask, transform, retailPlanePhysics) is { } retailPlane)
        {
            ApplyRetailPlane(targetId, target, transform, simulationOrder, program,
                retailWorld, retailPlaneTask, retailPlanePhysics, retailPlane);
            return;
        }

        if (program.Tick == 0)
        {
            ResetPlane(transform);
            return;
        }

        FlyPlane(targetId, target, transform, simulationOrder, channels);
    }

    private void ApplyRetailPlane(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, AnimDataProgram program, IRetailCarWorld planeWorld,
        DeclaredTask retailPlaneTask, PlanePhysicsDefinition retailPlanePhysics,
        RetailPlaneBody retailPlane)
    {
        retailPlane.Receive(program.Channels);
        if (program.Tick == 0)
        {
            retailPlane.SeatParts();
            RetailPlaneSpawn.Reset(retailPlane, retailPlanePhysics,
                RetailPlaneSpawn.Placement(retailPlaneTask));
            CutsceneVehicleBodies.CopyRetailPose(transform, retailPlane);
            transform.PreviousPosition = transform.Position;
            transform.PreviousOrientation = transform.Orientation;
            transform.Velocity = default;
            transform.Thrust = retailPlane.Thrust;
            transform.TargetThrust = retailPlane.ThrustTarget;
            transform.IsDynamic = true;
            return;
        }
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        retailPlane.Tick(planeWorld);
        CutsceneVehicleBodies.CopyRetailPose(transform, retailPlane);
        transform.Thrust = retailPlane.Thrust;
        transform.TargetThrust = retailPlane.ThrustTarget;
        transform.Speed = retailPlane.Speed;
        transform.Velocity = transform.Position - transform.PreviousPosition;
        transform.PhysicsTicks++;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Plane", target, transform);
    }

    private static void ResetPlane(CutsceneTransformState transform)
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

    private void FlyPlane(int targetId, GameTask target, CutsceneTransformState transform,
        int simulationOrder, ReadOnlySpan<float> channels)
    {
        CutscenePoses.SnapshotDynamicPose(transform, simulationOrder);
        Vector3f requested = new(channels[0], channels[1], channels[2]);
        // Plane::updateVehicle retains cockpit values between the logic ticks.
        // Their impulse recurrence conserves pitch/yaw rate exactly in the absence
        // of gravity, control lag, and a second controller write.
        transform.Control = transform.PlanePhysics is { } physics
            ? new Vector3f(
                physics.ControlRetention.X * transform.Control.X +
                    (1f - physics.ControlRetention.X) * requested.X,
                physics.ControlRetention.Y * transform.Control.Y +
                    (1f - physics.ControlRetention.Y) * requested.Y,
                physics.ControlRetention.Z * transform.Control.Z +
                    (1f - physics.ControlRetention.Z) * requested.Z) * 0.995f
            : transform.Control + (requested - transform.Control) * 0.12f;

        if (channels[3] != -1f)
            transform.TargetThrust = channels[3];
        if (target is DeclaredTask declared)
            transform.CollisionEnabled = DeclaredTaskValues.BoolStrict(
                declared, "Collision detection");

        // Plane declares both the lower thrust change (0.001) and the higher change
        // (0.1). The threshold is Thrust >= 0.8, not a 50% display percentage.
        float thrustStep = transform.PlanePhysics is { } planePhysics
            ? transform.Thrust >= 0.8f
                ? planePhysics.HighThrustStep : planePhysics.LowThrustStep
            : 0.001f;
        transform.Thrust = MoveTowards(transform.Thrust, transform.TargetThrust, thrustStep);
        // Heading accumulates from yaw control, while pitch and roll are recomputed each tick from
        // the current control only.
        transform.Heading += transform.Control.Z * 0.004f;
        transform.Orientation = Matrix3f.FromEngineEulerAngles(
            transform.Control.X * 0.1f,
            transform.Control.Y * 0.18f,
            transform.Heading) * transform.AuthoredOrientation;

        Vector3f forward = transform.Orientation.Column2;
        // This is an English-internal bounded analog. The cone model stays in the
        // engine's pose tree; no retail aircraft strength is invented from its film.
        float desiredSpeed = MathF.Max(0f, transform.TargetThrust) * 1500f;
        transform.Speed += (desiredSpeed - transform.Speed) * 0.025f;
        Vector3d previous = transform.Position;
        transform.Position += new Vector3d(forward.X, forward.Y, forward.Z) * transform.Speed;
        transform.Velocity = transform.Position - previous;
        transform.IsDynamic = true;
        _ground.LogAirframePath(targetId, "Plane", target, transform);
    }

    private static float MoveTowards(float value, float target, float step)
    {
        // A zero or negative step jumps straight to the target instead of never arriving.
        if (step <= 0f || value == target)
            return target;
        return value < target ? Math.Min(value + step, target) : Math.Max(value - step, target);
    }
}
