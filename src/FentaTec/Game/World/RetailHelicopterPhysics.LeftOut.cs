/*
 * Advances a helicopter transform by one physics step. Apply may roll the orientation by a bank
 * turn, then adds queued rotor thrust, control forces and per-wing drag into one force and torque.
 * It updates velocity and angular momentum and integrates the orientation through a quaternion.
 * Apply ends by calling QueueRotorForces, which stores thrust on the transform for the next Apply
 * to consume. Rotor thrust therefore lags one step behind the attitude that produced it.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

internal static class RetailHelicopterPhysics
{
    internal static void Apply(CutsceneTransformState transform, HelicopterPhysicsDefinition physics)
    {
        const float gravity = 44.600887f;
        const float dragFactor = 0.000327f;
        float mass = physics.Mass;

        // Retail sphereSolid::updateAngularMomentum: zero inertia (missing dimensions) yields a
        // zero inverse.
        static float InverseBoxInertia(float bodyMass, float sideA, float sideB)
        {
            // Box moment of inertia m(a²+b²)/12, with the inverse scaled by 1.01. Mass 12 with
            // sides 1 and 1 gives inertia 2 and returns 0.505.
            float inertia = bodyMass * (sideA * sideA + sideB * sideB) * (1f / 12f);
            return inertia != 0f ? 1f / inertia * 1.01f : 0f;
        }

        Matrix3f orientation = transform.Orientation;
        // The bank roll runs only once PhysicsTicks is positive.
        if (transform.PhysicsTicks > 0)
        {
            // Retail Helicopter::updatePhysics rolls the orientation by the bank turn, scaled by pi / 10800.
            Vector3f leftMount = new(orientation.M11, orientation.M21, 0f);
            float leftRadius = leftMount.Length;
            // If the first column has no horizontal part, normalizing it would divide by zero, so
            // the roll is skipped.
            if (leftRadius != 0f)
            {
                // The turn is the negated cosine between the horizontal first column and (M13,
                // M23), times 0.7. With leftMount (1, 0) and M13 0.5, turn is -0.35.
                float turn = -(leftMount.X / leftRadius * orientation.M13 + leftMount.Y / leftRadius * orientation.M23) * 0.7f;
                orientation = orientation * Matrix3f.RotationX(turn * physics.Torque.Z * 0.00029088822f);
            }
        }

        Vector3f force = default;
        Vector3f torque = default;
        // Each force also adds torque: the cross product of its application point with the force.
        void AddForce(Vector3f value, Vector3f point)
        {
            force += value;
            torque += Vector3f.Cross(point, value);
        }

        // Rotor thrust queued on the previous step applies first.
        force += transform.QueuedRotorForce;
        torque += transform.QueuedRotorTorque;
        // Clearing after use applies each queued rotor contribution once. Without it, thrust would
        // pile up across steps.
        transform.QueuedRotorForce = default;
        transform.QueuedRotorTorque = default;

        // Zero control input skips all three control forces.
        if (transform.Control != default)
        {
            // Each control force acts at a fixed offset point, so it also produces torque. The
            // third uses the point (0, 12288, 0).
            AddForce(new(0f, transform.Control.X * physics.Torque.X * mass * -0.8f, 0f), new(0f, 0f, 819.2f));
            AddForce(new(transform.Control.Y * physics.Torque.Y * mass, 0f, 0f), new(0f, 0f, 409.6f));
            AddForce(new(transform.Control.Z * physics.Torque.Z * transform.Thrust * mass * 0.08f, 0f, 0f), new(0f, 128f * 96f, 0f));
        }

        // The velocity is negated and narrowed to float, then rotated by the orientation for the
        // drag loads.
        Vector3f bodyVelocity = new(
            (float)-transform.Velocity.X,
            (float)-transform.Velocity.Y,
            (float)-transform.Velocity.Z);
        Vector3f localVelocity = orientation.Transform(bodyVelocity);
        float speedSquared = localVelocity.LengthSquared;
        // A body at rest gets no drag, which also avoids dividing by zero when normalizing.
        if (speedSquared > 0f)
        {
            Vector3f direction = localVelocity / MathF.Sqrt(speedSquared);
            float scalar = speedSquared * dragFactor;
            // Retail sphereSolid::updateForces accumulates the wing loads in array order.
            foreach (Wing wing in physics.Wings)
            {
                // Load is the facing cosine times area times speed squared times dragFactor. For
                // speedSquared 10000, area 2 and a cosine of 1, the load is 6.54 along the wing
                // normal.
                float load = Vector3f.Dot(direction, wing.Normal) * wing.Area * scalar;
                AddForce(wing.Normal * load, wing.Position);
            }
        }

        // Acceleration is added straight to velocity with no time factor, so it is a per-step
        // change. Gravity comes off the third component after the rotation by the orientation
        // rows.
        Vector3f acceleration = force / mass;
        Vector3f localAcceleration = new(
            Vector3f.Dot(orientation.Row1, acceleration),
            Vector3f.Dot(orientation.Row2, acceleration),
            Vector3f.Dot(orientation.Row3, acceleration) - gravity);
        transform.Velocity = new(
            (float)(transform.Velocity.X + localAcceleration.X),
            (float)(transform.Velocity.Y + localAcceleration.Y),
            (float)(transform.Velocity.Z + localAcceleration.Z));

        transform.AngularMomentum += torque;

        // Dimensions are scaled by 4096 before computing inertia. Each axis uses the other two
        // sides.
        Vector3f d = physics.Dimensions * 4096f;
        float inverseXx = InverseBoxInertia(mass, d.Y, d.Z);
        float inverseYy = InverseBoxInertia(mass, d.X, d.Z);
        float inverseZz = InverseBoxInertia(mass, d.X, d.Y);
        Vector3f localMomentum = transform.AngularMomentum * new Vector3f(inverseXx, inverseYy, inverseZz);
        Vector3f angularVelocity = new(
            Vector3f.Dot(orientation.Row1, localMomentum),
            Vector3f.Dot(orientation.Row2, localMomentum),
            Vector3f.Dot(orientation.Row3, localMomentum));
        // With zero angular velocity, the possibly rolled orientation is stored without
        // integrating.
        if (angularVelocity != default)
        {
            transform.Orientation = IntegrateOrientation(orientation, angularVelocity);
        }
        else
        {
            transform.Orientation = orientation;
        }
        // Momentum decays by 8% per step after use, so 100 becomes 92, then 84.64.
        transform.AngularMomentum *= 0.92f;
        // Queued with the new orientation, this is consumed at the start of the next Apply.
        QueueRotorForces(transform, transform.Orientation, physics);
    }

    internal static void QueueRotorForces(CutsceneTransformState transform, Matrix3f attitude, HelicopterPhysicsDefinition physics)
    {
        const float gravity = 44.600887f;
        float mass = physics.Mass;
        // With Thrust 1 this equals mass times gravity. Mass 10 gives 446.00887.
        float primaryForce = mass * transform.Thrust * gravity;
        if (primaryForce != 0f)
        {
            Vector3f mount = new(attitude.M12, attitude.M22, 0f);
            Vector3f column = attitude.Column3;
            float cosine = 0f;
            // Cosine stays 0 if either vector has zero length, leaving the queued force at (0, 0,
            // primaryForce).
            if (mount.LengthSquared != 0f && column.LengthSquared != 0f)
            {
                cosine = Vector3f.Dot(mount, column) / (mount.Length * column.Length);
            }
            transform.QueuedRotorForce += new Vector3f(0f, cosine * primaryForce, primaryForce);
        }

        // Retail Helicopter::updatePhysics consumes a piloted Comanche's stored axial term.
        if (transform.RotorAxialCoefficient != 0f && transform.Thrust != 0f)
        {
            // The axial term pushes along X and adds torque as if applied at (0, 8192, 0).
            Vector3f axial = new(mass * transform.Thrust * transform.RotorAxialCoefficient, 0f, 0f);
            transform.QueuedRotorForce += axial;
            transform.QueuedRotorTorque += Vector3f.Cross(new(0f, 128f * 64f, 0f), axial);
        }
    }

    private static Matrix3f IntegrateOrientation(Matrix3f matrix, Vector3f angularRate)
    {
        MatrixToQuaternion(matrix, out float x, out float y, out float z, out float w);
        float dx = angularRate.X * 0.5f;
        float dy = angularRate.Y * 0.5f;
        float dz = angularRate.Z * 0.5f;
        // First-order update of the quaternion by half the angular rate. Renormalizing afterwards
        // keeps the rebuilt matrix a rotation.
        float qx = x + dx * w + dy * z - dz * y;
        float qy = y + dy * w + dz * x - dx * z;
        float qz = z + dz * w + dx * y - dy * x;
        float qw = w - dx * x - dy * y - dz * z;
        float length = 1f / MathF.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        x = qx * length;
        y = qy * length;
        z = qz * length;
        w = qw * length;
        return new(
            1f - 2f * y * y - 2f * z * z,
            2f * x * y - 2f * w * z,
            2f * y * w + 2f * x * z,
            2f * w * z + 2f * x * y,
            1f - 2f * x * x - 2f * z * z,
            2f * y * z - 2f * x * w,
            2f * x * z - 2f * y * w,
            2f * y * z + 2f * x * w,
            1f - 2f * x * x - 2f * y * y);
    }

    /// <summary>Retail AbstractSphere::matrixToQuaternion transcribed exactly, including its
    /// branch order.</summary>
    private static void MatrixToQuaternion(Matrix3f matrix, out float x, out float y, out float z, out float w)
    {
        float trace = matrix.M11 + matrix.M22 + matrix.M33;
        // Branching on the trace, then on the largest diagonal entry, keeps the square root's
        // argument positive. The identity matrix gives value 2, w 1 and x, y, z 0.
        if (trace > 0f)
        {
            float value = MathF.Sqrt(trace + 1f);
            w = value * 0.5f;
            // If value is zero, the other components become zero instead of dividing by zero.
            float inverse = value == 0f ? 0f : 0.5f / value;
            x = (matrix.M32 - matrix.M23) * inverse;
            y = (matrix.M13 - matrix.M31) * inverse;
            z = (matrix.M21 - matrix.M12) * inverse;
        }
        else if (matrix.M11 >= matrix.M22 && matrix.M11 >= matrix.M33)
        {
            float value = MathF.Sqrt(matrix.M11 - matrix.M22 - matrix.M33 + 1f);
            x = value * 0.5f;
            float inverse = value == 0f ? 0f : 0.5f / value;
            y = (matrix.M12 + matrix.M21) * inverse;
            z = (matrix.M13 + matrix.M31) * inverse;
            w = (matrix.M32 - matrix.M23) * inverse;
        }
        else if (matrix.M22 >= matrix.M33)
        {
            float value = MathF.Sqrt(matrix.M22 - matrix.M11 - matrix.M33 + 1f);
            y = value * 0.5f;
            float inverse = value == 0f ? 0f : 0.5f / value;
            x = (matrix.M12 + matrix.M21) * inverse;
            z = (matrix.M23 + matrix.M32) * inverse;
            w = (matrix.M13 - matrix.M31) * inverse;
        }
        else
        {
            float value = MathF.Sqrt(matrix.M33 - matrix.M11 - matrix.M22 + 1f);
            z = value * 0.5f;
            float inverse = value == 0f ? 0f : 0.5f / value;
            x = (matrix.M13 + matrix.M31) * inverse;
            y = (matrix.M23 + matrix.M32) * inverse;
            w = (matrix.M21 - matrix.M12) * inverse;
        }
    }
}
