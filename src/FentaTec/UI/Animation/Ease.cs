namespace FentaTec.UI.Animation;

/// <summary>
/// An easing curve: how a transition's progress (0 to 1 in time) maps to how far along it is
/// drawn. Evaluate one with <see cref="Easing.Evaluate"/>. Some curves go by two names.
/// </summary>
public enum Ease
{
    /// <summary>Even speed throughout.</summary>
    Linear,

    /// <summary>Starts slowly, quadratic.</summary>
    InQuad,

    /// <summary>Ends slowly, quadratic.</summary>
    OutQuad,

    /// <summary>Starts and ends slowly, quadratic.</summary>
    InOutQuad,

    /// <summary>Starts slowly, cubic.</summary>
    InCubic,

    /// <summary>Ends slowly, cubic.</summary>
    OutCubic,

    /// <summary>Starts and ends slowly, cubic.</summary>
    InOutCubic,

    /// <summary>Starts slowly, quartic.</summary>
    InQuart,

    /// <summary>Ends very slowly, quintic.</summary>
    OutQuint,

    /// <summary>Starts almost still, then accelerates sharply (2^(10t − 10)).</summary>
    InExponential,

    /// <summary>Ends slowly after passing the end by about a tenth and coming back.</summary>
    OutBack,

    /// <summary>A quick start that settles softly: quartic out.</summary>
    Snappy,

    /// <summary>Same as <see cref="InOutQuad"/>.</summary>
    InOut = InOutQuad,

    /// <summary>Same as <see cref="OutBack"/>.</summary>
    Back = OutBack,

    /// <summary>Same as <see cref="InQuad"/>.</summary>
    QuadIn = InQuad,

    /// <summary>Same as <see cref="OutQuad"/>.</summary>
    QuadOut = OutQuad,

    /// <summary>Same as <see cref="OutQuad"/>.</summary>
    EaseOutQuad = OutQuad,

    /// <summary>Same as <see cref="InOutQuad"/>.</summary>
    QuadInOut = InOutQuad,

    /// <summary>Same as <see cref="InOutQuad"/>.</summary>
    EaseInOutQuad = InOutQuad,

    /// <summary>Same as <see cref="OutCubic"/>.</summary>
    EaseOutCubic = OutCubic,

    /// <summary>Same as <see cref="InOutCubic"/>.</summary>
    CubicInOut = InOutCubic,

    /// <summary>Same as <see cref="InOutCubic"/>.</summary>
    EaseInOutCubic = InOutCubic,
}

/// <summary>Evaluates <see cref="Ease"/> curves.</summary>
public static class Easing
{
    /// <summary>
    /// The eased position for progress <paramref name="t"/>, which is clamped to 0..1 first; every
    /// curve gives 0 at 0 and 1 at 1.
    /// </summary>
    public static float Evaluate(Ease ease, float t)
    {
        // NaN progress (a zero-length phase divided by zero) counts as finished.
        t = float.IsNaN(t) ? 1f : Math.Clamp(t, 0f, 1f);
        float u = 1f - t;
        switch (ease)
        {
            case Ease.InQuad:
                return t * t;
            case Ease.OutQuad:
                return 1f - (u * u);
            case Ease.InOutQuad:
                return t < 0.5f ? 2f * t * t : 1f - (2f * u * u);
            case Ease.InCubic:
                return t * t * t;
            case Ease.OutCubic:
                return 1f - (u * u * u);
            case Ease.InOutCubic:
                return t < 0.5f ? 4f * t * t * t : 1f - (4f * u * u * u);
            case Ease.InQuart:
                return t * t * t * t;
            case Ease.OutQuint:
                return 1f - (u * u * u * u * u);
            case Ease.InExponential:
                return t <= 0f ? 0f : t >= 1f ? 1f : MathF.Pow(2f, (10f * t) - 10f);
            case Ease.OutBack:
            {
                // The standard back constant: the curve overshoots by about 10% near t = 0.6.
                const float overshoot = 1.70158f;
                float v = t - 1f;
                return 1f + ((overshoot + 1f) * v * v * v) + (overshoot * v * v);
            }
            case Ease.Snappy:
                return 1f - (u * u * u * u);
            default:
                return t;
        }
    }
}
