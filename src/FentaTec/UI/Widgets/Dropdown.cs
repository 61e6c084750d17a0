using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A value picker, drawn as the little «⟨ value ⟩» control the design uses. Left/right — or a click on the
/// two chevrons — steps it. The <see cref="SelectionChanged"/> hook is the caller's.
/// </summary>
public class Dropdown : Control
{
    private readonly List<string> _options;
    private int _selected;
    private const float ChevronBoxUnits = 30, ValueSizeUnits = 19f, ValueMinUnits = 110f, ValueTracking = 0.12f;
    // Arranged in code: the two chevron boxes, and the value box between them — the value sits centred in it.
    private UiRect _previousRect, _nextRect, _valueRect;
    // Where the pointer is this frame.
    private UiVec2 _pointer;
    // The value box is as wide as its widest option, so the row doesn't shift as the value changes.
    private float _valueWidth, _valueWidthScale = -1f;
    private string? _shown;
    private int _shownIndex = -1;

    public Dropdown(UiTheme theme, string label, IEnumerable<string> options, int selected = 0) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(options);
        Label = label;
        _options = options.ToList();
        // An out-of-range start is clamped into the list. With no options the index stays 0, and
        // every reader must check Count before indexing.
        _selected = _options.Count > 0 ? Math.Clamp(selected, 0, _options.Count - 1) : 0;
    }

    /// <summary>Raised whenever the value changes: the new option's index.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>
    /// The caption of the row — not drawn for a <see cref="DropdownStyle.Compact"/> one.
    /// </summary>
    public string Label { get; set; }

    public DropdownStyle Style { get; set; }

    /// <summary>
    /// Optional gate. When it rejects an option, left/right skips towards the next enabled option, wrapping
    /// at the ends. This keeps unavailable settings visible but unselectable.
    /// </summary>
    public Func<int, bool>? OptionEnabled { get; set; }

    public IReadOnlyList<string> Options => _options;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // With no options there is nothing valid to select, so a set does nothing.
            if (_options.Count == 0)
                return;

            int clamped = Math.Clamp(value, 0, _options.Count - 1);
            // A value that clamps to the current index raises no SelectionChanged.
            if (clamped == _selected)
                return;

            _selected = clamped;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>The selected option's text, or <see cref="string.Empty"/> when there are none.</summary>
    public string SelectedOption => _options.Count > 0 ? _options[_selected] : string.Empty;

    /// <summary>Steps the value by <paramref name="delta"/> options (negative = previous), wrapping at the ends.</summary>
    public void Step(int delta)
    {
        if (_options.Count == 0 || delta == 0)
            return;

        int direction = Math.Sign(delta), candidate = _selected;
        // At most one full lap of candidates is tried. When every option is rejected, including
        // the current one, the loop ends and nothing changes.
        for (int attempt = 0; attempt < _options.Count; attempt++)
        {
            // The double modulo keeps the index in range when stepping back from 0: with 5
            // options, (0 - 1) % 5 is -1, and (-1 + 5) % 5 gives 4.
            candidate = ((candidate + direction) % _options.Count + _options.Count) % _options.Count;
            if (OptionEnabled is null || OptionEnabled(candidate))
            {
                // Wrapping all the way round to the current option, for example when it is the
                // only enabled one, raises no event.
                if (candidate != _selected)
                {
                    _selected = candidate;
                    SelectionChanged?.Invoke(_selected);
                }
                return;
            }
        }
    }

    /// <summary>Left/right nudges the value. Up/down decline (a dropdown spans a single row).</summary>
    public override bool HandleNavigate(NavDirection direction)
    {
        // With no options, left/right is declined and navigation can move on to another control.
        if (_options.Count == 0)
            return false;

        switch (direction)
        {
            case NavDirection.Left:
                Step(-1);
                return true;
            case NavDirection.Right:
                Step(1);
                return true;
            default:
                return false;
        }
    }

    /// <summary>A click on the previous chevron steps the value back; a click elsewhere steps it forward.</summary>
    public override void ActivateAt(UiVec2 point)
    {
        // Only the previous chevron steps back; a hit on the value box or the next chevron steps
        // forward.
        Step(_previousRect.Contains(point) ? -1 : 1);
        RaiseActivated();
    }

    /// <summary>
    /// Keyboard or pad activation has no point, so it always steps forward.
    /// </summary>
    protected override void OnActivate() => Step(1);

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        if (Style == DropdownStyle.Compact)
        {
            float chevrons = context.Px(ChevronBoxUnits);
            return new(ValueWidth(context) + chevrons * 2f + context.Px(16), context.Px(44));
        }

        return UiRowStyle.Measure(this, context, available);
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // The large row ignores the cached value width. The value spans the theme width, capped at
        // 55% of the row, and the previous arrow sits at its left edge.
        if (LargeRow)
        {
            float box = context.Px(44f);
            float largeValueWidth = MathF.Min(context.Px(Theme.BodyTextSize < 18f ? 196f : 248f), contentRect.Width * 0.55f);
            float right = contentRect.Right - context.Px(Theme.RowInset) + context.Px(8f);
            float y = contentRect.Center.Y - box * 0.5f;
            _previousRect = new(right - largeValueWidth, y, box, box);
            _nextRect = new(right - box, y, box, box);
            // Clamped at zero so a narrow row that overlaps the two boxes never gives a negative
            // width.
            _valueRect = new(_previousRect.Right, contentRect.Y, MathF.Max(0f, _nextRect.X - _previousRect.Right), contentRect.Height);
            return;
        }

        float chevronWidth = context.Px(ChevronBoxUnits), valueWidth = ValueWidth(context);
        float right2 = Style == DropdownStyle.Compact ? contentRect.Right - context.Px(8) : contentRect.Right - context.Px(10);
        // The next chevron sits at the right edge (the value up against it); the previous one, then the value,
        // step left from there.
        _nextRect = new(right2 - chevronWidth, contentRect.Y, chevronWidth, contentRect.Height);
        _valueRect = new(_nextRect.X - valueWidth, contentRect.Y, valueWidth, contentRect.Height);
        _previousRect = new(_valueRect.X - chevronWidth, contentRect.Y, chevronWidth, contentRect.Height);
    }

    public override void PointerMoved(UiVec2 point) => _pointer = point;

    protected override void OnDraw(UiPainter painter)
    {
        float highlight = UiRowStyle.Highlight(this);
        float appear = Visual.Appear;
        LayoutContext context = painter.Context;

        if (Style == DropdownStyle.Compact)
        {
            painter.FillRect(Bounds, UiPalette.Fade(Theme.Panel, appear));
            // The focus delta as a hairline border — the control is narrow, its whole outline lit.
            painter.StrokeRect(
                Bounds,
                context.Px(1),
                UiPalette.Fade(Interpolate.Lerp(Theme.Border, UiPalette.AccentAt(0.45f), highlight), appear)
            );
        }
        else
        {
            UiRowStyle.DrawFrame(painter, this, Label, highlight, _previousRect.X);
        }

        // The upper-cased text is rebuilt only when the selection changes, not every frame.
        if (_shownIndex != _selected || _shown is null)
        {
            _shownIndex = _selected;
            _shown = SelectedOption.ToUpperInvariant();
        }

        if (LargeRow)
        {
            DrawLargeRow(painter, _shown, appear);
            return;
        }

        DrawChevron(painter, _previousRect, UiDirection.Left, appear);
        DrawChevron(painter, _nextRect, UiDirection.Right, appear);

        // The value in the heading face, tracked, centred in its box — every box is as wide as the widest
        // option, so none of it shifts as the value changes.
        float valueSize = context.Px(ValueSizeUnits);
        string shown = _shown;
        float textWidth = UiPainter.MeasureLabel(Theme.Heading, shown, valueSize, ValueTracking);
        Bgra32 valueColor = IsEnabled ? Theme.TextBright : Theme.TextDisabled;
        painter.DrawLabel(
            Theme.Heading,
            shown,
            new(_valueRect.X + (_valueRect.Width - textWidth) * 0.5f, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, _valueRect)),
            valueSize,
            UiPalette.Fade(valueColor, appear),
            ValueTracking
        );
    }

    /// <summary>True when this lays out as the «large» row (Theme.Large, not a Compact one).</summary>
    private bool LargeRow => Theme.Large && Style != DropdownStyle.Compact;

    /// <summary>
    /// The large row: the value centred between two arrows, with a pip bar under it when there are two to
    /// eight options.
    /// </summary>
    private void DrawLargeRow(UiPainter painter, string shown, float appear)
    {
        LayoutContext context = painter.Context;
        float centerX = _valueRect.Center.X;
        float valueSize = context.Px(Theme.BodyTextSize < 18f ? 16f : 18f);
        float lineHeight = valueSize * 0.72f;
        // The pip bar only appears for 2 to 8 options. One pip says nothing, and more than eight
        // would crowd the bar.
        bool multiple = _options.Count > 1 && _options.Count <= 8;
        float pips = context.Px(3);
        float textAndBar = lineHeight + (multiple ? context.Px(6) + pips : 0f);
        float textY = _valueRect.Center.Y - textAndBar * 0.5f;
        // Text too wide for the value box is fitted to its width before it is measured, so the
        // centring uses the fitted width.
        string text = TextFit.ToWidth(Theme.Heading, shown, valueSize, _valueRect.Width, 0.1f);
        float textWidth = UiPainter.MeasureLabel(Theme.Heading, text, valueSize, 0.1f);
        UiRect textRect = new(centerX - textWidth * 0.5f, textY, textWidth, lineHeight);
        painter.DrawLabel(
            Theme.Heading,
            text,
            new(textRect.X, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, textRect)),
            valueSize,
            UiPalette.Fade(IsEnabled ? Theme.Text : Theme.TextDisabled, appear),
            0.1f
        );

        if (multiple)
        {
            float pipWidth = context.Px(10), pipGap = context.Px(3);
            // This centres the bar. For 4 pips of 10 px with 3 px gaps, the bar is 4*10 + 3*3 = 49
            // px wide, so it starts 24.5 px left of centre.
            float barX = centerX - (_options.Count * pipWidth + (_options.Count - 1) * pipGap) * 0.5f;
            float barY = textY + lineHeight + context.Px(6);
            for (int index = 0; index < _options.Count; index++)
            {
                Bgra32 color = index == _selected ? (IsEnabled ? Theme.Accent : Theme.TextDisabled) : UiPalette.White(0.22f);
                painter.FillRect(new(barX + index * (pipWidth + pipGap), barY, pipWidth, pips), UiPalette.Fade(color, appear));
            }
        }

        DrawLargeArrow(painter, _previousRect, -1f, appear);
        DrawLargeArrow(painter, _nextRect, 1f, appear);
    }

    private void DrawLargeArrow(UiPainter painter, UiRect box, float sign, float appear)
    {
        bool lit = IsEnabled && IsPointerOver && box.Contains(_pointer);
        float length = painter.Context.Px(6), thickness = painter.Context.Px(2);
        UiVec2 center = box.Center, tip = new(center.X + sign * length * 0.5f, center.Y);
        Bgra32 color = UiPalette.Fade(!IsEnabled ? Theme.TextDisabled : lit ? Theme.Accent : Theme.TextSecondary, appear);
        painter.StrokeLine(new(tip.X - sign * length, center.Y - length), tip, thickness, color);
        painter.StrokeLine(new(tip.X - sign * length, center.Y + length), tip, thickness, color);
    }

    private void DrawChevron(UiPainter painter, UiRect box, UiDirection direction, float appear)
    {
        // The chevron lights only when the pointer is both over the control and inside this box.
        // It is also lit whenever focus is more than half in.
        bool lit = IsEnabled && IsPointerOver && box.Contains(_pointer);
        Bgra32 color = !IsEnabled ? Theme.TextDisabled : lit || Visual.Focus > 0.5f ? Theme.Accent : Theme.TextMuted;
        float size = painter.Context.Px(12);
        painter.DrawChevron(box.Center, size, direction, painter.Context.Px(1.6f), UiPalette.Fade(color, appear));
    }

    /// <summary>
    /// The value box's width — its widest option at 19u, at least the minimum — measured once per
    /// layout scale and cached (it doesn't change with the value).
    /// </summary>
    private float ValueWidth(LayoutContext context)
    {
        // Cached per layout scale. A change to _options would need the cache reset, because only
        // the scale is compared. The -1 start forces the first measure.
        if (_valueWidthScale == context.Scale)
            return _valueWidth;

        float size = context.Px(ValueSizeUnits), minimum = context.Px(ValueMinUnits), widest = minimum;
        foreach (string option in _options)
            widest = MathF.Max(widest, UiPainter.MeasureLabel(Theme.Heading, option.ToUpperInvariant(), size, ValueTracking) + context.Px(8));

        _valueWidthScale = context.Scale;
        _valueWidth = widest;
        return widest;
    }
}
