namespace FentaTec.Core;

/// <summary>
/// Brings resource names into one form, so every layer of the VFS sees the same strings.
/// </summary>
public static class ResourcePath
{
    public const char DirectorySeparator = '/';

    public const char AlternateDirectorySeparator = '\\';

    public const char NamespaceSeparator = ':';

    /// <summary>Separates the variant paths of one alias target, tried in order.</summary>
    public const char VariantSeparator = ';';

    /// <summary>Rewrites backslashes as slashes.</summary>
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Only backslashes change; case, repeated slashes and colons stay as given.
        // NormalizeDirectory then trims, so "a\b\" becomes "a/b" and "//" becomes empty.
        return name.Replace(AlternateDirectorySeparator, DirectorySeparator);
    }

    /// <summary>Normalizes the directory and drops its trailing slashes.</summary>
    public static string NormalizeDirectory(string directory)
        => Normalize(directory).TrimEnd(DirectorySeparator);
}
