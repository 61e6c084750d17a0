using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Force and torque model for a free-roaming road vehicle, factored out of the interactive window
/// so it can be tested and reasoned about without a live renderer or scene.
///
/// The model treats the vehicle as a rigid body on the horizontal plane. Each driven, ground-contact
/// wheel develops drive from the engine force and resists sliding according to its friction
/// coefficients; steered wheels rotate their heading within the limit set by their definition.
/// Linear and angular velocity are each integrated over the fixed ticks the host calls with, and
/// then damped slightly so the vehicle coasts to rest rather than gliding forever.
/// </summary>
public static class CarDynamics
{
    /// <summary>Downward acceleration in game units per tick squared.</summary>
    public const float GravityUnitsPerTickSquared = 44.600887f;

    /// <summary>Fraction of linear velocity carried into the next tick.</summary>
    public const float LinearRetention = 0.97f;

    /// <summary>Fraction of angular velocity carried into the next tick.</summary>
    public const float AngularRetention = 0.90f;

    /// <summary>Scale applied to a contact's slip speed times the vehicle mass while the contact still grips.</summary>
    public const float SlipForceScale = 0.10f;

    /// <summary>Fraction of the vehicle's gravity load a contact resists with once it slides past the grip threshold.</summary>
    public const float SlidingLoadFactor = 0.24f;

    /// <summary>Load multiplier used while a contact is below the vehicle's retail stiction threshold.</summary>
    public const float StictionLoadFactor = 4.0f;

