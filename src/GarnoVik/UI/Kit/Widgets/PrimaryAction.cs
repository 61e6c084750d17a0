using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

/// <summary>
/// Large action button: an upper-case title, an optional subtitle, an
/// optional glyph and an optional determinate progress value that animates
/// toward its target.
/// </summary>
public class PrimaryAction : Control {
    private string _title;
    private readonly Spring _progress = new(0f, 0.12f);

    /// <summary>The line shown with the title.</summary>
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>Subtitle size in pixels at scale 1. Default 10.</summary>
    public float SubtitleSize { get; set; } = 10;

    /// <summary>Title size in pixels at scale 1. Default 40.</summary>
    public float TitleSize { get; set; } = 40;

    /// <summary>Cut-corner notch in pixels at scale 1. Default 22.</summary>
    public float CutCorner { get; set; } = 22;

    /// <summary>
    /// The action's name. Upper-cased when set so a caller cannot change this
    /// widget's look by choosing a case.
    /// </summary>
    public string Title {
        get => _title;
        // Null is kept as an empty title.
        set => _title = (value ?? string.Empty).ToUpperInvariant();
    }

    /// <summary>Determinate progress 0..1, animated toward; null leaves the last target.</summary>
    public float? Progress { get; set; }

    /// <summary>The glyph, chosen by name.</summary>
    public PrimaryActionIcon Icon { get; set; }

    public PrimaryAction(UiTheme theme, string title) : base(theme) =>
        _title = (title ?? string.Empty).ToUpperInvariant();

    protected override void OnUpdate(float elapsedSeconds) {
        base.OnUpdate(elapsedSeconds);
        // Out-of-range progress is clamped to 0..1; a null Progress keeps the last target, so the
        // bar does not snap back to zero.
        if (Progress is { } progress) _progress.Target = Math.Clamp(progress, 0f, 1f);
        _progress.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(context.Px(380), context.Px(96));

    private static string Percent(float value) {
        // Invariant culture keeps the percent formatting fixed whatever the user's locale; 0.456
        // shows as "46%".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{MathF.Round(value * 100):0}%");
    }

    /// <summary>
    /// A glyph drawn from shapes, never text, centred on <paramref name="box"/>.
    /// </summary>
    private static void DrawIcon(UiPainter painter, UiRect box, PrimaryActionIcon icon, Bgra32 ink) {
        var context = painter.Context;
        var center = box.Center;
        var span = context.Px(10);
        var width = context.Px(2.4f);
        // Any value not named here, the default one included, draws a right-pointing arrow.
        switch (icon) {
            case PrimaryActionIcon.Pause:
                // Two bars, each 0.35 span wide and 1.4 span tall, with a 0.4 span gap between
                // them.
                painter.FillRect(new UiRect(center.X - span * 0.55f, center.Y - span * 0.70f, span * 0.35f, span * 1.40f), ink);
                painter.FillRect(new UiRect(center.X + span * 0.20f, center.Y - span * 0.70f, span * 0.35f, span * 1.40f), ink);
                break;
            case PrimaryActionIcon.Play: {
                Span<UiVec2> triangle = [
                    new(center.X - span * 0.50f, center.Y - span * 0.70f),
                    new(center.X + span * 0.70f, center.Y),
                    new(center.X - span * 0.50f, center.Y + span * 0.70f),
                ];
                painter.FillPolygon(triangle, ink);
                break;
            }
            case PrimaryActionIcon.Download:
                painter.StrokeLine(new UiVec2(center.X, center.Y - span), new UiVec2(center.X, center.Y + span * 0.40f), width, ink);
                painter.DrawChevron(new UiVec2(center.X, center.Y + span * 0.25f), span * 1.2f, UiDirection.Down, width, ink);
                break;
            default:
                painter.StrokeLine(new UiVec2(center.X - span, center.Y), new UiVec2(center.X + span * 0.90f, center.Y), width, ink);
                painter.DrawChevron(new UiVec2(center.X + span * 0.55f, center.Y), span * 1.3f, UiDirection.Right, width, ink);
                break;
        }
    }
}
