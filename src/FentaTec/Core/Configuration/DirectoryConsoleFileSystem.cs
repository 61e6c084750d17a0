/*
 * Reads a named file's text only when the name, once resolved to a full path, lies inside Root and
 * the file exists. Every failure returns false with empty text instead of throwing.
 */
namespace FentaTec.Core.Configuration;

/// <summary>
/// Serves <c>exec</c> from a directory on disk, restricted to files that already exist in it.
/// </summary>
public sealed class DirectoryConsoleFileSystem : IConsoleFileSystem
{
    public string Root { get; }

    public DirectoryConsoleFileSystem(string root)
    {
        Root = Path.GetFullPath(root);
    }

    public bool TryReadText(string name, out string text)
    {
        text = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string path;
        try
        {
            // GetFullPath collapses ".." segments, so a name such as "../x" resolves outside Root
            // and fails the prefix test below.
            path = Path.GetFullPath(Path.Combine(Root, name));
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Ending the prefix with a separator stops a sibling directory such as "root2" from
        // passing the check for "root".
        var prefix = Path.EndsInDirectorySeparator(Root) ? Root : Root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            text = File.ReadAllText(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
