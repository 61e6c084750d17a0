using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A clickable command with a caption, drawn in one of several accent styles
/// (<see cref="ButtonAccent"/>), with optional leading and trailing glyphs, a
/// trailing key hint and a second caption line.
/// </summary>
public class Button : Control
{
    private string? _shownSource;
    private const float SubtitleSize = 10f;
    private const float GlyphGap = 10f;
    private string _shown = string.Empty;

    /// <summary>
    /// Space around the caption; the button sizes to text plus this.
    /// </summary>
    public Thickness Padding { get; set; } = new Thickness(24f, 12f);

    /// <summary>
    /// Whether the caption is up-cased in display (&quot;Continue&quot;
    /// renders &quot;CONTINUE&quot;). Display only - the string keeps what
    /// the caller wrote. On by default.
    /// </summary>
    public bool Uppercase { get; set; } = true;

    /// <summary>
    /// Extra spacing between glyphs. Left negative (the default), the button
    /// spaces at the theme's <see cref="UiTheme.LabelTracking"/>.
    /// </summary>
    public float Tracking { get; set; } = -1f;

    /// <summary>
    /// A trailing key caption drawn in a holder after the caption, in the mono
    /// face. Empty draws none.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Size of the caption's leading/trailing glyphs, in pixels.
    /// </summary>
    public float GlyphSize { get; set; } = 21f;

    /// <summary>
    /// A second caption drawn beneath <see cref="Text"/> at 10px, in the mono
    /// face. Empty draws a single centred line.
    /// </summary>
    public string SubCaption { get; set; } = string.Empty;

    /// <summary>Creates a button; <paramref name="text"/> shows, up-cased if asked.</summary>
    public Button(UiTheme theme, string text) : base(theme)
    {
        Text = text ?? string.Empty;
    }

    /// <summary>The caption as a host wrote it.</summary>
    public string Text { get; set; }

    /// <summary>
    /// Caption size in pixels; zero or less inherits the theme's label size.
    /// </summary>
    public float TextSize { get; set; }

    /// <summary>
    /// The face drawn through, or null for the theme's heading face.
    /// </summary>
    public UiFont? Font { get; set; }

    /// <summary>
    /// Whether the row is the selected one: it draws highlighted, and an
    /// underline-style button draws its accent rule beneath the text.
    /// </summary>
    public bool Selected { get; set; }

    /// <summary>
    /// The visual style the button draws in.
    /// </summary>
    public ButtonAccent Accent { get; set; }

    /// <summary>
    /// Whether a <see cref="Selected"/> underline-style button draws its
    /// accent rule.
    /// </summary>
    protected virtual bool DrawsSelectedUnderline => true;

    /// <summary>Size of the cut corner of the plate styles, in design pixels.</summary>
    public float CutCorner { get; set; }

    /// <summary>The face drawn through, never null.</summary>
    protected UiFont Face => Font ?? Theme.Heading;

    /// <summary>
    /// Draws a glyph of <see cref="GlyphSize"/> at the caption's leading edge.
    /// The callback receives the painter, the glyph's centre, its size and the
    /// caption colour, with the press offset already applied.
    /// </summary>
    public Action<UiPainter, UiVec2, float, Bgra32>? LeadingGlyph { get; set; }

    /// <summary>See <see cref="LeadingGlyph"/>; drawn at the caption's trailing edge.</summary>
    public Action<UiPainter, UiVec2, float, Bgra32>? TrailingGlyph { get; set; }

    /// <summary>
    /// The caption's size - the theme's own label size until one is asked for.
    /// </summary>
    protected float CaptionSize => TextSize > 0f ? TextSize : Theme.LabelTextSize;

    /// <summary>
    /// A negative Tracking falls back to the theme's tracking; zero is an explicit value and is
    /// kept.
    /// </summary>
    protected float CaptionTracking => Tracking >= 0f ? Tracking : Theme.LabelTracking;

