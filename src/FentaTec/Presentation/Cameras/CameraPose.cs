using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// The handful of numbers that stand a camera somewhere: where it is and which way it faces.
/// <para>
/// This is what an animation actually moves. Writing the matrix back directly would mean recovering
/// its angles every frame, and the recovery jumps at the top and bottom of the range - so a beat
/// that crossed the zenith would snap the camera. The angles are the aircraft's own (<c>YprDegrees</c>:
/// yaw, pitch, roll), just without a roll: a viewer has none, which is why
/// <see cref="Camera3D.LookRotation"/> takes none.
/// </para>
/// </summary>
public readonly record struct CameraPose(Vector3d Position, float Yaw, float Pitch)
{
    /// <summary>Build a pose from a live camera, so animation can start wherever the user has flown to.</summary>
    public static CameraPose FromCamera(in Camera3D camera)
    {
        // Yaw and pitch are both read back from the view direction.
        Vector3f dir = camera.Orientation.Row3;
        // Pitch is the view direction's Z component read as a sine; the clamp keeps rounding just
        // past 1 from turning Asin into NaN.
        float pitch = MathF.Asin(Math.Clamp(dir.Z, -1f, 1f));
        // Yaw is measured from +Y towards +X, so a yaw of 0 faces +Y and pi/2 faces +X.
        float yaw = MathF.Atan2(dir.X, dir.Y);
        return new(camera.Position, yaw, pitch);
    }

    /// <summary>Stand a camera at this pose.</summary>
    public Camera3D ToCamera() => new(Position, Camera3D.LookRotation(Yaw, Pitch));

    /// <summary>
    /// Halfway between two poses, or either pose at the ends.
    /// </summary>
    public static CameraPose Lerp(in CameraPose from, in CameraPose to, float t)
    {
        // The ends return the stored poses as they are, so a finished blend lands on the exact
        // target with no rounding drift.
        if (t >= 1f) return to;
        if (t <= 0f) return from;
        var position = new Vector3d(
            from.Position.X + (to.Position.X - from.Position.X) * t,
            from.Position.Y + (to.Position.Y - from.Position.Y) * t,
            from.Position.Z + (to.Position.Z - from.Position.Z) * t);
        // Yaw takes the short way round, while pitch is blended straight because it never wraps.
        return new(position, LerpAngle(from.Yaw, to.Yaw, t), from.Pitch + (to.Pitch - from.Pitch) * t);
    }

    /// <summary>
    /// An angle towards another, along the way <i>round</i> - an interpolation that followed the
    /// long arc would turn 350&#176; between two nearly equal views.
    /// </summary>
    public static float LerpAngle(float from, float to, float t)
        => from + MathF.IEEERemainder(to - from, 2f * MathF.PI) * t;
}
