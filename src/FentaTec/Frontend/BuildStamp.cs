using System.Reflection;

namespace FentaTec.Frontend;

/// <summary>
/// The stamp a build is traced by. Every field is there so a bug report can be turned
/// back into the code that was running; <see cref="Version"/> and <see cref="Commit"/>
/// split the assembly's informational version back out.
/// </summary>
internal static class BuildStamp
{
    // The assembly's InformationalVersion is the one value .NET keeps verbatim
    // (Version would be coerced to a Major.Minor.Build.Revision shape and the
    // pre-release form lost). Read once, reflectively, so a build without the msbuild
    // override degrades to an empty stamp rather than a throw.
    private static readonly string Informational =
        Attribute.GetCustomAttribute(typeof(BuildStamp).Assembly, typeof(AssemblyInformationalVersionAttribute))
            is AssemblyInformationalVersionAttribute attr
            ? attr.InformationalVersion
            : string.Empty;

    /// <summary>The version alone, without the build metadata after <c>+</c>.</summary>
    public static string Version
    {
        get
        {
            // Split at the first '+': "1.2.0-beta+abc1234def" gives "1.2.0-beta" here and
            // "abc1234" from Commit. An empty stamp has no '+', so it comes back empty.
            int plus = Informational.IndexOf('+', StringComparison.Ordinal);
            return plus < 0 ? Informational : Informational[..plus];
        }
    }

    /// <summary>
    /// The commit the stamp was taken at, at most seven characters. Empty when the
    /// stamp carries no build metadata.
    /// </summary>
    public static string Commit
    {
        get
        {
            int plus = Informational.IndexOf('+', StringComparison.Ordinal);
            if (plus < 0) return string.Empty;
            // A trailing '+' leaves this empty, so Commit is empty too.
            string sha = Informational[(plus + 1)..];
            // Shorter metadata is returned whole, not padded.
            return sha.Length <= 7 ? sha : sha[..7];
        }
    }
}
