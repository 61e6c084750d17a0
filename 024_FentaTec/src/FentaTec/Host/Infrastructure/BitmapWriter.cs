using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Host.Infrastructure;

/// <summary>
/// Minimal BMP encoder: BGRA bytes top-down → 32-bpp BI_RGB bitmap file
/// with a <c>BITMAPINFOHEADER</c>.
/// </summary>
public static class BitmapWriter
{
    /// <summary>
    /// BMP file header and BITMAPINFOHEADER sizes in bytes.
    /// </summary>
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 40;
}
