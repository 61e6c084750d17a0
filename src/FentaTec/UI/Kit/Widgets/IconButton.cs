using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A focusable, clickable square holding a vector <see cref="KitIcon"/>, optionally with a caption beneath it.
/// Focus or hover lights it up according to its <see cref="Style"/>, and a disabled one draws a dim icon;
/// <see cref="Size"/> is in device pixels before DPI scaling.</summary>
public class IconButton : Control
{
  public UiVec2 Size { get; set; } = new(46, 36);
  private string _caption = string.Empty;

  public IconButton(UiTheme theme, KitIcon icon, string caption = "") : base(theme)
  {
    this.Icon = icon;
    this.Caption = caption;
  }

  public KitIcon Icon { get; set; }

  /// <summary>An optional caption drawn beneath the icon in all caps; an icon alone leaves this empty.</summary>
  public string Caption
  {
    get => this._caption;
    // Null becomes empty, so an empty caption is what selects the icon-only layout.
    set => this._caption = (value ?? string.Empty).ToUpperInvariant();
  }

  public IconButtonStyle Style { get; set; }

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => new(context.Px(this.Size.X), context.Px(this.Size.Y));

  protected override void OnDraw(UiPainter painter)
  {
    var context = painter.Context;
    var appear = this.Visual.Appear;
    // Pointer hover counts as full highlight, while keyboard focus follows its animated value.
    var lit = MathF.Max(this.Visual.Focus, this.IsPointerOver ? 1f : 0f);

    Bgra32 tint;
    switch (this.Style)
    {
      case IconButtonStyle.ChromeClose:
        // A red fill that fades in with the hover, the classic Windows close button.
        if (lit > 0.001f)
        {
          // Alpha scales with both highlight and appearance, so the fill fades in and out with the
          // control.
          painter.FillRect(this.Bounds, Bgra32.FromRgba(196, 55, 42, (byte)(255 * lit * appear)));
        }

        tint = Interpolate.Lerp(this.Theme.TextMuted, this.Theme.TextBright, lit);
        break;

      case IconButtonStyle.Tile:
        KitDraw.Glass(painter, this.Theme, this.Bounds, UiPalette.Ink.WithAlpha(0x8C), radius: 14,
          border: Interpolate.Lerp(UiPalette.White(0.12f), this.Theme.Accent, lit));
        tint = Interpolate.Lerp(this.Theme.Text, this.Theme.Accent, lit);
        break;

      default:
        if (lit > 0.001f)
        {
          painter.FillRect(this.Bounds, UiPalette.White(0.06f * lit * appear));
        }

        tint = Interpolate.Lerp(this.Theme.TextMuted, this.Theme.TextBright, lit);
        break;
    }

    // Disabled overrides the style tint, and every tint is faded by appearance.
    tint = UiPalette.Fade(this.IsEnabled ? tint : this.Theme.TextDisabled, appear);

    if (this.Caption.Length == 0)
    {
      // The icon alone is drawn 20 px in a tile and 11 px otherwise.
      KitIcons.Draw(painter, this.Icon, this.Bounds.Center, context.Px(this.Style == IconButtonStyle.Tile ? 20 : 11), tint);
      return;
    }

    // The icon and its caption centered together in the bounds as one column.
    var iconSize = context.Px(20);
    var captionSize = context.Px(16);
    var gap = context.Px(8);
    // The caption is counted as 0.7 of its size, roughly its cap height, so icon, gap and caps
    // centre as one column.
    var block = iconSize + gap + (captionSize * 0.7f);
    var blockTop = this.Bounds.Center.Y - (block * 0.5f);
    KitIcons.Draw(painter, this.Icon, new UiVec2(this.Bounds.Center.X, blockTop + (iconSize * 0.5f)), iconSize, tint);
    var captionWidth = UiPainter.MeasureLabel(this.Theme.Heading, this.Caption.AsSpan(), captionSize, 0.18f);
    var captionRect = new UiRect(this.Bounds.X, blockTop + iconSize + gap, this.Bounds.Width, captionSize * 0.7f);
    painter.DrawLabel(this.Theme.Heading, this.Caption.AsSpan(), new UiVec2(this.Bounds.Center.X - (captionWidth * 0.5f), UiRowStyle.CapsCenterY(this.Theme.Heading, captionSize, captionRect)), captionSize, tint, 0.18f);
  }
}
