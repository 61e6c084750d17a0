/*
 * Shared measuring and drawing for label rows used by row widgets. Measure gives the full offered
 * width and a height of at least the theme's RowHeight. DrawFrame paints the highlight wash and
 * optional divider, then the caption, with an optional hint line under it, cut to fit left of the
 * row's control. CenterY and CapsCenterY place single lines vertically.
 */
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.Core.Graphics;
namespace GarnoVik.UI.Widgets;

public static class UiRowStyle
{
    /// <summary>
    /// Inset and Gap are in layout units and go through Px before use.
    /// </summary>
    public const float Height = 46, Inset = 10f, Gap = 16f;

    public static float Highlight(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Pointer hover forces full highlight; otherwise the animated focus value is used.
        return MathF.Max(control.Visual.Focus, control.IsPointerOver ? 1 : 0);
    }

    public static UiVec2 Measure(Control control, LayoutContext context, UiVec2 available)
    {
        ArgumentNullException.ThrowIfNull(control); ArgumentNullException.ThrowIfNull(context);
        UiTheme theme = control.Theme;
        float height = theme.Body.LineHeight(context.Px(theme.BodyTextSize)) + context.Px(12f);
        // Example: body line height plus 12 units, plus 3 units and one hint line when a hint
        // exists, then raised to RowHeight if smaller.
        if (control.Hint.Length > 0) height += context.Px(3f) + theme.Body.LineHeight(context.Px(HintSize(theme)));
        return new(available.X, MathF.Max(context.Px(theme.RowHeight), height));
    }

    public static void DrawFrame(UiPainter painter, Control control, string caption, float highlight, float controlLeft = float.PositiveInfinity)
    {
        ArgumentNullException.ThrowIfNull(painter); ArgumentNullException.ThrowIfNull(control);
        UiTheme theme = control.Theme; float appear = control.Visual.Appear;
        // Skips the fill when the highlight is effectively zero.
        if (highlight > 0.001f) painter.FillRect(control.Bounds, UiPalette.Fade(theme.FocusFill, highlight * appear), UiBlend.AlphaBlend);
        UiRect b = control.Bounds;
        if (theme.RowDividers)
        {
            float h = painter.Context.Px(1f); painter.FillRect(new(b.X, b.Bottom - h, b.Width, h), UiPalette.White(0.05f * appear), UiBlend.AlphaBlend);
        }
        if (caption.Length == 0) return;
        float size = painter.Context.Px(theme.BodyTextSize);
        Bgra32 color = !control.IsEnabled ? theme.TextDisabled : Animation.Interpolate.Lerp(theme.TextLabel, theme.TextBright, highlight);
        // Despite its name, right is the caption's available width, from left to the nearer of the
        // inset edge and controlLeft minus Gap. The default infinity makes the inset edge win.
        float left = b.X + painter.Context.Px(Inset), right = MathF.Min(b.Right - painter.Context.Px(Inset), controlLeft - painter.Context.Px(Gap)) - left;
        caption = Text.TextFit.ToWidth(theme.Body, caption, size, right);
        if (control.Hint.Length == 0)
        {
            // Without a hint, the caption line is centred alone.
            float y = b.Y + (b.Height - theme.Body.LineHeight(size)) * .5f;
            painter.DrawText(theme.Body, caption, new(left, y), size, UiPalette.Fade(color, appear), UiBlend.AlphaBlend);
            return;
        }
        float hintSize = painter.Context.Px(HintSize(theme)), gap = painter.Context.Px(3f);
        // With a hint, caption, gap and hint form one block that is centred as a whole.
        float block = theme.Body.LineHeight(size) + gap + theme.Body.LineHeight(hintSize), top = b.Y + (b.Height - block) * .5f;
        painter.DrawText(theme.Body, caption, new(left, top), size, UiPalette.Fade(color, appear), UiBlend.AlphaBlend);
        string hint = Text.TextFit.ToWidth(theme.Body, control.Hint, hintSize, right);
        painter.DrawText(theme.Body, hint, new(left, top + theme.Body.LineHeight(size) + gap), hintSize, UiPalette.Fade(theme.TextMuted, appear), UiBlend.AlphaBlend);
    }

    /// <summary>
    /// Hint text is 89% of the body size, so 17 gives about 15.1.
    /// </summary>
    private static float HintSize(UiTheme theme) => theme.BodyTextSize * .89f;

    /// <summary>Vertical centre for one line of text inside <paramref name="box"/>, using the font's own metrics.</summary>
    public static float CenterY(Text.UiFont font, float sizePx, UiRect box)
    {
        ArgumentNullException.ThrowIfNull(font);
        return box.Y + (box.Height - font.LineHeight(sizePx)) * .5f;
    }

    /// <summary>Like <see cref="CenterY"/>, but centres the cap height rather than the line box. Use this for pure capitals.</summary>
    public static float CapsCenterY(Text.UiFont font, float sizePx, UiRect box)
    {
        ArgumentNullException.ThrowIfNull(font);
        const float capHeight = .7f;
        // Puts the baseline at box centre plus half an assumed cap height of 0.7 em, then
        // subtracts the ascent to get the line's top. Example: box at 0, height 30, size 14 gives
        // a baseline at 19.9.
        return box.Y + (box.Height + sizePx * capHeight) * .5f - font.Ascent(sizePx);
    }
}
