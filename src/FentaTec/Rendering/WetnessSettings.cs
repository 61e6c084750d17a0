using System;

namespace FentaTec.Rendering;

/// <summary>
/// How wet the world is, and the strengths of its puddles and ripples.
/// </summary>
public readonly record struct WetnessSettings(
    float Amount,
    float PuddleCoverage,
    float PuddleSizeMetres,
    float RippleStrength,
    float RippleSizeMetres,
    float WindRippleStrength,
    float Seconds)
{
    /// <summary>No drop falling: every wetness effect is at its neutral value.</summary>
    public static WetnessSettings Dry { get; } = default;

    /// <summary>
    /// A full storm's wetness, with the clock held at zero.
    /// </summary>
    public static WetnessSettings Storm { get; } = new(
        Amount: 0.7f, PuddleCoverage: 0.25f, PuddleSizeMetres: 3.2f,
        RippleStrength: 1f, RippleSizeMetres: 0.5f, WindRippleStrength: 0.25f,
        Seconds: 0f);

    /// <summary>True when the wetness amount is above a small threshold.</summary>
    public bool IsWet => Amount > 0.001f;

    /// <summary>
    /// Scale the amount, puddle coverage and ripple strength by a slider
    /// clamped to [0, 1], so a lower <c>r_wetness</c> is a drier world, and
    /// set <c>Seconds</c> to the given time.
    /// </summary>
    public WetnessSettings AtIntensity(float intensity, float seconds)
    {
        // Clamping keeps the scaled strengths between zero and their tuned values, never negative
        // or above full. For example, Storm at 0.5 gives Amount 0.35, PuddleCoverage 0.125 and
        // RippleStrength 0.5.
        float s = Math.Clamp(intensity, 0f, 1f);
        // Puddle size, ripple size and wind ripple strength are carried over unscaled.
        return this with
        {
            Amount = Amount * s,
            PuddleCoverage = PuddleCoverage * s,
            RippleStrength = RippleStrength * s,
            Seconds = seconds,
        };
    }
}
