/*
 * Lists and reads a title's files through the virtual file system, restricted to its LOCAL:
 * device, for a multiplayer session. Listing walks the directory tree depth-first, and reads can
 * run with the file system's pins switched off.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Multiplayer;

namespace FentaTec.Host.Multiplayer;

internal sealed class HostSessionFiles : ISessionFileSource
{
    private readonly VirtualFileSystem _files;
    private readonly bool _withoutPins;
    private const string Device = "LOCAL:";

    public HostSessionFiles(VirtualFileSystem files, string titleId, bool withoutPins = false)
    {
        _files = files;
        _withoutPins = withoutPins;
        TitleId = titleId;
    }

    public string TitleId { get; }

    public IEnumerable<string> ListFiles(string directory)
    {
        var found = new List<string>();
        // Paths are tracked with the device prefix, because the file system enumerates full device
        // paths.
        var pending = new Stack<string>([Device + directory]);
        // The cap is checked before each folder, not per file, so the result can pass 4096 by one
        // folder's worth.
        while (pending.Count > 0 && found.Count < 4096)
        {
            string folder = pending.Pop();
            foreach (string path in _files.EnumerateFiles(folder, "*"))
            {
                // Entries outside LOCAL: are dropped; kept ones lose the prefix and are
                // normalized.
                if (path.StartsWith(Device, StringComparison.OrdinalIgnoreCase))
                    found.Add(GameplayFiles.Normalize(path[Device.Length..]));
            }

            foreach (string sub in _files.EnumerateDirectories(folder))
            {
                if (sub.StartsWith(Device, StringComparison.OrdinalIgnoreCase))
                    pending.Push(sub);
            }
        }

        return found;
    }

    public byte[]? Read(string path)
    {
        // Pins are swapped on the shared file system, so the finally restores them whether the
        // read succeeds, misses or throws.
        IReadOnlyDictionary<string, string>? savedPins = _files.Pins;
        if (_withoutPins)
            _files.Pins = null;
        try
        {
            return _files.TryOpenRead(Device + path, out Stream? stream) ? ReadAll(stream!) : null;
        }
        catch (EngineFatalException)
        {
            // A fatal engine error while opening or reading counts as a missing file.
            return null;
        }
        finally
        {
            _files.Pins = savedPins;
        }
    }

    private static byte[] ReadAll(Stream stream)
    {
        // The stream handed in is disposed here, along with the copy buffer.
        using (stream)
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
