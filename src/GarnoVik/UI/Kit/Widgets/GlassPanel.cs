/*
 * Draws a panel as a blurred backdrop, tinted either flat or with a vertical two-colour gradient,
 * then outlines the chosen edges, all inside one pushed opacity layer. Tint, Blur and Border left
 * null fall back to the matching Theme values at each draw, so later theme changes still apply.
 * The static DrawEdges helper needs no panel instance and can outline any rectangle.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.UI.Kit.Widgets;
public class GlassPanel : Panel
{
    public UiEdges BorderEdges {
        get;
        set;
    } = UiEdges.All;
    public float Opacity {
        get;
        set;
    } = 1f;
    public GlassPanel(UiTheme theme) {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;

    }
    public UiTheme Theme {
        get;
    }
    public Bgra32? Tint {
        get;
        set;
    }
    public Bgra32? TintBottom {
        get;
        set;
    }
    public float? Blur {
        get;
        set;
    }
    public Bgra32? Border {
        get;
        set;
    }
    protected override void OnDraw(UiPainter painter) {
        // Opacity at or below 0.002 returns before PushOpacity, so the push at the next step and
        // the PopOpacity at the end always come as a pair.
        if (Opacity <= 0.002f) {
            return;
        }
        painter.PushOpacity(Opacity);
        var tint = Tint ?? Theme.Panel;
        var blur = painter.Context.Px(Blur ?? Theme.GlassBlur);
        // With a bottom colour the backdrop gets a transparent tint and a gradient runs over it
        // from Tint at the top (stop 0) to TintBottom at the bottom (stop 1). Without one, the
        // backdrop carries the flat tint itself.
        if (TintBottom is { } bottom) {
            painter.DrawBackdrop(Bounds, blur, Bgra32.Transparent);
            Span<UiGradientStop> gradient = [
                new(0f, tint),
                new(1f, bottom)];
            painter.FillGradient(Bounds, gradient, UiGradientDirection.Vertical);
        } else {
            painter.DrawBackdrop(Bounds, blur, tint);
        }
        DrawEdges(painter, Bounds, Border ?? Theme.Border, BorderEdges);
        painter.PopOpacity();
    }
    /// <summary>
    /// Each flagged edge becomes a filled strip of one Px unit inside rect. A colour with zero
    /// alpha or an empty edge set draws nothing.
    /// </summary>
    public static void DrawEdges(UiPainter painter, UiRect rect, Bgra32 color, UiEdges edges) {
        ArgumentNullException.ThrowIfNull(painter);
        if (color.A == 0 || edges == UiEdges.None) {
            return;
        }
        var thickness = painter.Context.Px(1f);
        if (edges.HasFlag(UiEdges.Top)) {
            painter.FillRect(new UiRect(rect.X, rect.Y, rect.Width, thickness), color);
        }
        if (edges.HasFlag(UiEdges.Bottom)) {
            // The bottom and right strips are offset back by their thickness so they stay inside
            // rect rather than hanging past it.
            painter.FillRect(new UiRect(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        }
        if (edges.HasFlag(UiEdges.Left)) {
            painter.FillRect(new UiRect(rect.X, rect.Y, thickness, rect.Height), color);
        }
        if (edges.HasFlag(UiEdges.Right)) {
            painter.FillRect(new UiRect(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }
    }
}
