/*
 * One module's manifest record. Name is written under the JSON key id and is also parsed into a
 * ShaderModuleId, and Variant finds a packed variant by its exact name.
 */
using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>One shader module's entry in <c>ShaderModules.json</c>: its name, source, and packed variant list.</summary>
public sealed record ShaderModuleEntry(string Name, string Source, IReadOnlyList<ShaderVariantEntry> Variants)
{
    // The manifest key.
    [JsonPropertyName("id")]
    public string Name { get; init; } = Name;

    public string Source { get; init; } = Source;

    /// <summary>
    /// Enum.TryParse also accepts numeric text, which IsDefined rejects unless it names a member.
    /// An unknown name, such a number, or the literal External all yield External.
    /// </summary>
    [JsonIgnore]
    public ShaderModuleId Id
        => Enum.TryParse(Name, ignoreCase: false, out ShaderModuleId id) && id is not ShaderModuleId.External
        && Enum.IsDefined(id) ? id : ShaderModuleId.External;

    /// <summary>
    /// A null or empty list becomes a single default entry, so Variant still finds a match when it
    /// maps an unnamed request to default.
    /// </summary>
    public IReadOnlyList<ShaderVariantEntry> Variants { get; init; } = Variants is { Count: > 0 } ? Variants
        : [new ShaderVariantEntry("default", new Dictionary<string, string>(StringComparer.Ordinal), [])];

    /// <summary>The entry for <paramref name="variant"/>'s configuration, compared case-sensitively.</summary>
    public ShaderVariantEntry? Variant(ShaderVariant variant)
    {
        string wanted = string.IsNullOrEmpty(variant.Name) ? "default" : variant.Name;
        foreach (ShaderVariantEntry entry in Variants)
            if (string.Equals(entry.Name, wanted, StringComparison.Ordinal))
                return entry;
        return null;
    }
}
