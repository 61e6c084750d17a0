using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Hud;

/// <summary>
/// The per-frame stage an overlay draws on: where it may paint and how a world point becomes a screen one.
/// An overlay without one still works; it simply has nothing to say.
/// </summary>
/// <param name="Painter">The 2D canvas, in virtual units, bottom-up, drawn under the GUI.</param>
/// <param name="Font">The small caption face, already laid out and ready to have its metrics read.</param>
/// <param name="Width">The drawable width in pixels: the painter's virtual width and the projection's aspect.</param>
/// <param name="Height">The drawable height in pixels, likewise.</param>
/// <param name="Eye">The camera the world point is viewed from.</param>
/// <param name="Projection">The matching projection, kept whole so an overlay never rebuilds it.</param>
/// <param name="Tick">The presentation frame, for anything that fades over time.</param>
public readonly record struct HudOverlayFrame(
    UiPainter Painter,
    UiFont Font,
    float Width,
    float Height,
    Camera3D Eye,
    Matrix4f Projection,
    int Tick)
{
    /// <summary>
    /// <paramref name="world"/> on the current screen, in virtual units with Y rising; <c>null</c> behind the eye.
    /// </summary>
    public UiVec2? ToScreen(Vector3d world)
        => HudProjection.ToScreen(Eye, Projection, world, Width, Height);
}

/// <summary>Where a world point lands on a screen given a camera and its projection.</summary>
/// <remarks>
/// The GUI runtime keeps the one used while building a layout to itself, and that copy is sealed behind its
/// building. Overlays are drawn much later, from the raw camera and projection a frame already carries, so
/// they need the arithmetic on its own rather than a second way of asking the runtime to use the answers it
/// threw away.
/// <para>
/// View space here looks down +Z, the same convention as the renderer and the input raycast.
/// </para>
/// </remarks>
public static class HudProjection
{
    /// <summary>
    /// <paramref name="world"/> on a screen <paramref name="width"/> by <paramref name="height"/> pixels, in the
    /// painter's virtual units (bottom-up, the same space every other overlay uses), or <c>null</c> when it sits
    /// at or behind the eye and draws nowhere.
    /// </summary>
    public static UiVec2? ToScreen(in Camera3D eye, in Matrix4f projection, Vector3d world, float width, float height)
    {
        // Only the translation column of the model-view built around the point is read: it is the
        // point's position in view space.
        var view = eye.CreateModelView(world);
        var viewX = view.M14;
        var viewY = view.M24;
        var viewZ = view.M34;
        // Only the X, Y and W rows of the clip transform are computed; depth is never needed for a
        // 2D position.
        var clipX = (projection.M11 * viewX) + (projection.M12 * viewY) + (projection.M13 * viewZ) + projection.M14;
        var clipY = (projection.M21 * viewX) + (projection.M22 * viewY) + (projection.M23 * viewZ) + projection.M24;
        var clipW = (projection.M41 * viewX) + (projection.M42 * viewY) + (projection.M43 * viewZ) + projection.M44;
        // A W at or near zero means the point is on or behind the eye plane, where the divide
        // would blow up or mirror the point onto the screen.
        if (clipW <= 1e-6f)
        {
            return null;
        }

        // The perspective divide, then the NDC-to-screen map the GUI's projector applies, with Y flipped the way
        // every 2D overlay's screen space is: bottom-up, so y = 0 sits along the bottom of the canvas.
        var ndcX = clipX / clipW;
        var ndcY = clipY / clipW;
        // NDC −1..1 maps to 0..width; for example ndcX 0 on a 1280-wide screen lands at x 640.
        return new UiVec2(((ndcX + 1f) * 0.5f * width), (1f - ndcY) * 0.5f * height);
    }
}
