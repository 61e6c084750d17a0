/*
 * Paints a mission plate in layers: either the cropped picture under a left-to-right darkening, or
 * a hatched fallback. The caption and title go over it at the bottom left, and the mode badge goes
 * at the top left. Mode decides the accent: a white tint when there is none, otherwise the colour
 * from ModeLook. The hatched fallback uses that accent for its fade and for the large faint
 * number. DrawHatching clips to the plate and must pop the clip before returning.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// A mission's plate: its story picture, or failing that a hatched panel carrying the mission's
/// number, with the caption and title along the bottom and, when the mission has a mode, a badge
/// naming it in the top corner.
/// </summary>
internal sealed class MissionPlate : UiElement
{
    private readonly UiTheme _theme;

    public MissionPlate(UiTheme theme, string number, string caption, string title, float height)
    {
        _theme = theme;
        Number = number;
        Caption = caption.ToUpperInvariant();
        Title = title.ToUpperInvariant();
        PlateHeight = height;
    }

    public string Number { get; }

    public string Caption { get; }

    public string Title { get; }

    /// <summary>
    /// In unscaled units: layout and the hatched number size both pass it through Px.
    /// </summary>
    public float PlateHeight { get; }

    /// <summary>The mission's mode, which colours and names the badge; without one no badge is
    /// drawn.</summary>
    public string? Mode { get; set; }

    /// <summary>The mission's story picture, cropped to fill the plate.</summary>
    public MissionPicture? Picture { get; set; }

    public float TitleSize { get; set; } = 34f;

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(available.X, context.Px(PlateHeight));

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var box = Bounds;
        // Computed before either background, because both the hatching and the badge use it.
        var accent = Mode is null ? UiPalette.White(0.40f) : ModeLook.Colour(Mode);
        // A picture with zero width or height falls back to hatching. This also keeps
        // DrawPicture's aspect division away from a zero height.
        if (Picture is { } picture && picture.Width > 0 && picture.Height > 0)
        {
            DrawPicture(painter, box, picture);
        }
        else
        {
            DrawHatching(painter, box, accent);
        }
        var pad = context.Px(20f);
        var titleSize = context.Px(TitleSize);
        var captionSize = context.Px(14f);
        // The title band is 0.72 × titleSize tall and ends 16 above the bottom. With a title size
        // of 34 at unit scale, that is 24.48 tall, with its top 40.48 above the bottom.
        var titleTop = box.Bottom - context.Px(16f) - titleSize * 0.72f;
        var titleBand = new UiRect(box.X, titleTop, box.Width, titleSize * 0.72f);
        // Fitted to the plate width minus the left and right padding.
        var title = ServerRow.Fit(Title, _theme.Display, titleSize, box.Width - pad * 2f);
        painter.DrawLabel(_theme.Display, title,
            new UiVec2(box.X + pad, UiRowStyle.CapsCenterY(_theme.Display, titleSize, titleBand)), titleSize,
            _theme.Text, 0.03f);
        // The caption band is 0.72 × 14 tall and sits 6 above the title band.
        var captionBand = new UiRect(
            box.X, titleTop - context.Px(6f) - captionSize * 0.72f, box.Width, captionSize * 0.72f);
        painter.DrawLabel(_theme.Heading, Caption,
            new UiVec2(box.X + pad, UiRowStyle.CapsCenterY(_theme.Heading, captionSize, captionBand)), captionSize,
            _theme.TextSecondary, 0.14f);
        if (Mode is not null)
        {
            var modeSize = context.Px(13f);
            var code = ModeLook.Code(Mode);
            var badgeWidth = UiPainter.MeasureLabel(_theme.Heading, code, modeSize, 0.08f) + context.Px(16f);
            var badge = new UiRect(box.X + pad, box.Y + context.Px(16f), badgeWidth, context.Px(24f));
            painter.FillRect(badge, Bgra32.FromRgba(10, 12, 13, 89), UiBlend.Over);
            painter.StrokeRect(badge, context.Px(1f), accent, UiBlend.Over);
            painter.DrawLabel(_theme.Heading, code,
                new UiVec2(badge.X + context.Px(8f), UiRowStyle.CapsCenterY(_theme.Heading, modeSize, badge)),
                modeSize, accent, 0.08f);
        }
    }

    /// <summary>
    /// Crops the picture to the plate's aspect by centring a normalised source rectangle, then
    /// shades it with a horizontal ink gradient.
    /// </summary>
    private static void DrawPicture(UiPainter painter, UiRect box, MissionPicture picture)
    {
        // Max(1, height) keeps a zero-height plate from dividing by zero.
        var plate = box.Width / MathF.Max(1f, box.Height);
        var natural = (float)picture.Width / picture.Height;
        // A wider picture keeps full height and trims its sides. For example, a 2:1 picture on a
        // square plate gives a source width of 0.5 starting at x 0.25. A taller picture trims top
        // and bottom in the same way.
        var source = natural > plate
            ? new UiRect((1f - plate / natural) / 2f, 0f, plate / natural, 1f)
            : new UiRect(0f, (1f - natural / plate) / 2f, 1f, natural / plate);
        painter.DrawSprite(picture.Image, box, source, Bgra32.FromRgb(255, 255, 255), UiBlend.Over);
        Span<UiGradientStop> stops =
        [
            new(0f, UiPalette.InkAt(0.10f)),
            new(0.3f, UiPalette.InkAt(0.10f)),
            new(1f, UiPalette.InkAt(0.92f)),
        ];
        // The ink holds at 0.10 over the left 30%, then rises to 0.92 at the right edge.
        painter.FillGradient(box, stops, UiGradientDirection.Right, UiBlend.Over);
    }

    private void DrawHatching(UiPainter painter, UiRect box, Bgra32 colour)
    {
        var context = painter.Context;
        painter.FillRect(box, Bgra32.FromRgba(30, 30, 27, 235), UiBlend.Over);
        // The diagonal strokes run past the plate edges, so the clip trims them. It stays pushed
        // until PopClip at the end.
        painter.PushClip(box);
        var step = context.Px(20f);
        var stroke = Bgra32.FromRgba(48, 47, 42, 200);
        // Diagonal hatching across the plate, each stroke rising one plate height over one plate
        // height of run.
        for (var x = box.X - box.Height; x < box.Right; x += step)
        {
            painter.StrokeLine(new UiVec2(x, box.Bottom), new UiVec2(x + box.Height, box.Y), context.Px(7f),
                stroke);
        }
        Span<UiGradientStop> fade =
        [
            new(0f, colour.WithAlpha(0)),
            new(1f, colour.WithAlpha((byte)(Mode is null ? 0 : 46))),
        ];
        painter.FillGradient(box, fade, UiGradientDirection.Right, UiBlend.Over);
        Span<UiGradientStop> darkening =
        [
            new(0f, UiPalette.InkAt(0.62f)),
            new(0.7f, UiPalette.InkAt(0f)),
        ];
        // Darkens the top at 0.62 ink, fading to none at 70% of the height.
        painter.FillGradient(box, darkening, UiGradientDirection.Down, UiBlend.Over);
        if (Number.Length > 0)
        {
            // The number is 0.86 of the plate height, right-aligned 16 in and centred vertically
            // by its line height. Its alpha is 22 without a mode and 44 with one.
            var numberSize = context.Px(PlateHeight * 0.86f);
            var width = _theme.Display.MeasureWidth(Number, numberSize);
            painter.DrawText(_theme.Display, Number,
                new UiVec2(box.Right - width - context.Px(16f),
                    box.Y + (box.Height - _theme.Display.LineHeight(numberSize)) / 2f),
                numberSize, colour.WithAlpha((byte)(Mode is null ? 22 : 44)), UiBlend.Over);
        }
        painter.PopClip();
    }
}
