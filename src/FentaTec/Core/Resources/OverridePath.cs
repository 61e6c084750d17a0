namespace FentaTec.Core.Resources;

/// <summary>
/// Computes the file name an override is looked up under for a resource, so
/// every implementation resolves it the same way.
/// </summary>
/// <remarks>
/// Strips the <c>namespace:</c> prefix, normalises the slashes and drops the
/// root separator. An entry is placed in its archive's directory; an archive
/// with no directory puts it at the root.
/// </remarks>
public static class OverridePath
{
    /// <summary>
    /// The file name an override would take for an entry, or empty when the
    /// name has no leaf at all.
    /// </summary>
    public static string For(string archiveName, string entryName)
    {
        // A null or empty name on either side yields empty rather than throwing.
        if (string.IsNullOrEmpty(archiveName) || string.IsNullOrEmpty(entryName))
            return string.Empty;

        var archiveRoot = StripNamespace(archiveName);

        var entrySlash = archiveRoot.LastIndexOf('/');
        // Only the directory part of the archive name is used. For example, archive
        // "x:missions/a.res" with entry "b/c.tex" gives "missions/c.tex".
        var archiveDir = entrySlash < 0 ? string.Empty : archiveRoot.Substring(0, entrySlash);

        var entry = StripNamespace(entryName);
        var leafSlash = entry.LastIndexOf('/');
        // Only the entry's leaf is kept, so entries in different subfolders of one archive share a
        // single override name.
        var leaf = leafSlash < 0 ? entry : entry.Substring(leafSlash + 1);
        if (leaf.Length == 0)
            return string.Empty;

        return archiveDir.Length > 0 ? $"{archiveDir}/{leaf}" : leaf;
    }

    /// <summary>
    /// The file name an override would take for an already resolved path.
    /// </summary>
    public static string For(string resolvedPath)
    {
        return string.IsNullOrEmpty(resolvedPath) ? string.Empty : StripNamespace(resolvedPath);
    }

    private static string StripNamespace(string name)
    {
        var normalised = ResourcePath.Normalize(name);
        // Only the first colon marks the prefix; any later colons stay in the name.
        var prefix = normalised.IndexOf(':', StringComparison.Ordinal);
        if (prefix >= 0)
            normalised = normalised.Substring(prefix + 1);
        return normalised.TrimStart('/');
    }
}