    /// <summary>
    /// Advances one tick of rigid-body motion and returns the tick's displacement and yaw rate.
    /// </summary>
    /// <param name="motion">Mutable linear and angular velocity.</param>
    /// <param name="physics">Vehicle mass, payload, and engine budget.</param>
    /// <param name="wheels">Wheel definitions, including their offsets from the body centre.</param>
    /// <param name="steering">Steering command in <c>[-1, 1]</c>; positive is right.</param>
    /// <param name="thrust">Drive/brake command in <c>[-1, 1]</c>; positive is forward.</param>
    /// <param name="position">Vehicle center before integration.</param>
    /// <param name="forward">Mission-local forward reference.</param>
    /// <param name="lateral">Mission-local right reference.</param>
    /// <param name="handbrake">True to brake every wheel with its lateral friction and lock the wheel spin.</param>
    /// <param name="groundHeightAt">
    /// Optional terrain query, or null for flat ground. Without it no suspension rise is applied.
    /// </param>
    /// <returns>The displacement for this tick, including suspension rise, and the yaw rate in radians per tick before retention.</returns>
    public static (Vector3d Position, double YawRate) Step(
        CarMotionState motion,
        in CarPhysicsDefinition physics,
        IReadOnlyList<CarWheel> wheels,
        Vector3d position,
        Vector3d forward,
        Vector3d lateral,
        float steering,
        float thrust,
        bool handbrake,
        Func<Vector3d, double>? groundHeightAt = null)
    {
        ArgumentNullException.ThrowIfNull(motion);
        ArgumentNullException.ThrowIfNull(wheels);

        // A zero or negative mass would divide forces by zero or flip them, so it falls back to
        // one.
        double mass = physics.Mass > 0f ? physics.Mass : 1d;
        int contacts = 0;
        int engineContacts = 0;
        for (int index = 0; index < wheels.Count; index++)
        {
            if (!wheels[index].Definition.HasContactPoint)
            {
                continue;
            }

            contacts++;
            if (wheels[index].Definition.IsEngine)
            {
                engineContacts++;
            }
        }
        // With no ground contact there is no force, no suspension and no wheel animation this
        // tick; motion is left untouched.
        if (contacts == 0)
        {
            return (default, 0d);
        }

        // A contact slipping slower than the threshold resists in proportion to its slip speed
        // and the vehicle's mass; faster than that, it slides against a fixed share of the
        // vehicle's weight.
        double gravityLoad = mass * GravityUnitsPerTickSquared;
        // Mass cancels, so the threshold is always 4 times gravity per tick, about 178.4 units per
        // tick.
        double slideThreshold = 4d * gravityLoad / mass;
        // The body speed is signed by travel along the heading, so a reverse drive falls off while
        // the body backs up, as a forward drive does while it moves forward.
        double bodySpeed = Math.Sign(Vector3d.Dot(motion.Velocity, forward)) * motion.Velocity.Length;
        Vector3d linearForce = default;
        double torque = 0d;
        for (int i = 0; i < wheels.Count; i++)
        {
            CarWheel wheel = wheels[i];
            if (!wheel.Definition.HasContactPoint)
            {
                continue;
            }

            double angle = wheel.Definition.IsSteering ? wheel.Definition.MaxAngleRadians * steering : 0d;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // Offset of the contact from the centre in mission space; it is the lever arm for
            // torque and feeds the yaw-induced contact velocity.
            Vector3d heading = lateral * wheel.OffsetUnits.X + forward * wheel.OffsetUnits.Y;
            // Drive is split evenly over the engine contacts; engineContacts is checked so the
            // split never divides by zero.
            if (wheel.Definition.IsEngine && thrust != 0f && engineContacts > 0)
            {
                double driving = (double)physics.EngineForce * thrust * GravityUnitsPerTickSquared / engineContacts;
                if (physics.SkidSteer)
                {
                    driving *= SkidSteerFactor(steering, wheel.OffsetUnits.X);
                }

                // Drive falls off as the body speeds up, so traction reverses once body speed
                // exceeds the engine's drive share.
                double available = driving - bodySpeed;
                Vector3d traction = (forward * cos + lateral * sin) * available;
                linearForce += traction;
                torque += Vector3d.Cross(heading, traction).Z;
            }

            Vector3d contactVelocity = motion.Velocity + Perpendicular(heading, motion.YawRate);
            double speed = contactVelocity.Length;
            if (speed > 1e-9d)
            {
                // Dividing by the negative speed gives the unit vector opposing the contact's
                // motion, so friction always resists it.
                Vector3d direction = contactVelocity / -speed;
                double lateralAmount = Vector3d.Dot(direction, lateral);
                double longitudinalAmount = Vector3d.Dot(direction, forward);
                // Rotate the resisting direction into the steered wheel's frame, scale each axis
                // by its friction, then rotate back by the same angle.
                double allowedLateral = lateralAmount * cos - longitudinalAmount * sin;
                double allowedLongitudinal = longitudinalAmount * cos + lateralAmount * sin;
                allowedLateral *= wheel.LateralFriction;
                // The handbrake swaps rolling friction for the lateral coefficient, so a braked
                // wheel resists forward motion as hard as sideways motion.
                allowedLongitudinal *= handbrake ? wheel.LateralFriction : wheel.LongitudinalFriction;
                double vehicleLateral = allowedLateral * cos + allowedLongitudinal * sin;
                double vehicleLongitudinal = allowedLongitudinal * cos - allowedLateral * sin;
                // Below the threshold resistance grows with slip speed; above it, it caps at 0.24
                // of the vehicle's weight.
                double limit = speed > slideThreshold
                    ? gravityLoad * SlidingLoadFactor
                    : speed * mass * SlipForceScale;
                Vector3d frictionForce = (lateral * vehicleLateral + forward * vehicleLongitudinal) * limit;
                linearForce += frictionForce;
                torque += Vector3d.Cross(heading, frictionForce).Z;
            }
        }

        double yawMass = InertiaAboutUp(in physics, mass);
        // Velocity and yaw are updated before suspension so the rise is added to this tick's new
        // velocity.
        motion.Velocity += linearForce / mass;
        motion.YawRate += torque / yawMass;

        double riseRate = Suspend(motion, wheels, position, forward, lateral, mass, groundHeightAt);
        // Returned displacement is the full velocity before damping; retention only affects the
        // next tick.
        Vector3d renderPosition = motion.Velocity + new Vector3d(0d, 0d, riseRate);
        double yawRate = motion.YawRate;
        motion.Velocity *= LinearRetention;
        motion.YawRate *= AngularRetention;
        // Wheel spin follows the actual displacement, including suspension rise, rather than the
        // thrust command.
        AnimateWheels(motion, in physics, wheels, renderPosition.Length, steering, handbrake);
        return (renderPosition, yawRate);
    }

