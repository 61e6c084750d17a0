using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Placement-level draw poses for dynamic vehicles, their steering hardware, wheels, doors, and
/// rotors. This class only composes derived draw transforms; authored poses and animation mutations
/// remain in the pipeline's owning runtime objects.
/// </summary>
internal sealed class CutsceneVehicleDraw
{
    private readonly CutsceneVehicleParts _parts;
    private readonly CutsceneContext _context;
    private readonly CutsceneAttachments _attachments;
    private readonly CutsceneVehicleBodies _bodies;
    private readonly CutsceneVehicleArmament _armament;

    public CutsceneVehicleDraw(
        CutsceneContext context,
        CutsceneAttachments attachments,
        CutsceneVehicleBodies bodies,
        CutsceneVehicleArmament armament,
        CutsceneVehicleParts parts)
    {
        _parts = parts; _context = context; _attachments = attachments; _bodies = bodies;
        _armament = armament;
    }

    /// <summary>
    /// Attachments win over the task's own transform; positions are kept in units of 4096 per world
    /// unit, so 8192 draws at 2.0.
    /// </summary>
    public bool TryGetDrawTransform(
        FentaTec.Engine.Tasks.GameTask task, out Vector3d position, out Matrix3f orientation)
    {
        if (_attachments.TryEvaluateAttachment(task, out Vector3d attached, out orientation))
        {
            position = attached / 4096d;
            return true;
        }
        if (_context.TaskTransforms.TryGetValue(task, out CutsceneTransformState? value))
        {
            CutscenePoses.UpdateDerivedPose(value);
            position = value.Position / 4096d;
            orientation = value.Orientation;
            // The pose is still written for static tasks, but only dynamic, train-rooted or
            // colliding ones report that their draw pose replaces the placement's own.
            return value.IsDynamic || value.TrainRoot is not null || value.CollisionEnabled;
        }
        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }

    /// <summary>
    /// Velocity is reported only for dynamic tasks, scaled from units to world units like
    /// positions.
    /// </summary>
    public bool TryGetDynamicVelocity(
        FentaTec.Engine.Tasks.GameTask task, out Vector3d velocity)
    {
        if (_context.TaskTransforms.TryGetValue(task, out CutsceneTransformState? value) && value.IsDynamic)
        {
            velocity = value.Velocity / 4096d;
            return true;
        }
        velocity = default;
        return false;
    }

    public bool TryGetPlacementDrawTransform(
        FentaTec.Engine.Tasks.GameTask task, Vector3d placementPosition,
        Matrix3f placementOrientation, out Vector3d position, out Matrix3f orientation)
    {
        // Attached vehicles draw through their arm GO, while the placement keeps retail's authored
        // pose. Unit SetMatrix carries only the rendered object's world ITM, after any dynamic
        // adjustment, not the placement's deliberately offset descriptor transform.
        Vector3d origin;
        Matrix3f originOrientation;
        Vector3d current;
        Matrix3f currentOrientation;
        if (_attachments.TryGet(task, out CutsceneAttachmentState attachment))
        {
            if (!_attachments.TryEvaluateAttachment(
                task, out current, out currentOrientation))
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
            origin = attachment.Position;
            originOrientation = attachment.Orientation;
        }
        else if (_context.TaskTransforms.TryGetValue(task, out CutsceneTransformState? state))
        {
            CutscenePoses.UpdateDerivedPose(state);
            if (!state.IsDynamic && state.TrainRoot is null && !state.CollisionEnabled)
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
            origin = state.OriginPosition;
            originOrientation = state.AuthoredOrientation;
            current = state.Position;
            currentOrientation = state.Orientation;
        }
        else
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        // The child is moved into units, made relative to the owner's authored origin and rotated
        // into the authored frame, then carried by the owner's current pose. For a static owner
        // (origin equals current, same rotations) this returns the placement unchanged.
        var child = placementPosition * 4096d;
        var local = originOrientation.Transform(child - origin);
        var world = current + currentOrientation.Transposed().Transform(local);
        position = world / 4096d;
        // World child = R * R0' * (ownerWorld * ownerLocal * ownerLocal0' * authoredLocal).
        // ownerWorld is already the owner's derived draw rotation, so multiply only the relative
        // authored part instead of transforming the child a second time.
        orientation = currentOrientation * originOrientation.Transposed()
            * placementOrientation;
        return true;
    }

    /// <summary>
    /// Order matters: rotors, gun mounts and plane parts carry their own full pose and must not
    /// pass through the owner transform below, or they would be moved twice.
    /// </summary>
    public bool TryGetPlacementDrawTransform(
        WorldPlacement placement, out Vector3d position, out Matrix3f orientation)
    {
        if (TryGetRotorDrawState(placement, out var rotor))
        {
            position = rotor.Position;
            orientation = rotor.GetOrientation(0);
            return true;
        }
        if (_armament.TryGetGunMountDraw(placement, out position, out orientation))
            return true;
        if (_parts.TryGetPlanePartDraw(placement, out position, out orientation))
            return true;
        if (!TryGetPlacementDrawTransform(
                placement.Owner, placement.Position, placement.Orientation,
                out position, out orientation))
            return false;
        if (TryGetWheelDraw(placement, out var wheel))
        {
            // The wheel is the dynamic owner's child; its spin/steer matrix stays local to that
            // child even while the attachment owner's draw transform moves through the scene.
            orientation = orientation * wheel;
            // Per-wheel lifts are used only when the owner has wheel states and the index is in
            // range; otherwise the wheel stays at its transformed position.
            if (_bodies.CarWheelIndices.TryGetValue(placement, out var index)
                && _context.TaskTransforms.TryGetValue(placement.Owner, out var state)
                && state.CarMotion.HasWheelStates
                && index < state.CarMotion.WheelLifts.Length)
            {
                // Retail lifts the jointed wheel GO along its local Z before its own static child
                // transform; the physical wheel position remains on the suspension cylinder.
                position += state.Orientation.Transposed().Transform(
                    new Vector3d(0d, 0d, state.CarMotion.WheelLifts[index])
                    / 4096d);
            }
        }
        // Retail applies open-door Z in the car's ITM basis, not world space. Preserve this even
        // while the whole attached car is moving.
        if (_parts.TryGetDoorSlide(placement, out var slide)
            && _context.TaskTransforms.TryGetValue(
                placement.Owner, out var transform))
        {
            // The slide is in units and the car's basis, so it is rotated by the transposed
            // orientation and scaled like other positions.
            position += transform.Orientation.Transposed().Transform(slide) / 4096d;
        }
        return true;
    }

