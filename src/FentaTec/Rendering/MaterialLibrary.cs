using System.Collections.Concurrent;
using System.Text.Json;
using FentaTec.Core.Diagnostics;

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
    /// Reads the library's file: a JSON object whose optional <c>"default"</c> row lays the
    /// defaults over the renderer's own, and whose <c>"materials"</c> array lists the rows in the
    /// order they are tried, each naming either one texture (<c>"name"</c>) or a family
    /// (<c>"suffix"</c>) beside its finish. A row naming neither is skipped with a warning. A
    /// missing file gives <see cref="Empty"/> quietly; an unreadable one gives it with a warning.
    /// </summary>
    public static MaterialLibrary Load(string path, IFentaTecLogger? logger = null)
    {
        if (!File.Exists(path)) return Empty;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Empty;
            var defaults = root.TryGetProperty("default", out var row) ? ReadMaterial(row, SurfaceMaterial.Default) : SurfaceMaterial.Default;
            var library = new MaterialLibrary(defaults);
            if (root.TryGetProperty("materials", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in rows.EnumerateArray())
                {
                    if (Text(entry, "name") is { } name) library._byName[name] = ReadMaterial(entry, defaults);
                    else if (Text(entry, "suffix") is { } suffix) library._bySuffix.Add((suffix, ReadMaterial(entry, defaults)));
                    else logger?.Warning(LogCategory, "A material row names neither a texture nor a suffix; skipped.");
                }
            }
            logger?.Information(LogCategory, $"Materials: {library.NamedCount} named, {library.SuffixCount} famil(ies) from {path}.");
            return library;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            logger?.Warning(LogCategory, $"Could not read the materials from {path}: {e.Message}");
            return Empty;
        }

        static string? Text(JsonElement element, string name)
            => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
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
