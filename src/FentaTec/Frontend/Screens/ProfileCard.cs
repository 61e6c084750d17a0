/*
 * Draws a fixed-height profile row: a dim background, an accent tint and left bar when active, a
 * border that brightens with focus or hover, and a square frame holding the name's first letter.
 * Beside the frame is a text column with the uppercased name, a difficulty and mission line, and
 * progress segments. Setting Name precomputes the uppercase name and the initial, so drawing does
 * no string work for them. OnDraw takes one fade factor from the appear animation and applies it
 * to most colours. The text column is clipped to the row's right padding.
 */
using System;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// One profile row: a framed initial, name, difficulty and mission, progress segments,
/// and an "active" pill. Rows are fixed-height.
/// </summary>
public sealed class ProfileCard : Control
{
    private string _metaDifficulty;
    private string _metaMission;
    private string _name = string.Empty;
    private string _initial = "?";
    private string _meta = string.Empty;
    private string _upperName = string.Empty;

    public string Difficulty { get; set; } = string.Empty;
    public string Mission { get; set; } = string.Empty;
    public string Progress { get; set; } = string.Empty;

    public ProfileCard(UiTheme theme, string name) : base(theme) => Name = name;

    public string Name
    {
        get => _name;
        set
        {
            // A null name is stored as empty, and an empty name shows "?" as its initial; for
            // example, "ada" gives "ADA" and "A".
            _name = value ?? string.Empty;
            _upperName = _name.ToUpperInvariant();
            _initial = _name.Length > 0 ? _name[..1].ToUpperInvariant() : "?";
        }
    }

    public int Unlocked { get; set; }
    public int Total { get; set; }

    public bool Active { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(available.X, context.Px(ShellSizes.IsCompact(Theme) ? 76 : 96));

    protected override void OnDraw(UiPainter painter)
    {
        LayoutContext c = painter.Context;
        float a = Visual.Appear;
        // Sweep is the larger of the focus animation and hover, so hovering shows the full
        // highlight at once while focus eases in; it blends the border and name colours.
        float sweep = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);

        painter.FillRect(Bounds, UiPalette.Fade(Bgra32.FromRgba(12, 14, 15, 214), a));
        if (Active)
        {
            painter.FillRect(Bounds, UiPalette.AccentAt(0.13f * a));
            painter.FillRect(new UiRect(Bounds.X, Bounds.Y, c.Px(4), Bounds.Height), UiPalette.Fade(Theme.Accent, a));
        }
        // Active rows keep a fixed accent border whatever the hover or focus state.
        Bgra32 border = Active ? UiPalette.AccentAt(0.45f) : Interpolate.Lerp(UiPalette.White(0.12f), UiPalette.White(0.42f), sweep);
        painter.StrokeRect(Bounds, c.Px(1), UiPalette.Fade(border, a));
        // The threshold skips the focus ring once the focus animation has effectively run out.
        if (Visual.Focus > 0.001f)
            painter.StrokeRect(Bounds, c.Px(2), UiPalette.Fade(Theme.AccentHover, Visual.Focus * a));

        float px = c.Px(48);
        var portrait = new UiRect(Bounds.X + c.Px(20), Bounds.Center.Y - px * 0.5f, px, px);
        painter.StrokeRect(portrait, c.Px(1), UiPalette.Fade(Active ? Theme.Accent : Theme.Border, a));
        float portraitInitialSize = c.Px(22);
        float initialWidth = Theme.Display.MeasureWidth(_initial.AsSpan(), portraitInitialSize);
        painter.DrawText(Theme.Display, _initial.AsSpan(),
            new UiVec2(portrait.Center.X - initialWidth * 0.5f,
                UiRowStyle.CapsCenterY(Theme.Display, portraitInitialSize, portrait)), portraitInitialSize,
            UiPalette.Fade(Active ? Theme.Accent : Theme.TextMuted, a));

        float tx = Bounds.Right - c.Px(20);
        float nameSize = c.Px(24);
        float metaSize = c.Px(15);
        float bar = c.Px(3);
        float tLeft = portrait.Right + c.Px(18);
        // The name's cap height is taken as 70% of its size; with Px as identity, this is 16.8 + 8
        // + the meta line height + 6 + 3, and centring this total places the block vertically.
        float tHeight = nameSize * 0.7f + c.Px(8) + Theme.Body.LineHeight(metaSize) + c.Px(6) + bar;
        float tTop = Bounds.Center.Y - tHeight * 0.5f;

        painter.PushClip(UiRect.FromEdges(tLeft, Bounds.Y, tx, Bounds.Bottom));
        var nameRect = new UiRect(tLeft, tTop, 0, nameSize * 0.7f);
        UiVec2 nameEnd = painter.DrawLabel(Theme.Heading, _upperName.AsSpan(),
            new UiVec2(tLeft, UiRowStyle.CapsCenterY(Theme.Heading, nameSize, nameRect)),
            nameSize, UiPalette.Fade(Interpolate.Lerp(Theme.Text, Theme.TextBright, sweep), a), 0.06f);
        if (Active)
        {
            float pillWidth = UiPainter.MeasureLabel(Theme.Mono, "ACTIVE".AsSpan(), c.Px(10), 0.22f) + c.Px(16);
            // The position passed is the name's end, plus a 12-unit gap, plus the measured pill
            // width (the label at size 10 with 0.22 tracking, plus 16).
            KitDraw.Pill(painter, Theme, "ACTIVE", new UiVec2(nameEnd.X + c.Px(12) + pillWidth, tTop - c.Px(2)),
                Theme.Accent, Theme.OnAccent, 10);
        }

        // The cache fields start null, so the first draw builds the text. After that, the joined
        // string is rebuilt only when a different string instance is assigned, which avoids
        // concatenating every frame.
        if (!ReferenceEquals(_metaDifficulty, Difficulty) || !ReferenceEquals(_metaMission, Mission))
        {
            _metaDifficulty = Difficulty; _metaMission = Mission;
            _meta = Difficulty + " \u00B7 " + Mission;
        }
        float metaTop = tTop + nameSize * 0.7f + c.Px(8);
        painter.DrawText(Theme.Body,
            TextFit.ToWidth(Theme.Body, _meta, metaSize, tx - tLeft).AsSpan(),
            new UiVec2(tLeft, metaTop), metaSize, UiPalette.Fade(Theme.TextSecondary, a));

        // The segment y repeats the meta line height and 6-unit gap counted in tHeight, so the
        // block stays centred.
        KitDraw.Segments(painter, new UiVec2(tLeft, metaTop + Theme.Body.LineHeight(metaSize) + c.Px(6)),
            Unlocked, Total, 14, 3, 3, UiPalette.Fade(Theme.Accent, a));
        // Balances the PushClip above; leaving it out would clip everything drawn after this row.
        painter.PopClip();
    }
}
