using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Focus;
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Text;

namespace GarnoVik.UI.Widgets;

/// <summary>On/off switch row; activation flips the value.</summary>
public class Toggle : Control
{
    // The sliding switch: a cut-corner track, a sliding knob, and OFF/ON written into the track.
    private const float TrackWidthUnits = 112, TrackHeightUnits = 30, CutUnits = 8;
    private bool _value;
    /// <summary>
    /// The knob position runs 0 (off) to 1 (on) over 0.22 seconds.
    /// </summary>
    private readonly Tween _knob = new(0, 0.22f, Ease.Snappy);

    public Toggle(UiTheme theme, string label, bool value = false) : base(theme)
    { Label = label ?? string.Empty; _value = value; _knob.SnapTo(value ? 1 : 0); }
    public event Action<bool>? ValueChanged;
    public string Label { get; set; }
    public bool Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            // Animate both ways, at the knob tween's snap speed.
            _knob.Retarget(value ? 1 : 0);
            ValueChanged?.Invoke(value);
        }
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        base.OnUpdate(elapsedSeconds);
        // Advances the knob tween each frame; without this the switch never moves after a change.
        _knob.Update(elapsedSeconds);
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => UiRowStyle.Measure(this, context, available);

    protected override void OnDraw(UiPainter painter)
    {
        float highlight = UiRowStyle.Highlight(this);
        UiRect track = SwitchRect(painter.Context);
        // The track's left edge bounds the caption so the label never runs under the switch.
        UiRowStyle.DrawFrame(painter, this, Label, highlight, track.X);
        DrawSwitch(painter, track, Theme, _knob.Value, highlight, IsEnabled, Visual.Appear);
    }

    private static readonly string Off = "OFF", On = "ON";

    /// <summary>Draws the switch: a cut-corner track whose fill is clipped to the sliding knob half,
    /// with OFF and ON centred in their own halves.</summary>
    public static void DrawSwitch(UiPainter painter, UiRect track, UiTheme theme, float on, float highlight, bool enabled, float appear)
    {
        ArgumentNullException.ThrowIfNull(painter); ArgumentNullException.ThrowIfNull(theme);
        float cut = painter.Context.Px(CutUnits);
        // The faint track is always drawn.
        painter.FillCutRect(track, cut, UiCorners.TopLeft | UiCorners.BottomRight, UiPalette.White(Interpolate.Lerp(.05f, .09f, highlight) * appear), UiBlend.AlphaBlend);
        float knobWidth = track.Width * .5f;
        // The knob is half the track wide and slides from the left half at 0 to the right half at
        // 1.
        UiRect knob = new(track.X + knobWidth * on, track.Y, knobWidth, track.Height);
        // Fill fades from faint white when off to accent when on, or to the disabled colour when
        // disabled.
        Bgra32 fill = Interpolate.Lerp(UiPalette.White(.16f), enabled ? theme.Accent : theme.TextDisabled, on);
        // The fill is clipped to the knob's half of the same cut track.
        painter.PushClip(knob);
        painter.FillCutRect(track, cut, UiCorners.TopLeft | UiCorners.BottomRight, UiPalette.Fade(fill, appear), UiBlend.AlphaBlend);
        painter.PopClip();
        // Word tracking is fixed at 0.2 here and ignores the theme's label tracking.
        float size = painter.Context.Px(14f), tracking = .2f;
        // Each word is centred in its own half of the track.
        void DrawWord(string word, UiRect box, Bgra32 color)
        {
            float width = UiPainter.MeasureLabel(theme.Heading, word.AsSpan(), size, tracking);
            // Both words share one cap line.
            UiVec2 position = new(box.X + (box.Width - width) * .5f, UiRowStyle.CapsCenterY(theme.Heading, size, box));
            painter.DrawLabel(theme.Heading, word, position, size, UiPalette.Fade(enabled ? color : theme.TextDisabled, appear), tracking);
        }
        DrawWord(Off, new(track.X, track.Y, knobWidth, track.Height),
            Interpolate.Lerp(theme.TextBright, theme.TextDim, on));
        DrawWord(On, new(track.X + knobWidth, track.Y, knobWidth, track.Height),
            Interpolate.Lerp(theme.TextDim, theme.OnAccent, on));
    }

    private UiRect SwitchRect(LayoutContext context)
    {
        float width = context.Px(TrackWidthUnits), height = context.Px(TrackHeightUnits);
        // The switch sits 10 units from the row's right edge and is centred vertically.
        return new(Bounds.Right - context.Px(10) - width, Bounds.Y + (Bounds.Height - height) * .5f, width, height);
    }
    /// <summary>
    /// Returns true only when the press changes the value, so a redundant direction falls through
    /// to other navigation.
    /// </summary>
    public override bool HandleNavigate(NavDirection direction)
    {
        // Left turns the switch off, Right turns it on.
        switch (direction)
        {
            case NavDirection.Left when Value: Value = false; return true;
            case NavDirection.Right when !Value: Value = true; return true;
            default: return false;
        }
    }
    protected override void OnActivate() => Value = !Value;
}
