/*
 * Works out where vehicle-owned placements are drawn, using cutscene attachments or the per-task
 * transforms in the shared motion context. Stored positions are 4096 times larger than draw
 * positions, so each position returned from stored data is divided by that factor. The placement
 * overload tries the rotor, gun mount and plane part handlers first. Otherwise it falls back to
 * the owner's transform and adds wheel spin, wheel lift and door slide on top. Attachments take
 * priority over task transforms.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

internal sealed class VehicleDraw(
    LevelMotionContext context,
    CutsceneAttachments attachments,
    VehicleBodies bodies,
    VehicleArmaments armament,
    VehicleParts parts)
{
    /// <summary>
    /// A stored position of 8192 is drawn at 2.0.
    /// </summary>
    private const double UnitsPerMefUnit = 4096.0;

    public bool TryGetDrawTransform(
        GameTask task,
        out Vector3d position,
        out Matrix3f orientation)
    {
        if (attachments.TryEvaluateAttachment(task, out var evaluated, out orientation))
        {
            position = evaluated / UnitsPerMefUnit;
            return true;
        }
        if (context.TaskTransforms.TryGetValue(task, out var state))
        {
            CutscenePoses.UpdateDerivedPose(state);
            position = state.Position / UnitsPerMefUnit;
            orientation = state.Orientation;
            // Position and orientation are filled in even when false is returned; only dynamic,
            // train-linked or collidable tasks count as drawable.
            return state.IsDynamic || state.TrainRoot is not null || state.CollisionEnabled;
        }
        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }

    public bool TryGetDynamicVelocity(GameTask task, out Vector3d velocity)
    {
        // Non-dynamic tasks report no velocity even when a transform exists.
        if (context.TaskTransforms.TryGetValue(task, out var state) && state.IsDynamic)
        {
            velocity = state.Velocity / UnitsPerMefUnit;
            return true;
        }
        velocity = default;
        return false;
    }

    public bool TryGetPlacementDrawTransform(
        GameTask task,
        Vector3d placementPosition,
        Matrix3f placementOrientation,
        out Vector3d position,
        out Matrix3f orientation)
    {
        Vector3d origin;
        Matrix3f authored;
        Vector3d draw;
        Matrix3f drawOrientation;
        // An attached task whose evaluation fails returns false instead of falling back to the
        // task transform.
        if (attachments.TryGet(task, out var attached))
        {
            if (!attachments.TryEvaluateAttachment(
                    task,
                    out draw,
                    out drawOrientation))
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
            origin = attached.Position;
            authored = attached.Orientation;
        }
        else if (context.TaskTransforms.TryGetValue(task, out var transform))
        {
            CutscenePoses.UpdateDerivedPose(transform);
            if (!transform.IsDynamic && transform.TrainRoot is null &&
                !transform.CollisionEnabled)
            {
                position = default;
                orientation = Matrix3f.Identity;
                return false;
            }
            origin = transform.OriginPosition;
            authored = transform.AuthoredOrientation;
            draw = transform.Position;
            drawOrientation = transform.Orientation;
        }
        else
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }
        // The placement is scaled into stored units and made relative to the authored origin in
        // the owner's authored frame, then carried into the current pose. When the draw pose
        // equals the authored pose and the matrices are rotations, the placement comes back
        // exactly where it was placed.
        var local = placementPosition * UnitsPerMefUnit;
        var relative = authored.Transform(local - origin);
        var world = draw + drawOrientation.Transposed().Transform(relative);
        position = world / UnitsPerMefUnit;
        orientation = drawOrientation * authored.Transposed() * placementOrientation;
        return true;
    }

    public bool TryGetPlacementDrawTransform(
        WorldPlacement placement,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // Handlers are tried in order and the first that succeeds wins, so a drawn rotor never
        // reaches the gun, part or wheel logic.
        if (TryGetRotorDrawState(placement, out var rotor))
        {
            position = rotor.Position;
            orientation = rotor.GetOrientation(0);
            return true;
        }

        if (armament.TryGetGunMountDraw(placement, out position, out orientation))
            return true;
        if (parts.TryGetPlanePartDraw(placement, out position, out orientation))
            return true;

        if (!TryGetPlacementDrawTransform(
            placement.Owner,
            placement.Position,
            placement.Orientation,
            out position,
            out orientation))
        {
            return false;
        }
        // The wheel rotation is post-multiplied, so it acts in the placement's own frame. The lift
        // is a vertical offset in the owner's frame, rotated to world and rescaled.
        if (TryGetWheelDraw(placement, out var wheel))
        {
            orientation *= wheel;
            if (bodies.CarWheelIndices.TryGetValue(placement, out var wheelIndex) &&
                context.TaskTransforms.TryGetValue(placement.Owner, out var ownerWheel) &&
                ownerWheel.CarMotion.HasWheelStates &&
                wheelIndex < ownerWheel.CarMotion.WheelLifts.Length)
            {
                position += ownerWheel.Orientation.Transposed().Transform(
                    new Vector3d(
                        0.0,
                        0.0,
                        ownerWheel.CarMotion.WheelLifts[wheelIndex])) /
                    UnitsPerMefUnit;
            }
        }
        if (parts.TryGetDoorSlide(placement, out var slide) &&
            context.TaskTransforms.TryGetValue(placement.Owner, out var owner))
        {
            position += owner.Orientation.Transposed().Transform(slide) /
                UnitsPerMefUnit;
        }
        return true;
    }

    public bool TryGetWheelDraw(
        WorldPlacement placement,
        out Matrix3f rotation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        rotation = Matrix3f.Identity;
        if (!string.Equals(placement.MagicTaskTypeName, "TASKTYPE_WHEEL", StringComparison.Ordinal) ||
            !bodies.CarWheels.TryGetValue(placement.Owner, out var wheels) ||
            !context.TaskTransforms.TryGetValue(placement.Owner, out var owner))
        {
            return false;
        }
        // Only wheels whose definition is marked steering receive the steer angle; all others get
        // 0.
        var steering = bodies.CarWheelIndices.TryGetValue(placement, out var wheelIndex) &&
            wheelIndex < wheels.Length && wheels[wheelIndex].Definition.IsSteering;
        // A wheel missing from CarWheelIndices gets index 0 from TryGetValue, so with per-wheel
        // states it uses wheel 0's roll. An index past WheelRolls falls back to the shared roll.
        var roll = owner.CarMotion.HasWheelStates ? wheelIndex < owner.CarMotion.WheelRolls.Length ? owner.CarMotion.WheelRolls[wheelIndex] : owner.CarMotion.WheelRoll :
            owner.CarMotion.WheelRoll;
        rotation = DrawnWheel.Rotation(roll, steering ? owner.CarMotion.WheelSteer : 0.0);
        return true;
    }

    /// <summary>
    /// True if any of the four sources knows the placement or its owner, even for an owner whose
    /// transform is not drawable.
    /// </summary>
    public bool Claims(WorldPlacement placement)
    {
        return context.TaskTransforms.ContainsKey(placement.Owner) ||
            attachments.TryGet(placement.Owner, out _) ||
            armament.ClaimsGun(placement) ||
            parts.ClaimsPart(placement);
    }

    public bool TryGetRotorDrawState(
        WorldPlacement placement,
        out RotorDrawState draw)
    {
        RotorPhysicsDefinition definition = default!;
        // The null-forgiven default is read only after TryGetRotor succeeds. A null VehiclePhysics
        // makes the comparison with true fail, so the method returns false.
        if (!placement.IsRotor ||
            context.VehiclePhysics?.TryGetRotor(placement.Instance.Name, out definition) != true ||
            !context.TaskTransforms.TryGetValue(placement.Owner, out var transform) ||
            !TryGetPlacementDrawTransform(
                placement.Owner,
                placement.Position,
                placement.Orientation,
                out var position,
                out var orientation))
        {
            draw = default;
            return false;
        }
        // On the ground (not dynamic, or landing latched), a positive original thrust clamped to
        // 0..1 drives the rotor; otherwise the current thrust does.
        var ground = !transform.IsDynamic || transform.TerminalLandingLatched;
        var burner = ground && transform.OriginalThrust > 0.0f
            ? Math.Clamp(transform.OriginalThrust, 0.0f, 1.0f)
            : transform.Thrust;
        float phase;
        // Grounded spin is a fixed rate of the tick count: at tick 60 with burner 0.5, a main
        // rotor's phase is 60/30 × 15 × 0.5 = 15 and a tail rotor's is −25.
        if (ground && burner > 0.0f)
        {
            var visualRate = definition.IsTailRotor ? -25.0f : 15.0f;
            phase = context.SimulationTick / 30.0f * visualRate * burner;
        }
        else
        {
            // In flight, the phase continues from the stored RotorPhase by the ticks elapsed since
            // RotorPhaseTick, never negative; a latched landing uses the physics tick count
            // instead.
            var syncopatedPhase = transform.TerminalLandingLatched
                ? transform.PhysicsTicks * burner
                : transform.RotorPhase + Math.Max(
                    0,
                    context.SimulationTick - transform.RotorPhaseTick) *
                    burner;
            phase = syncopatedPhase *
                definition.PhasePerCollectiveTick *
                21.362831f;
        }
        var step = definition.PhaseStep * burner;
        var maximumTilt = definition.MaximumTilt;
        var collective = ground ? burner : transform.Thrust;
        // Low collective tilts the disc: with collective 0.25 and MaximumTilt 8, the tilt is −0.75
        // × 8 = −6; collective above 1.1 clamps to +0.8.
        var tilt = -Math.Clamp(1.0f - collective, -0.1f, 1.0f) * maximumTilt;
        var maximumSpeed = transform.HelicopterPhysics?.MaximumSpeed ?? 0.0f;
        // The correction divides by maximumSpeed, so it is skipped when that is zero; velocity
        // along the orientation's third column lowers the tilt further.
        if (maximumTilt != 0.0f && maximumSpeed != 0.0f)
        {
            var up = transform.Orientation.Column3;
            var vertical = up.X * (float)transform.Velocity.X +
                up.Y * (float)transform.Velocity.Y +
                up.Z * (float)transform.Velocity.Z;
            tilt -= vertical * 0.026367188f * maximumTilt /
                (maximumSpeed * 0.4f);
        }
        tilt = Math.Clamp(tilt, -maximumTilt, maximumTilt);
        draw = new RotorDrawState(
            position,
            orientation,
            Math.Max(0, definition.BladeSamples),
            phase,
            step,
            tilt);
        return true;
    }
}
