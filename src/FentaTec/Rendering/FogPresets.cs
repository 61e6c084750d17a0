using System.Globalization;
using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>One preset: every cell may be absent (inherit the global, <c>Empty</c> at the top).</summary>
public readonly record struct FogPresetEntry(
    float? Density, float? HeightFalloff, Vector3f? Albedo, float? Anisotropy, float? Distance,
    float? MultipleScattering, float? UniformFraction, float? SunIntensity, float? AmbientIntensity,
    float? Dust = null, float? DustIndoor = null)
{
    public static FogPresetEntry Empty { get; } = default;

    /// <summary>This entry with it's gaps filled by <paramref name="fallback"/>.</summary>
    public FogPresetEntry Over(in FogPresetEntry fallback) => new(
        Density ?? fallback.Density, HeightFalloff ?? fallback.HeightFalloff, Albedo ?? fallback.Albedo,
        Anisotropy ?? fallback.Anisotropy, Distance ?? fallback.Distance, MultipleScattering ?? fallback.MultipleScattering,
        UniformFraction ?? fallback.UniformFraction, SunIntensity ?? fallback.SunIntensity,
        AmbientIntensity ?? fallback.AmbientIntensity, Dust ?? fallback.Dust, DustIndoor ?? fallback.DustIndoor);

    public static FogPresetEntry Read(JsonElement element)
    {
        // Anything but a JSON object, including null or an array, reads as a preset with every
        // value absent, so it inherits whole.
        if (element.ValueKind != JsonValueKind.Object) return Empty;
        return new FogPresetEntry(
            Number(element, "density"), Number(element, "heightFalloff"), Colour(element, "albedo"),
            Number(element, "anisotropy"), Number(element, "distance"), Number(element, "multipleScattering"),
            Number(element, "uniformFraction"), Number(element, "sunIntensity"), Number(element, "ambientIntensity"),
            Number(element, "dust"), Number(element, "dustIndoor"));
    }

    /// <summary>
    /// A missing name or a non-number value (a string, null, a boolean) gives null, so the cell
    /// falls through to the global and then the built-in value; doubles are narrowed to float.
    /// </summary>
    private static float? Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? (float)value.GetDouble() : null;

    /// <summary>
    /// The albedo must be an array of at least three entries; extra entries are ignored, and a
    /// shorter array leaves the colour to the fallback.
    /// </summary>
    private static Vector3f? Colour(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < 3) return null;
        return new Vector3f((float)value[0].GetDouble(), (float)value[1].GetDouble(), (float)value[2].GetDouble());
    }
}

/// <summary>
/// Per-level volumetric fog presets, for missions that look alike yet read quite differently.
/// Everything the player weighs up stays in <see cref="VolumetricFogSettings"/>; this holds the per-level defaults under it.
/// </summary>
public sealed class FogPresets
{
    /// <summary>Nothing set: every level inherits <see cref="VolumetricFogSettings"/>'s own defaults.</summary>
    public static FogPresets Empty { get; } = new(FogPresetEntry.Empty);

    /// <summary>Log category for fog.</summary>
    private const string LogCategory = "Fog";

    /// <summary>The original game; bare mission numbers resolve against it.</summary>
    public const string DefaultTitle = "igi1";

    private readonly FogPresetEntry _default;
    private readonly MissionLook _defaultLook;
    private readonly Dictionary<string, FogPresetEntry> _missions = [];
    private readonly Dictionary<string, MissionLook> _looks = [];
    private readonly Dictionary<string, LocalFogVolume[]> _volumes = [];

    private FogPresets(FogPresetEntry defaults, MissionLook defaultLook = default)
    {
        _default = defaults;
        _defaultLook = defaultLook;
    }

