/*
 * Implements a selector that cycles through a fixed list of option names, keeping one index
 * selected and wrapping at both ends. Keyboard navigation, pointer activation and plain activation
 * all go through Step, which sets SelectedIndex; that setter alone raises SelectionChanged. One
 * spring per option eases toward 1 for the selected entry and 0 for the rest, and every drawing
 * path reads those springs for its pip or dot sizes and colours. Layout must run before drawing or
 * hit testing, because ArrangeContent computes the two arrow rectangles that ActivateAt, the value
 * centring and the arrow drawing all read.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A row of mutually exclusive options.</summary>
/// <remarks>
///     Left/Right switch options in the cell form, Up/Down in the inline form; the selection
///     wraps round. The arrowheads mark the two pointer hot spots.
/// </remarks>
public partial class OptionCycler : Control
{
    /// <summary>
    /// The options as given; their upper-cased display copies are stored in _shown at the same
    /// indices.
    /// </summary>
    private readonly List<string> _options;
    private readonly List<string> _shown;
    /// <summary>
    /// One spring per option, index-aligned with _options. All of them are created in the
    /// constructor, so the count never changes after construction.
    /// </summary>
    private readonly List<Spring> _pips = [];
    /// <summary>
    /// The arrow hit boxes are written only by ArrangeContent and stay default-valued until the
    /// first arrange.
    /// </summary>
    private UiRect _up;
    private UiRect _down;
    /// <summary>
    /// Last pointer position, used only to decide which large-form arrow shows hover.
    /// </summary>
    private UiVec2 _pointer;
    private int _selected;

    /// <summary>
    /// Sizes in unscaled px; every use passes through context.Px. CellCaptionBand also serves as
    /// the arrow size in the small forms.
    /// </summary>
    private const float LargeArrow = 44f;
    private const float LargeCellWidth = 232f;
    private const float LargeRowControl = 248f;
    private const float InlineHeight = 57f;
    private const float InlinePad = 20f;
    private const float CellCaptionBand = 30f;

    /// <summary>Initializes an option cycler list.</summary>
    public OptionCycler(UiTheme theme, string label, IEnumerable<string> options, int selected = 0) : base(theme)
    {
        ArgumentNullException.ThrowIfNull(options);

        Caption = label ?? string.Empty;
        Label = Caption.ToUpperInvariant();
        _options = [.. options];
        _shown = _options.ConvertAll(static o => o.ToUpperInvariant());
        // An out-of-range start index is clamped, for example 7 with three options becomes 2. An
        // empty list keeps index 0, and every read of _shown checks the count first. No
        // SelectionChanged is raised here.
        _selected = _options.Count == 0 ? 0 : Math.Clamp(selected, 0, _options.Count - 1);
        for (var i = 0; i < _options.Count; i++)
        {
            // Each spring starts at its resting value, so the first frame shows the selection
            // without an animation.
            _pips.Add(new Spring(i == _selected ? 1f : 0f, 0.08f));
        }
    }

    /// <summary>Raised whenever the selected option changes.</summary>
    public event Action<int>? SelectionChanged;

    /// <remarks>Width of the value area in px.</remarks>
    public float ContentWidth { get; set; } = 150f;

    /// <remarks>The caption’s display string in the active casing, kept stable.</remarks>
    public string Label { get; }

    /// <remarks>The label as handed in, for side-cased caption styling.</remarks>
    public string Caption { get; }

    /// <remarks>Every option name, in declaration order.</remarks>
    public IReadOnlyList<string> Options => _options;

    /// <remarks>Compact form when hosted inline: down arrow, centred value, up arrow.</remarks>
    public bool Inline { get; set; }

    /// <summary>Gets or sets the selected option index.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // With no options the index stays at 0 and no event fires.
            if (_options.Count == 0)
            {
                return;
            }
            // Out-of-range values are clamped rather than wrapped; only Step wraps. Setting the
            // current index again raises nothing.
            var wanted = Math.Clamp(value, 0, _options.Count - 1);
            if (wanted == _selected)
            {
                return;
            }
            _selected = wanted;
            SelectionChanged?.Invoke(_selected);
        }
    }

    /// <summary>Advances the selection by one option, wrapping at either end.</summary>
    public void Step(int delta)
    {
        // A delta of zero is ignored.
        if (_options.Count == 0 || delta == 0)
        {
            return;
        }
        // Only the sign of delta counts, so Step(5) moves one place. The double modulo keeps the
        // result non-negative: with three options, index 0 and delta -1 give (-1 % 3 + 3) % 3 = 2.
        SelectedIndex = ((_selected + Math.Sign(delta)) % _options.Count + _options.Count) % _options.Count;
    }

    /// <inheritdoc />
    public override bool HandleNavigate(NavDirection direction)
    {
        // Each form takes only its own axis. Any other direction returns false, so the event is
        // left unhandled.
        switch (direction)
        {
            case NavDirection.Right when !Inline:
                Step(1);
                return true;
            case NavDirection.Left when !Inline:
                Step(-1);
                return true;
            case NavDirection.Down when Inline:
                Step(1);
                return true;
            case NavDirection.Up when Inline:
                Step(-1);
                return true;
            default:
                return false;
        }
    }

    /// <inheritdoc />
    public override void ActivateAt(UiVec2 point)
    {
        // Only a point inside the down box steps backward; any other point, including one outside
        // both arrows, steps forward. RaiseActivated runs after the step, so listeners already see
        // the new index.
        Step(_down.Contains(point) ? -1 : 1);
        RaiseActivated();
    }

    /// <inheritdoc />
    public override void PointerMoved(UiVec2 point) => _pointer = point;

    /// <inheritdoc />
    protected override void OnActivate() => Step(1);

    /// <inheritdoc />
    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // Targets are re-set every frame from _selected, so a selection change made through any
        // path starts the animation on the next update.
        for (var i = 0; i < _pips.Count; i++)
        {
            _pips[i].Target = i == _selected ? 1f : 0f;
            _pips[i].Update(elapsedSeconds);
        }
    }

    /// <inheritdoc />
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
    {
        // The large cell has a fixed width of 232 px and takes the full available height. The
        // large inline row defers to the shared row measure.
        if (Theme.Large)
        {
            return Inline
                ? UiRowStyle.Measure(this, context, available)
                : new UiVec2(context.Px(LargeCellWidth), available.Y);
        }

        // The small cell width is 26 + ContentWidth + 6 + 30 + 10 px, which is 222 px at the
        // default ContentWidth of 150.
        return Inline
            ? new UiVec2(available.X, context.Px(InlineHeight))
            : new UiVec2(context.Px(26f + ContentWidth + 6f + CellCaptionBand + 10f), available.Y);
    }

    /// <remarks>
    ///     Whether this control uses the small (Low profile) sizing.
    /// </remarks>
    private bool Small => Theme.BodyTextSize < 18f;

    /// <inheritdoc />
    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        if (Theme.Large)
        {
            var arrow = context.Px(LargeArrow);

            if (Inline)
            {
                // The large inline span runs from the left edge of the down arrow to the right
                // edge of the up arrow. It is capped at 55 percent of the row, so a 400 px row
                // with the 248 px cap gives min(248, 220) = 220.
                var narrowInline = context.Px(Small ? 196f : LargeRowControl);
                var width = Math.Min(narrowInline, contentRect.Width * 0.55f);
                // The right edge sits 8 px to the right of the theme's row inset.
                var right = contentRect.Right - context.Px(Theme.RowInset) + context.Px(8f);
                var pinned = contentRect.Center.Y - (arrow * 0.5f);

                _down = new UiRect(right - width, pinned, arrow, arrow);
                _up = new UiRect(right - arrow, pinned, arrow, arrow);
                return;
            }

            // The large cell reserves a 30 px caption band at the top. Both arrows are centred
            // vertically in the height below it and inset 6 px from the sides.
            var y = contentRect.Y + context.Px(CellCaptionBand);
            var centered = y + ((contentRect.Bottom - y - arrow) * 0.5f);
            _down = new UiRect(contentRect.X + context.Px(6f), centered, arrow, arrow);
            _up = new UiRect(contentRect.Right - context.Px(6f) - arrow, centered, arrow, arrow);
            return;
        }

        if (Inline)
        {
            // The small inline arrows are 30 px squares. Between them lies a ContentWidth gap
            // where the value is centred.
            var arrow = context.Px(CellCaptionBand);
            var right = contentRect.Right - context.Px(InlinePad) + context.Px(8f);
            var nx = right - arrow - context.Px(ContentWidth) - arrow;
            var ny = contentRect.Center.Y - (arrow * 0.5f);
            _down = new UiRect(nx, ny, arrow, arrow);
            _up = new UiRect(right - arrow, ny, arrow, arrow);
            return;
        }

        // In the small cell both arrows stack at the right edge, up above the vertical centre and
        // down below it, with a 2 px gap between.
        var c = context.Px(CellCaptionBand);
        var x = contentRect.Right - context.Px(10f) - c;
        var cy = contentRect.Center.Y;
        _up = new UiRect(x, cy - c - context.Px(1f), c, c);
        _down = new UiRect(x, cy + context.Px(1f), c, c);
    }

    /// <inheritdoc />
    protected override void OnDraw(UiPainter painter)
    {
        if (Theme.Large)
        {
            DrawLarge(painter);
            return;
        }
        if (Inline)
        {
            DrawInline(painter);
            return;
        }

        var context = painter.Context;
        var appear = Visual.Appear;
        // The highlight follows focus or the pointer, whichever is stronger.
        var hot = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        if (hot > 0.001f)
        {
            painter.FillRect(Bounds, UiPalette.White(0.03f * hot * appear));
        }
        painter.FillRect(
            new UiRect(Bounds.Right - context.Px(1f), Bounds.Y, context.Px(1f), Bounds.Height),
            UiPalette.White(0.06f * appear));

        var captionSize = context.Px(10f);
        var valueSize = context.Px(26f);
        var pipAllowance = context.Px(9f);
        // The height of the caption, value and pip stack, used to centre the whole block
        // vertically in Bounds.
        var block = Theme.Mono.LineHeight(captionSize) + pipAllowance + valueSize + pipAllowance + context.Px(2f);
        var left = Bounds.X + context.Px(26f);
        var top = Bounds.Center.Y - (block * 0.5f);

        var muted = Interpolate.Lerp(Theme.TextMuted, Theme.Accent, Visual.Focus);
        painter.DrawLabel(Theme.Mono, Label.AsSpan(), new UiVec2(left, top), captionSize,
            UiPalette.Fade(muted, appear), letterSpacing: 0.3f);

        top += Theme.Mono.LineHeight(captionSize) + pipAllowance;
        if (_options.Count > 0)
        {
            var valueRect = new UiRect(left, top, context.Px(ContentWidth), valueSize);
            var shown = _shown[_selected];
            painter.DrawLabel(Theme.Heading, shown.AsSpan(),
                new UiVec2(left, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueRect)), valueSize,
                UiPalette.Fade(Theme.TextBright, appear), letterSpacing: 0.08f);
        }
        // The pip row is placed after the value line even when there are no options; in that case
        // the pip loop draws nothing.
        top += valueSize + pipAllowance;

        var pipX = left;
        for (var i = 0; i < _pips.Count; i++)
        {
            var amount = _pips[i].Value;
            // A pip grows from 8 px at rest to 22 px when fully selected, and the next pip shifts
            // with it.
            var pipWidth = context.Px(8f + 14f * amount);
            painter.FillRect(new UiRect(pipX, top, pipWidth, context.Px(2f)),
                UiPalette.Fade(Interpolate.Lerp(UiPalette.White(0.18f), Theme.Accent, amount), appear));
            pipX += pipWidth + context.Px(4f);
        }

        DrawArrow(painter, _up, UiDirection.Up, appear);
        DrawArrow(painter, _down, UiDirection.Down, appear);
    }

    /// <summary>Draws the 60-percent card form: big arrowheads flanking a centred value.</summary>
    private void DrawLarge(UiPainter painter)
    {
        var context = painter.Context;
        var appear = Visual.Appear;
        var hot = UiRowStyle.Highlight(this);

        if (Inline)
        {
            // Inline rows press the value against the row’s right inset.
            UiRowStyle.DrawFrame(painter, this, Caption, hot, _down.X);
        }
        else
        {
            painter.FillRect(Bounds, Bgra32.FromRgba(12, 14, 15, (byte)(199f * appear)));
            if (hot > 0.001f)
            {
                painter.FillRect(Bounds, UiPalette.White(0.06f * hot * appear));
            }
            painter.StrokeRect(Bounds, context.Px(1f), UiPalette.White(0.12f * appear));
            if (Visual.Focus > 0.001f)
            {
                painter.StrokeRect(Bounds, context.Px(2f), UiPalette.Fade(Theme.AccentHover, Visual.Focus * appear));
            }

            var band = context.Px(Small ? 13f : 14f);
            var bandWidth = UiPainter.MeasureLabel(Theme.Heading, Label.AsSpan(), band, 0.14f);
            var bandRect = new UiRect(Bounds.X, Bounds.Y + context.Px(10f), Bounds.Width, band * 1.2f);
            painter.DrawLabel(Theme.Heading, Label.AsSpan(),
                new UiVec2(Bounds.Center.X - (bandWidth * 0.5f),
                    UiRowStyle.CapsCenterY(Theme.Heading, band, bandRect)),
                band, UiPalette.Fade(Theme.TextSecondary, appear), letterSpacing: 0.14f);
        }

        // The value is centred in the gap between the two arrow boxes, so the arrows must already
        // be arranged.
        var centerX = (_down.Right + _up.X) * 0.5f;
        var available = _up.X - _down.Right;
        var valueSize = context.Px(Small ? 16f : 18f);
        var glyphHeight = valueSize * 0.72f;

        // The position dots appear only as a genuine multi-option axis.
        var showDots = _pips.Count > 1 && _pips.Count <= 8;
        var dotGap = context.Px(3f);
        var below = glyphHeight + (showDots ? context.Px(6f) + dotGap : 0f);
        // The value and the optional dot row are centred together on the arrows' vertical centre.
        var top = _down.Center.Y - (below * 0.5f);

        if (_options.Count > 0)
        {
            // The value is shortened to fit the gap between the arrows. In the small forms it is
            // drawn at full length.
            var shown = TextFit.ToWidth(Theme.Heading, _shown[_selected], valueSize, available, 0f);
            var width = UiPainter.MeasureLabel(Theme.Heading, shown.AsSpan(), valueSize, letterSpacing: 0.1f);
            var valueRect = new UiRect(centerX - (width * 0.5f), top, width, glyphHeight);
            painter.DrawLabel(Theme.Heading, shown.AsSpan(),
                new UiVec2(valueRect.X, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueRect)),
                valueSize, UiPalette.Fade(IsEnabled ? Theme.Text : Theme.TextDisabled, appear),
                letterSpacing: 0.1f);
        }

        if (showDots)
        {
            var dotWidth = context.Px(10f);
            var dotGapScaled = context.Px(3f);
            // The dot row is centred as a whole: four dots of 10 px with three 3 px gaps span 49
            // px, so it starts 24.5 px left of centreX.
            var dotLeft = centerX - (_pips.Count * dotWidth + (_pips.Count - 1) * dotGapScaled) * 0.5f;
            for (var i = 0; i < _pips.Count; i++)
            {
                var dot = Interpolate.Lerp(UiPalette.White(0.22f),
                    IsEnabled ? Theme.Accent : Theme.TextDisabled, _pips[i].Value);
                // Dots are 3 px tall, reusing dotGap as their height, and sit 6 px below the value
                // band.
                painter.FillRect(new UiRect(dotLeft + (i * (dotWidth + dotGapScaled)), top + glyphHeight + context.Px(6f), dotWidth, dotGap),
                    UiPalette.Fade(dot, appear));
            }
        }

        DrawLargeArrow(painter, _down, -1f, appear);
        DrawLargeArrow(painter, _up, 1f, appear);
    }

    /// <summary>Draws one 60-percent chevron: accent on hover, two round strokes, no background.</summary>
    private void DrawLargeArrow(UiPainter painter, UiRect box, float sign, float appear)
    {
        // Hover needs both the control-level pointer flag and the last pointer position inside
        // this box.
        var hover = IsEnabled && IsPointerOver && box.Contains(_pointer);
        var arm = painter.Context.Px(6f);
        var stroke = painter.Context.Px(2f);
        var center = box.Center;
        // A negative sign points the chevron left. The apex moves half an arm toward the pointing
        // side so the shape stays centred in the box, and both arms reach back one arm length.
        var apex = new UiVec2(center.X + (sign * arm * 0.5f), center.Y);
        var ink = UiPalette.Fade(!IsEnabled ? Theme.TextDisabled : hover ? Theme.Accent : Theme.TextSecondary, appear);
        painter.StrokeLine(new UiVec2(apex.X - (sign * arm), center.Y - arm), apex, stroke, ink);
        painter.StrokeLine(new UiVec2(apex.X - (sign * arm), center.Y + arm), apex, stroke, ink);
    }

    /// <summary>Draws the compact inline form: down arrow, centred value with pips, up arrow.</summary>
    private void DrawInline(UiPainter painter)
    {
        var context = painter.Context;
        var appear = Visual.Appear;
        var hot = MathF.Max(Visual.Focus, IsPointerOver ? 1f : 0f);
        if (hot > 0.001f)
        {
            painter.FillRect(Bounds, UiPalette.White(0.03f * hot * appear));
        }

        var captionSize = context.Px(17f);
        // The caption uses Caption in its original casing with body text, unlike the cell form,
        // which draws the upper-cased Label.
        var ink = Interpolate.Lerp(UiPalette.TextBody, Theme.Accent, Visual.Focus);
        painter.DrawText(Theme.Body, Caption.AsSpan(),
            new UiVec2(Bounds.X + context.Px(InlinePad), UiRowStyle.CenterY(Theme.Body, captionSize, Bounds)),
            captionSize, UiPalette.Fade(ink, appear));

        // InlinePad doubles as the value text size of 20 px.
        var valueSize = context.Px(InlinePad);
        var centerX = (_down.Right + _up.X) * 0.5f;
        var top = Bounds.Center.Y - valueSize * 0.6f;
        if (_options.Count > 0)
        {
            var shown = _shown[_selected];
            var width = UiPainter.MeasureLabel(Theme.Heading, shown.AsSpan(), valueSize, letterSpacing: 0.08f);
            var valueRect = new UiRect(centerX - (width * 0.5f), top, width, valueSize);
            painter.DrawLabel(Theme.Heading, shown.AsSpan(),
                new UiVec2(valueRect.X, UiRowStyle.CapsCenterY(Theme.Heading, valueSize, valueRect)),
                valueSize, UiPalette.Fade(Theme.TextBright, appear), letterSpacing: 0.08f);
        }

        // The first pass sums the current animated pip widths plus 4 px gaps so that the second
        // pass can centre the row under the value.
        var totalWidth = 0f;
        for (var i = 0; i < _pips.Count; i++)
        {
            totalWidth += context.Px(8f + (14f * _pips[i].Value)) + (i > 0 ? context.Px(4f) : 0f);
        }
        var pipX = centerX - (totalWidth * 0.5f);
        var pipY = top + valueSize + context.Px(5f);
        for (var i = 0; i < _pips.Count; i++)
        {
            var amount = _pips[i].Value;
            var w = context.Px(8f + (14f * amount));
            painter.FillRect(new UiRect(pipX, pipY, w, context.Px(2f)),
                UiPalette.Fade(Interpolate.Lerp(UiPalette.White(0.18f), Theme.Accent, amount), appear));
            pipX += w + context.Px(4f);
        }

        // The inline form draws left and right arrows at the down and up boxes, even though
        // keyboard stepping in this form uses Up and Down.
        DrawArrow(painter, _down, UiDirection.Left, appear);
        DrawArrow(painter, _up, UiDirection.Right, appear);
    }
}
