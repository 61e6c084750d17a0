using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Focus;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>The original's on/off switch: a beveled track with a sliding knob, <c>OFF</c> and
/// <c>ON</c> captions inside it. <see cref="Value"/> raises <see cref="ValueChanged"/>; the
/// knob slides to the new value.</summary>
public class Toggle : Control
{
    private const float TrackWidthUnits = 112, TrackHeightUnits = 30, CutUnits = 8;
    private bool _value;
    /// <summary>
    /// The knob position runs from 0 (off) to 1 (on) and moves over 0.22 seconds; drawing reads its
    /// current value instead of the bool, so a change is shown as a slide.
    /// </summary>
    private readonly Tween _knob = new(0f, 0.22f, Ease.Snappy);

    public Toggle(UiTheme theme, string label, bool value = false) : base(theme)
    {
        Label = label ?? string.Empty;
        _value = value;
        // Snapping instead of retargeting makes a new toggle start at its value, without sliding
        // there on its first frames.
        _knob.SnapTo(value ? 1f : 0f);
    }

    /// <summary>Raised after the value changes.</summary>
    public event Action<bool>? ValueChanged;

    /// <summary>Visible caption.</summary>
    public string Label { get; set; }

    /// <summary>On or off. Raising it slides the knob.</summary>
    public bool Value
    {
        get => _value;
        set
        {
            // Setting the same value does nothing: ValueChanged is not raised and a slide already
            // in progress is not restarted.
            if (_value == value) return;
            _value = value;
            // The field and the knob target are updated before the event, so a handler that reads
            // Value or sets it again sees the new state.
            _knob.Retarget(value ? 1f : 0f);
            ValueChanged?.Invoke(value);
        }
    }

    /// <inheritdoc />
    public override bool HandleNavigate(NavDirection direction)
    {
        switch (direction)
        {
            // Left only turns an on switch off and Right only turns an off switch on. Any other
            // direction, or pressing toward the current state, returns false so navigation can
            // handle it.
            case NavDirection.Left when Value: Value = false; return true;
            case NavDirection.Right when !Value: Value = true; return true;
        }
        return false;
    }

    /// <summary>
    /// Activation by key or click always flips the value, so it goes through the setter and raises
    /// ValueChanged.
    /// </summary>
    protected override void OnActivate() => Value = !Value;

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // The knob only advances here, so a control that is not updated keeps its knob frozen
        // mid-slide.
        _knob.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        UiRowStyle.Measure(this, context, available);

    protected override void OnDraw(UiPainter painter)
    {
        float highlight = UiRowStyle.Highlight(this);
        var track = SwitchRect(painter.Context);
        // Passing the track's left edge stops the caption one gap before the switch.
        UiRowStyle.DrawFrame(painter, this, Label, highlight, track.X);
        DrawSwitch(painter, track, Theme, _knob.Value, highlight, IsEnabled, Visual.Appear);
    }

    /// <summary>Draws a switch's track and knob into <paramref name="track"/> (world pixels): the
    /// cut-track idiom of the original, with the accent-filled half covering <c>ON</c>.
    /// </summary>
    public static void DrawSwitch(UiPainter painter, UiRect track, UiTheme theme, float on, float highlight, bool enabled,
        float appear)
    {
        ArgumentNullException.ThrowIfNull(painter);
        ArgumentNullException.ThrowIfNull(theme);
        if (theme.Large)
        {
            DrawLargeSwitch(painter, track, theme, on, enabled, appear);
            return;
        }
        float cut = painter.Context.Px(CutUnits);
        var idiom = UiCorners.TopLeft | UiCorners.BottomRight;
        // The bare track brightens from 5% to 9% white as the row highlight rises, and scales with
        // the appear fade.
        painter.FillCutRect(track, cut, idiom, UiPalette.White(Interpolate.Lerp(0.05f, 0.09f, highlight) * appear));

        // The knob: one half of the track, clipped so its cut corners follow the track's. Its
        // fill runs from faint white to the accent as the knob travels from off to on.
        float halfWidth = track.Width * 0.5f;
        // The knob is half the track wide and moves by half a track width. With a 112 px track it
        // is 56 px wide and sits 28 px in at on = 0.5.
        var knob = new UiRect(track.X + halfWidth * on, track.Y, halfWidth, track.Height);
        var fill = Interpolate.Lerp(UiPalette.White(0.16f), enabled ? theme.Accent : theme.TextDisabled, on);
        // The whole cut track is filled through a clip the size of the knob, so the knob's outer
        // corners keep the track's cut corners wherever it stands.
        painter.PushClip(knob);
        painter.FillCutRect(track, cut, idiom, UiPalette.Fade(fill, appear));
        painter.PopClip();

        float sizePx = painter.Context.Px(14f);
        const float tracking = 0.2f;
        void DrawWord(string word, UiRect box, Bgra32 color)
        {
            float width = UiPainter.MeasureLabel(theme.Heading, word, sizePx, tracking);
            var origin = new UiVec2(box.X + (box.Width - width) * 0.5f, UiRowStyle.CapsCenterY(theme.Heading, sizePx, box));
            painter.DrawLabel(theme.Heading, word, origin, sizePx, UiPalette.Fade(enabled ? color : theme.TextDisabled, appear), tracking);
        }
        // As the knob moves to on, OFF fades from bright to dim and ON goes from dim to the ink
        // colour that sits on the accent fill.
        DrawWord(Off, new UiRect(track.X, track.Y, halfWidth, track.Height),
            Interpolate.Lerp(theme.TextBright, theme.TextDim, on));
        DrawWord(On, new UiRect(track.X + halfWidth, track.Y, halfWidth, track.Height),
            Interpolate.Lerp(theme.TextDim, theme.OnAccent, on));
    }

