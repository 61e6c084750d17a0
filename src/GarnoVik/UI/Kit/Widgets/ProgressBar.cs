using GarnoVik.Core.Graphics;
using GarnoVik.UI.Animation;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;

/// <summary>
/// A thin determinate-progress track with an animated fill. The fill
/// defaults to the theme accent.
/// </summary>
public class ProgressBar : UiElement {
    private readonly Spring _shown = new(0f, 0.12f);

    public ProgressBar(UiTheme theme) {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
    }

    public UiTheme Theme { get; }

    /// <summary>Progress 0..1 (animated toward). Default 0.</summary>
    public float Value { get; set; }

    /// <summary>Track thickness in pixels at scale 1. Default 4.</summary>
    public float Thickness { get; set; } = 4;

    /// <summary>Fill colour. Null uses the theme accent.</summary>
    public Bgra32? Fill { get; set; }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available)
        => new(available.X, context.Px(Thickness));

    protected override void OnUpdate(float elapsedSeconds) {
        // Value is not clamped when set; clamping the target keeps the spring inside 0..1.
        _shown.Target = Math.Clamp(Value, 0f, 1f);
        _shown.Update(elapsedSeconds);
    }

    protected override void OnDraw(UiPainter painter) {
        var height = painter.Context.Px(Thickness);
        var track = new UiRect(Bounds.X, Bounds.Center.Y - height * 0.5f, Bounds.Width, height);
        painter.FillRect(track, UiPalette.White(0.10f));
        // The spring can overshoot, so the displayed value is clamped again to keep the fill
        // inside the track.
        painter.FillRect(new UiRect(track.X, track.Y, track.Width * Math.Clamp(_shown.Value, 0f, 1f), height), Fill ?? Theme.Accent);
    }
}
