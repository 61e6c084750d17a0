using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A single keycap as its own element, for building a composite hint out of parts. A single static hint is better
/// served by <see cref="KeyHintBar"/>, which adds the row's even spacing.</summary>
/// <remarks>Non-interactive (<see cref="UiElement.IsHitTestVisible"/> is forced off) so this decoration never swallows clicks
/// on whatever its bounds cover.</remarks>
public class KeyCapLabel : UiElement
{
  public float TextSize { get; set; } = 12;

  public KeyCapLabel(UiTheme theme, string key, KeyCapStyle style = KeyCapStyle.Header)
  {
    ArgumentNullException.ThrowIfNull(theme);
    this.Theme = theme;
    this.Key = key ?? string.Empty;
    this.Style = style;
    // Set after the fields so the element never takes pointer input.
    this.IsHitTestVisible = false;
  }

  public UiTheme Theme { get; }
  public string Key { get; set; }
  public KeyCapStyle Style { get; set; }

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
    KitDraw.MeasureKeyCap(context, this.Theme, this.Key, this.TextSize);

  protected override void OnDraw(UiPainter painter)
  {
    // The cap is measured again at draw time to centre it vertically; its left edge sits at the
    // bounds' left.
    var size = KitDraw.MeasureKeyCap(painter.Context, this.Theme, this.Key, this.TextSize);
    KitDraw.KeyCap(painter, this.Theme, this.Key,
      new UiVec2(this.Bounds.X, this.Bounds.Center.Y - (size.Y * 0.5f)), this.Style, this.TextSize);
  }
}
