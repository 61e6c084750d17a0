using FentaTec.Rendering;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Text;

/// <summary>
/// One font face resident at several pixel heights, each rasterized on first
/// request and kept until the set is disposed.
/// </summary>
public sealed class SizedFontSet : IDisposable
{
    /// <summary>
    /// Requests are clamped to 8..72 pixels, so at most 65 distinct heights can ever be resident in
    /// one set.
    /// </summary>
    private const int MinimumSize = 8;
    private const int MaximumSize = 72;

    private readonly IGraphicsDevice _device;
    private readonly string _fileName;
    private readonly IReadOnlyList<int>? _codepoints;
    /// <summary>
    /// Keyed on the rounded, clamped height from Round, so 11.6 and 12.4 both share the 12 px
    /// entry.
    /// </summary>
    private readonly Dictionary<int, UiFont> _bySize = new();
    private bool _disposed;

    /// <summary>Creates a set for one face. Nothing is rasterized until requested.</summary>
    public SizedFontSet(IGraphicsDevice device, string fileName, IReadOnlyList<int>? codepoints = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        _device = device;
        _fileName = fileName;
        _codepoints = codepoints;
    }

    /// <summary>How many distinct heights are currently resident.</summary>
    public int Count => _bySize.Count;

    /// <summary>
    /// Clamps a requested height and rounds it to a whole pixel, which is what
    /// the cache is keyed on. Fractional and out-of-range sizes must not create
    /// a fresh atlas for every value they can take.
    /// </summary>
    public static int Round(float sizePx)
        => Math.Clamp((int)MathF.Round(sizePx), MinimumSize, MaximumSize);

    /// <summary>The face at <paramref name="sizePx"/>, rasterized and uploaded on first request.</summary>
    public UiFont At(float sizePx)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Rounding before the lookup is what keeps fractional requests from each building their
        // own atlas; 300.0 lands on 72.
        int size = Round(sizePx);
        if (_bySize.TryGetValue(size, out UiFont? font))
            return font;
        // The restricted codepoint list is passed through unchanged; null asks for the full
        // shipped table.
        UiFont face = UiFontLibrary.Load(_device, _fileName, size, FontAtlasKind.Rectangle, _codepoints);
        _bySize[size] = face;
        return face;
    }

    /// <summary>Releases every resident rasterization.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before releasing so a second Dispose returns early and At throws instead of handing
        // out a released font.
        _disposed = true;
        foreach (UiFont font in _bySize.Values)
            font.Dispose();
        _bySize.Clear();
    }
}
