/*
 * A sprite-batch painter drawing into a recording device is checked for the draws it emits, and
 * the backdrop ladder for which two blur levels it picks for a requested sigma and how far it
 * leans toward the upper one.
 */
using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;

namespace FentaTec.Tests.UIRhi;

public class RhiUiRendererTests
{
    [Fact]
    public void PaintedQuadsAndGlyphsBecomeSpriteDraws()
    {
        var device = new RecordingGraphicsDevice();
        var batch = new SpriteBatch(device);
        // One 4x6 glyph at the atlas origin of an 8x8 coverage atlas.
        var atlas = new FontAtlasData(FontAtlasKind.Coverage, 8, 8, new byte[64], 8f, 6f, 2f, 0f,
            [new GlyphInfo('A', 0, 0, 4, 6, 0f, -6f, 5f)]);
        var font = RhiFontExtensions.Upload(device, atlas);
        var painter = RhiPainterExtensions.Create(batch, new LayoutContext(1920f, 1080f));

        batch.Begin();
        painter.FillRect(new UiRect(0f, 0f, 10f, 10f), Bgra32.White, UiBlend.Additive);
        painter.DrawText(font, "A", new UiVec2(20f, 20f), 8f, Bgra32.White);
        batch.End();

        // Uploading the font sends its single 8x8 atlas to the device as one texture.
        var upload = Assert.Single(device.Textures);
        Assert.Equal((8, 8), (upload.Width, upload.Height));
        // The fill and the glyph differ in texture and blend, and the test expects them as two
        // separate draws of one quad each.
        Assert.Equal(2, device.Draws.Count);
        var fill = device.Draws[0];
        Assert.Equal((TextureHandle.None, BlendMode.Additive, 1), (fill.Texture, fill.Blend, fill.QuadCount));
        // Vertex 2 is the far corner, so a 10x10 rect from the origin ends at (10, 10).
        Assert.Equal((10f, 10f), (fill.Vertices[2].X, fill.Vertices[2].Y));
        var text = device.Draws[1];
        Assert.Equal((font.Texture.ToTextureHandle(), BlendMode.AlphaBlend, 1), (text.Texture, text.Blend, text.QuadCount));
        // The glyph samples its own cell of the atlas.
        Assert.Equal((0.5f, 0.75f), (text.Vertices[2].U, text.Vertices[2].V));
    }

    /// <summary>
    /// Weights are taken in log sigma: for sigma 4 between levels 2 and 8, (log 4 − log 2) / (log 8
    /// − log 2) = 0.5; sigma 1 below the ladder and 20 above it both give weight 0, the ends being
    /// 2 to 8 and 8 to 8.
    /// </summary>
    [Theory]
    [InlineData(4f, 2f, 8f, 0.5f)]
    [InlineData(1f, 2f, 2f, 0f)]
    [InlineData(20f, 8f, 8f, 0f)]
    public void TheBackdropLadderIsPickedInLogRadius(float sigma, float lower, float upper, float blend)
    {
        var backdrop = new RhiBackdrop(
            [new RhiBackdropLevel(new TextureHandle(1), 2f), new RhiBackdropLevel(new TextureHandle(2), 8f)], 100f, 100f);

        Assert.True(backdrop.TryPick(sigma, out var low, out var high, out var weight));
        Assert.Equal((lower, upper), (low.SigmaPx, high.SigmaPx));
        Assert.Equal(blend, weight, 3);
    }
}
