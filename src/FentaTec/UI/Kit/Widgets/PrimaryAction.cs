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

    /// <inheritdoc />
    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var appear = Visual.Appear;
        var hot = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        Bgra32 ink;
        if (Theme.Large)
        {
            // Flat fill: the accent plate, or a muted one for secondary actions.
            var fill = !IsEnabled ? UiPalette.White(0.12f)
                : Secondary ? Interpolate.Lerp(UiPalette.White(0.08f), UiPalette.White(0.16f), hot)
                : Interpolate.Lerp(Theme.Accent, Theme.AccentHover, hot);
            painter.FillRect(Bounds, UiPalette.Fade(fill, appear));
            ink = !IsEnabled ? Theme.TextDisabled : Secondary ? Theme.Text : Theme.OnAccent;
        }
        else
        {
            // Outlined cut corner over a faint accent wash that warms with the highlight.
            var cut = context.Px(ClassicCut);
            painter.FillCutRect(Bounds, cut, UiCorners.BottomRight, UiPalette.Fade(Theme.Accent, (0.06f + 0.1f * hot) * appear));
            painter.StrokeCutRect(Bounds, cut, UiCorners.BottomRight, context.Px(1f),
                UiPalette.Fade(!IsEnabled ? UiPalette.White(0.12f) : Secondary ? Interpolate.Lerp(UiPalette.White(0.22f), Theme.Accent, hot) : Theme.Accent, appear));
            ink = !IsEnabled ? Theme.TextDisabled : Interpolate.Lerp(Secondary ? Theme.Text : Theme.Accent, Theme.TextBright, hot);
        }

        // Title and subtitle stack as one block of cap bands, centred vertically at the side inset.
        var left = Bounds.X + context.Px(SidePadding);
        var titleSize = context.Px(Theme.Large ? TitleSize : ClassicTitle);
        var subtitleSize = context.Px(SubtitleSize);
        var gap = Subtitle.Length > 0 ? context.Px(6f) : 0f;
        var block = titleSize * 0.75f + (Subtitle.Length > 0 ? gap + subtitleSize * 0.75f : 0f);
        var titleBand = new UiRect(Bounds.X, Bounds.Center.Y - block * 0.5f, Bounds.Width, titleSize * 0.75f);
        painter.DrawLabel(Theme.Display, Title.AsSpan(), new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Display, titleSize, titleBand)),
            titleSize, UiPalette.Fade(ink, appear), TitleTracking);
        if (Subtitle.Length > 0)
        {
            var subtitleBand = new UiRect(Bounds.X, titleBand.Bottom + gap, Bounds.Width, subtitleSize * 0.75f);
            painter.DrawLabel(Theme.Heading, Subtitle.AsSpan(), new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, subtitleSize, subtitleBand)),
                subtitleSize, UiPalette.Fade(ink, 0.72f * appear), SubtitleTracking);
        }

        // The right block ends at the side inset: the icon first, then the key cap 12 px after it.
        var right = Bounds.Right - context.Px(SidePadding);
        var icon = new UiRect(right - RightWidth(context), Bounds.Center.Y - context.Px(IconSize) * 0.5f, context.Px(IconSize), context.Px(IconSize));
        if (Icon != PrimaryActionIcon.None)
        {
            DrawIcon(painter, icon, Icon, UiPalette.Fade(ink, appear));
        }
        if (Key.Length > 0)
        {
            var cap = KitDraw.MeasureKeyCap(context, Theme, Key);
            KitDraw.KeyCap(painter, Theme, Key, new UiVec2(right - cap.X, Bounds.Center.Y - cap.Y * 0.5f),
                Theme.Large && !Secondary && IsEnabled ? KeyCapStyle.OnAccent : KeyCapStyle.Footer);
        }

        // The 30-percent progress: a breathed accent line along the bottom, its percent under the icon.
        if (!Theme.Large && _progress.Value > 0.001f)
        {
            painter.FillRect(new UiRect(Bounds.X, Bounds.Bottom - context.Px(2f), Bounds.Width * _progress.Value, context.Px(2f)),
                UiPalette.Fade(Theme.Accent, appear));
            painter.DrawLabel(Theme.Mono, Percent(_progress.Value).AsSpan(), new UiVec2(icon.X, icon.Bottom + context.Px(4f)),
                context.Px(11f), UiPalette.Fade(ink, appear), SubtitleTracking);
        }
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
