/*
 * Gives a UiPainter a recording renderer and checks what reaches it once a 50 by 50 clip and 0.5
 * opacity are pushed. The recorder keeps each quad's vertices in top-left, top-right,
 * bottom-right, bottom-left order and ignores glyph and backdrop calls. A rectangle overlapping
 * the clip is cut to it, its texture coordinates cut in step and its alpha halved. Polygons and
 * triangles are checked only to stay inside the clip.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Tests.UI;

/// <summary>What the painter hands the renderer: device quads trimmed to the clip and faded.</summary>
public class UiPainterTests
{
    private sealed class RecordingRenderer : IUiRenderer
    {
        public List<UiVertex[]> Quads { get; } = [];

        public void DrawQuad(UiImage image, in UiVertex topLeft, in UiVertex topRight, in UiVertex bottomRight, in UiVertex bottomLeft, UiBlend blend = UiBlend.AlphaBlend)
            => Quads.Add([topLeft, topRight, bottomRight, bottomLeft]);

        public void DrawGlyph(UiFont font, in UiGlyph glyph, Bgra32 color, in UiTextEffects? effects, UiBlend blend)
        {
        }

        public void DrawBackdrop(ReadOnlySpan<UiVec2> polygon, float sigmaPx, Bgra32 tint, float opacity, float zoom)
        {
        }
    }

    [Fact]
    public void ShapesAreTrimmedToTheClipAndFadedByOpacity()
    {
        var renderer = new RecordingRenderer();
        var painter = new UiPainter(renderer, new LayoutContext(1920f, 1080f));
        painter.PushClip(new UiRect(0f, 0f, 50f, 50f));
        painter.PushOpacity(0.5f);

        painter.FillRect(new UiRect(25f, 25f, 50f, 50f), Bgra32.White);
        var quad = Assert.Single(renderer.Quads);
        // The rectangle's top-left (25, 25) lies inside the clip and keeps UV (0, 0); half of
        // alpha 255 is 127.5, recorded as 127.
        Assert.Equal(new UiVertex(25f, 25f, 0f, 0f, Bgra32.White.WithAlpha(127)), quad[0]);
        // The far corner is cut back to the clip, its texture coordinate with it.
        Assert.Equal(new UiVertex(50f, 50f, 0.5f, 0.5f, Bgra32.White.WithAlpha(127)), quad[2]);

        renderer.Quads.Clear();
        // Both shapes reach (90, 10) and (10, 90), well past the clip, so every vertex they emit
        // must sit at or within 50 on both axes.
        painter.FillPolygon([new UiVec2(10f, 10f), new UiVec2(90f, 10f), new UiVec2(10f, 90f)], Bgra32.White, filtered: false);
        painter.FillTriangle(new UiVec2(10f, 10f), new UiVec2(90f, 10f), new UiVec2(10f, 90f), Bgra32.White);
        Assert.NotEmpty(renderer.Quads);
        Assert.All(renderer.Quads.SelectMany(q => q), v => Assert.True(v.X <= 50f && v.Y <= 50f));
    }
}
