/*
 * Decides whether a point lies inside an observer's primary view cone or its optional secondary
 * one. IsInside rotates the offset from Position into the view frame with the nine-entry
 * Orientation matrix. It then tests the length against the cone length, and the absolute
 * horizontal and vertical angles against the alpha and gamma limits.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>The eyes a detection is being measured from.</summary>
public sealed class Igi2DetectionView
{
    public float[] Orientation { get; set; } = EngineEuler.Rotation(0f, 0f, 0f);
    public Vector3d Position { get; set; }
    public double ConeAlpha { get; set; }
    public double ConeGamma { get; set; }
    public double ConeLength { get; set; }
    public double SecondaryConeAlpha { get; set; }
    public double SecondaryConeGamma { get; set; }
    public double SecondaryConeLength { get; set; }
    public bool IsSecondaryViewUsed { get; set; }

    public bool IsInside(Vector3d point)
    {
        float[] m = Orientation;
        X87Single dx = (X87Single)point.X - (X87Single)Position.X,
            dy = (X87Single)point.Y - (X87Single)Position.Y,
            dz = (X87Single)point.Z - (X87Single)Position.Z;
        X87Single forward = (X87Single)m[6] * dz + (X87Single)m[3] * dy + (X87Single)m[0] * dx;
        X87Single side = (X87Single)m[7] * dz + (X87Single)m[4] * dy + (X87Single)m[1] * dx;
        X87Single up = (X87Single)m[8] * dz + (X87Single)m[5] * dy + (X87Single)m[2] * dx;
        // The sphere and the cone are measured independently.
        double distance = X87Single.Sqrt(side * side + up * up + forward * forward).Value;
        // The angle limits are strict, so a point exactly on a cone edge is outside, while the
        // length test is inclusive. The secondary cone is tried only when the primary fails and
        // IsSecondaryViewUsed is set.
        float horizontal = MathF.Abs(Igi2Pose.CalcAlpha(side.Value, up.Value));
        float vertical = MathF.Abs(Igi2Pose.CalcGamma(forward.Value, side.Value));
        if (!(distance > ConeLength) && horizontal < ConeAlpha && vertical < ConeGamma)
        {
            return true;
        }
        return IsSecondaryViewUsed
            && !(distance > SecondaryConeLength)
            && horizontal < SecondaryConeAlpha
            && vertical < SecondaryConeGamma;
    }
}
