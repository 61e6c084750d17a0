using System.Collections.Concurrent;
using System.Text.Json;

namespace FentaTec.Rendering;

/// <summary>
/// The finishes the renderer gives textures, with <see cref="MaterialLibrary.For"/> answering
/// for one. Every finish is data, so a mod re-skins the pack in JSON with no recompile.
/// </summary>
/// <remarks>
/// A material is exact or a suffix. An exact name (<c>"grass1.tga"</c>) finds one texture's
/// finish and wins. A suffix finds a finish for a whole family of textures whose names end in
/// it. A name neither answers gets <see cref="MaterialLibrary.Default"/>, the renderer's own
/// defaults.
/// </remarks>
public sealed class MaterialLibrary
{
    /// <summary>
    /// This is the category name for this library's log entries.
    /// </summary>
    private const string LogCategory = "Material";
    /// <summary>The defaults no name finds its way to, the renderer's own.</summary>
    private readonly SurfaceMaterial _default;
    /// <summary>Exact names, looked up ordinal-case-insensitively.</summary>
    private readonly Dictionary<string, SurfaceMaterial> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Family rules, in the order they are tried.</summary>
    private readonly List<(string Suffix, SurfaceMaterial Material)> _bySuffix = new();
    /// <summary>Resolved <c>(name, finish)</c> pairs, so a repeated name is a single lookup.</summary>
    private readonly ConcurrentDictionary<string, SurfaceMaterial> _resolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Instances come only from inside the class, such as Empty. Whatever builds one fills the name
    /// and suffix tables before For is called.
    /// </summary>
    private MaterialLibrary(SurfaceMaterial defaultMaterial) { _default = defaultMaterial; }

    /// <summary>An empty library: every name the renderer's own defaults.</summary>
    public static MaterialLibrary Empty { get; } = new(SurfaceMaterial.Default);

    /// <summary>The renderer's own defaults, for a name the library does not know.</summary>
    public SurfaceMaterial Default => _default;

    /// <summary>Exact names the library found.</summary>
    public int NamedCount => _byName.Count;

    /// <summary>Family rules the library kept.</summary>
    public int SuffixCount => _bySuffix.Count;

    /// <summary>
    /// The finish a texture maps onto: its own row if one names it, else the first family one
    /// whose suffix it <see cref="String.EndsWith(String, StringComparison)"/>, else
    /// <see cref="Default"/>.
    /// </summary>
    public SurfaceMaterial For(string textureName)
    {
        // A null or empty name goes straight to the defaults. It is never cached, since a
        // concurrent dictionary rejects a null key.
        if (string.IsNullOrEmpty(textureName)) return _default;
        // A texture name resolves once and is cached, so a repeated name skips the exact and
        // suffix search. The cache never empties, which holds because the tables never change
        // after the library is built.
        return _resolved.GetOrAdd(textureName, static (name, self) => self.Resolve(name), this);
    }

    private SurfaceMaterial Resolve(string textureName)
    {
        // An exact name always wins over any suffix, even a suffix it also ends with.
        if (_byName.TryGetValue(textureName, out var exact)) return exact;
        return Beneath(textureName);
    }

    private SurfaceMaterial Beneath(string textureName)
    {
        // The first matching suffix wins, so list order matters. A longer suffix placed after a
        // shorter one it ends with, such as "_wet.tga" after ".tga", is never reached.
        foreach (var (suffix, material) in _bySuffix)
            if (textureName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return material;
        return _default;
    }

    /// <summary>
    /// One row's finish, layered over the defaults the row does not give: each value the row
    /// gives stands, each it leaves out is taken from <paramref name="fallback"/>, except
    /// <c>glass</c>, which is off unless the row turns it on.
    /// </summary>
    private static SurfaceMaterial ReadMaterial(JsonElement element, in SurfaceMaterial fallback)
    {
        // A row that is not a JSON object gives the fallback whole, and that includes the
        // fallback's glass flag.
        if (element.ValueKind != JsonValueKind.Object) return fallback;
        return new SurfaceMaterial(
            Number(element, "roughness") ?? fallback.Roughness,
            Number(element, "metallic") ?? fallback.Metallic,
            Number(element, "emissive") ?? fallback.Emissive,
            Flag(element, "castsOcclusion") ?? fallback.CastsOcclusion,
            Glass: Flag(element, "glass") ?? false,
            Matte: Flag(element, "matte") ?? fallback.Matte);
    }

    /// <summary>
    /// A value that is missing or is not a JSON boolean counts as unset, so a string such as "true"
    /// falls through to the default.
    /// </summary>
    private static bool? Flag(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    /// <summary>
    /// JSON numbers are read as double and narrowed to float. Very large values become infinity
    /// rather than throwing.
    /// </summary>
    private static float? Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? (float)value.GetDouble() : null;
}
