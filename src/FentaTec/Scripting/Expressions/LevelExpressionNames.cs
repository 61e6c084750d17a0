/*
 * Holds the two name rewrites that the level expression compiler applies to each word: expanding a
 * "this." prefix to an owner name and detecting ".isExists" probes.
 */
namespace FentaTec.Scripting.Expressions;

public static class LevelExpressionNames
{
    public const string ThisPrefix = "this.";
    public const string ExistsField = ".isExists";

    /// <summary>
    /// The slice keeps the dot, so "this.health" with owner "guard7" becomes "guard7.health". Any
    /// other name is returned unchanged.
    /// </summary>
    public static string ResolveThis(string? name, string? owner)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(owner);
        return name.StartsWith(ThisPrefix, StringComparison.Ordinal)
            ? string.Concat(owner.AsSpan(), name.AsSpan(ThisPrefix.Length - 1))
            : name;
    }

    public static bool IsExistsProbe(string? name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return name.Contains(ExistsField, StringComparison.Ordinal);
    }
}
