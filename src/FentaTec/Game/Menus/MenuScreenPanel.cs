namespace FentaTec.Game.Menus;

/// <summary>
/// The box MenuScreenController.DrawBox draws around every menu screen: a hollow rectangle with
/// a rule under its title.
/// </summary>
/// <remarks>
/// <para>
/// The edge is menu-screen green (R = 0, G = 191, B = 0). The alpha is the frame's fade level
/// over 8, clamped to 0..1, so the panel fades with the screen.
/// </para>
/// </remarks>
/// <param name="X0">Left edge, inclusive.</param>
/// <param name="Y0">Top edge, inclusive.</param>
/// <param name="X1">Right edge, inclusive.</param>
/// <param name="Y1">Bottom edge, inclusive.</param>
/// <param name="Alpha">The 0..1 fade alpha.</param>
public readonly record struct MenuScreenPanel(int X0, int Y0, int X1, int Y1, float Alpha)
{
    /// <summary>The edge green.</summary>
    public const byte EdgeGreen = 191;

    /// <summary>The title-band fill alpha.</summary>
    public const float TopFillAlpha = 0.2f;

    /// <summary>The body fill alpha.</summary>
    public const float BottomFillAlpha = 0.05f;

    /// <summary>The title rule's offset below the top edge.</summary>
    public const int TitleRuleOffset = 20;

    /// <summary>
    /// The panel for a screen at a fade level – the screen's frame, its width scaled about the
    /// screen centre by the fade alpha.
    /// </summary>
    public static MenuScreenPanel For(MenuScreenTask screen, int fadeAlpha)
    {
        ArgumentNullException.ThrowIfNull(screen);

        // The fade level over 8 gives the alpha, so it is full at half of the 0..16 range.
        // Example: fadeAlpha 4 gives 0.5.
        float alpha = Math.Clamp(fadeAlpha * 0.125f, 0f, 1f);
        const int mid = 320;
        // The +1 shifts the frame edge by one. Example: FrameX0 99 at alpha 0.5 gives 320 + (100 -
        // 320) * 0.5 = 210. The cast truncates toward zero.
        int left = (int)(mid + ((screen.FrameX0 + 1 - mid) * alpha));
        int right = (int)(mid + ((screen.FrameX1 + 1 - mid) * alpha));
        // Only the width shrinks with the fade. The vertical edges take the frame as is, plus one.
        return new MenuScreenPanel(left, screen.FrameY0 + 1, right, screen.FrameY1 + 1, alpha);
    }

    /// <summary>Whether there is anything to draw.</summary>
    public bool IsEmpty => X1 <= X0 || Y1 <= Y0 || Alpha <= 0;
}
