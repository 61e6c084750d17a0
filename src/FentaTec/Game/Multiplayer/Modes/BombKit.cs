using System.Text.Json;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The bomb mode's own files: the bomb's models, their textures, the plant and defuse clips, its
/// sounds and its HUD sprites, kept beside the program in <c>Assets/multiplayer/bomb</c> as the
/// game's own file types (<c>.mef</c>, <c>.tex</c>, <c>.iff</c>, <c>.wav</c>), with
/// <c>bomb.json</c> naming the planted bomb's farther details and the texture each model slot
/// draws.
/// </summary>
/// <remarks>
/// Every read gives <see langword="null"/> for a file the kit does not hold, so a missing kit
/// leaves the bomb undrawn and silent rather than failing the mode. The callers cache what they
/// read, so nothing is cached here.
/// </remarks>
public static class BombKit
{
    /// <summary>The kit's definitions file, in the kit folder.</summary>
    public const string DefinitionsFile = "bomb.json";

    private static readonly string Folder =
        Path.Combine(AppContext.BaseDirectory, "Assets", "multiplayer", "bomb");

    private static readonly Lazy<Definitions> Defined = new(ReadDefinitions);

    /// <summary>
    /// The planted bomb's details past its nearest (<c>113_04_1</c>), nearest first, as
    /// <c>bomb.json</c>'s <c>plantedDetails</c> lists them; empty without one.
    /// </summary>
    public static IReadOnlyList<string> PlantedDetails => Defined.Value.PlantedDetails;

    /// <summary>A model's file, e.g. <c>113_01_1</c> for <c>113_01_1.mef</c>.</summary>
    public static byte[]? Model(string name) => Read(name + ".mef");

    /// <summary>A texture's file, by the name <see cref="TextureOf"/> gives.</summary>
    public static byte[]? Texture(string name) => Read(name + ".tex");

    /// <summary>An animation clip's file, e.g. <c>tba_place_c4</c>.</summary>
    public static byte[]? Clip(string name) => Read(name + ".iff");

    /// <summary>A sound's file, e.g. <c>tba_placec4</c>.</summary>
    public static byte[]? Sound(string name) => Read(name + ".wav");

    /// <summary>
    /// The texture drawn on <paramref name="slot"/> of <paramref name="model"/>: the slot-th name
    /// <c>bomb.json</c>'s <c>textures</c> lists for the model, or <see langword="null"/> where it
    /// lists none.
    /// </summary>
    public static string? TextureOf(string model, int slot) =>
        Defined.Value.Textures.TryGetValue(model, out string?[]? slots) && (uint)slot < (uint)slots.Length
            ? slots[slot]
            : null;

    /// <summary>Any file of the kit by its name in the kit folder, or <see langword="null"/>.</summary>
    public static byte[]? Read(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        string path = Path.Combine(Folder, name);
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read is as absent as one that is not there.
            return null;
        }
    }

    /// <summary>
    /// <c>bomb.json</c>: <c>{ "plantedDetails": ["113_04_2", …], "textures": { "113_04_1":
    /// ["slot 0's texture", …] } }</c>. A missing or unreadable file defines nothing.
    /// </summary>
    private static Definitions ReadDefinitions()
    {
        List<string> details = [];
        Dictionary<string, string?[]> textures = new(StringComparer.OrdinalIgnoreCase);
        if (Read(DefinitionsFile) is not { } bytes)
            return new(details, textures);

        try
        {
            using JsonDocument json = JsonDocument.Parse(bytes);
            JsonElement root = json.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("plantedDetails", out JsonElement planted)
                && planted.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement detail in planted.EnumerateArray())
                {
                    if (detail.GetString() is { Length: > 0 } name)
                        details.Add(name);
                }
            }

            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("textures", out JsonElement models)
                && models.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty model in models.EnumerateObject())
                {
                    if (model.Value.ValueKind == JsonValueKind.Array)
                        // A null in the list leaves that slot untextured.
                        textures[model.Name] = [.. model.Value.EnumerateArray().Select(t => t.GetString())];
                }
            }
        }
        catch (Exception x) when (x is JsonException or InvalidOperationException)
        {
            // A malformed file, or a name that is not a string, defines nothing.
            details.Clear();
            textures.Clear();
        }

        return new(details, textures);
    }

    private sealed record Definitions(IReadOnlyList<string> PlantedDetails, Dictionary<string, string?[]> Textures);
}
