using System.Text.Json;
using FentaTec.Core.IO;

namespace FentaTec.Core.Content;

/// <summary>
///     Selects which of a title's declared features the launcher turned on for one run.
/// </summary>
/// <remarks>
///     The selection is keyed by title, and everything inside that key refers to that title's
///     declarations. A title missing from <c>Titles</c> resolves to no entries.
/// </remarks>
/// <param name="Schema">
///     <c>1</c>.
/// </param>
/// <param name="Titles">
///     Each selected title's features, keyed by the title's id.
/// </param>
public sealed record ModProfile(
    int Schema,
    IReadOnlyDictionary<string, IReadOnlyList<ModProfileEntry>> Titles)
{
    /// <summary>
    ///     The only schema this build reads; a profile carrying another is refused rather than guessed at.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>
    ///     The environment variable naming the path a profile is read from.
    /// </summary>
    public const string EnvironmentVariable = "FENTATEC_MOD_PROFILE";

    /// <summary>
    /// Uses the source-generated context so the output shape matches what Parse reads back.
    /// </summary>
    public static string Serialize(ModProfile profile)
    {
        return JsonSerializer.Serialize(profile, ModProfileJsonContext.Default.ModProfile);
    }

    /// <summary>
    ///     Reads a profile, refusing anything this build does not produce.
    /// </summary>
    /// <exception cref="System.Text.Json.JsonException">
    ///     The text is empty, malformed, or carries a schema this build does not read.
    /// </exception>
    public static ModProfile Parse(string json)
    {
        // A JSON literal null deserializes to null rather than throwing, so it is turned into the
        // same JsonException as malformed text.
        ModProfile profile = JsonSerializer.Deserialize(json, ModProfileJsonContext.Default.ModProfile)
                             ?? throw new System.Text.Json.JsonException("The mod profile is empty.");
        // The range check admits exactly CurrentSchema; a file written by a newer or older build
        // fails here instead of being read with the wrong field meaning.
        bool schemaIsKnown = profile.Schema is >= CurrentSchema and <= CurrentSchema;
        if (!schemaIsKnown)
        {
            throw new System.Text.Json.JsonException($"Mod profile schema {profile.Schema} is not one this build reads.");
        }

        // The serializer can leave Titles null when the key is absent even though the type says
        // otherwise; replacing it keeps For from throwing on a missing key.
        return profile with
        {
            // A profile that omits the key reads as nothing selected.
            Titles = profile.Titles ?? new Dictionary<string, IReadOnlyList<ModProfileEntry>>()
        };
    }

    public static ModProfile Read(string path)
    {
        return Parse(File.ReadAllText(path));
    }

    public static void Write(string path, ModProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The text is serialized before the target is touched, so a serialization failure leaves
        // any existing profile file as it was.
        AtomicFile.WriteAllText(path, Serialize(profile));
    }

    /// <summary>
    ///     The entries for the features of a title, by id.
    /// </summary>
    /// <remarks>
    ///     Empty rather than null for a title with no entry.
    /// </remarks>
    public IReadOnlyList<ModProfileEntry> For(string titleId)
    {
        // Lookup is by exact key with the dictionary's own comparer; an unknown title yields an
        // empty list, never null.
        return Titles.TryGetValue(titleId, out IReadOnlyList<ModProfileEntry>? entries)
            ? entries
            : [];
    }
}

/// <summary>
///     One feature of one title: whether it is selected, and the module it resolves to.
/// </summary>
/// <param name="Id">
///     The feature's declared <c>id</c>.
/// </param>
/// <param name="Path">
///     The path of its module.
/// </param>
/// <param name="Enabled">
///     True when the launcher had this feature selected for the run.
/// </param>
public sealed record ModProfileEntry(
    string Id,
    string Path,
    bool Enabled);
