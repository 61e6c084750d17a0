/*
 * Declares a layer of in-memory files addressed by relative path. It offers two check-and-read
 * pairs, Supplies with TryRead and HasFile with TryReadFile, and enumerates files and directories.
 */
namespace GarnoVik.Engine.Vfs;

public interface IFileOverlay
{
    bool Supplies(string relativePath);

    bool TryRead(string relativePath, out ReadOnlyMemory<byte> data);

    bool HasFile(string relativePath);

    bool TryReadFile(string relativePath, out ReadOnlyMemory<byte> data);

    IEnumerable<string> EnumerateFiles(string relativeDirectory, string? searchPattern);

    IEnumerable<string> EnumerateDirectories(string relativeDirectory);
}
