using System.Globalization;
using FentaTec.Presentation.Text;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Text;
using FentaTec.Rendering;

namespace FentaTec.Editor;

/// <summary>The editor typefaces over the sized-face loader: the interface face (Inter regular),
/// the strong face (Inter semibold, else Barlow medium) and JetBrains Mono, each as its own
/// size-cached <see cref="SizedFontSet"/>, plus an optional Material Icons face limited to the
/// codepoints the editor's icon names use.</summary>
internal sealed class EditorFonts : IEditorFonts, IDisposable
{
    private const string InterfaceFile = "Inter-Regular.ttf";
    private const string StrongFile = "Inter-SemiBold.ttf";
    // Barlow-Medium stays as a fallback when the Inter semibold face is absent
    private const string FallbackStrongFile = "Barlow-Medium.ttf";
    private const string IconFile = "MaterialIcons-Regular.ttf";
    private const string IconNames = "MaterialIcons-Regular.codepoints";

    private readonly SizedFontSet _interface, _strong, _mono;
    private readonly SizedFontSet? _icons;
    private readonly Dictionary<string, int> _iconCodepoints = new(StringComparer.Ordinal);

    public EditorFonts(IGraphicsDevice device)
    {
        _interface = new SizedFontSet(device,
            UiFontLibrary.Exists(InterfaceFile) ? InterfaceFile : "Barlow-Regular.ttf");
        _strong = new SizedFontSet(device,
            UiFontLibrary.Exists(StrongFile) ? StrongFile
                : UiFontLibrary.Exists(FallbackStrongFile) ? FallbackStrongFile : "Barlow-Regular.ttf");
        _mono = new SizedFontSet(device, "JetBrainsMono-Regular.ttf");
        // Material Icons: only the codepoints the editor's icon names use are loaded
        var codepointsFile = Path.Combine(UiFontLibrary.FontsDirectory, IconNames);
        // Icons load only when both the font and its codepoint list are present; otherwise
        // IconFont yields null and every IconCodepoint lookup returns -1.
        if (UiFontLibrary.Exists(IconFile) && File.Exists(codepointsFile))
        {
            foreach (var row in File.ReadLines(codepointsFile))
            {
                var space = row.IndexOf(' ');
                // Each row is a name, a space and a hex codepoint. Rows with an empty name, bad
                // hex or a codepoint above 0xFFFF are skipped, and the first row wins for a
                // repeated name.
                if (space > 0 &&
                    int.TryParse(row.AsSpan(space + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var codepoint) &&
                    codepoint <= ushort.MaxValue)
                    _iconCodepoints.TryAdd(row[..space], codepoint);
            }
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in EditorIcons.All)
                used.Add(name);
            // Names the editor never asks for are dropped, so only their codepoints reach the
            // glyph list below.
            foreach (var stale in _iconCodepoints.Keys.Where(name => !used.Contains(name)).ToList())
                _iconCodepoints.Remove(stale);
            // Several names can share one codepoint, hence Distinct; the list is passed sorted.
            _icons = new SizedFontSet(device, IconFile, [.. _iconCodepoints.Values.Distinct().Order()]);
        }
    }

    public UiFont Font(EditorFontFace face, float sizePx) => face switch
    {
        EditorFontFace.InterfaceStrong => _strong.At(sizePx),
        EditorFontFace.Mono => _mono.At(sizePx),
        _ => _interface.At(sizePx),
    };

    public UiFont? IconFont(float sizePx) => _icons?.At(sizePx);

    public int IconCodepoint(string name) =>
        _iconCodepoints.TryGetValue(name, out var codepoint) ? codepoint : -1;

    public void Dispose()
    {
        _interface.Dispose();
        _strong.Dispose();
        _mono.Dispose();
        _icons?.Dispose();
    }
}
