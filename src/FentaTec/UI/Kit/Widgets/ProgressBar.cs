using FentaTec.Core.Graphics;
using FentaTec.UI.Animation;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>A thin horizontal fill bar on a 10 percent track.</summary>
/// <remarks>
///     The value is breathed toward its target and clamped to the 0-1 range.
/// </remarks>
public class ProgressBar : UiElement
{
    private readonly Spring _shown = new(0f, 0.12f);

    /// <summary>Initializes a progress bar.</summary>
    public ProgressBar(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
    }

    /// <remarks>The theme the bar draws with.</remarks>
    public UiTheme Theme { get; }

    /// <remarks>The fraction to show, 0-1; out-of-range values are clamped when breathed.</remarks>
    public float Value { get; set; }

    /// <remarks>Fill colour; the theme accent when unset.</remarks>
    public Bgra32? Fill { get; set; }

    /// <remarks>Bar thickness in 60-percent px.</remarks>
    public float Thickness { get; set; } = 4f;

    /// <inheritdoc />
    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) =>
        new(available.X, context.Px(Thickness));

    /// <inheritdoc />
    protected override void OnUpdate(float elapsedSeconds)
    {
        // Clamping the target keeps the animated value in 0-1 even if Value is set outside it.
        _shown.Target = Math.Clamp(Value, 0f, 1f);
        _shown.Update(elapsedSeconds);
    }

    /// <inheritdoc />
    protected override void OnDraw(UiPainter painter)
    {
        var thickness = painter.Context.Px(Thickness);
        var track = new UiRect(Bounds.X, Bounds.Center.Y - (thickness * 0.5f), Bounds.Width, thickness);
        painter.FillRect(track, UiPalette.White(0.1f));
        painter.FillRect(
            new UiRect(track.X, track.Y, track.Width * Math.Clamp(_shown.Value, 0f, 1f), thickness),
            Fill ?? Theme.Accent);
    }
}
