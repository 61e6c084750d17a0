using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A committing button: accent or secondary fill, optional icon, key cap, and progress line.</summary>
/// <remarks>
///     The 30-percent profile uses outlined corner cut and an icon stack; the 60-percent profile
///     uses data-driven width, flat fill, and a trailing key cap.
/// </remarks>
public class PrimaryAction : Control
{
    private readonly Spring _progress = new(0f, 0.12f);
    private string _title;

    /// <summary>Initializes a primary action button.</summary>
    public PrimaryAction(UiTheme theme, string title) : base(theme) => _title = (title ?? string.Empty).ToUpperInvariant();

    /// <remarks>Secondary line (target or picker destination). The caller owns casing.</remarks>
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>Gets or sets the label, shown in the theme’s active casing.</summary>
    public string Title
    {
        get => _title;
        set => _title = (value ?? string.Empty).ToUpperInvariant();
    }

    /// <remarks>Muted secondary fill for non-primary footer actions (Choose/Close/Delete).</remarks>
    public bool Secondary { get; set; }

    /// <remarks>Explicit subtitle size in 60-percent px (picker rows use smaller text).</remarks>
    public float SubtitleSize { get; set; } = 14f;

    /// <remarks>Explicit title size in 60-percent px.</remarks>
    public float TitleSize { get; set; } = 28f;

    /// <remarks>Outlined cut corner for the 30-percent large profile.</remarks>
    public float CutCorner { get; set; } = 16f;

    /// <remarks>Horizontal inset for title/subtitle and icon/key alignment on large cards.</remarks>
    public float SidePadding { get; set; } = 28f;

    /// <remarks>Optional trailing 60-percent key-cap symbol.</remarks>
    public string Key { get; set; } = string.Empty;

    /// <remarks>Optional 30-percent progress fraction, shown as a breathed accent line.</remarks>
    public float? Progress { get; set; }

    /// <remarks>Optional 30-percent icon drawn in the stacked right block.</remarks>
    public PrimaryActionIcon Icon { get; set; }

    /// <inheritdoc />
    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        if (Progress is { } value)
        {
            // A null Progress leaves the spring target alone, so the line settles at its last
            // value.
            _progress.Target = Math.Clamp(value, 0f, 1f);
        }
        _progress.Update(elapsedSeconds);
    }

    /// <inheritdoc />
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        if (!Theme.Large)
        {
            return new UiVec2(context.Px(380f), context.Px(96f));
        }

        var title = UiPainter.MeasureLabel(Theme.Display, Title.AsSpan(), context.Px(TitleSize), 0.16f);
        var subtitle = Subtitle.Length > 0
            ? UiPainter.MeasureLabel(Theme.Heading, Subtitle.AsSpan(), context.Px(SubtitleSize), 0.12f)
            : 0f;
        // The right block reserves an icon slot when there is a key cap even with no icon, because
        // RightWidth adds the icon width only when an icon is set.
        var right = Icon == PrimaryActionIcon.None && Key.Length == 0 ? 0f : context.Px(IconSize) + RightWidth(context);
        // Width follows the longer of title and subtitle plus the right block and padding on both
        // sides; height is fixed at 88.
        return new UiVec2(
            MathF.Max(title, subtitle) + right + context.Px(SidePadding * 2f),
            context.Px(88f));
    }

    // The theme profiles carry distinct defaults; an explicitly customised size still wins.
    private float ClassicTitle => TitleSize == 28f ? 40f : TitleSize;
    private float ClassicCut => CutCorner == 16f ? 22f : CutCorner;

    private float RightWidth(LayoutContext context)
    {
        var width = Icon == PrimaryActionIcon.None ? 0f : context.Px(IconSize);
        if (Key.Length > 0)
        {
            width += KitDraw.MeasureKeyCap(context, Theme, Key).X + context.Px(12f);
        }
        return width;
    }

    private const float TitleTracking = 0.16f;
    private const float SubtitleTracking = 0.12f;
    private const float IconSize = 24f;

    private static string Percent(float value) =>
        string.Create(CultureInfo.InvariantCulture, $"{MathF.Round(value * 100f):0}%");

    private static void DrawIcon(UiPainter painter, UiRect box, PrimaryActionIcon icon, Bgra32 ink)
    {
        var center = box.Center;
        var size = box.Width * 0.42f;
        // A floor of 1 px keeps strokes visible on very small boxes.
        var width = MathF.Max(1f, box.Width * 0.09f);
        switch (icon)
        {
            case PrimaryActionIcon.Pause:
                painter.FillRect(
                    new UiRect(center.X - size * 0.55f, center.Y - size * 0.7f, size * 0.35f, size * 1.4f), ink);
                painter.FillRect(
                    new UiRect(center.X + size * 0.2f, center.Y - size * 0.7f, size * 0.35f, size * 1.4f), ink);
                break;
            case PrimaryActionIcon.Play:
                Span<UiVec2> triangle =
                [
                    new UiVec2(center.X - size * 0.5f, center.Y - size * 0.7f),
                    new UiVec2(center.X + size * 0.7f, center.Y),
                    new UiVec2(center.X - size * 0.5f, center.Y + size * 0.7f),
                ];
                painter.FillPolygon(triangle, ink);
                break;
            case PrimaryActionIcon.Download:
                painter.StrokeLine(
                    new UiVec2(center.X, center.Y - size), new UiVec2(center.X, center.Y + size * 0.4f), width, ink);
                painter.DrawChevron(new UiVec2(center.X, center.Y + size * 0.25f), size * 1.2f, UiDirection.Down, width, ink);
                break;
            // Any unlisted icon, including None, is drawn as a right arrow.
            default:
                painter.StrokeLine(
                    new UiVec2(center.X - size, center.Y), new UiVec2(center.X + size * 0.9f, center.Y), width, ink);
                painter.DrawChevron(new UiVec2(center.X + size * 0.55f, center.Y), size * 1.3f, UiDirection.Right, width, ink);
                break;
        }
    }
}
