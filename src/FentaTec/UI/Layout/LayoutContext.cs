using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FentaTec.UI.Layout;

/// <summary>
/// Solves the shared playback-display layout for one virtual output geometry. The resulting
/// <see cref="DesignRect"/> and <see cref="Scale"/> are passed to every page/overlay compositor so
/// all UI surfaces use the same coordinate space and aspect policy.
/// </summary>
public sealed class LayoutContext
{
    public const float DefaultReferenceWidth = 1920f;
    public const float DefaultReferenceHeight = 1080f;

    /// <param name="viewportWidth">Actual virtual screen width in pixels.</param>
    /// <param name="viewportHeight">Actual virtual screen height in pixels.</param>
    /// <param name="reference">Theme design resolution; defaults to the original 1920×1080 contract.</param>
    /// <param name="safeArea">Insets, already in actual viewport pixels, removed before fitting the design.</param>
    /// <param name="match">0 matches width, 1 height, 0.5 the logarithmic mean.</param>
    /// <param name="userScale">Final player-requested DPI scale.</param>
    public LayoutContext(
        float viewportWidth,
        float viewportHeight,
        UiVec2? reference = null,
        Thickness safeArea = default,
        float match = 1f,
        float userScale = 1f)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(userScale);

        Viewport = new UiVec2(viewportWidth, viewportHeight);
        Reference = reference ?? new UiVec2(DefaultReferenceWidth, DefaultReferenceHeight);
        // Checked after applying the default because the scale divides by the reference size.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Reference.X);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Reference.Y);

        SafeArea = safeArea;
        // Out-of-range match values are clamped instead of rejected.
        Match = Math.Clamp(match, 0f, 1f);
        UserScale = userScale;
        SafeRect = new UiRect(0, 0, viewportWidth, viewportHeight).Deflate(safeArea);

        // Floored at 1 so a safe area that consumes the viewport still gives a finite log instead
        // of log of zero.
        float safeWidth = MathF.Max(1f, SafeRect.Width);
        float safeHeight = MathF.Max(1f, SafeRect.Height);
        float logWidth = MathF.Log2(safeWidth / Reference.X);
        float logHeight = MathF.Log2(safeHeight / Reference.Y);
        // Weighted geometric mean of the width and height ratios. Example: a 3840×1080 safe rect
        // against 1920×1080 with match 0.5 gives 2^(0.5·1 + 0.5·0) ≈ 1.414.
        Scale = UserScale * MathF.Pow(2f, logWidth * (1f - Match) + logHeight * Match);

        float designWidth = Reference.X * Scale;
        float designHeight = Reference.Y * Scale;
        // The design rect is centred in the safe rect. It can extend beyond the safe rect when the
        // chosen axis match leaves the other axis too large, giving a negative offset.
        DesignRect = new UiRect(
            SafeRect.X + (SafeRect.Width - designWidth) * 0.5f,
            SafeRect.Y + (SafeRect.Height - designHeight) * 0.5f,
            designWidth,
            designHeight);
    }

    public UiVec2 Viewport { get; }

    public UiVec2 Reference { get; }

    public Thickness SafeArea { get; }

    public float Match { get; }

    public float UserScale { get; }

    public float Scale { get; }

    /// <summary>Viewport inset by the safe area, before aspect policy.</summary>
    public UiRect SafeRect { get; }

    /// <summary>Exact Region2D root for this virtual output.</summary>
    public UiRect DesignRect { get; }

    public float Px(float designUnits) => designUnits * Scale;

    /// <summary>
    /// Padding and spacing are authored in design units and converted here, so every panel scales
    /// with the same factor.
    /// </summary>
    public Thickness Px(Thickness designUnits) => designUnits.Scale(Scale);
}
