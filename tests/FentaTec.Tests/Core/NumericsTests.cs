/*
 * Checks the engine's math types against each other: the pitch-bank-yaw Euler convention of
 * Matrix3f and its readback, which of Rotate and Transform maps local to world, axis rotations, a
 * Matrix3d inverse, quaternion conversion and integration, and a camera's view and perspective
 * matrices. The last test checks the rigid body's approximate length on inputs where it is exact.
 * Float results are compared component by component within Tolerance through the two Near helpers,
 * one for vectors and one for matrices.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Physics;

namespace FentaTec.Tests.Core;

public class NumericsTests
{
    /// <summary>
    /// An absolute bound on each float component, not a relative one.
    /// </summary>
    private const float Tolerance = 1e-5f;

    private static void Near(Vector3f expected, Vector3f actual)
    {
        Assert.Equal(expected.X, actual.X, Tolerance);
        Assert.Equal(expected.Y, actual.Y, Tolerance);
        Assert.Equal(expected.Z, actual.Z, Tolerance);
    }

    /// <summary>
    /// Passes only when all three rows, and so all nine entries, are within Tolerance.
    /// </summary>
    private static void Near(Matrix3f expected, Matrix3f actual)
    {
        Near(expected.Row1, actual.Row1);
        Near(expected.Row2, actual.Row2);
        Near(expected.Row3, actual.Row3);
    }

    [Theory]
    [InlineData(0f, 0f, 1.5707964f)]
    [InlineData(0.3f, -0.7f, 2.1f)]
    [InlineData(-1.2f, 0.4f, -0.5f)]
    public void EngineEulerAnglesAreYawBankPitchAndReadBack(float pitch, float bank, float yaw)
    {
        Matrix3f m = Matrix3f.FromEngineEulerAngles(pitch, bank, yaw);

        // The matrix must be RotationZ(yaw)·RotationY(bank)·RotationX(pitch), and readback must
        // give (pitch, bank, yaw) in that order. Each bank in the data lies within ±π/2, where a
        // Z·Y·X decomposition is unique.
        Near(Matrix3f.RotationZ(yaw) * Matrix3f.RotationY(bank) * Matrix3f.RotationX(pitch), m);
        Near(new Vector3f(pitch, bank, yaw), m.ToEngineEulerAngles());
    }

    [Fact]
    public void OrientationTurnsLocalAxesIntoTheWorldAndBack()
    {
        // A quarter turn of heading: local forward (+Y) points along world -X.
        Matrix3f heading = Matrix3f.FromEngineEulerAngles(0f, 0f, MathF.PI / 2f);

        Near(new Vector3f(-1f, 0f, 0f), heading.Rotate(Vector3f.UnitY));
        // A row vector times the transpose equals the matrix times a column vector, so this must
        // agree with Rotate.
        Near(new Vector3f(-1f, 0f, 0f), heading.Transposed().Transform(Vector3f.UnitY));
        // Transform is the row vector times the matrix: world back into the local frame.
        Near(Vector3f.UnitY, heading.Transform(new Vector3f(-1f, 0f, 0f)));
        // An orthonormal rotation times its transpose is the identity.
        Near(Matrix3f.Identity, heading * heading.Transposed());
    }

    [Fact]
    public void RotationAxisAgreesWithTheAxisRotations()
    {
        // The axis has length 2, so this matches only if RotationAxis uses the axis's direction
        // and not its length.
        Near(Matrix3f.RotationX(0.8f), Matrix3f.RotationAxis(new Vector3d(2, 0, 0), 0.8f));
        // Turns about one axis add: -0.3 + 1.1 = 0.8 radians.
        Near(Matrix3f.RotationZ(-0.3f) * Matrix3f.RotationZ(1.1f), Matrix3f.RotationAxis(Vector3d.UnitZ, 0.8f));
    }

    [Fact]
    public void InverseInertiaTimesInertiaIsIdentity()
    {
        // A symmetric matrix with determinant 4·(3·2 − 0.25) − 1·2 = 21, so it is invertible.
        var inertia = new Matrix3d(4, 1, 0, 1, 3, 0.5, 0, 0.5, 2);
        Matrix3d product = inertia * inertia.Inverted();

        // Checked to 12 decimal places: the whole diagonal and two of the off-diagonal entries.
        Assert.Equal(1d, product.M11, 12);
        Assert.Equal(1d, product.M22, 12);
        Assert.Equal(1d, product.M33, 12);
        Assert.Equal(0d, product.M12, 12);
        Assert.Equal(0d, product.M31, 12);
    }

    [Fact]
    public void QuaternionsMatchTheirMatrices()
    {
        Matrix3d turn = Matrix3d.From(Matrix3f.FromEngineEulerAngles(0.4f, -0.9f, 2.5f));
        QuaternionD q = QuaternionD.FromMatrix(turn);
        Near(turn.ToMatrix3f(), q.ToMatrix().ToMatrix3f());

        // Turning at 0.5 rad per tick about Z for two ticks is a one-radian heading.
        QuaternionD spun = new QuaternionD(0, 0, 0, 1).Integrate(new Vector3d(0, 0, 0.5), 2.0);
        // An angular velocity of 0.5 about Z over a step of 2.0 gives 0.5 × 2 = 1 radian.
        Near(Matrix3f.RotationZ(1f), spun.ToMatrix().ToMatrix3f());

        Quaternion32 half = Quaternion32.FromAxisAngle(Vector3f.UnitZ, 0.5f);
        // Two half-radian turns make a one-radian turn. Its quaternion holds sin(1/2) in Z and
        // cos(1/2) in W, as the next asserts check.
        Quaternion32 whole = (half * half).Normalized();
        Assert.Equal(MathF.Sin(0.5f), whole.Z, Tolerance);
        Assert.Equal(MathF.Cos(0.5f), whole.W, Tolerance);
        // Compared exactly, not within Tolerance.
        Assert.Equal(Quaternion32.Identity, (whole.Conjugate() * whole).Normalized());
    }

    [Fact]
    public void CameraViewAndPerspectivePutAPointAheadOnTheAxis()
    {
        // Yaw a quarter turn toward +X: forward is then +X.
        var camera = new Camera3D(new Vector3d(100, 200, 10), Camera3D.LookRotation(MathF.PI / 2f, 0f));
        Matrix4f view = camera.GetViewMatrix();

        // A point 5 units ahead along +X lands 5 units down the view's +Z axis, centred at x = y =
        // 0.
        Near(new Vector3f(0f, 0f, 5f), view.TransformPoint(new Vector3f(105f, 200f, 10f)));

        // A 90-degree field of view, aspect 1, near plane 1 and far plane 100. Depth maps the near
        // plane to 0 and the far plane to 1.
        Matrix4f projection = Matrix4f.CreatePerspective(MathF.PI / 2f, 1f, 1f, 100f);
        Assert.Equal(0f, projection.TransformPoint(new Vector3f(0f, 0f, 1f)).Z, Tolerance);
        Assert.Equal(1f, projection.TransformPoint(new Vector3f(0f, 0f, 100f)).Z, Tolerance);
        // A point at the edge of the 90-degree view lands on the edge of clip space.
        Assert.Equal(1f, (projection * view).TransformPoint(new Vector3f(110f, 190f, 10f)).X, Tolerance);
    }

    [Fact]
    public void TheRigidBodysApproximateLengthWeighsInTheSmallerComponents()
    {
        // Equal components hit the approximation's exact cases: √2 in a plane, √3 in space.
        Assert.Equal(MathF.Sqrt(2f), Igi2RigidBody.FastLength(new Vector3f(1f, 0f, 1f)).F, Tolerance);
        Assert.Equal(MathF.Sqrt(3f), Igi2RigidBody.FastLength(new Vector3f(1f, -1f, 1f)).F, Tolerance);
    }
}