    /// <summary>
    /// Advances the single-wheel spin, roll, and steer presentation state from the distance the
    /// vehicle travelled this tick.
    /// </summary>
    public static void AnimateWheels(
        CarMotionState motion,
        in CarPhysicsDefinition physics,
        IReadOnlyList<CarWheel> wheels,
        double travelled,
        float steering,
        bool handbrake)
    {
        ArgumentNullException.ThrowIfNull(motion);
        ArgumentNullException.ThrowIfNull(wheels);

        double spinRate = DrawnWheel.NextSpinRate(
            travelled,
            WheelRadiusUnits(in physics, wheels),
            motion.WheelSpinRate);
        // Zero after NextSpinRate, so the locked rate is also what carries into the next tick.
        if (handbrake)
        {
            // The handbrake locks the wheels.
            spinRate = 0d;
        }

        motion.WheelSpinRate = spinRate;
        motion.WheelRoll -= spinRate;
        motion.WheelSteer = -MaximumSteerRadians(wheels) * steering;
    }

    /// <summary>
    /// Advances the live component's per-wheel spin, roll, and suspension lift from the body's
    /// drawn wheel speeds and lifts.
    /// </summary>
    public static void AnimateWheels(
        CarMotionState motion,
        RetailCarBody body,
        IReadOnlyList<CarWheel> wheels)
    {
        ArgumentNullException.ThrowIfNull(motion);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(wheels);

        // The motion arrays hold sixteen entries, so wheels past the sixteenth are not animated.
        int count = Math.Min(body.Definition.Wheels.Length, 16);
        for (int i = 0; i < count; i++)
        {
            // A wheel with no declared radius is passed a zero radius.
            double radius = i < wheels.Count && wheels[i].RadiusUnits > 0f
                ? wheels[i].RadiusUnits
                : 0d;
            double spin = DrawnWheel.NextSpinRate(
                body.DrawnWheelSpeed(i),
                radius,
                motion.WheelSpinRates[i]);
            if (body.Handbrake)
            {
                spin = 0d;
            }

            motion.WheelSpinRates[i] = spin;
            motion.WheelRolls[i] -= spin;
            motion.WheelLifts[i] = body.DrawnWheelLift(i);
        }

        motion.WheelSteer = -MaximumSteerRadians(wheels) * body.Steering;
        motion.HasWheelStates = true;
    }

    /// <summary>
    /// Per-contact suspension springs, or no rise when no ground height is supplied.
    ///
    /// Where the surface at a contact point is higher than that point, the spring pushes back in
    /// proportion to its compression; compression past the spring's travel stiffens it further.
    /// The net vertical acceleration feeds a rise rate that decays with the same retention as
    /// horizontal motion.
    /// </summary>
    private static double Suspend(
        CarMotionState motion,
        IReadOnlyList<CarWheel> wheels,
        Vector3d position,
        Vector3d forward,
        Vector3d lateral,
        double mass,
        Func<Vector3d, double>? groundHeightAt)
    {
        if (groundHeightAt is null)
        {
            return 0d;
        }

        double support = 0d;
        double maximumCompression = 0d;
        bool grounded = false;
        for (int index = 0; index < wheels.Count; index++)
        {
            CarWheel wheel = wheels[index];
            double maximum = wheel.Definition.MaxSpringDistance;
            if (!wheel.Definition.HasContactPoint || maximum <= 0d)
            {
                continue;
            }

            Vector3d point = position
                + lateral * wheel.OffsetUnits.X
                + forward * wheel.OffsetUnits.Y
                + new Vector3d(0d, 0d, wheel.OffsetUnits.Z);
            double surface = groundHeightAt(point);
            // A non-finite height means no surface at that point; the contact neither counts as
            // grounded nor supports.
            if (!double.IsFinite(surface))
            {
                continue;
            }

            double compression = surface - point.Z;
            // A contact above the surface still marks the vehicle grounded, so gravity acts on the
            // rise rate even with zero support.
            grounded = true;
            if (compression <= 0d)
            {
                continue;
            }

            // Compression is capped at full travel, so a fully compressed spring carries stiffness
            // times the vehicle's weight.
            double load = Math.Min(compression, maximum) / maximum
                * wheel.Definition.SpringStiffness
                * mass
                * GravityUnitsPerTickSquared;
            if (compression > maximum)
            {
                double breach = compression - maximum;
                // Each 4096 units past the travel adds one more full load; e.g. a breach of 2048
                // multiplies the load by 1.5.
                load *= 1d + breach / 4096d;
                // The deepest breach is added to the rise directly, lifting the body out of the
                // ground in one tick.
                maximumCompression = Math.Max(maximumCompression, breach);
            }

            support += load;
        }

        // With no finite surface under any contact, the rise rate is left as is and no rise is
        // returned.
        if (!grounded)
        {
            return 0d;
        }

        // Net vertical acceleration is the spring support less the vehicle's weight, over its mass.
        motion.RiseRate += (support - mass * GravityUnitsPerTickSquared) / mass;
        double rise = motion.RiseRate + maximumCompression;
        motion.RiseRate *= LinearRetention;
        return rise;
    }

