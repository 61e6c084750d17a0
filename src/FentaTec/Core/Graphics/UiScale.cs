namespace FentaTec.Core.Graphics;

/// <summary>
/// Chooses the factors a menu and a screen's desktop are drawn at: a whole-number factor that
/// fits the authored point surface into the window, and fractional factors that keep a screen's
/// writing readable on larger windows and denser displays.
/// </summary>
public static class UiScale
{
    /// <summary>The width a menu is authored at, in points.</summary>
    public const int AuthoredWidth = 640;

    /// <summary>The height a menu is authored at, in points (4:3).</summary>
    public const int AuthoredHeight = 480;

    /// <summary>A setting that asks for the authored size itself: one pixel per point.</summary>
    public const int Native = 1;

    /// <summary>A setting that asks for the largest whole number that still fits the window.</summary>
    public const int Automatic = 0;

    /// <summary>A factor past this is treated as a mistake and is not honoured.</summary>
    public const int Maximum = 8;

    /// <summary>The share of the display scale a readable window's boost may reach.</summary>
    public const float MenuReadableScale = 0.85f;

    /// <summary>The reference size the boost and the desktop factor are measured against.</summary>
    public const float MenuNarrowestWidth = 1440f;

    /// <summary>A window narrower than this many points is compact.</summary>
    public const float MenuCompactWidth = 1000f;

    /// <summary>A window shorter than this many points is compact.</summary>
    public const float MenuCompactHeight = 560f;

    /// <summary>The smallest text size, in pixels, a screen is meant to draw.</summary>
    public const float MenuSmallestTextPixels = 11f;

    /// <summary>
    /// The whole-number factor that fits a 640 by 480 point surface into the screen, the largest the
    /// screen allows. Never below one, so a window smaller than the authored size still draws the
    /// menu rather than cutting it off, and never past <see cref="Maximum" />.
    /// </summary>
    public static int For(int screenWidth, int screenHeight)
        => For(screenWidth, screenHeight, AuthoredWidth, AuthoredHeight);

    /// <summary>
    /// The largest whole-number factor that fits an authored point surface into the screen, the same
    /// rule as <see cref="For(int, int)" /> for any authored surface size.
    /// </summary>
    public static int For(int screenWidth, int screenHeight, int authoredWidth, int authoredHeight)
    {
        // Any non-positive size falls back to one rather than dividing by zero or returning zero.
        if (screenWidth <= 0 || screenHeight <= 0 || authoredWidth <= 0 || authoredHeight <= 0)
            return Native;
        int horizontal = screenWidth / authoredWidth;
        int vertical = screenHeight / authoredHeight;
        // Example: 1920 by 1080 fits 3 across but only 2 down, so the factor is 2.
        int fit = horizontal < vertical ? horizontal : vertical;
        return fit < Native ? Native : fit > Maximum ? Maximum : fit;
    }

    /// <summary>
    /// The factor a configured value asks for: <see cref="Automatic" /> (or anything below it) picks
    /// the largest <see cref="For(int, int)" /> fit, a positive value is used as written, clamped to
    /// <see cref="Maximum" />.
    /// </summary>
    public static int Resolve(int requested, int screenWidth, int screenHeight)
        => Resolve(requested, screenWidth, screenHeight, AuthoredWidth, AuthoredHeight);

    /// <summary>
    /// The factor a configured value asks for against an authored point surface: the largest
    /// <see cref="For(int, int, int, int)" /> fit when <see cref="Automatic" />, otherwise the value
    /// as written, clamped to <see cref="Maximum" />.
    /// </summary>
    public static int Resolve(int requested, int screenWidth, int screenHeight, int authoredWidth, int authoredHeight)
    {
        // Negative requests count as automatic.
        if (requested <= Automatic) return For(screenWidth, screenHeight, authoredWidth, authoredHeight);
        return requested > Maximum ? Maximum : requested;
    }

    /// <summary>
    /// The factor a screen's desktop is drawn at: a positive configured value, kept within 0.5 to 4,
    /// wins outright; otherwise it climbs from 1 in quarter steps as the height passes
    /// <see cref="MenuNarrowestWidth" />, up to 2.
    /// </summary>
    public static float Desktop(float requested, float screenHeight)
        => requested > 0f
            ? Math.Clamp(requested, 0.5f, 4f)
            : Math.Clamp(MathF.Round((1f + MathF.Max(0f, screenHeight - MenuNarrowestWidth) / MenuNarrowestWidth) * 4f) / 4f, 1f, 2f);

    /// <summary>The boost a screen's own writing is drawn at, on a display scale of one.</summary>
    public static float MenuBoost(float screenWidth, float screenHeight) => MenuBoost(screenWidth, screenHeight, 1f);

    /// <summary>The boost a screen's own writing is drawn at, relative to a 1080-pixel-high reference:
    /// a compact window takes the display scale over the reference; any other window takes the
    /// smaller of <see cref="MenuReadableScale" /> times the scale and the width over
    /// <see cref="MenuNarrowestWidth" />, over the reference, or one when that is no larger than the
    /// reference.</summary>
    public static float MenuBoost(float screenWidth, float screenHeight, float pixelDensity)
    {
        // Non-positive sizes give one, so the division by reference below never sees zero.
        if (screenWidth <= 0f || screenHeight <= 0f) return 1f;

        // A zero, negative or NaN density counts as one.
        float scale = pixelDensity > 0f ? pixelDensity : 1f;
        float reference = screenHeight / 1080f;
        // The compact path has no floor, so it can fall below one: 800 by 2160 at scale 1 gives 1
        // / 2 = 0.5. At scale 2, 1280 by 720 is 640 points wide, so it is compact and gives 2 /
        // (720 / 1080) = 3.
        if (MenuIsCompact(screenWidth, screenHeight, scale)) return scale / reference;

        // Example: 2880 by 1200 at scale 2 is not compact. The reference is about 1.11 and the
        // boost is min(1.7, 2) = 1.7, returned as about 1.53.
        float boost = MathF.Min(MenuReadableScale * scale, screenWidth / MenuNarrowestWidth);
        // A boost at or below the reference returns exactly one, never less.
        return boost > reference ? boost / reference : 1f;
    }

    /// <summary>Whether the window, measured in points at the given display scale, is narrower than
    /// <see cref="MenuCompactWidth" /> or shorter than <see cref="MenuCompactHeight" />.</summary>
    public static bool MenuIsCompact(float screenWidth, float screenHeight, float pixelDensity)
    {
        float scale = pixelDensity > 0f ? pixelDensity : 1f;
        return screenWidth / scale < MenuCompactWidth
            || screenHeight / scale < MenuCompactHeight;
    }
}
