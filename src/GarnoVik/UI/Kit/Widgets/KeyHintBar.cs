/*
 * Lays out a right-aligned row of key-cap and label pairs for footer hints. SetHints replaces the
 * hints and fills a parallel list of uppercased labels, so neither measuring nor drawing converts
 * text per frame. HintWidth gives each pair's width, and MeasureContent and OnDraw both step
 * through the pairs with the same widths and 32-unit gaps, so the drawn row ends at the right
 * edge.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;
namespace GarnoVik.UI.Kit.Widgets;
public readonly record struct KeyHint(string Key, string Label);
public class KeyHintBar : UiElement
{
    /// <summary>
    /// Both lists always have the same count, and _labels[i] is the uppercase form of
    /// _hints[i].Label.
    /// </summary>
    private readonly List<KeyHint> _hints = [];
    private readonly List<string> _labels = [];
    public KeyHintBar(UiTheme theme) {
        ArgumentNullException.ThrowIfNull(theme);

        Theme = theme;
    }
    public UiTheme Theme {
        get;
    }
    public IReadOnlyList<KeyHint> Hints => _hints;
    public void SetHints(IEnumerable<KeyHint> hints) {
        ArgumentNullException.ThrowIfNull(hints);

        _hints.Clear();
        _labels.Clear();
        foreach (var hint in hints) {
            _hints.Add(hint);
            _labels.Add(hint.Label.ToUpperInvariant());
        }
    }
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) {
        var width = 0f;
        for (var index = 0; index < _hints.Count; index++) {
            // The gap is added only before the second and later pairs, so three pairs of widths a,
            // b and c measure a + b + c + 64 units.
            width += HintWidth(context, index) + (index > 0 ? context.Px(32f) : 0f);
        }
        // The height comes from a sample cap, so it stays the same even when the bar is empty.
        var sample = KitDraw.MeasureKeyCap(context, Theme, "W", 11f);
        return new UiVec2(width, sample.Y);
    }
    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        // The row's total width is measured again here so that the first cap starts exactly that
        // far left of Bounds.Right.
        var width = MeasureContent(context, Bounds.Size).X;
        var cursor = Bounds.Right - width;
        var labelSize = context.Px(16f);
        for (var index = 0; index < _hints.Count; index++) {
            var capSize = KitDraw.MeasureKeyCap(context, Theme, _hints[index].Key, 11f);
            var capRect = KitDraw.KeyCap(painter, Theme, _hints[index].Key, new UiVec2(cursor, Bounds.Y + (Bounds.Height - capSize.Y) * 0.5f), KeyCapStyle.Footer, 11f);
            painter.DrawLabel(Theme.Heading, _labels[index].AsSpan(), new UiVec2(capRect.Right + context.Px(10f), UiRowStyle.CapsCenterY(Theme.Heading, labelSize, Bounds)),
                labelSize, UiPalette.TextTertiary, 0.16f);
            // The cursor advances with the same pair width plus gap that MeasureContent summed.
            cursor += HintWidth(context, index) + context.Px(32f);
        }
    }
    /// <summary>
    /// The width is the footer cap width, plus 10 units, plus the label measured at size 16 with
    /// 0.16 tracking, matching the offsets OnDraw uses.
    /// </summary>
    private float HintWidth(LayoutContext context, int index) =>
        KitDraw.MeasureKeyCap(context, Theme, _hints[index].Key, 11f).X + context.Px(10f)
        + UiPainter.MeasureLabel(Theme.Heading, _labels[index].AsSpan(), context.Px(16f), 0.16f);
}
