/*
 * Builds a factor starting from 1. Unless light is ignored, it becomes half the light, clamped to
 * [0,1] and raised to gamma; then it is multiplied by posture, increased by movement and clamped
 * to [minimum, maximum]. With light 1, gamma 0.8, crouched and running: 0.5^0.8 ≈ 0.574, ×0.8 ≈
 * 0.460, +0.15 ≈ 0.610, inside 0.2–0.95.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>Smaller is harder to see.</summary>
public static class Igi2VisibilityFactor
{
    public const double Crouched = 0.800000011920929;
    public const double Lying = 0.6000000238418579;

    public const float Turning = 0.05f;
    public const float Walking = 0.10f;
    public const float Running = 0.15f;

    public static float Measure(
        bool lightIgnored,
        float light,
        float gamma,
        double? posture,
        float movement,
        float minimum,
        float maximum)
    {
        float factor = 1f;
        if (!lightIgnored)
        {
            X87Single brightness = (X87Single)light * (X87Single)0.5;
            factor = (float)Math.Pow(brightness.Value >= 0.0 ? brightness.Value <= 1.0 ? brightness.Value : 1.0 : 0.0, gamma);
        }
        if (posture is double height)
        {
            factor = ((X87Single)factor * (X87Single)height).F;
        }
        if (movement != 0f)
        {
            factor = ((X87Single)factor + (X87Single)movement).F;
        }
        // The negated comparison makes a NaN factor return minimum.
        if (!(minimum <= factor))
        {
            return minimum;
        }
        if (!(maximum >= factor))
        {
            return maximum;
        }
        return factor;
    }
}

/// <summary>The host's tunable inputs to the visibility factor.</summary>
public sealed record Igi2VisibilityTuning(
    float Gamma = 0.8f,
    float Minimum = 0.2f,
    float Maximum = 0.95f,
    float Light = 1f);
