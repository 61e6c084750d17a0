/*
 * Draws a two-line heading: a small monospace eyebrow above a larger display-font title. Both
 * texts are stored upper-cased, and null becomes an empty string. Measuring and drawing share the
 * same geometry: a 12-unit eyebrow line, a 6-unit gap, then a title TitleSize tall. Change both
 * together or the measured box will stop matching what is drawn.
 */
using System;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

public class SectionTitle(UiTheme theme, string eyebrow, string title) : UiElement
{
    private string _eyebrow = (eyebrow ?? string.Empty).ToUpperInvariant();
    private string _title = (title ?? string.Empty).ToUpperInvariant();

    /// <summary>
    /// Construction throws when theme is null, since both measuring and drawing read its fonts and
    /// colours.
    /// </summary>
    public UiTheme Theme { get; } = theme ?? throw new ArgumentNullException(nameof(theme));

    public string Eyebrow
    {
        get => _eyebrow;
        set => _eyebrow = (value ?? string.Empty).ToUpperInvariant();
    }

    public string Title
    {
        get => _title;
        set => _title = (value ?? string.Empty).ToUpperInvariant();
    }

    public float TitleSize { get; set; } = 44.0f;
    public Bgra32? EyebrowColor { get; set; }
    public Bgra32? TitleColor { get; set; }

    protected override UiVec2 MeasureContent(
        GarnoVik.UI.Layout.LayoutContext context, UiVec2 available)
    {
        float titleSize = context.Px(TitleSize);
        float eyebrowSize = context.Px(12.0f);
        float tracking = 0.3f;
        float titleTracking = 0.06f;
        float eyebrowLine = Theme.Mono.LineHeight(eyebrowSize);
        // Width is the wider of the two labels. Height is the eyebrow line height plus Px(6) plus
        // the title size, so the default TitleSize of 44 contributes Px(44).
        return new UiVec2(
            MathF.Max(
                UiPainter.MeasureLabel(
                    Theme.Mono, _eyebrow.AsSpan(), eyebrowSize, tracking),
                UiPainter.MeasureLabel(
                    Theme.Display, _title.AsSpan(), titleSize, titleTracking)),
            eyebrowLine + context.Px(6.0f) + titleSize);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        float eyebrowLine = Theme.Mono.LineHeight(context.Px(12.0f));
        KitDraw.Eyebrow(
            painter, Theme, _eyebrow, Bounds.TopLeft, 12.0f, EyebrowColor);
        float titleSize = context.Px(TitleSize);
        var titleBounds = new UiRect(
            Bounds.X, Bounds.Y + eyebrowLine + context.Px(6.0f),
            Bounds.Width, titleSize);
        // The title is placed by its caps centre inside the title box rather than by its top edge.
        // Its tracking of 0.06 must match the value used in measurement.
        painter.DrawLabel(
            Theme.Display, _title.AsSpan(), new UiVec2(
                Bounds.X, UiRowStyle.CapsCenterY(
                    Theme.Display, titleSize, titleBounds)),
            titleSize, TitleColor ?? Theme.Text, 0.06f);
    }
}
