namespace FentaTec.Game.Menus;

/// <summary>
/// The popup dialog's backing panel and its rule, at a point of the
/// open/close transition — the rendered geometry of igi/menu.cs
/// <c>ShowDialog</c>. The panel zooms out from the centre while fading in (and
/// back in when closing), so until the transition completes the frame is
/// smaller than the popup's own rect.
/// </summary>
/// <param name="X0">Left edge, screen coordinates.</param>
/// <param name="Y0">Top edge.</param>
/// <param name="X1">Right edge.</param>
/// <param name="Y1">Bottom edge.</param>
/// <param name="RuleY">Y of the rule under the title band.</param>
/// <param name="Alpha">
/// Transition factor in [0, 1]: the panel's scale about the dialog centre and
/// its opacity.
/// </param>
public readonly record struct MenuDialogPanel(
    int X0,
    int Y0,
    int X1,
    int Y1,
    int RuleY,
    float Alpha)
{
    /// <summary>
    /// Whether a panel would contribute nothing to the frame: the transition
    /// endpoints, where the dialog sits on the green menu background directly.
    /// </summary>
    public bool IsEmpty => X1 <= X0 || Y1 <= Y0 || Alpha <= 0f;

    /// <summary>
    /// Opacity of the backing behind the dialog text.
    /// </summary>
    public const float BackingAlpha = 0.9f;

    /// <summary>
    /// The fading frame around a popup dialog (igi/menu.cs <c>ShowDialog</c>):
    /// scaled about the dialog centre by the factor <c>fadeAlpha / 8f</c>;
    /// the rule sits 20 px under the top edge. Only at 8/8 does the frame
    /// match the popup's own rect.
    /// </summary>
    /// <param name="popup">The dialog window.</param>
    /// <param name="fadeAlpha">The dialog's <c>m_alpha</c> transition counter.</param>
    public static MenuDialogPanel For(DialogWindowTask popup, int fadeAlpha)
    {
        ArgumentNullException.ThrowIfNull(popup);

        // fadeAlpha counts up to 8: a value of 4 gives 0.5, a half-size panel at half opacity.
        // Values outside 0..8 are clamped.
        float alpha = Math.Clamp(fadeAlpha * (1f / 8f), 0f, 1f);
        float left = popup.X;
        float top = popup.Y;
        float right = left + popup.Width;
        float bottom = top + popup.Height;
        // The centre is the fixed point of the scale, so every edge moves toward it in proportion
        // to alpha, and at alpha 0 the panel collapses to a point and IsEmpty holds.
        float centreX = (right + left) * 0.5f;
        float centreY = (bottom + top) * 0.5f;

        // Casting to int truncates toward zero after scaling, so edges may land a pixel inside the
        // exact scaled rect.
        return new MenuDialogPanel(
            X0: (int)((left - centreX) * alpha + centreX),
            Y0: (int)((top - centreY) * alpha + centreY),
            X1: (int)((right - centreX) * alpha + centreX),
            Y1: (int)((bottom - centreY) * alpha + centreY),
            RuleY: (int)((top + 20f - centreY) * alpha + centreY),
            Alpha: alpha);
    }
}
