using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The velocity integration the player's per-tick evaluation applies.
/// </summary>
public static class HumanMotion
{
    /// <summary>
    /// The downward acceleration applied each tick, in world units per tick
    /// squared, as <c>velocity.Z ← velocity.Z − GravityPerTick</c>.
    /// </summary>
    public const float GravityPerTick = 84.74169f;

    /// <summary>
    /// Gravitational acceleration while sliding down a ladder.
    /// </summary>
    public const float LadderSlideGravityPerTick = 44.600887f;

    /// <summary>
    /// Per-tick damping of the sliding velocity while sliding down a ladder.
    /// </summary>
    public const float LadderSlideDragPerTick = 0.99f;

    /// <summary>
    /// The delta-translation scale used when the caller gives none.
    /// </summary>
    public const float DefaultDeltaTranslationScale = 1.75f;

    // ------------------------------------------------------------------
    // The vertical integration

    /// <summary>
    /// Integrate one player tick of downward gravity into a velocity.
    /// </summary>
    public static Vector3f Integrate(Vector3f velocity) =>
        new(velocity.X, velocity.Y, velocity.Z - GravityPerTick);

    /// <summary>
    /// Integrate one tick of ladder sliding: the slide gravity, then the slide drag on
    /// every component.
    /// </summary>
    public static Vector3f IntegrateLadderSlide(Vector3f velocity) =>
        new(velocity.X * LadderSlideDragPerTick,
            velocity.Y * LadderSlideDragPerTick,
            (velocity.Z - LadderSlideGravityPerTick) * LadderSlideDragPerTick);

    // ------------------------------------------------------------------
    // Air control

    /// <summary>
    /// Air control: the forward and strafe inputs scaled by the speed and rotated by
    /// the basis.
    /// </summary>
    public static Vector3f AirControl(float forward, float strafe, in Matrix3f basis, float speed)
    {
        // Column 1 of the basis is the right axis and column 2 the forward axis; column 3 is not
        // used, so air control never adds vertical speed.
        float fx = strafe * speed;   // right-axis term.
        float fy = forward * speed;  // forward-axis term.
        return new Vector3f(
            basis.M11 * fx + basis.M12 * fy,
            basis.M21 * fx + basis.M22 * fy,
            basis.M31 * fx + basis.M32 * fy);
    }

    /// <summary>
    /// Scale the local root-motion delta by the per-level delta-translation scale and
    /// rotate it by the basis.
    /// </summary>
    /// <remarks>
    /// When <paramref name="scaleSuppressed"/> is set the delta is rotated unscaled.
    /// </remarks>
    public static Vector3f ApplyRootMotion(Vector3f delta, in Matrix3f basis,
        float deltaTranslationScale = 1.75f, bool scaleSuppressed = false)
    {
        // The same scale is applied to all three axes, so vertical root motion is scaled too.
        if (!scaleSuppressed)
            delta = new Vector3f(delta.X * deltaTranslationScale,
                delta.Y * deltaTranslationScale, delta.Z * deltaTranslationScale);
        // Scaling happens before rotation, in local space; because the scale is uniform, doing it
        // in the other order would give the same result.
        return new Vector3f(
            basis.M11 * delta.X + basis.M12 * delta.Y + basis.M13 * delta.Z,
            basis.M21 * delta.X + basis.M22 * delta.Y + basis.M23 * delta.Z,
            basis.M31 * delta.X + basis.M32 * delta.Y + basis.M33 * delta.Z);
    }
}
