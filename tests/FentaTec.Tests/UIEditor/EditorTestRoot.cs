using FentaTec.Input;
using FentaTec.UI;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Tests.UIEditor;

/// <summary>An editor root over a measurement-only font, driven frame by frame with a mouse the way the host drives it.</summary>
internal sealed class EditorTestRoot
{
    public const float Width = 800, Height = 600;

    private readonly InputState _input = new();

    public EditorTestRoot(UiElement content)
    {
        Root = new EditorRoot(Theme) { Content = content };
        Root.Layout(Width, Height);
    }

    public static EditorTheme Theme { get; } = new(new Fonts());

    public EditorRoot Root { get; }

    /// <summary>Runs one frame with the pointer at <paramref name="point"/> and the left button as given.</summary>
    public void Frame(UiVec2 point, bool down)
    {
        _input.BeginFrame();
        _input.Mouse.SetPosition(point.X, point.Y);
        _input.Mouse.SetButton(MouseButton.Left, down);
        Root.Frame(_input, Width, Height, 1f / 60f);
    }

    /// <summary>Presses and releases the left button at <paramref name="point"/>, one frame each.</summary>
    public void Click(UiVec2 point)
    {
        Frame(point, true);
        Frame(point, false);
    }

    /// <summary>Every face is one font whose printable characters are ten pixels wide at 20 px.</summary>
    private sealed class Fonts : IEditorFonts
    {
        private readonly UiFont _font;

        public Fonts()
        {
            var glyphs = new List<GlyphInfo>();
            for (var c = 32; c < 127; c++)
                glyphs.Add(new GlyphInfo(c, 0, 0, 0, 0, 0f, 0f, 10f));
            _font = UiFont.ForMeasurement(new FontAtlasData(FontAtlasKind.Coverage, 1, 1, new byte[1], 20f, 16f, 4f, 0f, glyphs));
        }

        public UiFont Font(EditorFontFace face, float sizePx) => _font;
    }
}
