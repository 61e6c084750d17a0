/*
 * Supplies the font used by the in-game computer screen. It loads the font lazily, on the first
 * read of Font, from the computer resource archive, and keeps the result. A failed or impossible
 * load is also remembered as null, so the archive is looked up at most once per instance. Dispose
 * releases the resource loader that holds the font's graphics resources.
 */
namespace FentaTec.Presentation.Igi1.World;

using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

internal sealed class Igi1ComputerFont : IComputerFontSource, IDisposable
{
    private readonly VirtualFileSystem _files;
    private readonly IFentaTecLogger _logger;
    private readonly RetailUiResources _resources;
    private BitmapTextRenderer? _font;
    private bool _opened;
    public Igi1ComputerFont(IGraphicsDevice device, VirtualFileSystem files, IFentaTecLogger logger)
    {
        _files = files;
        _logger = logger;
        _resources = new RetailUiResources(device,
            new RetailUiResourceOptions { LogCategory = "Computer" }, logger);
    }

    public BitmapTextRenderer? Font
    {
        get
        {
            if (_opened)
            {
                return _font;
            }
            // The flag is set before the attempt, so a missing archive or a read error is not
            // retried on later reads.
            _opened = true;
            try
            {
                // The LOCAL path is preferred over COMPUTER:computer.res. If neither exists, Font
                // stays null.
                var archive = _files.Exists("LOCAL:computer/computer.res")
                    ? "LOCAL:computer/computer.res"
                    : _files.Exists("COMPUTER:computer.res") ? "COMPUTER:computer.res" : null;
                if (archive is not null)
                {
                    _resources.SetArchives(_files.ReadArchive(archive));
                    _font = _resources.Font("font3.fnt");
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException)
            {
                _logger.Warning("Computer", $"Could not read the computer's font: {error.Message}");
            }

            return _font;
        }
    }

    public void Dispose() => _resources.Dispose();
}