    /// <summary>
    /// Sign-driven drive factor for a skid-steer pair. Steering leaves the outer side at full drive
    /// and weakens the inner side, which reverses once the steering command passes one half.
    /// </summary>
    public static double SkidSteerFactor(float steering, double lateralOffset)
    {
        bool right = lateralOffset > 0d;
        // Commands within ±0.01 count as straight ahead, so tiny stick noise leaves both sides at
        // full drive.
        if (steering > 0.01f)
        {
            if (!right)
            {
                return 1d;
            }

            // Right-side wheels lose drive as steering rises: at 0.25 the factor is 0.5, at 0.5
            // zero, at 1 it is −1 and drives backward.
            return 1d - 2d * steering;
        }

        if (steering < -0.01f)
        {
            if (!right)
            {
                return 1d + 2d * steering;
            }

            return 1d;
        }

        return 1d;
    }

    /// <summary>
    /// Largest wheel-steering angle any steered wheel of the vehicle is allowed.
    /// </summary>
    public static double MaximumSteerRadians(IReadOnlyList<CarWheel> wheels)
    {
        ArgumentNullException.ThrowIfNull(wheels);
        double maximum = 0d;
        for (int index = 0; index < wheels.Count; index++)
        {
            if (wheels[index].Definition.IsSteering)
            {
                maximum = Math.Max(maximum, wheels[index].Definition.MaxAngleRadians);
            }
        }

        return maximum;
    }

    /// <summary>
    /// Yaw inertia of a rectangular body, with each extent floored at 0.1 and the result at one.
    /// </summary>
    private static double InertiaAboutUp(in CarPhysicsDefinition physics, double mass)
    {
        // Dimensions are scaled by 4096 game units before squaring.
        double width = Math.Max(0.1d, physics.Dimensions.X) * 4096d;
        double length = Math.Max(0.1d, physics.Dimensions.Y) * 4096d;
        // Rectangle inertia m(w²+l²)/12; e.g. mass 1 with extents 1 by 1 gives 4096²·2/12, about
        // 2.8 million.
        return Math.Max(1d, mass * (width * width + length * length) / 12d);
    }

    /// <summary>
    /// Wheel radius in game units: the first declared wheel radius, else the first wheel type's
    /// spring travel, else 2048 units.
    /// </summary>
    private static double WheelRadiusUnits(in CarPhysicsDefinition physics, IReadOnlyList<CarWheel> wheels)
    {
        // Declared radii take precedence over spring travel, in list order.
        for (int i = 0; i < wheels.Count; i++)
        {
            if (wheels[i].RadiusUnits > 0f)
            {
                return wheels[i].RadiusUnits;
            }
        }

        for (int i = 0; i < physics.Wheels.Count; i++)
        {
            if (physics.Wheels[i].MaxSpringDistance > 0f)
            {
                return physics.Wheels[i].MaxSpringDistance;
            }
        }

        return 2048d;
    }

    /// <summary>
    /// Velocity a point offset from the centre of mass gains from yaw alone: the cross product of
    /// the spin about Z with the offset.
    /// </summary>
    private static Vector3d Perpendicular(Vector3d offset, double yawRate)
        => new(-offset.Y * yawRate, offset.X * yawRate, 0d);
}