    /// <summary>Focus and hover folded into one value for a row's tints.</summary>
    protected float Highlight => MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);

    /// <summary>Up-cased when asked, the one caption both size and draw read.</summary>
    protected string ShownText
    {
        get
        {
            // The up-cased copy is cached per string instance; a new Text reference rebuilds it.
            // Changing Uppercase alone does not refresh the cache until Text is reassigned.
            if (!ReferenceEquals(_shownSource, Text))
            {
                _shownSource = Text;
                _shown = Uppercase ? Text.ToUpperInvariant() : Text;
            }
            return _shown;
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        float captionSize = context.Px(CaptionSize);
        // Width sums caption, key holder and glyphs in the same way DrawCaption lays them out, so
        // the two must change together.
        float width = UiPainter.MeasureLabel(Face, ShownText.AsSpan(), captionSize, CaptionTracking)
                      + KeyWidth(context) + GlyphsWidth(context);
        float height = Face.LineHeight(captionSize);
        if (SubCaption.Length > 0)
        {
            float subSize = context.Px(SubtitleSize);
            width = MathF.Max(width, UiPainter.MeasureLabel(Theme.Mono, SubCaption.AsSpan(), subSize, 0.04f));
            // With a second line the height is the caption's cap band (0.75 of its size) plus a
            // 6px gap plus the mono line, the same block DrawCaption centres.
            height = (captionSize * 0.75f) + context.Px(6f) + Theme.Mono.LineHeight(subSize);
        }
        Thickness padding = context.Px(Padding);
        return new UiVec2(width + padding.Horizontal, height + padding.Vertical);
    }

    protected override void OnDraw(UiPainter painter)
    {
        // Emphasis is the larger of focus and hover, 0 to 1, and drives every tint blend below.
        float emphasis = Highlight;
        float appear = Visual.Appear;
        LayoutContext context = painter.Context;
        float corner = context.Px(CutCorner);
        UiRect bounds = Bounds;
        Bgra32 ink;
        switch (Accent)
        {
            case ButtonAccent.Solid:
                // An accent plate filling the bar, its bottom-right corner cut,
                // the caption in the ink taken on the plate. No border.
                Bgra32 plate = !IsEnabled
                    ? UiPalette.White(0.12f)
                    : Interpolate.Lerp(Theme.Accent, Theme.AccentHover, emphasis);
                painter.FillCutRect(bounds, corner, UiCorners.BottomRight,
                    UiPalette.Fade(plate, appear), UiBlend.AlphaBlend);
                ink = IsEnabled ? Theme.OnAccent : Theme.TextDisabled;
                break;

            case ButtonAccent.Ghost:
                // A one-pixel rule around transparency with the same cut corner;
                // the large theme adds a dark translucent wash behind it.
                bool largeGhost = Theme.Large;
                Bgra32 ghostRim = !IsEnabled
                    ? UiPalette.White(0.12f)
                    : Interpolate.Lerp(largeGhost ? UiPalette.White(0.42f) : UiPalette.GhostBorder, Theme.Accent, emphasis);
                if (largeGhost)
                {
                    painter.FillCutRect(bounds, corner, UiCorners.BottomRight,
                        UiPalette.Fade(Bgra32.FromRgba(10, 12, 13, 89), appear), UiBlend.AlphaBlend);
                }
                painter.StrokeCutRect(bounds, corner, UiCorners.BottomRight,
                    context.Px(1f), UiPalette.Fade(ghostRim, appear));
                ink = !IsEnabled ? Theme.TextDim : Interpolate.Lerp(Theme.Text, Theme.Accent, emphasis);
                break;

            case ButtonAccent.Outline:
                if (IsEnabled && emphasis > 0.001f)
                {
                    painter.FillCutRect(bounds, corner, UiCorners.BottomRight,
                        UiPalette.Fade(Theme.Accent, 0.1f * emphasis * appear), UiBlend.AlphaBlend);
                }
                painter.StrokeCutRect(bounds, corner, UiCorners.BottomRight,
                    context.Px(1f), UiPalette.Fade(IsEnabled ? Theme.Accent : UiPalette.White(0.12f), appear));
                ink = !IsEnabled ? Theme.TextDim : Interpolate.Lerp(Theme.Accent, UiPalette.AccentLight, emphasis);
                break;

            case ButtonAccent.Destructive:
                if (IsEnabled && emphasis > 0.001f)
                {
                    painter.FillCutRect(bounds, corner, UiCorners.BottomRight,
                        UiPalette.Fade(UiPalette.DestructiveWash, emphasis * appear), UiBlend.AlphaBlend);
                }
                painter.StrokeCutRect(bounds, corner, UiCorners.BottomRight,
                    context.Px(1f), UiPalette.Fade(IsEnabled ? Theme.DestructiveBorder : UiPalette.White(0.12f), appear));
                ink = IsEnabled ? Theme.Destructive : Theme.TextDim;
                break;

            case ButtonAccent.Text:
                ink = !IsEnabled
                    ? Theme.TextDisabled
                    : Interpolate.Lerp(Theme.Large ? Theme.TextSecondary : Theme.TextMuted, Theme.TextBright,
                        emphasis);
                break;

            case ButtonAccent.Link:
                ink = !IsEnabled
                    ? Theme.TextDisabled
                    : Interpolate.Lerp(Theme.Accent, UiPalette.AccentLight, emphasis);
                break;

            case ButtonAccent.Underline:
                // No box: a muted caption, brighter when selected or hovered, the
                // selected tab picked out by an accent rule beneath its text.
                float tabHighlight = MathF.Max(emphasis, Selected ? 1f : 0f);
                ink = !IsEnabled
                    ? Theme.TextDisabled
                    : Interpolate.Lerp(Theme.Large ? Theme.TextSecondary : Theme.TextMuted, Theme.TextBright,
                        tabHighlight);
                if (Selected && DrawsSelectedUnderline)
                {
                    // The rule spans the text area only: inset by the left padding on both sides,
                    // never below zero width.
                    float inset = context.Px(Padding.Left);
                    float rule = context.Px(2f);
                    painter.FillRect(new UiRect(bounds.X + inset, bounds.Bottom - rule,
                        MathF.Max(0f, bounds.Width - (inset * 2f)), rule), UiPalette.Fade(Theme.Accent, appear),
                        UiBlend.AlphaBlend);
                }
                break;

            default:
                // A list row: a tinted fill with an accent bar at its left edge
                // while highlighted or selected.
                float row = MathF.Max(emphasis, Selected ? 1f : 0f);
                // Skipped when effectively unhighlighted so no invisible fills are drawn.
                if (row > 0.001f)
                {
                    painter.FillRect(bounds, UiPalette.Fade(Selected ? Theme.Selection : Theme.FocusFill, row * appear),
                        UiBlend.AlphaBlend);
                    painter.FillRect(new UiRect(bounds.X, bounds.Y, context.Px(3f), bounds.Height),
                        UiPalette.Fade(Theme.Accent, row * appear), UiBlend.AlphaBlend);
                }
                ink = !IsEnabled
                    ? Theme.TextDisabled
                    : Interpolate.Lerp(Theme.TextSecondary, Theme.TextBright, row);
                break;
        }

        DrawCaption(painter, ink, appear);
    }

    /// <summary>
    /// The caption, its glyphs and the trailing key, pressed 1px with the
    /// press state.
    /// </summary>
    protected void DrawCaption(UiPainter painter, Bgra32 color, float appear)
    {
        ArgumentNullException.ThrowIfNull(painter);
        LayoutContext context = painter.Context;
        float captionSize = context.Px(CaptionSize);
        Thickness padding = context.Px(Padding);
        // Pressing moves the whole caption block down by up to 1px, scaled by the press animation.
        float pressOffset = context.Px(1f) * Visual.Press;
        // The band the caption line centres in: the whole row, or the cap band above a second line.
        UiRect captionBand = Bounds;
        if (SubCaption.Length > 0)
        {
            // The caption and the second line form one block centred
            // vertically in the row, both left-aligned at the padding.
            float subSize = context.Px(SubtitleSize);
            float blockHeight = (captionSize * 0.75f) + context.Px(6f) + Theme.Mono.LineHeight(subSize);
            float blockTop = Bounds.Y + ((Bounds.Height - blockHeight) * 0.5f) + pressOffset;
            captionBand = new UiRect(Bounds.X, blockTop - pressOffset, Bounds.Width, captionSize * 0.75f);
            painter.DrawLabel(Theme.Mono, SubCaption.AsSpan(),
                new UiVec2(Bounds.X + padding.Left, blockTop + (captionSize * 0.75f) + context.Px(6f)),
                subSize, UiPalette.Fade(Theme.TextMuted, appear), 0.04f);
        }
        // An empty caption is not measured, so glyphs and the key pack together without a caption
        // gap.
        float width = ShownText.Length == 0 ? 0f :
            UiPainter.MeasureLabel(Face, ShownText.AsSpan(), captionSize, CaptionTracking);
        float total = width + KeyWidth(context) + GlyphsWidth(context);

        // These styles, and any caption with a second line, sit at the left padding; the others
        // centre their captions.
        float left = Accent is ButtonAccent.Solid or ButtonAccent.Link || SubCaption.Length > 0
            ? Bounds.X + padding.Left
            : Bounds.X + ((Bounds.Width - total) * 0.5f);
        float y = UiRowStyle.CapsCenterY(Face, captionSize, captionBand) + pressOffset;
        Bgra32 ink = UiPalette.Fade(color, appear);
        float glyph = context.Px(GlyphSize);
        float gap = context.Px(GlyphGap);

        if (LeadingGlyph is { } leading)
        {
            leading(painter, new UiVec2(left + (glyph * 0.5f), captionBand.Center.Y + pressOffset), glyph, ink);
            // The gap after the leading glyph is added only when a caption follows it.
            left += glyph + (width > 0f ? gap : 0f);
        }

        UiVec2 drawn = width > 0f
            ? painter.DrawLabel(Face, ShownText.AsSpan(), new UiVec2(left, y), captionSize, ink, CaptionTracking)
            : new UiVec2(left, y);

        float right = drawn.X;
        if (TrailingGlyph is { } trailing)
        {
            // The trailing gap is added only when something (caption or leading glyph) precedes
            // it, mirroring GlyphsWidth.
            right += width > 0f || LeadingGlyph != null ? gap : 0f;
            trailing(painter, new UiVec2(right + (glyph * 0.5f), captionBand.Center.Y + pressOffset), glyph, ink);
            right += glyph;
        }

        if (Key.Length == 0) { return; }

        float keySize = context.Px(KeySize);
        // No gap before the key when nothing precedes it, matching KeyWidth so measured and drawn
        // widths agree.
        float keyGap = HasLead ? context.Px(KeyGap) : 0f;
        if (Theme.Large)
        {
            // A boxed key holder: a translucent fill, a one-pixel rule and a
            // heavier base, at least 26px wide, the lettering centred.
            bool onPlate = Accent == ButtonAccent.Solid;
            Bgra32 holder = UiPalette.Fade(onPlate ? UiPalette.InkAt(0.55f) : UiPalette.White(0.38f), appear);
            float capWidth = Theme.Mono.MeasureWidth(Key.AsSpan(), keySize);
            // Holder is at least 26px wide, else the cap width plus 6px each side; a 10px key gets
            // a 26px holder, a 20px key 32px.
            float holderWidth = MathF.Max(context.Px(26f), capWidth + context.Px(12f));
            float holderHeight = context.Px(24f);
            UiRect holderBounds = new UiRect(right + keyGap, captionBand.Center.Y - (holderHeight * 0.5f) + pressOffset,
                holderWidth, holderHeight);
            painter.FillRect(holderBounds, UiPalette.Fade(onPlate ? UiPalette.InkAt(0.08f) : UiPalette.White(0.07f), appear),
                UiBlend.AlphaBlend);
            painter.StrokeRect(holderBounds, context.Px(1f), holder, UiBlend.AlphaBlend);
            painter.FillRect(new UiRect(holderBounds.X, holderBounds.Bottom - context.Px(2f), holderBounds.Width,
                context.Px(2f)), holder, UiBlend.AlphaBlend);
            painter.DrawText(Theme.Mono, Key.AsSpan(),
                new UiVec2(holderBounds.X + ((holderBounds.Width - capWidth) * 0.5f),
                    UiRowStyle.CenterY(Theme.Mono, keySize, holderBounds) - context.Px(0.5f)),
                keySize, UiPalette.Fade(onPlate ? Theme.OnAccent : Theme.Text, appear), UiBlend.AlphaBlend);
            return;
        }
        // The small holder is the key text plus 4px each side, the text drawn at the 4px inset.
        float keyWidth = Theme.Mono.MeasureWidth(Key.AsSpan(), keySize) + context.Px(8f);
        float holderHeightSmall = Theme.Mono.LineHeight(keySize) + context.Px(2f);
        UiRect small = new UiRect(right + keyGap,
            captionBand.Center.Y - (holderHeightSmall * 0.5f) + pressOffset, keyWidth, holderHeightSmall);
        painter.StrokeRect(small, context.Px(1f), ink, UiBlend.AlphaBlend);
        painter.DrawText(Theme.Mono, Key.AsSpan(),
            new UiVec2(small.X + context.Px(4f), UiRowStyle.CenterY(Theme.Mono, keySize, small)),
            keySize, ink, UiBlend.AlphaBlend);
    }

    private float KeySize => Theme.Large ? 12f : 11f;

    private float KeyGap => Theme.Large ? 10f : 16f;

    /// <summary>
    /// HasLead decides whether a key gap is needed; both measure and draw read it.
    /// </summary>
    private bool HasLead => ShownText.Length > 0 || LeadingGlyph != null || TrailingGlyph != null;

    private float KeyWidth(LayoutContext context)
    {
        if (Key.Length == 0) { return 0f; }
        float keySize = context.Px(KeySize);
        float capWidth = Theme.Mono.MeasureWidth(Key.AsSpan(), keySize);
        return (HasLead ? context.Px(KeyGap) : 0f)
               + (Theme.Large ? MathF.Max(context.Px(26f), capWidth + context.Px(12f)) : capWidth + context.Px(8f));
    }

    private float GlyphsWidth(LayoutContext context)
    {
        float glyph = context.Px(GlyphSize);
        float gap = context.Px(GlyphGap);
        float width = 0f;
        // Each glyph adds its size plus a gap only when something sits beside it, the same rules
        // DrawCaption uses.
        if (LeadingGlyph != null) { width += glyph + (ShownText.Length > 0 ? gap : 0f); }
        if (TrailingGlyph != null) { width += glyph + (ShownText.Length > 0 || LeadingGlyph != null ? gap : 0f); }
        return width;
    }
}
