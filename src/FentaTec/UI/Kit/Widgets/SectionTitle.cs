using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A section introducer: a mono micro-eyebrow above a display-serif heading, in upper case.</summary>
/// <remarks>
/// Two styles: the compact one, and the one a large theme asks for, with a heading-font eyebrow
/// and a bigger, tighter title.
/// </remarks>
public class SectionTitle : UiElement {
    public UiTheme Theme { get; }
    private string _eyebrow;
    private string _title;

    /// <summary>The title size, in design pixels. The large style uses its own unless this is changed.</summary>
    public float TitleSize { get; set; } = 44f;
    private const float LargeEyebrow = 14f;
    /// <summary>
    /// 44 doubles as an unset marker: the large style uses 56 unless TitleSize was set to anything
    /// else.
    /// </summary>
    private float LargeTitle => TitleSize != 44f ? TitleSize : 56f;

    public SectionTitle(UiTheme theme, string eyebrow, string title) {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        // Null becomes empty, and text is kept upper case so measure and draw agree.
        _eyebrow = (eyebrow ?? string.Empty).ToUpperInvariant();
        _title = (title ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>A title with no eyebrow; the large style then gives the eyebrow no space.</summary>
    public SectionTitle(UiTheme theme, string title) : this(theme, string.Empty, title) { }

    public string Eyebrow { get => _eyebrow; set => _eyebrow = (value ?? string.Empty).ToUpperInvariant(); }
    public string Title { get => _title; set => _title = (value ?? string.Empty).ToUpperInvariant(); }

    /// <summary>Override ink colours; null keeps the theme's.</summary>
    public Bgra32? EyebrowColor { get; set; }
    public Bgra32? TitleColor { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        if (Theme.Large) {
            // Eyebrow 14px with letter-spacing 0.14em, a title squeezed by 0.03em.
            var title = context.Px(LargeTitle);
            var width = System.MathF.Max(
                UiPainter.MeasureLabel(Theme.Heading, _eyebrow, context.Px(LargeEyebrow), 0.14f),
                UiPainter.MeasureLabel(Theme.Display, _title, title, 0.03f));
            // The eyebrow band is 1.2 times its size plus an 8px margin; an empty eyebrow takes no
            // space.
            var eyebrow = _eyebrow.Length > 0 ? context.Px(LargeEyebrow * 1.2f) + context.Px(8f) : 0f;
            // 0.74 of the size must match the heading band used in OnDraw, or the title drifts out
            // of its measured box.
            return new UiVec2(width, eyebrow + title * 0.74f);   // Caps, not ascender-to-descender, box.
        }
        // Eyebrow 12px with letter-spacing 0.3em, then a 6px gap and the title.
        var eyebrowSize = context.Px(12f);
        var titleSize = context.Px(TitleSize);
        return new UiVec2(
            System.MathF.Max(UiPainter.MeasureLabel(Theme.Mono, _eyebrow, eyebrowSize, 0.3f),
                             UiPainter.MeasureLabel(Theme.Display, _title, titleSize, 0.06f)),
            Theme.Mono.LineHeight(eyebrowSize) + context.Px(6f) + titleSize);
    }

    protected override void OnDraw(UiPainter painter) {
        var c = painter.Context;
        if (Theme.Large) {
            var cursor = Bounds.Y;
            if (_eyebrow.Length > 0) {
                var size = c.Px(LargeEyebrow);
                var slot = new UiRect(Bounds.X, cursor, Bounds.Width, size * 1.2f);
                painter.DrawLabel(Theme.Heading, _eyebrow, new UiVec2(Bounds.X,
                    UiRowStyle.CapsCenterY(Theme.Heading, size, slot)), size,
                    EyebrowColor ?? Theme.TextSecondary, 0.14f);
                // Must match the 8px used in measure.
                cursor = slot.Bottom + c.Px(8f);   // The eyebrow's own margin.
            }
            var title = c.Px(LargeTitle);
            var heading = new UiRect(Bounds.X, cursor, Bounds.Width, title * 0.74f);
            painter.DrawLabel(Theme.Display, _title, new UiVec2(Bounds.X,
                UiRowStyle.CapsCenterY(Theme.Display, title, heading)), title,
                TitleColor ?? Theme.Text, 0.03f);
            return;
        }
        // The compact layout always reserves the eyebrow line, even when it is empty, to match its
        // measure.
        var eyebrow = Theme.Mono.LineHeight(c.Px(12f));
        painter.DrawLabel(Theme.Mono, _eyebrow, new UiVec2(Bounds.X, Bounds.Y), c.Px(12f),
            EyebrowColor ?? Theme.TextSecondary, 0.3f);
        var cap = c.Px(TitleSize);
        // Slot height equals the font size, matching the measure's eyebrow line, 6px gap and title
        // size.
        var slot2 = new UiRect(Bounds.X, Bounds.Y + eyebrow + c.Px(6f), Bounds.Width, cap);
        painter.DrawLabel(Theme.Display, _title, new UiVec2(Bounds.X,
            UiRowStyle.CapsCenterY(Theme.Display, cap, slot2)), cap,
            TitleColor ?? Theme.Text, 0.06f);
    }
}
