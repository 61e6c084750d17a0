/*
 * Builds per-mission menu camera settings and optional showcase points from a JSON array, keyed by
 * lower-cased title and mission number. Load parses the file once, through a source-generated
 * context, into two dictionaries. For and PointsFor then only read those dictionaries, falling
 * back to MenuCameraSpec.Default or an empty list when a pair is absent. Missing titles map to
 * DefaultTitle, so the same key is formed at load and at lookup time.
 */
using FentaTec.Core.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Text.Json.Serialization;

namespace FentaTec.Presentation.Cameras;

public sealed partial class MenuCameraLibrary
{
    public const string DefaultTitle = "igi1";

    private readonly Dictionary<(string Title, int Mission), MenuCameraSpec> _byMission;
    private readonly Dictionary<(string Title, int Mission), IReadOnlyList<ShowcasePoint>> _pointsByMission;

    private MenuCameraLibrary(
        Dictionary<(string, int), MenuCameraSpec> byMission,
        Dictionary<(string, int), IReadOnlyList<ShowcasePoint>> pointsByMission)
    {
        _byMission = byMission;
        _pointsByMission = pointsByMission;
    }

    /// <summary>
    /// Shared instance returned when the file is missing or unreadable; its dictionaries are never
    /// filled.
    /// </summary>
    public static MenuCameraLibrary Empty { get; } =
        new(new Dictionary<(string, int), MenuCameraSpec>(),
            new Dictionary<(string, int), IReadOnlyList<ShowcasePoint>>());

    public static MenuCameraLibrary Load(string path, IFentaTecLogger? logger = null)
    {
        // A missing file is not treated as an error, so no warning is logged.
        if (!File.Exists(path))
            return Empty;

        try
        {
            Entry[]? entries = JsonSerializer.Deserialize(
                File.ReadAllText(path), MenuCameraJsonContext.Default.EntryArray);
            Dictionary<(string, int), MenuCameraSpec> dictionary = new();
            Dictionary<(string, int), IReadOnlyList<ShowcasePoint>> pointsByMission = new();
            // A JSON literal null yields no entries, giving an empty library rather than throwing.
            // Duplicate keys overwrite, so the last entry for a title and mission wins.
            foreach (Entry entry in entries ?? [])
            {
                var spec = new MenuCameraSpec(
                    entry.Radius, entry.Height, entry.Speed, entry.StartAngle, entry.PitchBias);
                dictionary[Key(entry.Mission, entry.Title)] = spec;

                if (entry.Points is { Length: > 0 })
                {
                    pointsByMission[Key(entry.Mission, entry.Title)] = [.. entry.Points.Select(p =>
                    {
                        var vec = new Core.Numerics.Vector3d(p.X, p.Y, p.Z);
                        var cfg = spec;
                        // Only positive point values override the entry's values: with an entry
                        // Radius of 10, a point Radius of 0 keeps 10, while a point Radius of 4
                        // uses 4.
                        cfg.Radius = p.Radius > 0 ? p.Radius : spec.Radius;
                        cfg.Height = p.Height > 0 ? p.Height : spec.Height;
                        return new ShowcasePoint(vec, cfg);
                    })];
                }
            }
            return new MenuCameraLibrary(dictionary, pointsByMission);
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            logger?.Warning("Menu", $"Could not read menu cameras from {path}: {e.Message}");
            return Empty;
        }
    }

    public MenuCameraSpec For(int missionId, string title)
    {
        return _byMission.TryGetValue(Key(missionId, title), out MenuCameraSpec spec)
            ? spec
            : MenuCameraSpec.Default;
    }

    public IReadOnlyList<ShowcasePoint> PointsFor(int missionId, string title)
    {
        return _pointsByMission.TryGetValue(Key(missionId, title), out var points)
            ? points
            : Array.Empty<ShowcasePoint>();
    }

    private static (string Title, int Mission) Key(int missionId, string? title)
    {
        // Null or empty titles become DefaultTitle, and all titles are lower-cased, so "IGI1" and
        // "igi1" share a key.
        return ((title is { Length: > 0 } ? title : DefaultTitle).ToLowerInvariant(), missionId);
    }

    /// <summary>
    /// Title falls back to DefaultTitle when the JSON omits it, and Points may be absent or null.
    /// </summary>
    private sealed record Entry(
        int Mission,
        double Radius,
        double Height,
        double Speed,
        double StartAngle,
        float PitchBias,
        PointEntry[]? Points = null,
        string Title = DefaultTitle);

    private sealed record PointEntry(double X, double Y, double Z,
        double Radius = 0, double Height = 0);


    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(Entry[]))]
    private sealed partial class MenuCameraJsonContext : JsonSerializerContext;
}
