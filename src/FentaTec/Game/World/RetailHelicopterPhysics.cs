/*
 * Apply advances a helicopter body by one tick. It sums rotor, control and wing forces into a
 * force and a torque, and turns the force into a velocity change with a fixed downward term.
 * Accumulated angular momentum becomes a rotation through per-axis box inertia and a quaternion
 * step. Rotor forces are applied a tick late: QueueRotorForces stores them on the transform at the
 * end of Apply, and the next Apply consumes and clears them.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

// The helicopter's per-tick rigid-body pass: control and wing forces, gravity,
// box inertia, and orientation integrated through a quaternion.
internal static class RetailHelicopterPhysics
{
  internal static void Apply(TaskTransformState transform, HelicopterPhysicsDefinition physics)
  {
    Matrix3f orientation = transform.Orientation;

    // Roll correction is skipped on a body that has not had a physics tick yet.
    if (transform.PhysicsTicks > 0)
    {
      Vector3f planar = new(orientation.M11, orientation.M21, 0f);
      float planarLength = planar.Length;
      if (planarLength != 0f)
      {
        // Negated dot product of the normalized horizontal part of the first column with (M13,
        // M23), times 0.7; for planar (1, 0) and M13 = 0.1 the rate is -0.07.
        float rollRate = -(planar.X / planarLength * orientation.M13
          + planar.Y / planarLength * orientation.M23) * 0.7f;
        orientation *= Matrix3f.RotationX(
          rollRate * physics.Torque.Z * 0.00029088822f);
      }
    }

    float mass = physics.Mass;

    Vector3f force = default;
    Vector3f torque = default;
    void AddForce(Vector3f value, Vector3f point)
    {
      force += value;
      torque += Vector3f.Cross(point, value);
    }

    // Rotor forces queued by the previous tick's QueueRotorForces are taken once and cleared, so
    // none is applied twice.
    force += transform.QueuedRotorForce;
    torque += transform.QueuedRotorTorque;
    transform.QueuedRotorForce = default;
    transform.QueuedRotorTorque = default;

    if (transform.Control != default)
    {
      // A sideways force F at height 819.2 adds torque Cross((0, 0, 819.2), (0, F, 0)) = (-819.2F,
      // 0, 0), so it turns the body about X as well as pushing along Y.
      AddForce(new Vector3f(0f, transform.Control.X * physics.Torque.X * mass
        * -0.8f, 0f), new Vector3f(0f, 0f, 819.2f));
      AddForce(new Vector3f(transform.Control.Y * physics.Torque.Y * mass, 0f, 0f),
        new Vector3f(0f, 0f, 409.6f));
      AddForce(new Vector3f(transform.Control.Z * physics.Torque.Z * transform.Thrust
        * mass * 0.08f, 0f, 0f), new Vector3f(0f, 12288f, 0f));
    }

    // Wing forces: each wing pushes along its normal in proportion to the
    // squared airspeed and the airflow's component along that normal.
    Vector3f velocity = new(
      (float)-transform.Velocity.X,
      (float)-transform.Velocity.Y,
      (float)-transform.Velocity.Z);
    Vector3f relative = orientation.Transform(velocity);
    float speedSquared = relative.LengthSquared;
    // A still body gets no wing force, which also avoids dividing by a zero speed.
    if (speedSquared > 0f)
    {
      Vector3f direction = relative / MathF.Sqrt(speedSquared);
      // At speed 10, speedSquared is 100 and scale is 0.0327.
      float scale = speedSquared * 0.000327f;
      foreach (Wing wing in physics.Wings)
      {
        // The sign follows the airflow: flow against a wing's normal gives a negative coefficient
        // and pushes the other way.
        float coefficient = Vector3f.Dot(direction, wing.Normal) * wing.Area * scale;
        AddForce(wing.Normal * coefficient, wing.Position);
      }
    }

    Vector3f acceleration = force / mass;
    // The acceleration is rotated through the orientation's rows, and a fixed 44.600887 is taken
    // off Z every tick.
    Vector3f translation = new(
      Vector3f.Dot(orientation.Row1, acceleration),
      Vector3f.Dot(orientation.Row2, acceleration),
      Vector3f.Dot(orientation.Row3, acceleration) - 44.600887f);
    transform.Velocity = new Vector3d(
      (float)(transform.Velocity.X + translation.X),
      (float)(transform.Velocity.Y + translation.Y),
      (float)(transform.Velocity.Z + translation.Z));

    // Angular momentum persists across ticks; torque adds to it here and the 0.92 factor below
    // damps it.
    transform.AngularMomentum += torque;
    Vector3f dimensions = physics.Dimensions * 4096f;
    float inverseInertiaX = InverseBoxInertia(mass, dimensions.Y, dimensions.Z);
    float inverseInertiaY = InverseBoxInertia(mass, dimensions.X, dimensions.Z);
    float inverseInertiaZ = InverseBoxInertia(mass, dimensions.X, dimensions.Y);
    Vector3f worldAcceleration = transform.AngularMomentum
      * new Vector3f(inverseInertiaX, inverseInertiaY, inverseInertiaZ);
    Vector3f angularRate = new(
      Vector3f.Dot(orientation.Row1, worldAcceleration),
      Vector3f.Dot(orientation.Row2, worldAcceleration),
      Vector3f.Dot(orientation.Row3, worldAcceleration));
    transform.Orientation = angularRate == default
      ? orientation
      : IntegrateOrientation(orientation, angularRate);
    // With no new torque, momentum 100 becomes 92, then 84.64.
    transform.AngularMomentum *= 0.92f;
    // Queued from the newly stored orientation and applied at the start of the next Apply.
    QueueRotorForces(transform, transform.Orientation, physics);
  }

  internal static void QueueRotorForces(
    TaskTransformState transform,
    Matrix3f attitude,
    HelicopterPhysicsDefinition physics)
  {
    float baseAcceleration = physics.Mass * transform.Thrust * 44.600887f;
    if (baseAcceleration != 0f)
    {
      Vector3f verticalAxis = new(attitude.M12, attitude.M22, 0f);
      Vector3f rotorThrust = attitude.Column3;
      float verticalComponent = 0f;
      if (verticalAxis.LengthSquared != 0f && rotorThrust.LengthSquared != 0f)
      {
        // Cosine of the angle between the horizontal part of the second column and the third
        // column; a zero length on either leaves it 0.
        verticalComponent = Vector3f.Dot(verticalAxis, rotorThrust)
          / (verticalAxis.Length * rotorThrust.Length);
      }

      // With mass 2 and thrust 0.5 the base is 44.600887; a cosine of 0.5 gives Y 22.30 and Z
      // 44.60.
      transform.QueuedRotorForce += new Vector3f(
        0f,
        verticalComponent * baseAcceleration,
        baseAcceleration);
    }

    if (transform.RotorAxialCoefficient != 0f && transform.Thrust != 0f)
    {
      Vector3f axial = new(
        physics.Mass * transform.Thrust * transform.RotorAxialCoefficient,
        0f,
        0f);
      transform.QueuedRotorForce += axial;
      // Lever (0, 8192, 0) with force (A, 0, 0) gives torque (0, 0, -8192A).
      transform.QueuedRotorTorque += Vector3f.Cross(new Vector3f(0f, 8192f, 0f), axial);
    }
  }

  // Inverse inertia of a box about one axis, scaled by 1.01; zero when the
  // inertia is zero.
  private static float InverseBoxInertia(float bodyMass, float sideA, float sideB)
  {
    // 2/24 is 1/12; for mass 1 and sides 4096 the inertia is about 2796203 and the result about
    // 3.612e-7.
    float inertia = bodyMass
      * (sideA * sideA + sideB * sideB)
      * (2.0f / 24.0f);
    return inertia == 0f ? 0f : 1.0f / inertia * 1.01f;
  }

  private static Matrix3f IntegrateOrientation(Matrix3f matrix, Vector3f angularRate)
  {
    MatrixToQuaternion(matrix, out float x, out float y, out float z, out float w);
    float halfX = angularRate.X * 0.5f;
    float halfY = angularRate.Y * 0.5f;
    float halfZ = angularRate.Z * 0.5f;
    // First-order step that adds the quaternion product of half the angular rate with the current
    // rotation, with no time factor, so the rate is per tick.
    float nextX = x + halfX * w + halfY * z - halfZ * y;
    float nextY = y + halfY * w + halfZ * x - halfX * z;
    float nextZ = z + halfZ * w + halfX * y - halfY * x;
    float nextW = w - halfX * x - halfY * y - halfZ * z;
    // The step can move the quaternion off unit length, so it is renormalized before building the
    // matrix.
    float inverseMagnitude = 1f / MathF.Sqrt(
      nextX * nextX + nextY * nextY + nextZ * nextZ + nextW * nextW);

    x = nextX * inverseMagnitude;
    y = nextY * inverseMagnitude;
    z = nextZ * inverseMagnitude;
    w = nextW * inverseMagnitude;
    return new Matrix3f(
      1f - 2f * y * y - 2f * z * z, 2f * x * y - 2f * w * z, 2f * y * w + 2f * x * z,
      2f * w * z + 2f * x * y, 1f - 2f * x * x - 2f * z * z, 2f * y * z - 2f * x * w,
      2f * x * z - 2f * y * w, 2f * y * z + 2f * x * w, 1f - 2f * x * x - 2f * y * y);
  }

  private static void MatrixToQuaternion(
    Matrix3f matrix,
    out float x,
    out float y,
    out float z,
    out float w)
  {
    // Branches on the largest of trace and diagonal so the root stays well above zero; the
    // identity gives scale 2, w 1 and x = y = z = 0.
    float trace = matrix.M11 + matrix.M22 + matrix.M33;
    if (trace > 0f)
    {
      float scale = MathF.Sqrt(trace + 1f);
      w = scale * 0.5f;
      float multiplier = scale == 0f ? 0f : 0.5f / scale;
      x = (matrix.M32 - matrix.M23) * multiplier;
      y = (matrix.M13 - matrix.M31) * multiplier;
      z = (matrix.M21 - matrix.M12) * multiplier;
    }
    else if (matrix.M11 >= matrix.M22 && matrix.M11 >= matrix.M33)
    {
      float scale = MathF.Sqrt(matrix.M11 - matrix.M22 - matrix.M33 + 1f);
      x = scale * 0.5f;
      float multiplier = scale == 0f ? 0f : 0.5f / scale;
      y = (matrix.M12 + matrix.M21) * multiplier;
      z = (matrix.M13 + matrix.M31) * multiplier;
      w = (matrix.M32 - matrix.M23) * multiplier;
    }
    else if (matrix.M22 >= matrix.M33)
    {
      float scale = MathF.Sqrt(matrix.M22 - matrix.M11 - matrix.M33 + 1f);
      y = scale * 0.5f;
      float multiplier = scale == 0f ? 0f : 0.5f / scale;
      x = (matrix.M12 + matrix.M21) * multiplier;
      z = (matrix.M23 + matrix.M32) * multiplier;
      w = (matrix.M13 - matrix.M31) * multiplier;
    }
    else
    {
      float scale = MathF.Sqrt(matrix.M33 - matrix.M11 - matrix.M22 + 1f);
      z = scale * 0.5f;
      float multiplier = scale == 0f ? 0f : 0.5f / scale;
      x = (matrix.M13 + matrix.M31) * multiplier;
      y = (matrix.M23 + matrix.M32) * multiplier;
      w = (matrix.M21 - matrix.M12) * multiplier;
    }
  }
}
