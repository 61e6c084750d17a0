namespace FentaTec.Presentation.Igi2.Hud;

using System;
using System.IO;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Presentation.Igi2.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

/// <summary>The mission computer's font: the bitmap font in <c>font1.fnt</c>, loaded on first use from the
/// game's sprite resources.</summary>
internal sealed class Igi2ComputerFont(IGraphicsDevice device, VirtualFileSystem files, IFentaTecLogger logger) : IComputerFontSource, IDisposable
{
    /// <summary>The mission computer's glyph atlas resource.</summary>
    public const string FontResource = @"font1.fnt";

    /// <summary>
    /// Kept so Dispose can release the sprite resources the font atlas was loaded from.
    /// </summary>
    private Igi2SpriteResources? _assets;
    private BitmapTextRenderer? _font;
    private bool _opened;

    /// <summary>The mission computer's font; <c>null</c> when the resource is missing, is not a font, or
    /// could not be read.</summary>
    public BitmapTextRenderer? Font
    {
        get
        {
            if (!_opened)
            {
                // Set before loading so a failed or empty load is never retried; later reads
                // return the cached null.
                _opened = true;
                try
                {
                    _assets = new Igi2SpriteResources(device, files, logger);
                    SpriteResource? atlas = _assets.Get(FontResource);
                    // A resource that exists but is not a font leaves the font null without a
                    // warning.
                    if (atlas is not null && atlas.IsFont)
                    {
                        _font = new BitmapTextRenderer(atlas);
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException)
                {
                    // Only I/O and malformed-data failures are caught; any other exception still
                    // escapes the getter.
                    logger.Warning("Computer", $"Could not read the computer's font: {ex.Message}");
                }
            }

            return _font;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _assets?.Dispose();
}
