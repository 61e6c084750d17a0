/*
 * Draws a right-anchored identity badge: a square tile holding the first letter of the upper-cased
 * name, with the name and an optional caption right-aligned to its left. The Name setter
 * normalises the text and caches the initial, so drawing only reads those fields. Measuring
 * reserves the wider of name and caption plus the tile and gap; drawing lays out leftward from the
 * bounds' right edge, fading everything with the appear animation.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>The signed-in operative: the name in caps followed by its initial in an accent-framed square tile, with an
/// optional caption below the name in the mono face.</summary>
public class OperativeBadge : Control
{
  private const float Square = 44;
  private const float Gap = 12;
  private const float NameSize = 18;
  private const float NameTracking = 0.12f;
  private const float CaptionSize = 13;
  private string _name = string.Empty;
  private string _initial = string.Empty;

  public string Caption { get; set; } = string.Empty;

  public OperativeBadge(UiTheme theme, string name) : base(theme)
  {
    this.Name = name;
  }

  public string Name
  {
    get => this._name;
    set
    {
      this._name = (value ?? string.Empty).ToUpperInvariant();
      // A null or empty name shows "?" in the tile; otherwise the first UTF-16 character, so "ADA"
      // gives "A".
      this._initial = (this._name.Length > 0) ? this._name[..1] : "?";
    }
  }

  /// <summary>
  /// The 56 is the tile's 44 plus the 12 gap, and the height is the tile's alone.
  /// </summary>
  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
    new(MathF.Max(this.Theme.Mono.MeasureWidth(this.Caption.AsSpan(), context.Px(CaptionSize)),
        UiPainter.MeasureLabel(this.Theme.Heading, this._name.AsSpan(), context.Px(NameSize), NameTracking)) + context.Px(56),
      context.Px(Square));

  protected override void OnDraw(UiPainter painter)
  {
    var context = painter.Context;
    var appear = this.Visual.Appear;
    // Focus or hover only brightens the name colour; the tile's fill and frame do not depend on
    // it.
    var lit = MathF.Max(this.Visual.Focus, this.IsPointerOver ? 1f : 0f);
    var square = context.Px(Square);
    var tile = new UiRect(this.Bounds.Right - square, this.Bounds.Center.Y - (square * 0.5f), square, square);
    painter.FillRect(tile, UiPalette.InkAt(0.5f * appear));
    painter.StrokeRect(tile, context.Px(1), UiPalette.Fade(this.Theme.Accent, appear));
    var initialSize = context.Px(19);
    var initialWidth = this.Theme.Display.MeasureWidth(this._initial.AsSpan(), initialSize);
    painter.DrawText(this.Theme.Display, this._initial.AsSpan(),
      new UiVec2(tile.Center.X - (initialWidth * 0.5f), UiRowStyle.CapsCenterY(this.Theme.Display, initialSize, tile)),
      initialSize, UiPalette.Fade(this.Theme.Accent, appear));
    var left = tile.X - context.Px(Gap);
    var captionSize = context.Px(CaptionSize);
    var nameSize = context.Px(NameSize);
    var hasCaption = this.Caption.Length > 0;
    // The name box is taken as 0.75 of its font size for cap height; with a caption the block adds
    // a 5 px gap and one mono line, and the whole block is centered vertically.
    var nameHeight = nameSize * 0.75f;
    var blockHeight = nameHeight + (hasCaption ? context.Px(5) + this.Theme.Mono.LineHeight(captionSize) : 0);
    var blockTop = this.Bounds.Center.Y - (blockHeight * 0.5f);
    var nameWidth = UiPainter.MeasureLabel(this.Theme.Heading, this._name.AsSpan(), nameSize, NameTracking);
    var nameRect = new UiRect(left - nameWidth, blockTop, nameWidth, nameHeight);
    var nameColor = Interpolate.Lerp(this.Theme.Text, this.Theme.TextBright, lit);
    painter.DrawLabel(this.Theme.Heading, this._name.AsSpan(), new UiVec2(nameRect.X, UiRowStyle.CapsCenterY(this.Theme.Heading, nameSize, nameRect)), nameSize, UiPalette.Fade(nameColor, appear), NameTracking);
    if (hasCaption)
    {
      var captionWidth = this.Theme.Mono.MeasureWidth(this.Caption.AsSpan(), captionSize);
      painter.DrawText(this.Theme.Mono, this.Caption.AsSpan(), new UiVec2(left - captionWidth, nameRect.Bottom + context.Px(5)), captionSize, UiPalette.Fade(this.Theme.TextSecondary, appear));
    }
  }
}
