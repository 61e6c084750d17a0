using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>
/// A named variant of a module, e.g. "Debug"/"Release" or "Inspection": different instruction bodies of the same entry point.
/// </summary>
/// <param name="Name">The name of the variant, used for the generated resource file names.</param>
/// <param name="Defines">The preprocessor defines which are added at compile time; empty if none are given.</param>
/// <param name="Targets">The shader target forms the variant is compiled for; SPIR-V, WGSL, DXIL and GLSL if none are given.</param>
[method: JsonConstructor]
public sealed record class ShaderVariantEntry(
    [property: JsonPropertyName("name")]
    string Name,
    IReadOnlyDictionary<string, string>? Defines,
    IReadOnlyList<ShaderTarget>? Targets)
{
    /// <summary>
    /// A missing or null "defines" becomes an empty ordinal dictionary, so Defines is never null.
    /// </summary>
    [JsonPropertyName("defines")]
    public IReadOnlyDictionary<string, string> Defines { get; init; } = Defines ?? new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// A missing, null or empty "targets" list means all four forms. An empty list therefore never
    /// means "no targets".
    /// </summary>
    [JsonPropertyName("targets")]
    public IReadOnlyList<ShaderTarget> Targets { get; init; } = Targets is null || Targets.Count == 0
        ? [ShaderTarget.Spirv, ShaderTarget.Wgsl, ShaderTarget.Dxil, ShaderTarget.Glsl]
        : Targets;

    /// <summary>
    /// A value indicating whether the variant has been compiled for the given target form.
    /// </summary>
    public bool Compiles(ShaderTarget target) => Targets.Contains(target);
}
