using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>The screen keymap as one right-aligned line: each hint's keycaps (several for an alternative binding), then its
/// upper-case caption, each pair tight and pairs spread through a wide gap. A fixed caption size per bar keeps the pairs
/// in line.</summary>
public class KeyHintBar : UiElement
{
  private const float HintGap = 32;
  private const float CapGap = 4;
  private const float LabelGap = 10;
  private const float LabelSize = 15;
  private const float LabelTracking = 0.12f;

  private readonly List<KeyHint> _hints = [];
  private readonly List<string> _labels = [];

  public KeyHintBar(UiTheme theme)
  {
    ArgumentNullException.ThrowIfNull(theme);
    this.Theme = theme;
  }

  public UiTheme Theme { get; }

  /// <summary>The current hints, available for a test or host to inspect.</summary>
  public IReadOnlyList<KeyHint> Hints => this._hints;

  /// <summary>Replaces the hints; null-rejecting.</summary>
  public void SetHints(IEnumerable<KeyHint> hints)
  {
    ArgumentNullException.ThrowIfNull(hints);
    this._hints.Clear();
    this._labels.Clear();
    foreach (var hint in hints)
    {
      this._hints.Add(hint);
      // Labels are upper-cased once here so measuring and drawing share the same cached text.
      this._labels.Add(hint.Label.ToUpperInvariant());
    }
  }

  protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
  {
    var width = 0f;
    for (var i = 0; i < this._hints.Count; i++)
    {
      // The hint gap only goes between hints, so n hints add n minus one gaps.
      width += this.HintWidth(context, i) + ((i > 0) ? context.Px(HintGap) : 0);
    }

    // The height is one cap's height; a text size of 0 is passed here and in drawing alike so both
    // measure the same cap.
    return new UiVec2(width, KitDraw.MeasureKeyCap(context, this.Theme, "W", 0).Y);
  }

  protected override void OnDraw(UiPainter painter)
  {
    var context = painter.Context;
    // The content is measured against the right edge, so the line is right-aligned and any extra
    // width lies to the left.
    var left = this.Bounds.Right - this.MeasureContent(context, this.Bounds.Size).X;
    var captionSize = context.Px(LabelSize);
    for (var i = 0; i < this._hints.Count; i++)
    {
      var x = left;
      foreach (var cap in this.Keys(i))
      {
        // Each cap returns its rectangle; the next cap starts a cap gap past its right edge.
        x = KitDraw.KeyCap(painter, this.Theme, cap, new UiVec2(x, this.Bounds.Y + ((this.Bounds.Height - KitDraw.MeasureKeyCap(context, this.Theme, cap, 0).Y) * 0.5f)), KeyCapStyle.Footer, 0).Right + context.Px(CapGap);
      }

      // The trailing cap gap is taken back before adding the label gap, matching HintWidth.
      painter.DrawLabel(this.Theme.Heading, this._labels[i].AsSpan(), new UiVec2((x - context.Px(CapGap)) + context.Px(LabelGap), UiRowStyle.CapsCenterY(this.Theme.Heading, captionSize, this.Bounds)), captionSize, this.Theme.TextSecondary, LabelTracking);
      left += this.HintWidth(context, i) + context.Px(HintGap);
    }
  }

  /// <summary>
  /// Multiple spaces give no empty caps; a key of only spaces draws no cap but keeps its label.
  /// </summary>
  private string[] Keys(int index) => this._hints[index].Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);

  private float HintWidth(LayoutContext context, int index)
  {
    var width = 0f;
    var keys = this.Keys(index);
    for (var i = 0; i < keys.Length; i++)
    {
      width += KitDraw.MeasureKeyCap(context, this.Theme, keys[i], 0).X + ((i > 0) ? context.Px(CapGap) : 0);
    }

    return width + context.Px(LabelGap) + UiPainter.MeasureLabel(this.Theme.Heading, this._labels[index].AsSpan(), context.Px(LabelSize), LabelTracking);
  }
}

/// <summary>One screen keymap entry. <paramref name="Key"/> may hold alternatives separated by a space: each is its own cap,
/// tight beside the others.</summary>
public readonly record struct KeyHint(string Key, string Label);
