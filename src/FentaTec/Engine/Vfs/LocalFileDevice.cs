using System.Diagnostics.CodeAnalysis;
using FentaTec.Core;

namespace FentaTec.Engine.Vfs;

/// <summary>
/// A device over a directory on the local disk: <c>LOCAL:</c> is the game's data directory, and a
/// mission or another title's data is mounted the same way under its own label.
/// </summary>
/// <remarks>
/// Paths are relative to <see cref="RootDirectory"/>, with either slash, and are matched without
/// regard to case segment by segment, since the data was authored on a file system that ignores
/// case. Listings give root-relative paths with forward slashes, which the file system prefixes with
/// the device label. A path never resolves outside the root.
/// </remarks>
public sealed class LocalFileDevice : IFileDevice
{
    /// <summary>Creates a device over a directory.</summary>
    /// <param name="rootDirectory">The directory the device's paths are relative to.</param>
    /// <param name="name">The device's label, without the trailing colon.</param>
    public LocalFileDevice(string rootDirectory, string name = "LOCAL")
    {
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        ArgumentException.ThrowIfNullOrEmpty(name);
        RootDirectory = Path.GetFullPath(rootDirectory);
        Name = name;
    }

    /// <inheritdoc />
    public string Name { get; }

    /// <summary>The full path of the directory the device serves.</summary>
    public string RootDirectory { get; }

    /// <inheritdoc />
    public bool Exists(string path) => TryResolve(path, out _);

    /// <inheritdoc />
    public bool TryOpenRead(string path, out Stream? stream)
    {
        stream = null;
        if (!TryResolve(path, out var full) || !File.Exists(full))
        {
            return false;
        }

        try
        {
            stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Deleted between the lookup and the open: absent, as the lookup would now say.
            return false;
        }
    }

    /// <inheritdoc />
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
    {
        ArgumentNullException.ThrowIfNull(searchPattern);
        return TryResolve(path, out var directory) && Directory.Exists(directory)
            ? Relative(Directory.EnumerateFiles(directory, searchPattern, ListingOptions))
            : [];
    }

    /// <inheritdoc />
    public IEnumerable<string> EnumerateDirectories(string path)
        => TryResolve(path, out var directory) && Directory.Exists(directory)
            ? Relative(Directory.EnumerateDirectories(directory, "*", ListingOptions))
            : [];

    /// <summary>
    /// Finds the file or directory a relative path names under <paramref name="rootDirectory"/>,
    /// matching each segment without regard to case.
    /// </summary>
    /// <param name="rootDirectory">The directory a relative path starts from.</param>
    /// <param name="relativePath">The path, with either slash; a rooted path starts from its own root.</param>
    /// <returns>The path as it stands on disk, or <see langword="null"/> when a segment is missing.</returns>
    public static string? ResolveExisting(string rootDirectory, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(rootDirectory);
        ArgumentNullException.ThrowIfNull(relativePath);

        var current = Path.IsPathRooted(relativePath) ? Path.GetPathRoot(relativePath)! : rootDirectory;
        if (!Directory.Exists(current))
        {
            return null;
        }

        foreach (var segment in ResourcePath.Normalize(relativePath)
                     .Split(ResourcePath.DirectorySeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                current = Path.GetDirectoryName(current) ?? current;
                continue;
            }

            // The exact spelling is tried first; a directory is only scanned when it misses.
            var exact = Path.Combine(current, segment);
            if (File.Exists(exact) || Directory.Exists(exact))
            {
                current = exact;
                continue;
            }

            if (!Directory.Exists(current))
            {
                return null;
            }

            var match = Directory.EnumerateFileSystemEntries(current)
                                 .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), segment,
                                                                        StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                return null;
            }

            current = match;
        }

        return current;
    }

    private static readonly EnumerationOptions ListingOptions = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
    };

    /// <summary>Resolves a device path to an existing entry inside the root.</summary>
    private bool TryResolve(string path, [NotNullWhen(true)] out string? full)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A leading slash still means the device's root, not the disk's.
        full = ResolveExisting(RootDirectory, ResourcePath.Normalize(path).TrimStart(ResourcePath.DirectorySeparator));
        if (full is not null && !IsInsideRoot(Path.GetFullPath(full)))
        {
            full = null;
        }

        return full is not null;
    }

    private bool IsInsideRoot(string full)
    {
        if (full.Length == RootDirectory.Length)
        {
            return string.Equals(full, RootDirectory, StringComparison.Ordinal);
        }

        return full.StartsWith(RootDirectory, StringComparison.Ordinal)
               && (Path.EndsInDirectorySeparator(RootDirectory) || full[RootDirectory.Length] == Path.DirectorySeparatorChar);
    }

    /// <summary>Turns disk paths into sorted root-relative paths with forward slashes.</summary>
    private List<string> Relative(IEnumerable<string> entries)
    {
        var relative = new List<string>();
        foreach (var entry in entries)
        {
            relative.Add(ResourcePath.Normalize(Path.GetRelativePath(RootDirectory, entry)));
        }

        relative.Sort(StringComparer.OrdinalIgnoreCase);
        return relative;
    }
}
