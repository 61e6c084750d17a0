using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// Supplies the bitmap font the computer screens draw with.
/// </summary>
public interface IComputerFontSource : IDisposable
{
    /// <summary>
    /// The font is owned through this source, which is disposable.
    /// </summary>
    BitmapTextRenderer Font { get; }
}
