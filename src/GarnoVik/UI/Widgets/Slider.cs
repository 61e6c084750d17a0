using System.Globalization;
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Focus;
using GarnoVik.UI.Text;

namespace GarnoVik.UI.Widgets;

/// <summary>
/// One bounded number - field of view, footstep volume, draw distance - as a row
/// that wears the settings menu's key, an accent rail with the value's marker on
/// it, and the number itself.
/// </summary>
/// <remarks>
/// <para>
/// The row's measure and frame are <see cref="UiRowStyle"/>'s, so the slider
/// lines up with the other settings rows.
/// </para>
/// <para>
/// The rail is a 3-unit track, its lit part laid down to the value, and a 4 by
/// 16 marker riding the rail with a spring - so the mark glides between notches
/// instead of teleporting. All of it fades in with the appear ramp.
/// </para>
/// <para>
/// Left and Right step the value one <see cref="Step"/> each and stop at the
/// ends, and they <em>claim</em> the axis - stepping past the end does nothing
/// rather than moving focus off the control the player is driving. Up and Down
/// are left to focus navigation.
/// </para>
/// </remarks>
public class Slider : Control
{
    /// <summary>The track's length, in design units.</summary>
    private const float TrackUnits = 180f;

    private const float RailUnits = 3f;
    private const float ThumbWidthUnits = 4f;
    private const float ThumbHeightUnits = 16f;

    /// <summary>The gap between the track's end and the readout.</summary>
    private const float ReadoutGapUnits = 14f;

    /// <summary>The readout's width floor - a narrow range still wants the column to itself.</summary>
    private const float ReadoutMinUnits = 44f;

    /// <summary>The readout's own size, not the key's: it is a number, in the monospace font.</summary>
    private const float ReadoutSizeUnits = 14f;

    // The spring the marker glides on.
    private readonly Spring _display;

    private float _value;
    private UiRect _track;
    private string? _readout;
    private float _readoutValue;
    private float _readoutWidth;
    private float _readoutWidthValue;
    /// <summary>
    /// -1 matches no real scale, so the first ReadoutWidth call always measures.
    /// </summary>
    private float _readoutWidthScale = -1f;

    public Slider(UiTheme theme, string label, float minimum, float maximum, float value, float step)
        : base(theme)
    {
        // Minimum must be strictly below Maximum, or Normalised would divide by zero.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(minimum, maximum);

        Label = label ?? string.Empty;
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
        // The starting value is clamped without raising ValueChanged.
        _value = Math.Clamp(value, minimum, maximum);
        // The marker starts at the value rather than gliding in from the left end.
        _display = new Spring(Normalised, 0.08f);
    }

    /// <summary>Raised when the value changes.</summary>
    public event Action<float>? ValueChanged;

    /// <summary>The key's caption.</summary>
    public string Label { get; set; }

    /// <summary>The lower end of the range - what the rail's left end is.</summary>
    public float Minimum { get; }

    /// <summary>The upper end of the range.</summary>
    public float Maximum { get; }

    /// <summary>How far Left and Right move the value, in the range's own units.</summary>
    public float Step { get; set; }

    /// <summary>
    /// The readout's rendering - percentage, a unit, a word. When null the
    /// readout is the value to at most two decimal places.
    /// </summary>
    public Func<float, string>? Format { get; set; }

    /// <summary>The current value, always inside <see cref="Minimum"/> and <see cref="Maximum"/>.</summary>
    public float Value
    {
        get => _value;
        set
        {
            float clamped = Math.Clamp(value, Minimum, Maximum);
            // Setting the same value again does nothing: no event and no new spring target.
            if (clamped == _value)
            {
                return;
            }

            _value = clamped;
            _display.Target = Normalised;
            ValueChanged?.Invoke(_value);
        }
    }

    /// <summary>
    /// Where the value stands on its range, nought to one - the marker's place
    /// and the lit part's length both.
    /// </summary>
    private float Normalised => (_value - Minimum) / (Maximum - Minimum);

    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            case NavDirection.Left:
                // Left and Right always claim the step, even at an end where the clamp leaves the
                // value unchanged.
                Value -= Step;
                return true;
            case NavDirection.Right:
                Value += Step;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Sets the value from the point's position along the track, snapped to
    /// <see cref="Step"/>, and raises the activation. A point past either end of
    /// the track sets that end.
    /// </summary>
    /// <remarks>
    /// The point counts up to one track height beyond either end of the track,
    /// so a pointer on the marker at an end still lands.
    /// </remarks>
    public override void ActivateAt(UiVec2 point)
    {
        if (_track.Width <= 0f)
        {
            return;
        }

        float band = _track.Height;
        // The slack beyond each end is one track height, which is the marker's 16 units at the
        // current scale.
        if (point.X < _track.X - band || point.X > _track.Right + band)
        {
            return;
        }

        float fraction = Math.Clamp((point.X - _track.X) / _track.Width, 0f, 1f);
        float raw = Minimum + fraction * (Maximum - Minimum);
        // Snaps to steps counted from Minimum; e.g. 0..100 step 5 with raw 37.4 rounds to 35.
        // Maximum is reached only if it is a whole number of steps from Minimum, since the
        // setter's clamp cannot round up to it.
        Value = Step > 0f ? Minimum + MathF.Round((raw - Minimum) / Step) * Step : raw;

        RaiseActivated();
    }

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        // The readout claims the right of the band first - its width is the
        // largest it ever reads, so the track sits still while the last column
        // changes underneath it.
        float readoutWidth = ReadoutWidth(context);