    /// <summary>
    /// Reads the presets file: one JSON object whose <c>"default"</c> entry is the global preset
    /// and whose every other name is a mission (<c>"3"</c> or <c>"igi2:5"</c>) with its own preset.
    /// Each entry holds the fog values, an optional <c>"look"</c> block and, for a mission, its
    /// <c>"volumes"</c>. A missing file gives <see cref="Empty"/> quietly; an unreadable one gives
    /// it with a warning; a name that is no mission is skipped with one.
    /// </summary>
    public static FogPresets Load(string path, IFentaTecLogger? logger = null)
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
            var defaults = root.TryGetProperty("default", out var global) ? global : default;
            var presets = new FogPresets(FogPresetEntry.Read(defaults), LookOf(defaults));
            foreach (var property in root.EnumerateObject())
            {
                if (property.NameEquals("default")) continue;
                if (KeyOf(property.Name) is not { } key)
                {
                    logger?.Warning(LogCategory, $"Fog preset '{property.Name}' names no mission; skipped.");
                    continue;
                }
                presets._missions[key] = FogPresetEntry.Read(property.Value);
                if (property.Value.ValueKind != JsonValueKind.Object) continue;
                if (property.Value.TryGetProperty("look", out var look)) presets._looks[key] = MissionLook.Read(look);
                if (property.Value.TryGetProperty("volumes", out var volumes) && volumes.ValueKind == JsonValueKind.Array)
                    presets._volumes[key] = ReadVolumes(volumes);
            }
            logger?.Information(LogCategory, $"Fog presets: {presets._missions.Count} mission(s) from {path}.");
            return presets;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            logger?.Warning(LogCategory, $"Could not read the fog presets from {path}: {e.Message}");
            return Empty;
        }

        static MissionLook LookOf(JsonElement entry) =>
            entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("look", out var look) ? MissionLook.Read(look) : default;
    }

    /// <summary>Realises <paramref name="mission"/>: only its preset's own values, else the derived and the global.</summary>
    public VolumetricFogSettings Resolve(int mission, float derivedDensity, float baseHeight, int steps, string title = DefaultTitle)
    {
        // Order of precedence: the mission's own value, then the global default, then the built-in
        // constant below. A level with no preset takes the global as it stands.
        var entry = _missions.TryGetValue(Key(title, mission), out var preset) ? preset.Over(in _default) : _default;
        return new VolumetricFogSettings(
            Density: entry.Density is > 0f ? entry.Density.Value : derivedDensity,
            HeightFalloff: entry.HeightFalloff ?? 24f,
            BaseHeight: baseHeight,
            Albedo: entry.Albedo ?? default(Vector3f),
            Anisotropy: entry.Anisotropy ?? 0.7f,
            Distance: entry.Distance ?? 500f,
            Steps: steps,
            MultipleScattering: entry.MultipleScattering ?? 0.35f,
            UniformFraction: entry.UniformFraction ?? 0.12f,
            SunIntensity: entry.SunIntensity ?? 1f,
            AmbientIntensity: entry.AmbientIntensity ?? 1f,
            Dust: entry.Dust ?? 0f,
            DustIndoor: entry.DustIndoor ?? 0f);
    }

    /// <summary>Local fog volumes for <paramref name="mission"/>: enabled regions fading the global fog (at most 8). Empty if none.</summary>
    public ReadOnlySpan<LocalFogVolume> VolumesFor(int mission, string title = DefaultTitle) =>
        _volumes.TryGetValue(Key(title, mission), out var volumes) ? volumes : [];

    /// <summary>The air colour for <paramref name="mission"/>, with its gaps filled by <c>defaultLook</c>; falls back to it whole.</summary>
    public MissionLook LookFor(int mission, string title = DefaultTitle) =>
        _looks.TryGetValue(Key(title, mission), out var look) ? look.Over(in _defaultLook) : _defaultLook;

    /// <summary><c>"title:123"</c> or bare <c>"123"</c> (= the original game) → <c>title:123</c>; <c>null</c> if neither.</summary>
    private static string? KeyOf(string name)
    {
        // Only the first colon splits, so in "igi2:5" the title is "igi2" and the mission is 5; a
        // name with no colon is a bare mission number for the default title.
        int separator = name.IndexOf(':', StringComparison.Ordinal);
        string missionName = separator < 0 ? DefaultTitle : name[..separator].Trim().ToLowerInvariant();
        // A mission part that is not an integer in the invariant culture, such as "igi1:" or "a",
        // yields null so the caller can skip that entry.
        if (!int.TryParse(separator < 0 ? name : name[(separator + 1)..], System.Globalization.CultureInfo.InvariantCulture, out int mission)) return null;
        return Key(missionName, mission);
    }

    /// <summary>
    /// Titles are lower-cased and the number is formatted invariantly, so "IGI1" and "igi1" share a
    /// key and no culture can change the digits.
    /// </summary>
    private static string Key(string title, int mission) =>
        string.Create(CultureInfo.InvariantCulture, $"{title.ToLowerInvariant()}:{mission}");

    private static LocalFogVolume[] ReadVolumes(JsonElement array)
    {
        var result = new List<LocalFogVolume>();
        foreach (var item in array.EnumerateArray())
        {
            // A region without both a centre and an extent is dropped rather than defaulted.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("centre", out var centre) || !item.TryGetProperty("extent", out var extent)) continue;
            // Any shape other than "sphere" (missing, misspelt or not a string) becomes a box.
            var shape = item.TryGetProperty("shape", out var s) && string.Equals(s.GetString(), "sphere", StringComparison.OrdinalIgnoreCase)
                ? FogVolumeShape.Sphere : FogVolumeShape.Box;
            result.Add(new LocalFogVolume(
                ReadVector(centre), ReadVector(extent),
                item.TryGetProperty("densityScale", out var scale) ? (float)scale.GetDouble() : 1f, shape));
            // At most eight regions are kept per level; anything past the eighth in the array is
            // ignored.
            if (result.Count == 8) break;
        }
        return [.. result];
    }

    private static Vector3f ReadVector(JsonElement element)
    {
        // A vector that is not an array of at least three numbers reads as zero.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() < 3) return default;
        return new Vector3f((float)element[0].GetDouble(), (float)element[1].GetDouble(), (float)element[2].GetDouble());
    }
}
