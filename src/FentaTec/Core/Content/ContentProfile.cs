using System.Text.Json;
using System.Text.Json.Serialization;

using FentaTec.Core.IO;

namespace FentaTec.Core.Content;

/// <summary>
/// The persisted picture of one <see cref="ContentProfile"/>, per title: which layers belong to it and in what
/// priority. This is what turns "every title gets the same stack"
/// (<see cref="ContentPlanBuilder.Profile"/>) into "each title gets its own stack, remembered from last run", without hard-coding any
/// per-title knowledge into a source. Nothing about a mod is encoded here: it only remembers an operator's own preferences, and only
/// for layer *sets* (name, kind, mod path) plus their activation.
/// </summary>
/// <remarks>
/// <see cref="Schema"/> says which format a file is, <see cref="Parse"/> refuses anything it cannot read, and a title the file does
/// not mention simply gets no remembered profile (<see cref="For"/>).
/// </remarks>
public sealed record ContentProfile(int Schema, IReadOnlyDictionary<string, IReadOnlyList<ContentLayerSpec>> Titles)
{
    /// <summary>What this build writes.</summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// Where to find the remembered-profile file, so the slice works the same from the console, the GUI and continuous integration
    /// without threading one more argument through every caller. Unset, an explicit tool has no profile file to read - it picks its
    /// layers on the command line - which is exactly the behaviour tools want; the launcher sets it (see
    /// <c>Cli.LauncherProfileSlice</c>) so it, and only it, resolves per title.
    /// </summary>
    public const string EnvironmentVariable = "FENTATEC_CONTENT_PROFILE";

    /// <summary>The saved layer stack of one title, in load order (later wins), or none when the title has no saved profile.</summary>
    public IReadOnlyList<ContentLayerSpec> For(string titleId) =>
        Titles.TryGetValue(titleId, out var layers) ? layers : Array.Empty<ContentLayerSpec>();

    /// <summary>What is written to disk.</summary>
    public static string Serialize(ContentProfile profile) =>
        JsonSerializer.Serialize(profile, ContentProfileJsonContext.Default.ContentProfile);

    /// <summary>What <see cref="Serialize"/> wrote, or a <see cref="JsonException"/> when it is empty or not this build's schema.</summary>
    public static ContentProfile Parse(string json)
    {
        // The literal "null" deserializes to no object. It is reported as empty, so callers only
        // ever see a JsonException for a file they cannot use.
        var profile = JsonSerializer.Deserialize(json, ContentProfileJsonContext.Default.ContentProfile)
                      ?? throw new JsonException("The content profile is empty.");
        // Only schemas 1 through CurrentSchema are read. A newer file's number is above the range
        // and an old or unset one (0) is below it, so both are refused rather than guessed at.
        if (profile.Schema is < 1 or > CurrentSchema)
            throw new JsonException($"Content profile schema {profile.Schema} is not one this build reads.");

        // Deserializing can leave Titles null when the JSON omits it, and the positional
        // constructor does not stop that. Swapping in an empty map keeps For, which calls
        // TryGetValue, from throwing on a file that names no titles.
        return profile with { Titles = profile.Titles ?? new Dictionary<string, IReadOnlyList<ContentLayerSpec>>() };
    }

    /// <summary>Loads the profile at <paramref name="path"/> (which must exist - check first), refusing a schema this build does not know.</summary>
    public static ContentProfile Read(string path) => Parse(File.ReadAllText(path));

    /// <summary>Writes <paramref name="profile"/> to <paramref name="path"/> atomically, so a crash mid-save cannot strand a half-written file.</summary>
    public static void Write(string path, ContentProfile profile)
    {
        // This is checked up front so a null profile throws ArgumentNullException here, instead of
        // failing somewhere inside serialization.
        ArgumentNullException.ThrowIfNull(profile);

        // The whole text is serialized before the write starts, so a serialization failure leaves
        // the existing file untouched.
        AtomicFile.WriteAllText(path, Serialize(profile));
    }
}

/// <summary>One row on the content page: a source, or the title's own game folder, and whether it takes part in the next apply.</summary>
/// <param name="Id">The source's id, or <see cref="LocalId"/> for the title's own folder row.</param>
/// <param name="Name">What the row says.</param>
/// <param name="Kind">A bundled source, a linked extra, or the game folder itself.</param>
/// <param name="Path">Where the layer comes from: a source repository, or the extra mod folder. Null for <see cref="ContentLayerKind.Local"/>.</param>
/// <param name="Enabled">False keeps the row out of the next apply.</param>
public sealed record ContentLayerSpec(string Id, string Name, ContentLayerKind Kind, string? Path, bool Enabled)
{
    /// <summary>The id of the row that stands for the title's own game folder.</summary>
    public const string LocalId = "local";

    /// <summary>What that row says when a caller (the console's own summary) has no better name for it.</summary>
    public const string LocalName = "Local overrides (game folder)";

    /// <summary>The title's own folder row, enabled unless told otherwise.</summary>
    public static ContentLayerSpec Local(bool enabled = true) => new(LocalId, LocalName, ContentLayerKind.Local, null, enabled);
}
