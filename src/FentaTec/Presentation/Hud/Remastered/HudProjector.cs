namespace FentaTec.Presentation.Hud.Remastered;

using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.UI.Layout;

/// <summary>
/// World-space to screen-pixel projector over the same pinhole camera and
/// flipped Y the render paths already use, so HUD cues land exactly where
/// the corresponding geometry renders. <c>tanX</c> is the half horizontal
/// field of view tangent; vertical is derived from the aspect ratio.
/// </summary>
public readonly record struct HudProjector(
    Vector3d Eye,
    Vector3f Right,
    Vector3f Up,
    Vector3f Forward,
    float TanX,
    float Width,
    float Height)
{
    /// <summary>
    /// Screen position of a world point; returns whether the point lies in
    /// front of the camera. Callers must not rely on the coordinates when it
    /// does not (behind the camera).
    /// </summary>
    public bool TryProject(Vector3d world, out UiVec2 screen)
    {
        // Offsets are taken in double so large world coordinates near the eye keep precision
        // before narrowing to screen floats.
        double relativeX = world.X - this.Eye.X;
        double relativeY = world.Y - this.Eye.Y;
        double relativeZ = world.Z - this.Eye.Z;
        double horizontal = (relativeX * this.Right.X)
            + (relativeY * this.Right.Y) + (relativeZ * this.Right.Z);
        double vertical = (relativeX * this.Up.X)
            + (relativeY * this.Up.Y) + (relativeZ * this.Up.Z);
        double depth = (relativeX * this.Forward.X)
            + (relativeY * this.Forward.Y) + (relativeZ * this.Forward.Z);
        // Using the absolute depth, floored at 1e-3, avoids division by zero and keeps points
        // behind the camera from mirroring through the centre; the return value still reports them
        // as behind.
        double safeDepth = Math.Max(Math.Abs(depth), 1e-3);
        // Vertical tangent from aspect: tanX 1 on 1920x1080 gives tanY 0.5625. Width is floored at
        // 1 to avoid dividing by zero.
        float tanY = this.TanX * this.Height / Math.Max(1f, this.Width);
        float halfWidth = this.Width * 0.5f;
        float halfHeight = this.Height * 0.5f;
        // Y is subtracted because screen rows grow downward while the camera up axis points up.
        screen = new UiVec2(
            halfWidth + (float)(horizontal / safeDepth / this.TanX * halfWidth),
            halfHeight - (float)(vertical / safeDepth / tanY * halfHeight));

        return depth > 0d;
    }

    /// <summary>Builds a projector from a yaw/pitch view direction (engine convention:
    /// forward = (sin yaw*cos pitch, cos yaw*cos pitch, sin pitch), Z up) and the
    /// display FOV. <c>tanX</c> is the half horizontal field of view tangent.</summary>
    public static HudProjector FromYawPitch(
        Vector3d eye,
        float yaw,
        float pitch,
        float tanX,
        float width,
        float height)
    {
        float cosPitch = MathF.Cos(pitch);
        Vector3f forward = new(MathF.Sin(yaw) * cosPitch, MathF.Cos(yaw) * cosPitch, MathF.Sin(pitch));
        // Right has no Z component, so the horizon stays level; it is perpendicular to the forward
        // direction at every yaw and pitch.
        Vector3f right = new(MathF.Cos(yaw), -MathF.Sin(yaw), 0f);
        // right × forward = up (world Z up).
        Vector3f up = new(
            (right.Y * forward.Z) - (right.Z * forward.Y),
            (right.Z * forward.X) - (right.X * forward.Z),
            (right.X * forward.Y) - (right.Y * forward.X));

        return new HudProjector(eye, right, up, forward, tanX, width, height);
    }
}