    public bool TryGetWheelDraw(
        WorldPlacement placement, out Matrix3f rotation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        rotation = Matrix3f.Identity;
        if (!string.Equals(
                placement.MagicTaskTypeName, "TASKTYPE_WHEEL", StringComparison.Ordinal)
            || !_bodies.CarWheels.TryGetValue(placement.Owner, out var wheels)
            || !_context.TaskTransforms.TryGetValue(placement.Owner, out var state))
            return false;
        // An index missing from the map leaves the default 0, so such a wheel never steers but may
        // still read the first per-wheel roll.
        var steer = _bodies.CarWheelIndices.TryGetValue(placement, out var index)
            && index < wheels.Length && wheels[index].Definition.IsSteering;
        // Without per-wheel rolls every wheel shares the single vehicle roll.
        var roll = state.CarMotion.HasWheelStates
            && index < state.CarMotion.WheelRolls.Length
                ? state.CarMotion.WheelRolls[index] : state.CarMotion.WheelRoll;
        rotation = DrawnWheel.Rotation(roll, steer ? state.CarMotion.WheelSteer : 0d);
        return true;
    }

    /// <summary>
    /// Distinguishes retail-authored but unmodelled vehicle children from ordinary world props.
    /// The former are omitted instead of drawing that prop's debug cube at an arbitrary pose.
    /// </summary>
    public bool Claims(WorldPlacement placement)
    {
        return _context.TaskTransforms.ContainsKey(placement.Owner)
            || _attachments.TryGet(placement.Owner, out _)
            || _armament.ClaimsGun(placement) || _parts.ClaimsPart(placement);
    }

    public bool TryGetRotorDrawState(
        WorldPlacement placement, out RotorDrawState draw)
    {
        if (placement.IsRotor
            && _context.VehiclePhysics?.TryGetRotor(
                placement.Instance.Name, out RotorPhysicsDefinition rotor) == true
            && _context.TaskTransforms.TryGetValue(placement.Owner, out var state)
            && TryGetPlacementDrawTransform(
                placement.Owner, placement.Position, placement.Orientation,
                out var position, out var orientation))
        {
            // Static rotors and latched landings spin from the tick clock; flying dynamic rotors
            // accumulate phase from their own stored state.
            var animates = !state.IsDynamic || state.TerminalLandingLatched;
            // Authored thrust is clamped to 0 to 1 for clock-driven rotors; otherwise live thrust
            // is used as-is.
            var power = animates && state.OriginalThrust > 0
                ? Math.Clamp(state.OriginalThrust, 0, 1) : state.Thrust;
            float phase;
            if (animates && power > 0)
            {
                var speed = rotor.IsTailRotor ? -25f : 15f;
                // The tick clock runs at 30 per second, so at full power a main rotor gains 15 per
                // second and a tail rotor 25 the other way.
                phase = _context.SimulationTick / 30f * speed * power;
            }
            else
            {
                var ticks = state.TerminalLandingLatched
                    ? state.PhysicsTicks * power
                    : state.RotorPhase + Math.Max(
                        0, _context.SimulationTick - state.RotorPhaseTick) * power;
                phase = ticks * rotor.PhasePerCollectiveTick * 21.362831f;
            }
            var step = rotor.PhaseStep * power;
            var tilt = rotor.MaximumTilt;
            // Body offsets rise with throttle plus 0.1 airspeed droop, then subtract a
            // small velocity term.
            var visualThrust = animates ? power : state.Thrust;
            // Full thrust gives no tilt; zero thrust tilts by the whole maximum; the -0.1 bound
            // allows a little opposite tilt only if thrust exceeds 1.1.
            var pitch = -Math.Clamp(1f - visualThrust, -.1f, 1f) * tilt;
            var maximumSpeed = state.HelicopterPhysics?.MaximumSpeed ?? 0;
            // Both must be non-zero: zero maximum speed would divide by zero below.
            if (tilt != 0 && maximumSpeed != 0)
            {
                var vector = (Vector3f)state.Orientation.Column3;
                var forward = vector.X * (float)state.Velocity.X
                    + vector.Y * (float)state.Velocity.Y
                    + vector.Z * (float)state.Velocity.Z;
                pitch -= forward * 0.026367188f * tilt / (maximumSpeed * .4f);
            }
            // The final pitch never exceeds the rotor's maximum tilt in either direction.
            pitch = Math.Clamp(pitch, -tilt, tilt);
            draw = new RotorDrawState(
                position, orientation, Math.Max(0, rotor.BladeSamples), phase, step, pitch);
            return true;
        }
        draw = default;
        return false;
    }
}