    // The quiet large switch: a pill at the row's right edge whose thumb slides from its left end
    // (off) to its right end (on), with the state word to the pill's left.
    private static void DrawLargeSwitch(UiPainter painter, UiRect area, UiTheme theme, float on,
        bool enabled, float appear)
    {
        var context = painter.Context;
        float pillWidth = context.Px(52f);
        float pillHeight = context.Px(28f);
        // The pill is placed against the right edge of the switch rectangle and centred on it
        // vertically.
        var pill = new UiRect(area.Right - pillWidth, area.Center.Y - pillHeight * 0.5f,
            pillWidth, pillHeight);
        var accent = enabled ? theme.Accent : theme.TextDisabled;
        painter.FillRect(pill, UiPalette.Fade(Interpolate.Lerp(
            Bgra32.FromRgba(10, 12, 13, 140), accent, on), appear));
        painter.StrokeRect(pill, context.Px(1f), UiPalette.Fade(
            Interpolate.Lerp(UiPalette.White(0.42f), accent, on), appear));
        float thumb = context.Px(20f);
        // The thumb keeps an equal margin on every side. A 28 px pill and a 20 px thumb give a 4
        // px inset, and 52 - 20 - 8 = 24 px of travel.
        float inset = (pillHeight - thumb) * 0.5f;
        float travel = pillWidth - thumb - inset * 2f;
        painter.FillRect(new UiRect(pill.X + inset + travel * on, pill.Y + inset, thumb, thumb),
            UiPalette.Fade(Interpolate.Lerp(enabled ? theme.TextSecondary : theme.TextDisabled,
                theme.OnAccent, on), appear));
        // The word flips at the halfway point of the slide, not at the end.
        string word = on >= 0.5f ? On : Off;
        // The state word follows the body size but never grows past 18 units.
        float wordSize = context.Px(MathF.Min(18f, theme.BodyTextSize));
        float wordWidth = UiPainter.MeasureLabel(theme.Heading, word, wordSize, WordTracking);
        var wordColor = !enabled ? theme.TextDisabled
            : on >= 0.5f ? theme.Text : theme.TextSecondary;
        // The word's right edge sits 14 units left of the pill.
        painter.DrawLabel(theme.Heading, word, new UiVec2(pill.X - context.Px(14f) - wordWidth,
            UiRowStyle.CapsCenterY(theme.Heading, wordSize, area)), wordSize,
            UiPalette.Fade(wordColor, appear), WordTracking);
    }

    // The switch's own rectangle at the right of the row, inset by the theme's row inset and
    // centered vertically.
    private UiRect SwitchRect(LayoutContext context)
    {
        float width = context.Px(TrackWidthUnits);
        // The large register only changes the height to 44 units. The width stays 112, and the
        // pill is drawn inside that rectangle's right edge.
        float height = context.Px(Theme.Large ? 44f : TrackHeightUnits);
        return new UiRect(Bounds.Right - context.Px(Theme.RowInset) - width,
            Bounds.Y + (Bounds.Height - height) * 0.5f, width, height);
    }

    private const float WordTracking = 0.1f;
    private static readonly string Off = "OFF", On = "ON";
}
