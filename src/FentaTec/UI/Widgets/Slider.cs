using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// A continuous value between two bounds, dragged along its track — opacity, volume, brightness,
/// a threshold.
///
/// The fill and the thumb follow the value through one spring rather than snapping to it, and the
/// readout sits at the row's right end in a column wide enough for either bound.
/// </summary>
public class Slider : Control
{
    // The track, the thumb, and the spaces around the readout are all in UI units rather than
    // pixels; the layout context scales them to the device.
    private const float TrackUnits = 180f;
    private const float RailUnits = 3f;
    private const float ThumbWidthUnits = 4f;
    private const float ThumbHeightUnits = 16f;
    private const float ReadoutGapUnits = 14f;
    private const float ReadoutMinUnits = 44f;
    private const float ReadoutSizeUnits = 14f;
    private const float LargeThumbWidthUnits = 14f;
    private const float LargeThumbHeightUnits = 24f;
    private const float LargeReadoutGapUnits = 16f;
    private const float LargeReadoutSizeUnits = 15f;
    private readonly Spring _display;
    private float _value;
    private UiRect _track;

    private string? _readout;
    private float _readoutValue;
    private float _readoutWidth;
    private float _readoutWidthValue;
    /// <summary>
    /// The scale starts at -1 so the first ReadoutWidth call never matches it and always measures.
    /// </summary>
    private float _readoutWidthScale = -1f;

    /// <summary>
    /// A slider over <c>[<paramref name="minimum"/>, <paramref name="maximum"/>]</c>, starting at
    /// <paramref name="value"/> (clamped into that range).
    /// </summary>
    public Slider(UiTheme theme, string label, float minimum, float maximum, float value, float step)
        : base(theme)
    {
        // Both bounds must differ, because Normalised divides by Maximum minus Minimum; equal
        // bounds would divide by zero and reversed bounds would invert the fill.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(minimum, maximum);
        Label = label ?? string.Empty;
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
        _value = Math.Clamp(value, minimum, maximum);
        // The spring starts at the initial value's place, so a new slider shows its fill already
        // in position rather than growing from empty.
        _display = new Spring(Normalised, 0.08f);
    }

    /// <summary>The value changed.</summary>
    public event Action<float>? ValueChanged;

    /// <summary>The caption at the slider's left — <c>MAIN VOLUME</c>.</summary>
    public string Label { get; set; }

    /// <summary>The lower bound.</summary>
    public float Minimum { get; }

    /// <summary>The upper bound.</summary>
    public float Maximum { get; }

    /// <summary>
    /// How finely one keyboard press moves the value, and the grid the pointer snaps to.
    /// </summary>
    public float Step { get; set; }

    /// <summary>
    /// How the value is written beside the track — <c>82%</c>, <c>+6.0 dB</c>. <c>null</c> writes
    /// it with up to two decimal places.
    /// </summary>
    public Func<float, string>? Format { get; set; }

    public float Value
    {
        get => _value;
        set
        {
            float next = Math.Clamp(value, Minimum, Maximum);
            // Setting the value it already holds neither retargets the spring nor raises
            // ValueChanged, so callers can assign freely without feedback loops.
            if (next == _value)
            {
                return;
            }

            _value = next;
            // Retargeted whatever the cause — a drag, an arrow key, or the caller — so the fill and
            // the thumb always arrive rather than snapping into place the frame the value changes.
            _display.Target = Normalised;
            ValueChanged?.Invoke(_value);
        }
    }

