/*
 * Holds one part's body-local mount, base orientation and hinge angle. Follow turns these into a
 * world position and a final matrix, using the body's position and matrix each time the body
 * places its parts. The angle is a turn about the part's first axis and the steer a turn about its
 * third, built by RetailPlaneBody.Euler and composed first with Base and then with the body
 * matrix. DrawOrientation presents that final matrix, negating the third entry of each row for
 * mirrored parts.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Base for a CPln part attached to an aircraft body.</summary>
public abstract class RetailPlanePart
{
    private protected static readonly float DegreesToRadians = (float)(Math.PI / 180.0);

    /// <summary>
    /// The share of its angle a part keeps each tick so that, easing toward a fixed target, it
    /// has closed all but a hundredth of the gap after <paramref name="seconds"/> at 30 ticks a
    /// second: 4 seconds gives about 0.9624.
    /// </summary>
    private protected static float SmoothStep(float seconds)
        => seconds <= 0f ? 0f : (float)Math.Pow(0.01, 1.0 / (seconds * 30.0));

    private protected RetailPlanePart(Vector3d local, float[] baseOrientation)
    {
        // Base must hold at least nine values; they are copied, so later changes to the caller's
        // array do not move the part.
        ArgumentNullException.ThrowIfNull(baseOrientation);
        Local = local;
        Array.Copy(baseOrientation, Base, 9);
    }

    public Vector3d Local { get; }
    public float[] Base { get; } = new float[9];
    /// <summary>
    /// The part's world position, rewritten by each Follow.
    /// </summary>
    public double[] World { get; } = new double[3];
    public float Angle { get; set; }
    public bool Mirrored { get; init; }
    /// <summary>
    /// Stays identity until the first Follow.
    /// </summary>
    public float[] M { get; } = { 1F, 0F, 0F, 0F, 1F, 0F, 0F, 0F, 1F };

    /// <summary>The finalized part matrix presented through the aircraft's record-order draw matrix.</summary>
    public Matrix3f DrawOrientation
    {
        get
        {
            // The mirror flip affects only the presented matrix; M and World stay unchanged.
            if (!Mirrored)
            {
                return new Matrix3f(
                    M[0], M[1], M[2],
                    M[3], M[4], M[5],
                    M[6], M[7], M[8]);
            }

            return new Matrix3f(
                M[0], M[1], -M[2],
                M[3], M[4], -M[5],
                M[6], M[7], -M[8]);
        }
    }

    /// <summary>Matches CPln::Part::Transform's front-end matrix composition.</summary>
    public void Follow(double[] position, float[] m, float steer)
    {
        Vector3d local = Local;
        // Local is rotated by the body matrix row by row; the Z row is summed in two steps with
        // the X term added last, and changing this order can change the float result.
        double worldX = ((X87)m[2] * local.Z + (X87)m[1] * local.Y + (X87)m[0] * local.X).Value;
        double worldY = ((X87)m[5] * local.Z + (X87)m[4] * local.Y + (X87)m[3] * local.X).Value;
        double worldZ = ((X87)m[8] * local.Z + (X87)m[7] * local.Y).Value;
        worldZ = ((X87)worldZ + (X87)m[6] * local.X).Value;
        World[0] = X87.Add(worldX, position[0]);
        World[1] = X87.Add(worldY, position[1]);
        World[2] = X87.Add(worldZ, position[2]);
        Span<float> step = stackalloc float[9];
        // Hinge angle about X, no Y turn, steer about Z; every caller except steering gear passes
        // a steer of zero.
        RetailPlaneBody.Euler(step, Angle, 0.0F, steer);
        float[] current = Base;
        // The turn is applied to Base row by row, and each row's first product is kept as an X87
        // value instead of a float for the final product below.
        X87 x00 = (X87)step[0] * current[0] + (X87)step[6] * current[2] + (X87)step[3] * current[1];
        float x01 = ((X87)step[1] * current[0] + (X87)step[7] * current[2] + (X87)step[4] * current[1]).F;
        float x02 = ((X87)step[2] * current[0] + (X87)step[8] * current[2] + (X87)step[5] * current[1]).F;
        X87 x10 = (X87)step[0] * current[3] + (X87)step[6] * current[5] + (X87)step[3] * current[4];
        float x11 = ((X87)step[1] * current[3] + (X87)step[7] * current[5] + (X87)step[4] * current[4]).F;
        float x12 = ((X87)step[2] * current[3] + (X87)step[8] * current[5] + (X87)step[5] * current[4]).F;
        X87 x20 = (X87)step[6] * current[8] + (X87)step[3] * current[7] + (X87)step[0] * current[6];
        float x21 = ((X87)step[7] * current[8] + (X87)step[4] * current[7] + (X87)step[1] * current[6]).F;
        float x22 = ((X87)step[8] * current[8] + (X87)step[5] * current[7] + (X87)step[2] * current[6]).F;
        float[] target = M;
        // The final matrix is the body matrix times the turned Base, so M combines the body
        // orientation, the part's base pose and its hinge and steer turns.
        target[0] = (x20 * m[2] + x10 * m[1] + x00 * m[0]).F;
        target[1] = ((X87)x21 * m[2] + (X87)x11 * m[1] + (X87)x01 * m[0]).F;
        target[2] = ((X87)x22 * m[2] + (X87)x12 * m[1] + (X87)x02 * m[0]).F;
        target[3] = (x00 * m[3] + x20 * m[5] + x10 * m[4]).F;
        target[4] = ((X87)x01 * m[3] + (X87)x21 * m[5] + (X87)x11 * m[4]).F;
        target[5] = ((X87)x02 * m[3] + (X87)x22 * m[5] + (X87)x12 * m[4]).F;
        target[6] = (x00 * m[6] + x20 * m[8] + x10 * m[7]).F;
        target[7] = ((X87)x01 * m[6] + (X87)x21 * m[8] + (X87)x11 * m[7]).F;
        target[8] = ((X87)x02 * m[6] + (X87)x22 * m[8] + (X87)x12 * m[7]).F;
    }
}
