using System;
using System.Collections.Generic;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// The large title button at the top of a workspace tree: an accent diamond, the game's title in the
/// display face (tracked and upper-cased) with a muted mono subtitle beneath, and a dropdown
/// caret at the trailing edge — the entry that switches which game is open.
/// </summary>
public class GameSwitcher : DropdownButton
{
    private readonly Tween _caret = new(0f, 0.2f, Ease.InOutCubic);
    private string? _titleSource;
    private string _title = string.Empty;

    /// <summary>Gets or sets the subtitle beneath the title, drawn in the body mono and left empty to print nothing.</summary>
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>Gets or sets the title size in pixels.</summary>
    public float TitleSize { get; set; } = 26f;

    /// <summary>Initializes a new instance of the <see cref="GameSwitcher"/> class.</summary>
    public GameSwitcher(UiTheme theme, string title, IEnumerable<string> items)
        : base(theme, title, items)
    {
        Accent = ButtonAccent.Transparent;
        // No left padding: the diamond is placed at its own 7 px offset from the inner edge.
        Padding = new Thickness(0f, 8f, 12f, 8f);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        var pad = context.Px(Padding);
        // 26 px for the diamond lane, the text block, then 20 px for the caret, which sits 13 px
        // past the text.
        float width = context.Px(26f) + TextBlockWidth(context) + context.Px(20f);
        float height = context.Px(TitleSize)
                       + (Subtitle.Length > 0 ? context.Px(2f) + Theme.Mono.LineHeight(context.Px(11f)) : 0f);
        return new UiVec2(width + pad.Horizontal, height + pad.Vertical);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // Retargeting every frame lets the caret reverse mid-flip when the menu closes before it
        // finishes opening.
        _caret.Retarget(IsOpen ? 1f : 0f);
        _caret.Update(elapsedSeconds);
    }

    protected override void OnDraw(UiPainter painter)
    {
        var context = painter.Context;
        var pad = context.Px(Padding);
        // Hover dims the whole control to 85 percent, on top of its appear fade.
        float dim = Visual.Appear * (IsPointerOver ? 0.85f : 1f);

        var inner = Bounds.Deflate(pad);
        float x = inner.X;
        float mid = inner.Center.Y;

        // The diamond dot sits optically left of the caps.
        painter.FillDiamond(new UiVec2(x + context.Px(7f), mid),
            context.Px(Theme.Large ? 14f : 12f), UiPalette.Fade(Theme.Accent, dim));
        x += context.Px(26f);

        float titleSize = context.Px(TitleSize);
        float captionSize = context.Px(11f);
        bool hasSubtitle = Subtitle.Length > 0;
        float contentHeight = titleSize + (hasSubtitle ? context.Px(2f) + Theme.Mono.LineHeight(captionSize) : 0f);
        // The title and optional subtitle are centered as one block on the row's middle.
        float top = mid - contentHeight * 0.5f;

        var titleBounds = new UiRect(x, top, inner.Width, titleSize);
        painter.DrawLabel(Theme.Display, UpperTitle.AsSpan(),
            new UiVec2(x, UiRowStyle.CapsCenterY(Theme.Display, titleSize, titleBounds)),
            titleSize, UiPalette.Fade(Theme.Text, dim), TitleTracking);

        if (hasSubtitle)
        {
            painter.DrawLabel(Theme.Mono, Subtitle.AsSpan(),
                new UiVec2(x, top + titleSize + context.Px(2f)),
                captionSize, UiPalette.Fade(Theme.TextSecondary, dim), 0.3f);
        }

        // The caret flips from pointing down to pointing up as the menu opens.
        float caretX = x + TextBlockWidth(context) + context.Px(13f);
        float size = context.Px(8f);
        float upright = _caret.Value;
        // As upright runs 0 to 1, tipY sweeps +1 to −1, so the triangle flattens through zero
        // height at the halfway point.
        float tipY = 1f - 2f * upright; // +1 pointing down, −1 pointing up

        Span<UiVec2> caret = stackalloc UiVec2[3];
        caret[0] = new UiVec2(caretX - size * 0.5f, mid - size * 0.25f * tipY);
        caret[1] = new UiVec2(caretX + size * 0.5f, mid - size * 0.25f * tipY);
        caret[2] = new UiVec2(caretX, mid + size * 0.35f * tipY);

        // Once the tip crosses above the base the vertex order would reverse its winding; swapping
        // the two base points restores it.
        if (tipY < 0f)
        {
            (caret[0], caret[1]) = (caret[1], caret[0]); // keep the polygon wound just as it was
        }

        painter.FillPolygon(caret, UiPalette.Fade(IsOpen ? Theme.Accent : Theme.TextMuted, dim));
    }

    private float TitleTracking => Theme.Large ? 0.2f : 0.18f;

    // Upper-cased once per title string.
    private string UpperTitle
    {
        get
        {
            // A reference check, not a string compare: a new title string, even an equal one, is
            // upper-cased again; the same instance reuses the cached copy.
            if (!ReferenceEquals(_titleSource, Text))
            {
                _titleSource = Text;
                _title = Text.ToUpperInvariant();
            }
            return _title;
        }
    }

    /// <summary>
    /// The caret sits after the wider of title and subtitle, so both measure and draw go through
    /// this one width.
    /// </summary>
    private float TextBlockWidth(LayoutContext context)
    {
        float titleSize = context.Px(TitleSize);
        return MathF.Max(
            UiPainter.MeasureLabel(Theme.Display, UpperTitle.AsSpan(), titleSize, TitleTracking),
            UiPainter.MeasureLabel(Theme.Mono, Subtitle.AsSpan(), context.Px(11f), 0.3f));
    }
}
