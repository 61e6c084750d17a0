using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// One human's view for the AI view/LoS queries (Igi2AiView + IsPointInViewCone): a fan with two
/// cones (combat/investigate/idle tweaks), in the human's facing.
/// </summary>
public sealed class Igi2AiView
{
    /// <summary>The world position (the view position).</summary>
    public FentaTec.Core.Numerics.Vector3d Position { get; set; }

    /// <summary>The view position (the same; the weapon variant offsets it forward).</summary>
    public FentaTec.Core.Numerics.Vector3d ViewPosition { get; set; }

    /// <summary>The orientation matrix, column-major.</summary>
    public float[] Orientation { get; set; } = { 1.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f, 1.0f };

    /// <summary>The view orientation matrix.</summary>
    public float[] ViewOrientation { get; set; } = { 1.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f, 1.0f };

    /// <summary>Cone 1 alpha angle (rad).</summary>
    public double ConeAlpha { get; set; } = 0.7853981852531433;

    /// <summary>Cone 1 gamma angle (rad).</summary>
    public double ConeGamma { get; set; } = 0.8726646304130554;

    /// <summary>Cone 1 length.</summary>
    public double ConeLength { get; set; } = 4096.0;

    /// <summary>Cone 2 alpha angle (rad).</summary>
    public double SecondaryConeAlpha { get; set; } = 0.7853981852531433;

    /// <summary>Cone 2 gamma angle (rad).</summary>
    public double SecondaryConeGamma { get; set; } = 1.3962634801864624;

    /// <summary>Cone 2 length.</summary>
    public double SecondaryConeLength { get; set; } = 4096.0;

    /// <summary>
    /// Whether a point is inside the view (Igi2AiView::IsPointInViewCone): the point in view space
    /// must be in front (y ≥ 0) and within a cone's alpha/gamma angle limits and, unless
    /// <paramref name="ignoreDistance"/>, within that cone's length.
    /// </summary>
    public bool Contains(FentaTec.Core.Numerics.Vector3d position, bool ignoreDistance)
    {
        float[] matrix = ViewOrientation;
        var dx = (FentaTec.Core.Numerics.X87Single)position.X - (FentaTec.Core.Numerics.X87Single)ViewPosition.X;
        var dy = (FentaTec.Core.Numerics.X87Single)position.Y - (FentaTec.Core.Numerics.X87Single)ViewPosition.Y;
        var dz = (FentaTec.Core.Numerics.X87Single)position.Z - (FentaTec.Core.Numerics.X87Single)ViewPosition.Z;
        // Transforms the offset into view space by the transposed orientation; y is the forward
        // axis.
        var x = (FentaTec.Core.Numerics.X87Single)matrix[6] * dz + (FentaTec.Core.Numerics.X87Single)matrix[3] * dy + (FentaTec.Core.Numerics.X87Single)matrix[0] * dx;
        var y = (FentaTec.Core.Numerics.X87Single)matrix[7] * dz + (FentaTec.Core.Numerics.X87Single)matrix[4] * dy + (FentaTec.Core.Numerics.X87Single)matrix[1] * dx;
        var z = (FentaTec.Core.Numerics.X87Single)matrix[8] * dz + (FentaTec.Core.Numerics.X87Single)matrix[5] * dy + (FentaTec.Core.Numerics.X87Single)matrix[2] * dx;
        // Points behind the viewer (negative forward component) are never in view.
        if (y.Value < 0.0)
        {
            return false;
        }

        double distance = FentaTec.Core.Numerics.X87Single.Sqrt((y * y) + (z * z) + (x * x)).Value;
        // Absolute values make each cone symmetric about the forward axis.
        float alpha = System.Math.Abs(Igi2Pose.CalcAlpha(y.Value, z.Value));
        float gamma = System.Math.Abs(Igi2Pose.CalcGamma(x.Value, y.Value));
        // The first cone applies its angle limits and, unless ignoring the distance, its length; the
        // second cone then applies its own angle limits and, unless ignoring the distance, its own length.
        if ((ignoreDistance || !(distance > ConeLength)) && alpha < ConeAlpha && gamma < ConeGamma)
        {
            return true;
        }

        if (ignoreDistance)
        {
            // With distance ignored, the second cone reduces to its angle limits, which can be
            // wider than the first cone's (default gamma 1.396 against 0.873 rad).
            return alpha < SecondaryConeAlpha && gamma < SecondaryConeGamma;
        }

        return !(SecondaryConeLength < distance) && alpha < SecondaryConeAlpha && gamma < SecondaryConeGamma;
    }
}
