/*
 * Draws one profile row as a self-painting control. On the left is a boxed initial; in the middle,
 * the upper-cased name sits over a difficulty-and-mission line; on the right are the unlock
 * segments, with an ACTIVE pill above them when the profile is active. All of it sits on a glass
 * backdrop with a border. The Name setter precomputes the upper-case name and the initial. The
 * meta line is rebuilt during drawing, but only when Difficulty or Mission has changed. Most
 * colours are faded by the appear animation, and focus or hover moves the border and name towards
 * their highlighted colours.
 */
using System.Numerics;
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Frontend.Screens;

/// <summary>
/// A profile on the picker: an initial, a name, the profile's difficulty and mission, and a row of
/// unlock segments on translucent dark glass. The active profile shows an ACTIVE pill.
/// </summary>
public sealed class ProfileCard : Control
{
    // The meta string formats against fields that change only on profile change.
    private string? _metaDifficulty;
    /// <summary>
    /// Null until the first draw, so that draw always builds _meta, even from two empty strings,
    /// which give " · ".
    /// </summary>
    private string? _metaMission;
    private string _name = string.Empty;
    private string _initial = "?";
    private string _meta = string.Empty;
    private string _upperName = string.Empty;

    public ProfileCard(UiTheme theme, string name) : base(theme)
    {
        Name = name;
    }

    public string Name
    {
        get => _name;
        set
        {
            // Null becomes empty. The initial is the first character upper-cased, or "?" for an
            // empty name, so "mira" gives "M" and "MIRA".
            _name = value ?? string.Empty;
            _upperName = _name.ToUpperInvariant();
            _initial = _name.Length > 0 ? _name[..1].ToUpperInvariant() : "?";
        }
    }

    public string Difficulty { get; set; } = string.Empty;

    public string Mission { get; set; } = string.Empty;

    /// <summary>The status line.</summary>
    public string Progress { get; set; } = string.Empty;

    /// <summary>Unlocked mission count.</summary>
    public int Unlocked { get; set; }

    public int Total { get; set; }

    public bool Active { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // Takes the full available width and a fixed height of 80 units scaled by Px.
        return new UiVec2(available.X, context.Px(80f));
    }

    protected override void OnDraw(UiPainter painter)
    {
        LayoutContext ctx = painter.Context;
        float appear = Visual.Appear;
        // Pointer hover counts as full focus, so a hovered card highlights the same way as a
        // focused one.
        float focus = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);

        // Active cards get a faint accent fill and a solid accent border. For other cards the
        // border blends from the theme border towards the accent as focus rises from 0 to 1.
        Bgra32 fill = Active ? UiPalette.AccentAt(0.10f) : UiPalette.Ink.WithAlpha(158);
        Bgra32 edge = Active ? Theme.Accent : Interpolate.Lerp(Theme.Border, UiPalette.AccentAt(0.45f), focus);

        painter.DrawBackdrop(Bounds, ctx.Px(Theme.GlassBlur), UiPalette.Fade(fill, appear), 1f);
        painter.StrokeRect(Bounds, ctx.Px(1f), UiPalette.Fade(edge, appear));

        // The initial in a small square.
        float square = ctx.Px(48f);
        var initialRect = new UiRect(Bounds.X + ctx.Px(20f), Bounds.Center.Y - square * 0.5f, square, square);
        painter.StrokeRect(initialRect, ctx.Px(1f), UiPalette.Fade(Active ? Theme.Accent : Theme.Border, appear));

        float initialSize = ctx.Px(22f);
        float initialWidth = Theme.Display.MeasureWidth(_initial.AsSpan(), initialSize);
        painter.DrawText(Theme.Display, _initial.AsSpan(),
            new UiVec2(initialRect.Center.X - initialWidth * 0.5f, UiRowStyle.CapsCenterY(Theme.Display, initialSize, initialRect)),
            initialSize, UiPalette.Fade(Active ? Theme.Accent : Theme.TextMuted, appear));

        // The unlock segments fix the right edge; the ACTIVE pill takes its own reservation.
        float segmentsWidth = KitDraw.SegmentsWidth(ctx, Total, 14f, 3f);
        // The right reserve is the wider of the segments and, when active, the pill. For example,
        // segments 60 units wide and a pill 70 units wide reserve 70.
        float rightReserved = segmentsWidth;
        if (Active)
        {
            float pillWidth = UiPainter.MeasureLabel(Theme.Mono, "ACTIVE".AsSpan(), ctx.Px(10f), 0.22f) + ctx.Px(16f);
            rightReserved = MathF.Max(rightReserved, pillWidth);
        }
        float right = Bounds.Right - ctx.Px(20f);

        float nameSize = ctx.Px(24f);
        float metaSize = ctx.Px(11f);
        float textX = initialRect.Right + ctx.Px(18f);
        // The name's cap height is approximated as 70% of its size. Together with the 8-unit gap
        // and the meta line height, this forms the text block that is centred vertically on the
        // card.
        float textBlock = nameSize * 0.7f + ctx.Px(8f) + Theme.Mono.LineHeight(metaSize);
        float textTop = Bounds.Center.Y - textBlock * 0.5f;

        painter.PushClip(UiRect.FromEdges(textX, Bounds.Y, right - rightReserved - ctx.Px(18f), Bounds.Bottom));

        painter.DrawLabel(Theme.Heading, _upperName.AsSpan(),
            new UiVec2(textX, UiRowStyle.CapsCenterY(Theme.Heading, nameSize, new UiRect(textX, textTop, 0f, nameSize * 0.7f))),
            nameSize, UiPalette.Fade(Interpolate.Lerp(Theme.Text, Theme.TextBright, focus), appear), tracking: 0.06f);

        // The ordinal comparisons rebuild and upper-case the meta string only when either field
        // changed since the last draw, not on every frame.
        if (!string.Equals(_metaDifficulty, Difficulty, StringComparison.Ordinal)
            || !string.Equals(_metaMission, Mission, StringComparison.Ordinal))
        {
            _metaDifficulty = Difficulty;
            _metaMission = Mission;
            _meta = $"{Difficulty} · {Mission}".ToUpperInvariant();
        }

        painter.DrawLabel(Theme.Mono, _meta.AsSpan(),
            new UiVec2(textX, textTop + nameSize * 0.7f + ctx.Px(8f)), metaSize, UiPalette.Fade(Theme.TextMuted, appear), tracking: 0.12f);

        painter.PopClip();

        // Right: the ACTIVE pill and the unlock segments, each vertically centred together.
        float pillHeight = Active ? Theme.Mono.LineHeight(ctx.Px(10f)) + ctx.Px(14f) : 0f;
        // When inactive, the pill height is zero, so groupTop sits 1.5 units above the card's
        // centre and the segments are drawn there alone.
        float groupHeight = pillHeight + ctx.Px(3f);
        float groupTop = Bounds.Center.Y - groupHeight * 0.5f;

        if (Active)
        {
            UiRect pill = KitDraw.Pill(painter, Theme, "ACTIVE", new UiVec2(right, groupTop), Theme.Accent, Theme.OnAccent);
            // When the pill is drawn, the segments start 8 units below its bottom edge.
            groupTop = pill.Bottom + ctx.Px(8f);
        }

        // Positioned at right minus their total width, so the segments end at the card's 20-unit
        // right inset.
        KitDraw.Segments(painter, new UiVec2(right - segmentsWidth, groupTop), Unlocked, Total, 14f, 3f, 3f, UiPalette.Fade(Theme.Accent, appear));
    }
}
