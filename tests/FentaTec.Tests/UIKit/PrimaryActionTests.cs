using FentaTec.Rendering;
using FentaTec.Rendering.Headless;
using FentaTec.UI;
using FentaTec.UI.Kit.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Tests.UIKit;

public class PrimaryActionTests
{
    [Fact]
    public void ALaidOutActionDrawsItsPlateOverItsBounds()
    {
        var device = new RecordingGraphicsDevice();
        var batch = new SpriteBatch(device);
        var context = new LayoutContext(1920f, 1080f);
        // Every printable character a blank 10 px cell of an uploaded 1x1 atlas.
        var atlas = new FontAtlasData(FontAtlasKind.Coverage, 1, 1, new byte[1], 20f, 16f, 4f, 0f,
            Enumerable.Range(32, 95).Select(c => new GlyphInfo(c, 0, 0, 0, 0, 0f, 0f, 10f)).ToList());
        var theme = new UiTheme(RhiFontExtensions.Upload(device, atlas)) { Large = true };
        var play = new PrimaryAction(theme, "Play") { Key = "Enter" };
        play.Measure(context, new UiVec2(1920f, 1080f));
        play.Arrange(new UiRect(100f, 200f, 400f, 88f));

        batch.Begin();
        play.Draw(RhiPainterExtensions.Create(batch, context));
        batch.End();

        // The flat plate comes first and covers the arranged bounds; the arrow and key cap follow.
        var plate = device.Draws[0];
        Assert.Equal((100f, 200f, 500f, 288f), (plate.Vertices[0].X, plate.Vertices[0].Y, plate.Vertices[2].X, plate.Vertices[2].Y));
        Assert.True(device.Draws.Sum(draw => draw.QuadCount) > 1);
    }
}
