using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// Aims a shot at a resolved point instead of along the view: the basis is
/// swung so the shot converges on the point.
/// </summary>
public static class AimBasis
{
    /// <summary>
    /// Reaches shorter than this are refused rather than used.
    /// </summary>
    public const double MinimumReachInUnits = 2048.0;

    /// <summary>
    /// Swing the basis so it points from <paramref name="eyeUnits"/> at
    /// <paramref name="targetUnits"/>.
    ///
    /// Forward becomes the direction to the target; right keeps its heading
    /// with the component along the new forward taken out, so the two stay
    /// perpendicular, and up is rebuilt from them.
    /// </summary>
    public static bool Converge(
        Vector3d eyeUnits,
        Vector3d? targetUnits,
        ref Vector3f forward,
        ref Vector3f right,
        ref Vector3f up)
    {
        if (targetUnits is null)
            return false;

        Vector3d ray = new Vector3d(
            targetUnits.Value.X - eyeUnits.X,
            targetUnits.Value.Y - eyeUnits.Y,
            targetUnits.Value.Z - eyeUnits.Z);

        double length = Math.Sqrt(ray.X * ray.X + ray.Y * ray.Y + ray.Z * ray.Z);

        // Also rejects a target that coincides with the eye, which would make the division below
        // meaningless.
        if (!double.IsFinite(length) || length < MinimumReachInUnits)
            return false;

        var to = new Vector3f((float)(ray.X / length), (float)(ray.Y / length), (float)(ray.Z / length));

        // A target level with or behind the gun is not converged on.
        if (Vector3f.Dot(to, forward) <= 0.0f)
            return false;

        // Gram-Schmidt step: removing the part of right that lies along the new forward keeps the
        // basis orthogonal.
        float side = Vector3f.Dot(right, to);
        var componentRight = new Vector3f(
            right.X - to.X * side,
            right.Y - to.Y * side,
            right.Z - to.Z * side);

        float axis = MathF.Sqrt(Vector3f.Dot(componentRight, componentRight));

        // Right almost parallel to the target direction leaves no usable side axis, so the basis
        // is left untouched.
        if (axis <= 1e-4f)
            return false;

        componentRight = new Vector3f(componentRight.X / axis, componentRight.Y / axis, componentRight.Z / axis);

        forward = to;
        right = componentRight;
        // Right cross forward keeps up on the same handedness as the basis it replaces.
        up = Vector3f.Cross(componentRight, to);

        return true;
    }
}
