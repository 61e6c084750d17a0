using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

/// <summary>
/// A three-line option picker: the field name small above a much larger
/// current value, with the choices counted as a strip of pips below and an
/// up and a down chevron at the right. Up/down changes the option and the
/// caller hears <see cref="SelectionChanged"/>; it never says how a change is
/// applied or makes it wait for somebody to confirm it.
/// </summary>
public class OptionCycler : Control {
    private readonly List<string> _options;
    private readonly List<string> _shown;
    private readonly List<Spring> _pips = new();
    private UiRect _up, _down;
    private UiVec2 _pointer;
    private int _selected;

    /// <summary>
    /// Width of the value line in pixels at scale 1; the measured width adds
    /// the margins and the chevron column to it. Default 150.
    /// </summary>
    public float ContentWidth { get; set; } = 150;

    public OptionCycler(UiTheme theme, string label,
        IEnumerable<string> options, int selected = 0) : base(theme) {
        ArgumentNullException.ThrowIfNull(options);
        Label = (label ?? string.Empty).ToUpperInvariant();
        _options = options.ToList();
        _shown = _options.ConvertAll(option => option.ToUpperInvariant());
        // With no options the index stays 0, which points at nothing; every reader of _selected
        // checks the count first.
        _selected = _options.Count == 0 ? 0 : Math.Clamp(selected, 0, _options.Count - 1);
        for (var i = 0; i < _options.Count; i++) {
            // One spring per option, started settled so the lit pip does not animate in on first
            // show.
            _pips.Add(new Spring(i == _selected ? 1f : 0f, 0.08f));
        }
    }

    /// <summary>Fired with the new index when somebody picks another option.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>The field name, the way a row label is written. Always upper case.</summary>
    public string Label { get; }
    public IReadOnlyList<string> Options => _options;