    /// <summary>The value's place in <c>[0, 1]</c> — the fill's width and the thumb's centre.</summary>
    private float Normalised => (_value - Minimum) / (Maximum - Minimum);

    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            case NavDirection.Left:
                // The setter clamps, so a press at either end leaves the value there; the key is
                // still reported handled, which keeps focus on the slider rather than moving it.
                Value -= Step;
                return true;
            case NavDirection.Right:
                Value += Step;
                return true;
            default:
                return false;
        }
    }

    public override void ActivateAt(UiVec2 point)
    {
        // Before the first arrange the track has no width, and the division below would be by
        // zero.
        if (_track.Width <= 0f)
        {
            return;
        }

        // A little slack past either end of the track counts as part of it: the thumb at either
        // end of the track is otherwise a narrow target to start a drag on.
        float grab = _track.Height;
        if (point.X < _track.X - grab || point.X > _track.Right + grab)
        {
            return;
        }

        // Slack points beyond the track clamp to the nearest end: a press just left of the track
        // sets the minimum.
        float normalised = Math.Clamp((point.X - _track.X) / _track.Width, 0f, 1f);
        float raw = Minimum + normalised * (Maximum - Minimum);
        // Snapping counts steps from Minimum, not from zero. With Minimum 0, Maximum 1, Step 0.25
        // and raw 0.6, this gives round(2.4) = 2 steps, so 0.5. A Step of zero or less keeps the
        // raw value.
        Value = Step > 0f ? Minimum + MathF.Round((raw - Minimum) / Step) * Step : raw;
        RaiseActivated();
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        float readout = ReadoutWidth(context);
        // On the large theme the track takes 48% of the row minus the readout and a 16-unit gap,
        // capped at 330 units and never under 90.
        float trackWidth = Theme.Large
            ? MathF.Max(context.Px(90f), MathF.Min(context.Px(330f), contentRect.Width * 0.48f)
                - readout - context.Px(LargeReadoutGapUnits))
            : context.Px(TrackUnits);
        // The track ends at the readout column's left edge plus the gap, so it shares the
        // right-hand layout that OnDraw uses for the readout.
        float right = contentRect.Right - context.Px(Theme.RowInset) - readout
            - context.Px(Theme.Large ? LargeReadoutGapUnits : ReadoutGapUnits);
        float thumbHeight = context.Px(Theme.Large ? LargeThumbHeightUnits : ThumbHeightUnits);
        _track = new UiRect(
            right - trackWidth,
            contentRect.Y + ((contentRect.Height - thumbHeight) * 0.5f),
            trackWidth,
            thumbHeight);
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        _display.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => UiRowStyle.Measure(this, context, available);

    protected override void OnDraw(UiPainter painter)
    {
        float highlight = UiRowStyle.Highlight(this);
        UiRowStyle.DrawFrame(painter, this, Label, highlight, _track.X);

        LayoutContext context = painter.Context;
        float appear = Visual.Appear;

        UiRect track = _track;
        float railHeight = context.Px(Theme.Large ? 4f : RailUnits);
        float railY = track.Y + ((track.Height - railHeight) * 0.5f);
        // The spring can overshoot its target; the clamp keeps the fill and thumb inside the
        // track.
        float fraction = Math.Clamp(_display.Value, 0f, 1f);
        Bgra32 accent = IsEnabled ? Theme.Accent : Theme.TextDisabled;

        painter.FillRect(new UiRect(track.X, railY, track.Width, railHeight),
            UiPalette.Fade(Theme.Track, appear));
        painter.FillRect(new UiRect(track.X, railY, track.Width * fraction, railHeight),
            UiPalette.Fade(accent, appear));

        float thumbWidth = context.Px(Theme.Large ? LargeThumbWidthUnits : ThumbWidthUnits);
        // The thumb is centred on the fill's end, so at 0 and 1 half of it reaches past the track.
        float thumbX = track.X + (track.Width * fraction) - (thumbWidth * 0.5f);
        Bgra32 thumb = IsEnabled ? Interpolate.Lerp(Theme.TextBright, Theme.AccentHover, highlight * 0.35f)
            : Theme.TextDisabled;
        var thumbRect = new UiRect(thumbX, track.Y, thumbWidth, track.Height);
        if (Theme.Large)
        {
            painter.FillRect(
                thumbRect.Inflate(new Thickness(context.Px(2f), context.Px(2f))),
                UiPalette.Fade(Theme.OnAccent, appear));
        }

        painter.FillRect(thumbRect, UiPalette.Fade(thumb, appear));

        float readoutSize = context.Px(Theme.Large ? LargeReadoutSizeUnits : ReadoutSizeUnits);
        string readout = Readout();
        float textWidth = Theme.Mono.MeasureWidth(readout.AsSpan(), readoutSize);
        float right = Bounds.Right - context.Px(Theme.RowInset);
        float regionX = right - ReadoutWidth(context);
        var readoutRect = new UiRect(regionX, Bounds.Y, ReadoutWidth(context), Bounds.Height);
        if (Theme.Large)
        {
            float plateHeight = context.Px(34f);
            var plate = new UiRect(regionX, Bounds.Center.Y - (plateHeight * 0.5f),
                readoutRect.Width, plateHeight);
            painter.StrokeRect(plate, context.Px(1f), UiPalette.White(0.12f * appear));
            // On the large theme the text moves 10 units in from the plate's right edge, leaving
            // room inside its border.
            right -= context.Px(10f);
        }

        // Right-aligned to a fixed column rather than placed after the value's own width, so a
        // short value ("7%") and a long one ("100%") start at the same point instead of jumping.
        painter.DrawText(Theme.Mono, readout.AsSpan(),
            new UiVec2(right - textWidth, UiRowStyle.CenterY(Theme.Mono, readoutSize, readoutRect)),
            readoutSize,
            UiPalette.Fade(IsEnabled ? Theme.Text : Theme.TextDisabled, appear));
    }

    private string Readout()
    {
        // The value is formatted again only when it changes, so drawing an unchanged slider
        // allocates no new string.
        if (_readout == null || _readoutValue != _value)
        {
            _readoutValue = _value;
            _readout = Format?.Invoke(_value)
                ?? _value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        return _readout;
    }

    /// <summary>
    /// The column is as wide as the widest of the current value, Minimum and Maximum formatted, so
    /// the track does not shift while the value moves. It is recalculated when the scale or the
    /// value changes, because a Format can make mid-range values wider than either bound.
    /// </summary>
    private float ReadoutWidth(LayoutContext context)
    {
        if (_readoutWidthScale == context.Scale && _readoutWidthValue == _value)
        {
            return _readoutWidth;
        }

        float size = context.Px(Theme.Large ? LargeReadoutSizeUnits : ReadoutSizeUnits);
        float width = MathF.Max(Theme.Mono.MeasureWidth(Readout().AsSpan(), size),
            Theme.Mono.MeasureWidth(FormatValue(Minimum).AsSpan(), size));
        width = MathF.Max(width, Theme.Mono.MeasureWidth(FormatValue(Maximum).AsSpan(), size));
        _readoutWidthScale = context.Scale;
        _readoutWidthValue = _value;
        // The large theme adds 20 units for the plate's padding, with a floor of 60; otherwise the
        // floor is ReadoutMinUnits.
        _readoutWidth = Theme.Large
            ? MathF.Max(context.Px(60f), width + context.Px(20f))
            : MathF.Max(context.Px(ReadoutMinUnits), width);
        return _readoutWidth;
    }

    private string FormatValue(float value)
        => Format?.Invoke(value) ?? value.ToString("0.##", CultureInfo.InvariantCulture);
}
