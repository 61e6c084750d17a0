using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>The header navigation tab: a large caption, an optional underline under the selected one, and an optional
/// numeric badge in a separate accent-coloured tile after the label.</summary>
public class HeaderTab : Button
{
  /// <summary>The default per tab badge fill. <c>Null</c> means the theme accent.</summary>
  public Bgra32? BadgeColor { get; set; }

  /// <summary>
  /// Zero or negative hides the badge entirely; layout and drawing then match the plain button.
  /// </summary>
  public int Badge { get; set; }
  public bool ShowsUnderline { get; set; } = true;

  public HeaderTab(UiTheme theme, string text) : base(theme, text)
  {
    Accent = ButtonAccent.Selection;
    if (theme.Large)
    {
      Padding = new Thickness(20, 0);
      TextSize = 18;
      Tracking = 0.14f;
    }
    else
    {
      Padding = new Thickness(22, 0);
      TextSize = 21;
    }
  }

  protected override bool DrawsSelectedUnderline => this.ShowsUnderline;

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
  {
    // The badge adds an 8 px gap plus its tile width to the measured width, so the tab grows to
    // fit both.
    var base_ = base.MeasureContent(context, available);
    return this.Badge <= 0
      ? base_
      : new UiVec2(base_.X + context.Px(8) + this.BadgeWidth(context), base_.Y);
  }

  protected override void OnDraw(UiPainter painter)
  {
    var context = painter.Context;
    var appear = this.Visual.Appear;
    var lit = MathF.Max(this.Highlight, this.Selected ? 1f : 0f);
    // Without a badge the base button draws caption and underline itself, so the custom path below
    // is skipped.
    if (this.Badge <= 0)
    {
      base.OnDraw(painter);
      return;
    }

    // The selection underline spans the tab inset by its horizontal padding on both sides.
    if (this.Selected && this.ShowsUnderline)
    {
      var underlinePadX = context.Px(this.Padding.Left);
      var underlinePadY = context.Px(2);
      painter.FillRect(
        new UiRect(this.Bounds.X + underlinePadX, this.Bounds.Bottom - underlinePadY,
          MathF.Max(0, this.Bounds.Width - (underlinePadX * 2)), underlinePadY),
        UiPalette.Fade(this.Theme.Accent, appear));
    }

    // The caption is shifted left by half the gap plus badge width, so label and badge together stay centered.
    var tileW = this.BadgeWidth(context);
    var badgeGap = context.Px(8) + tileW;
    var captionShift = badgeGap * 0.5f;
    // The translate is popped right after the caption, so the badge tile is placed in untranslated
    // coordinates and subtracts the shift itself.
    painter.PushTransform(UiTransform.Translate(-captionShift, 0));
    this.DrawCaption(
      painter,
      this.IsEnabled
        ? Interpolate.Lerp(this.Theme.Large ? this.Theme.TextSecondary : this.Theme.TextMuted, this.Theme.TextBright, lit)
        : this.Theme.TextDisabled,
      appear);
    painter.PopTransform();

    var labelSize = UiPainter.MeasureLabel(this.Face, this.ShownText.AsSpan(), context.Px(this.CaptionSize), this.CaptionTracking);
    var tileH = context.Px(18);
    // The tile starts 8 px right of the shifted caption's right edge, half the label width past
    // the shifted center.
    var tileX = (this.Bounds.Center.X - captionShift) + (labelSize * 0.5f) + context.Px(8);
    var tile = new UiRect(tileX, this.Bounds.Center.Y - (tileH * 0.5f), tileW, tileH);
    painter.FillRect(tile, UiPalette.Fade(this.BadgeColor ?? this.Theme.Accent, this.Visual.Appear));

    // Invariant culture keeps the digits free of locale grouping, and this text must match what
    // BadgeWidth measures.
    var badgeText = this.Badge.ToString(CultureInfo.InvariantCulture);
    var badgeSize = context.Px(13);
    var badgeWidth = this.Theme.Mono.MeasureWidth(badgeText.AsSpan(), badgeSize);
    painter.DrawText(this.Theme.Mono, badgeText.AsSpan(),
      new UiVec2(tile.Center.X - (badgeWidth * 0.5f), UiRowStyle.CenterY(this.Theme.Mono, badgeSize, tile)),
      badgeSize, this.Theme.OnAccent);
  }

  private float BadgeWidth(LayoutContext context)
  {
    var text = this.Badge.ToString(CultureInfo.InvariantCulture);
    // The tile is at least 20 px wide; wider counts get 5 px of padding each side, e.g. a 12 px
    // wide number gives 22 px.
    return MathF.Max(context.Px(20), this.Theme.Mono.MeasureWidth(text.AsSpan(), context.Px(13)) + context.Px(10));
  }
}
