namespace FentaTec.Core.IO;

/// <summary>
/// Whole-file writes that never leave a truncated file behind: the text goes to a
/// scratch file first, which then replaces the target.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Writes <paramref name="text"/> to <paramref name="path"/> encoded as UTF-8
    /// without a byte-order mark. Creates the directory if it does not exist.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(text);

        // The full path gives a directory even for a bare file name; null comes only for a root
        // path.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // The scratch file sits beside the target, so the move stays on one volume and replaces
        // the target in one step. A crash before the move leaves the old target whole and a stray
        // .tmp file.
        var scratch = path + ".tmp";
        File.WriteAllText(scratch, text);
        File.Move(scratch, path, overwrite: true);
    }
}
