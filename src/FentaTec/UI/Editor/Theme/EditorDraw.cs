using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Theme;

/// <summary>The editor's raster primitives — one shared place for "draw a label / icon / card that's elided to fit and baseline-centred in its box".</summary>
/// <remarks>
/// Fills use <see cref="EditorTheme.Surfaces"/> with a hard-edged fallback; icons use the theme's icon font with an <see cref="EditorIcons"/>
/// vector fallback.
/// </remarks>
public static class EditorDraw
{
    /// <summary>Rounded fill if the theme carries surfaces, hard-edged otherwise.</summary>
    public static void Fill(UiPainter painter, EditorTheme theme, UiRect rect, Bgra32 color, float? radius = null)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        if (theme.Surfaces is { } surfaces)
            painter.FillRoundedRect(rect, surfaces.Rounded, color, radius ?? theme.Radius);
        else
            painter.FillRect(rect, color);
    }

    /// <summary>Rounded fill with a hairline border — the editor's card/control perimeter.</summary>
    public static void Frame(UiPainter painter, EditorTheme theme, UiRect rect, Bgra32 fill, Bgra32 border, float? radius = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        float r = radius ?? theme.Radius;
        float line = theme.Hairline;

        // A translucent fill can't sit on top of a border fill, so that path strokes the border around the inset fill instead.
        if (fill.A < 255)
        {
            // A fully transparent fill draws nothing, so only the border stroke is left.
            if (fill.A > 0)
                Fill(painter, theme, rect.Deflate(new Thickness(line)), fill, MathF.Max(0f, r - line));
            painter.StrokeRect(rect, line, border);
            return;
        }

        // An opaque fill covers the border fill except a hairline ring. That ring becomes the
        // border.
        Fill(painter, theme, rect, border, r);
        // The inner radius shrinks by the inset so the corners stay concentric. For example,
        // radius 6 with a 1px line gives 5, and it never goes below 0.
        Fill(painter, theme, rect.Deflate(new Thickness(line)), fill, MathF.Max(0f, r - line));
    }

    /// <summary>The soft drop shadow, if the theme carries one (themes without surfaces simply have no shadow).</summary>
    public static void Shadow(UiPainter painter, EditorTheme theme, UiRect rect)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        if (theme.Surfaces is { } surfaces)
            painter.DrawShadow(rect, surfaces.Shadow, theme.Shadow, theme.Px(10f), new UiVec2(0f, theme.Px(3f)));
    }

    /// <summary>
    /// Draws a single-line label elided with an ellipsis to fit <paramref name="box"/> and vertically centred on its baseline; returns the
    /// width actually used (the label's left ink origin is its left edge). Both the baseline and the left edge are pixel-aligned.
    /// </summary>
    /// <param name="fit"><c>false</c> draws the whole label even past the box, for a box already measured to the text.</param>
    public static float Label(UiPainter painter, EditorTheme theme, string text, UiRect box, Bgra32 color, bool strong = false, bool fit = true)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(text);
        var font = strong ? theme.StrongFont : theme.Font;
        float size = theme.TextSize;
        string shown = fit ? Fit(font, text, size, box.Width) : text;
        // Rounding the vertical offset keeps glyphs on whole pixels so text isn't blurred between
        // rows.
        float baseline = MathF.Round(box.Y + (box.Height - font.LineHeight(size)) * 0.5f);
        painter.DrawText(font, shown.AsSpan(), new UiVec2(MathF.Round(box.X), baseline), size, color);
        // This returns the width of the elided string, not the box width. The step strip relies on
        // it to advance x.
        return font.MeasureWidth(shown.AsSpan(), size);
    }

    /// <param name="icon">The kit's cross-theme identity, drawn via <see cref="EditorIcons"/> when the theme has no icon font (and when the theme's codepoint is missing).</param>
    /// <param name="size">Pixel size; defaults to the theme's icon size.</param>
    public static void Icon(UiPainter painter, EditorTheme theme, KitIcon icon, UiRect box, Bgra32? color = null, float? size = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // None draws nothing, not even the vector fallback.
        if (icon == KitIcon.None)
            return;
        // The vector fallback is drawn centred in the box at the same default size and colour as
        // the font path.
        if (!Icon(painter, theme, EditorIcons.NameOf(icon), box, color, size))
            KitIcons.Draw(painter, icon, box.Center, size ?? theme.IconSize, color ?? theme.Icon);
    }

    /// <returns><c>false</c> when the theme has no icon font or it lacks a mapping for <paramref name="name"/>.</returns>
    public static bool Icon(UiPainter painter, EditorTheme theme, string name, UiRect box, Bgra32? color = null, float? size = null)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        // Size is rounded to whole pixels before the icon font is looked up, so fractional sizes
        // share one font.
        float pixels = MathF.Round(size ?? theme.IconSize);
        int codepoint = theme.Fonts.IconCodepoint(name);
        // A negative codepoint means the theme has no mapping for this name.
        if (codepoint < 0 || theme.Fonts.IconFont(pixels) is not { } font)
            return false;
        char glyph = (char)codepoint;
        var span = new ReadOnlySpan<char>(in glyph);
        float width = font.MeasureWidth(span, pixels);
        float height = font.LineHeight(pixels);
        var origin = new UiVec2(MathF.Round(box.Center.X - width * 0.5f), MathF.Round(box.Center.Y - height * 0.5f));
        painter.DrawText(font, span, origin, pixels, color ?? theme.Icon);
        return true;
    }

    /// <summary>Shortens <paramref name="text"/> with an ellipsis so it fits <paramref name="width"/> — returns it unchanged when it already fits.</summary>
    /// <remarks>
    /// Measured directly: binary search over character counts, with an O(n·log n) worst case.
    /// </remarks>
    public static string Fit(FentaTec.UI.Text.UiFont font, string text, float size, float width)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(text);
        // Half a pixel of slack stops float measurement noise from eliding text that fits exactly.
        width += 0.5f;
        if (font.MeasureWidth(text.AsSpan(), size) <= width)
            return text;
        int low = 0;
        int high = text.Length;
        while (low < high)
        {
            // Rounding up ensures low = keep always moves forward. Rounding down would loop
            // forever when high = low + 1.
            int keep = (low + high + 1) / 2;
            // The ellipsis is measured with the prefix, since its width counts against the box.
            if (font.MeasureWidth((text[..keep] + "…").AsSpan(), size) <= width)
                low = keep;
            else
                high = keep - 1;
        }
        // Zero kept characters means even "x…" doesn't fit, so nothing is drawn instead of a lone
        // ellipsis.
        return low == 0 ? string.Empty : text[..low] + "…";
    }
}