        float trackWidth = context.Px(TrackUnits);
        // Positions are laid out right to left: a 10-unit inset, the readout column, a gap, then
        // the track.
        float right = contentRect.Right - context.Px(10f) - readoutWidth - context.Px(ReadoutGapUnits);
        float trackHeight = context.Px(ThumbHeightUnits);

        _track = new UiRect(right - trackWidth, contentRect.Y + (contentRect.Height - trackHeight) * 0.5f, trackWidth, trackHeight);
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
        float ramp = UiRowStyle.Highlight(this);

        UiRowStyle.DrawFrame(painter, this, Label, ramp, _track.X);

        // The rail: the full track in the track colour, and the lit part in the
        // accent, laid down to the marker.
        var context = painter.Context;
        float appear = Visual.Appear;

        UiRect track = _track;
        float railHeight = context.Px(RailUnits);
        float railY = track.Y + (track.Height - railHeight) * 0.5f;
        // The spring may overshoot between 0 and 1, so it is clamped before it sizes the lit part
        // and places the marker.
        float fraction = Math.Clamp(_display.Value, 0f, 1f);
        Bgra32 bar = IsEnabled ? Theme.Accent : Theme.TextDisabled;

        painter.FillRect(new UiRect(track.X, railY, track.Width, railHeight), UiPalette.Fade(Theme.Track, appear), UiBlend.AlphaBlend);
        painter.FillRect(new UiRect(track.X, railY, track.Width * fraction, railHeight), UiPalette.Fade(bar, appear), UiBlend.AlphaBlend);

        float thumbWidth = context.Px(ThumbWidthUnits);
        float thumbX = track.X + track.Width * fraction - thumbWidth * 0.5f;
        Bgra32 thumb = IsEnabled
            ? Interpolate.Lerp(Theme.TextBright, Theme.AccentHover, ramp * 0.35f)
            : Theme.TextDisabled;
        painter.FillRect(new UiRect(thumbX, track.Y, thumbWidth, track.Height), UiPalette.Fade(thumb, appear), UiBlend.AlphaBlend);

        // The readout right-aligns to the band's edge inside its own column,
        // vertically centred on it.
        float readoutPx = context.Px(ReadoutSizeUnits);
        string readout = Readout();
        float readoutAdvance = Theme.Mono.MeasureWidth(readout.AsSpan(), readoutPx);
        // Same 10-unit inset ArrangeContent uses, so the readout column and the track's
        // reservation line up.
        float readoutRight = Bounds.Right - context.Px(10f);
        UiRect readoutRect = new(
            readoutRight - ReadoutWidth(context),
            Bounds.Y,
            ReadoutWidth(context),
            Bounds.Height);
        painter.DrawText(
            Theme.Mono,
            readout.AsSpan(),
            new UiVec2(readoutRight - readoutAdvance, UiRowStyle.CenterY(Theme.Mono, readoutPx, readoutRect)),
            readoutPx,
            UiPalette.Fade(IsEnabled ? Theme.Text : Theme.TextDisabled, appear),
            UiBlend.AlphaBlend);
    }

    /// <summary>
    /// The readout's text, rendered only when the value has changed - two
    /// floating-point formats a frame was nothing but allocation.
    /// </summary>
    private string Readout()
    {
        // Compared exactly with !=, since any change at all in the float may change the formatted
        // text.
        if (_readout == null || _readoutValue != _value)
        {
            _readoutValue = _value;
            _readout = Format?.Invoke(_value) ?? _value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        return _readout;
    }

    /// <summary>
    /// The readout column's width, remeasured only when
    /// <see cref="LayoutContext.Scale"/> or the value changes.
    /// </summary>
    private float ReadoutWidth(LayoutContext context)
    {
        if (_readoutWidthScale == context.Scale && _readoutWidthValue == _value)
        {
            return _readoutWidth;
        }

        float readoutPx = context.Px(ReadoutSizeUnits);
        // Widest of the current value and both bounds, so the column keeps its width at the ends
        // of the range and the track does not move as the digits change.
        float width = MathF.Max(
            Theme.Mono.MeasureWidth(Readout().AsSpan(), readoutPx),
            Theme.Mono.MeasureWidth(Stamp(Minimum).AsSpan(), readoutPx));
        width = MathF.Max(width, Theme.Mono.MeasureWidth(Stamp(Maximum).AsSpan(), readoutPx));

        _readoutWidthScale = context.Scale;
        _readoutWidthValue = _value;
        _readoutWidth = MathF.Max(context.Px(ReadoutMinUnits), width);
        return _readoutWidth;
    }

    /// <summary>
    /// A bound's rendering, by the same rule the readout uses - the column is
    /// sized to the widest of the value and the two bounds.
    /// </summary>
    private string Stamp(float value) =>
        Format?.Invoke(value) ?? value.ToString("0.##", CultureInfo.InvariantCulture);
}
