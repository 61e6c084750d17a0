using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Tests.UIKit;

internal static class UiKitTestTheme
{
    /// <summary>A theme over a measurement-only font: every printable character ten pixels wide at 20 px.</summary>
    public static UiTheme Create()
    {
        var glyphs = new List<GlyphInfo>();
        for (var c = 32; c < 127; c++)
            glyphs.Add(new GlyphInfo(c, 0, 0, 0, 0, 0f, 0f, 10f));
        var atlas = new FontAtlasData(FontAtlasKind.Coverage, 1, 1, new byte[1], 20f, 16f, 4f, 0f, glyphs);
        return new UiTheme(UiFont.ForMeasurement(atlas));
    }
}
