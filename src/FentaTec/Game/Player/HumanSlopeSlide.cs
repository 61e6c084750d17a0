using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The slide speed a human picks up on sloped ground.
/// </summary>
/// <remarks>
/// Slopes above <see cref="SteepDegrees"/> replace the horizontal
/// slide speed outright; slopes above <see cref="ShallowDegrees"/>
/// up to <see cref="SteepDegrees"/> add to it; flatter ground yields
/// no slide.
/// </remarks>
public static class HumanSlopeSlide
{
    /// <summary>
    /// The slide speed above <see cref="VerySteepDegrees"/>.
    /// </summary>
    public const float VerySteepSpeed = 1137f;

    /// <summary>
    /// The slide speed above <see cref="SteepDegrees"/>.
    /// </summary>
    public const float SteepSpeed = 948f;

    /// <summary>
    /// The speed added above <see cref="ModerateDegrees"/>.
    /// </summary>
    public const float ModerateSpeed = 56.88889f;

    /// <summary>
    /// The speed added above <see cref="ShallowDegrees"/>.
    /// </summary>
    public const float ShallowSpeed = 18.962963f;

    public const float VerySteepDegrees = 80f;

    public const float SteepDegrees = 60f;

    public const float ModerateDegrees = 50f;

    public const float ShallowDegrees = 45f;

    /// <summary>
    /// The factor applied once per sample by <see cref="Damp"/>.
    /// </summary>
    public const float Damping = 0.9f;

    /// <summary>
    /// The surface's slope in degrees, measured from the contact
    /// normal; a zero normal counts as vertical.
    /// </summary>
    public static float SlopeDegrees(Vector3f normal)
    {
        float magnitude = MathF.Sqrt(
            normal.X * normal.X +
            normal.Y * normal.Y +
            normal.Z * normal.Z);

        // A zero normal has no direction, so it is treated as a wall.
        if (magnitude == 0f)
        {
            return 90f;
        }

        // Clamping keeps Asin in range when rounding leaves the normalised Z just outside [-1, 1].
        // For example, (0,0,1) gives 0 degrees and (1,0,1) gives 45. A downward-facing normal
        // gives more than 90 degrees.
        float z = (float)Math.Clamp(normal.Z / magnitude, -1.0, 1.0);

        return 90f - MathF.Asin(z) * (180f / MathF.PI);
    }

    /// <summary>
    /// One frame's slide speed for the tested surface, or zero when
    /// the surface is too flat to slide on.
    /// </summary>
    /// <param name="accumulator">
    /// The running slide speed.
    /// </param>
    /// <param name="normal">
    /// The contact normal, or no normal at all on a surface with
    /// nothing to test, in which case zero is returned.
    /// </param>
    public static Vector3f Accumulate(Vector3f accumulator, Vector3f? normal)
    {
        if (normal is not { } surface)
        {
            return default;
        }

        float magnitude = MathF.Sqrt(
            surface.X * surface.X +
            surface.Y * surface.Y +
            surface.Z * surface.Z);

        // A zero normal stays zero here and measures 90 degrees. It falls into the very steep
        // branch and yields a zero slide rather than dividing by zero.
        Vector3f unit = magnitude > 0f
            ? new Vector3f(
                surface.X / magnitude,
                surface.Y / magnitude,
                surface.Z / magnitude)
            : surface;
        float slope = SlopeDegrees(surface);

        // The two steep branches replace the running speed instead of adding to it, and they zero
        // Z. For example, a unit X of 0.5 gives 0.5 × 948 = 474 above 60 degrees.
        if (slope > VerySteepDegrees)
        {
            return new Vector3f(
                unit.X * VerySteepSpeed,
                unit.Y * VerySteepSpeed,
                0f);
        }

        if (slope > SteepDegrees)
        {
            return new Vector3f(
                unit.X * SteepSpeed,
                unit.Y * SteepSpeed,
                0f);
        }

        // Moderate and shallow slopes add to the accumulator and keep its Z. Repeated frames on
        // the same slope build speed.
        if (slope > ModerateDegrees)
        {
            return new Vector3f(
                accumulator.X + unit.X * ModerateSpeed,
                accumulator.Y + unit.Y * ModerateSpeed,
                accumulator.Z);
        }

        // Exactly 45 degrees does not slide, because each bound is exclusive.
        if (slope > ShallowDegrees)
        {
            return new Vector3f(
                accumulator.X + unit.X * ShallowSpeed,
                accumulator.Y + unit.Y * ShallowSpeed,
                accumulator.Z);
        }

        // Flatter ground drops the accumulated speed entirely rather than letting it decay through
        // Damp.
        return default;
    }

    /// <summary>
    /// The per-frame damping of the running slide speed.
    /// </summary>
    public static Vector3f Damp(Vector3f accumulator) => new(
        accumulator.X * Damping,
        accumulator.Y * Damping,
        accumulator.Z * Damping);

}
