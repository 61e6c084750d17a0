using GarnoVik.Core.Graphics;

namespace GarnoVik.Engine.Vfs;

/// <summary>
///     A source of files behind the virtual file system. Devices return engine space:
///     callers use paths like <c>common/fonts/foo.fim</c>, and the device that actually
///     holds the bytes translates them on its boundary.
/// </summary>
public interface IFileDevice
{
    /// <summary>Short display name, e.g. the directory or archive the device was built from.</summary>
    string Name { get; }

    /// <summary>
    /// Paths are in engine space, as described above.
    /// </summary>
    bool Exists(string path);

    /// <summary>
    /// The stream is valid only when the call returns true.
    /// </summary>
    bool TryOpenRead(string path, out Stream stream);

    /// <param name="searchPattern">Wildcard (<c>*</c> and <c>?</c>), or <c>null</c> to skip the filter.</param>
    IEnumerable<string> EnumerateFiles(string path, string? searchPattern);

    IEnumerable<string> EnumerateDirectories(string path);
}