    public int SelectedIndex {
        get => _selected;
        set {
            // An empty list keeps SelectedIndex at 0 and never raises SelectionChanged.
            if (_options.Count == 0) return;
            var clamped = Math.Clamp(value, 0, _options.Count - 1);
            // Setting the current index, or one that clamps to it, raises nothing.
            if (clamped == _selected) return;
            _selected = clamped;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>Moves the selection by one, wrapping at either end.</summary>
    public void Step(int delta) {
        if (_options.Count == 0 || delta == 0) return;
        var count = _options.Count;
        // Only the sign of delta counts, so Step(5) moves one place. Adding count before the
        // second modulo keeps the result non-negative: with 4 options, (0 - 1) % 4 is -1, and (-1
        // + 4) % 4 gives 3.
        SelectedIndex = ((_selected + Math.Sign(delta)) % count + count) % count;
    }

    /// <summary>Up/down change the selection, exactly as the chevrons do.</summary>
    public override bool HandleNavigate(NavDirection direction) {
        switch (direction) {
            case NavDirection.Up:
                // Up steps forward to the next option and Down steps back, matching the chevrons.
                Step(+1);
                return true;
            case NavDirection.Down:
                Step(-1);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A click on either chevron steps that way; a click anywhere else on the
    /// control steps forward, so the whole box is a way to step.
    /// </summary>
    public override void ActivateAt(UiVec2 point) {
        // Only the down chevron steps back; the up chevron and the rest of the box both step
        // forward.
        Step(_down.Contains(point) ? -1 : +1);
        RaiseActivated();
    }

    public override void PointerMoved(UiVec2 point) => _pointer = point;

    protected override void OnActivate() => Step(+1);

    protected override void OnUpdate(float elapsedSeconds) {
        base.OnUpdate(elapsedSeconds);
        for (var i = 0; i < _pips.Count; i++) {
            // Targets are reset every frame, so a change made through SelectedIndex or Step is
            // followed without extra bookkeeping.
            _pips[i].Target = i == _selected ? 1f : 0f;
            _pips[i].Update(elapsedSeconds);
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(context.Px(26f + ContentWidth + 6 + 30 + 10f), available.Y);

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect) {
        var side = context.Px(30);
        // The chevron column sits 10 in from the right edge, the same margin MeasureContent
        // reserves.
        var right = contentRect.Right - context.Px(10) - side;
        var midline = contentRect.Center.Y;
        // The two chevrons stack around the midline with 2 scaled pixels between them.
        _up = new UiRect(right, midline - side - context.Px(1), side, side);
        _down = new UiRect(right, midline + context.Px(1), side, side);
    }

    protected override void OnDraw(UiPainter painter) {
        var context = painter.Context;
        var appear = Visual.Appear;
        var emphasis = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);

        // Faint panel one notch brighter than the page while focused or hovered.
        if (emphasis > 0.001f) {
            painter.FillRect(Bounds, UiPalette.White(0.030f * emphasis * appear), UiBlend.Alpha);
        }
        // One dim hairline down the right edge keeps neighbouring widgets from
        // fusing into one slab.
        painter.FillRect(new UiRect(Bounds.Right - context.Px(1), Bounds.Y, context.Px(1), Bounds.Height), UiPalette.White(0.060f * appear), UiBlend.Alpha);

        var labelSize = context.Px(10);
        var valueSize = context.Px(26);
        var pipsBelow = context.Px(9);
        // Label line, gap, value, gap, and the 2-pixel pip strip, so the whole block can be
        // centred vertically.
        var blockHeight = Theme.Mono.LineHeight(labelSize) + pipsBelow + valueSize + pipsBelow + context.Px(2);
        var left = Bounds.X + context.Px(26);
        var top = Bounds.Center.Y - blockHeight * 0.5f;

        var labelColor = Interpolate.Lerp(Theme.TextMuted, Theme.Accent, Visual.Focus);
        painter.DrawLabel(Theme.Mono, Label, new UiVec2(left, top), labelSize,
            UiPalette.Fade(labelColor, appear), spacing: 0.3f);
        top += Theme.Mono.LineHeight(labelSize) + pipsBelow;

        // Only the value line is skipped when empty; the label still draws and the pip strip has
        // no pips.
        if (_options.Count > 0) {
            var valueBox = new UiRect(left, top, context.Px(ContentWidth), valueSize);
            painter.DrawLabel(Theme.Heading, _shown[_selected],
                new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueBox)),
                valueSize, UiPalette.Fade(Theme.TextBright, appear), spacing: 0.08f);
        }
        top += valueSize + pipsBelow;

        // Options counted as pips: the active one stands wider and lights in the accent.
        var pipX = left;
        for (var i = 0; i < _pips.Count; i++) {
            var lit = _pips[i].Value;
            // A pip is 8 wide at rest and 22 when fully lit, so neighbours shift while the spring
            // moves.
            var pipWidth = context.Px(8f + 14f * lit);
            painter.FillRect(new UiRect(pipX, top, pipWidth, context.Px(2)),
                UiPalette.Fade(Interpolate.Lerp(UiPalette.White(0.18f), Theme.Accent, lit), appear), UiBlend.Alpha);
            pipX += pipWidth + context.Px(4);
        }

        DrawArrow(painter, _up, UiDirection.Up, appear);
        DrawArrow(painter, _down, UiDirection.Down, appear);
    }

    private void DrawArrow(UiPainter painter, UiRect box, UiDirection direction, float appear) {
        var ink = IsPointerOver && box.Contains(_pointer) ? Theme.Accent : Theme.TextDim;
        var arm = painter.Context.Px(9);
        Span<UiVec2> stroke = stackalloc UiVec2[3];
        UiPath.Chevron(box.Center, arm, direction == UiDirection.Up ? -MathF.PI * 0.5f : MathF.PI * 0.5f, stroke);
        painter.FillPolygon(stroke, UiPalette.Fade(ink, appear));
    }
}
