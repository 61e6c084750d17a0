using System;
using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.UI.Kit.Widgets;

/// <summary>
/// A card drawn on backdrop-blur glass: the pixels behind the element are blurred, then a
/// tinted block sits over them with a hairline border. Everything laid out inside it —
/// children, and content drawn directly by a derived panel — shows through the same glass.
/// </summary>
public class GlassPanel : global::FentaTec.UI.Layout.Panel
{
    /// <summary>Gets or sets which edges carry the hairline border.</summary>
    public UiEdges BorderEdges { get; set; } = UiEdges.All;

    /// <summary>Gets or sets the element's overall opacity, 0..1. 1 is opaque.</summary>
    /// <remarks>
    /// Fades the whole glass — backdrop, tint and border — as one surface, so content laid out inside it
    /// dims with it; route the value through an animation to lift a screen or collapse a panel.
    /// </remarks>
    public float Opacity { get; set; } = 1f;

    /// <summary>Initializes a new instance of the <see cref="GlassPanel"/> class.</summary>
    /// <param name="theme">The theme whose glass properties the panel resolves from.</param>
    public GlassPanel(UiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
    }

    /// <summary>Gets the theme whose glass properties the panel resolves from.</summary>
    public UiTheme Theme { get; }

    /// <summary>
    /// Gets or sets the tint over the blurred backdrop; <see langword="null"/> uses <see cref="UiTheme.Panel"/>.
    /// </summary>
    public Bgra32? Tint { get; set; }

    /// <summary>
    /// Gets or sets the color the tint fades into toward the bottom edge — <see cref="Tint"/> at the top,
    /// this at the bottom; <see langword="null"/> keeps the tint flat.
    /// </summary>
    public Bgra32? TintBottom { get; set; }

    /// <summary>Gets or sets the backdrop blur in pixels; <see langword="null"/> uses <see cref="UiTheme.GlassBlur"/>.</summary>
    public float? Blur { get; set; }

    /// <summary>
    /// Gets or sets the hairline border's color; <see langword="null"/> uses
    /// <see cref="UiTheme.Border"/>.
    /// </summary>
    public Bgra32? Border { get; set; }

    protected override void OnDraw(UiPainter painter)
    {
        // At near-zero opacity nothing is drawn, skipping the blur.
        if (Opacity <= 0.002f)
        {
            return;
        }

        // Every draw below runs under this opacity and must stay before the PopOpacity call, or
        // the stack stays unbalanced.
        painter.PushOpacity(Opacity);

        var tint = Tint ?? Theme.Panel;
        float blur = painter.Context.Px(Blur ?? Theme.GlassBlur);

        // With a bottom color the backdrop is blurred untinted and a vertical gradient laid over
        // it; otherwise the backdrop call applies the flat tint itself.
        if (TintBottom is { } bottom)
        {
            painter.DrawBackdrop(Bounds, blur, Bgra32.Transparent);

            Span<UiGradientStop> stops = stackalloc UiGradientStop[]
            {
                new UiGradientStop(0f, tint),
                new UiGradientStop(1f, bottom)
            };

            painter.FillGradient(Bounds, stops, UiGradientDirection.Vertical);
        }
        else
        {
            painter.DrawBackdrop(Bounds, blur, tint);
        }

        // The border is drawn after the fill so the tint never covers it.
        DrawEdges(painter, Bounds, Border ?? Theme.Border, BorderEdges);
        painter.PopOpacity();
    }

    /// <summary>
    /// Draws the panel's hairline border on the given edges in <paramref name="color"/> — the helper
    /// derived panels call when they fill their own interior but want the shared glass edge.
    /// </summary>
    public static void DrawEdges(UiPainter painter, UiRect rect, Bgra32 color, UiEdges edges)
    {
        ArgumentNullException.ThrowIfNull(painter);

        // A fully transparent color or no edges draws nothing.
        if (color.A == 0 || edges == UiEdges.None)
        {
            return;
        }

        // Lines are 1 px scaled and sit inside the rect: the bottom and right edges are inset by
        // their own width.
        float line = painter.Context.Px(1f);

        if (edges.HasFlag(UiEdges.Top))
        {
            painter.FillRect(new UiRect(rect.X, rect.Y, rect.Width, line), color);
        }

        if (edges.HasFlag(UiEdges.Bottom))
        {
            painter.FillRect(new UiRect(rect.X, rect.Bottom - line, rect.Width, line), color);
        }

        if (edges.HasFlag(UiEdges.Left))
        {
            painter.FillRect(new UiRect(rect.X, rect.Y, line, rect.Height), color);
        }

        if (edges.HasFlag(UiEdges.Right))
        {
            painter.FillRect(new UiRect(rect.Right - line, rect.Y, line, rect.Height), color);
        }
    }
}
