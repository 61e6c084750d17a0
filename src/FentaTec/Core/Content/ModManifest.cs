using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

using FentaTec.Core.Titles;

namespace FentaTec.Core.Content;

/// <summary>Knows enough about a mod to publish the engine's API version before the mod's code is let run.</summary>
/// <remarks>
/// A manifest is inert: nothing in a module is read from it.
/// </remarks>
public sealed record ModManifest(
    string Id,
    string Name,
    string Version,
    int ApiVersion,
    IReadOnlyList<string> Titles,
    string? Assembly = null,
    bool AffectsSimulation = true)
{
    /// <summary>The manifest a mod carries, at its root, under this name.</summary>
    public const string FileName = "mod.json";

    /// <summary>Its authors, in no particular order.</summary>
    public IReadOnlyList<string> Authors { get; init; } = [];

    /// <summary>What it changes, in a few lines.</summary>
    public string? Summary { get; init; }

    /// <summary>Where to find it.</summary>
    public string? Homepage { get; init; }

    /// <summary>The licence it is released under, as an identifier rather than as the file.</summary>
    public string? License { get; init; }

    /// <summary>Data types that must have imported "<b>completely</b>" before it loads.</summary>
    public IReadOnlyList<string> RequiresTitleData { get; init; } = [];

    /// <summary>Other modules that must also be installed, each with the version it must be.</summary>
    public IReadOnlyDictionary<string, string> Dependencies { get; init; } =
        ReadOnlyDictionary<string, string>.Empty;

    /// <summary>Modules that cannot be installed together with this one.</summary>
    public IReadOnlyList<string> Conflicts { get; init; } = [];

    /// <summary>
    /// The campaigns the module contributes, additively.
    /// </summary>
    public IReadOnlyList<ModCampaign> Campaigns { get; init; } = [];

    /// <summary>
    /// Extra models to run over the result of simulating a mission.
    /// </summary>
    public IReadOnlyList<ModPostPass> PostPasses { get; init; } = [];

    /// <summary>Lowest engine version this requires; <c>null</c> when any will do.</summary>
    public string? MinGameVersion { get; init; }

    /// <summary>Whether it is experimental (the catalogue's "Experimental" channel).</summary>
    public bool Experimental { get; init; }

    /// <summary>
    /// Whether the module carries code that will be loaded and run.
    /// </summary>
    public bool RunsCode => !string.IsNullOrEmpty(Assembly);

    /// <summary>Reads a manifest.</summary>
    /// <exception cref="ModLoadException">The text is not a manifest.</exception>
    public static ModManifest Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        ModManifest manifest;
        try
        {
            // A JSON "null" document deserializes to null rather than throwing, so it is turned
            // into a load failure here.
            manifest = JsonSerializer.Deserialize(json, ModManifestJson.Default.ModManifest)
                       ?? throw new ModLoadException("The manifest is empty.");
        }
        catch (JsonException exception)
        {
            // Syntax and type errors surface as a load failure, keeping the serializer's message
            // and the original exception.
            throw new ModLoadException(
                "The manifest is not valid: " + exception.Message, exception);
        }

        // Only a missing or whitespace id is fatal; every other member has a fallback below.
        if (string.IsNullOrWhiteSpace(manifest.Id))
        {
            throw new ModLoadException("The manifest names no id.");
        }

        // Deserialization can leave non-nullable members null when the JSON omits or nulls them,
        // so every list and map is replaced with an empty one here; callers may then enumerate
        // without checks.
        return manifest with
        {
            Name = string.IsNullOrWhiteSpace(manifest.Name) ? manifest.Id : manifest.Name,
            Version = manifest.Version ?? "0",
            Titles = manifest.Titles ?? [],
            Authors = manifest.Authors ?? [],
            RequiresTitleData = manifest.RequiresTitleData ?? [],
            Dependencies = manifest.Dependencies ?? ReadOnlyDictionary<string, string>.Empty,
            Conflicts = manifest.Conflicts ?? [],
            Campaigns = (manifest.Campaigns ?? [])
                .Where(c => c is not null && !string.IsNullOrEmpty(c.Name)
                            && c.Missions is not null && c.Missions.Count > 0)
                .ToList(),
            PostPasses = (manifest.PostPasses ?? [])
                .Where(p => p is not null
                            && !string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(p.Module))
                .Select(p => p with {Parameters = p.Parameters ?? []})
                .ToList(),
        };
    }

    /// <summary>Whether the module carries something for this title.</summary>
    /// <remarks>
    /// An empty <see cref="Titles"/> is "every title".
    /// </remarks>
    public bool AppliesTo(GameTitle title)
    {
        ArgumentNullException.ThrowIfNull(title);

        // An empty list matches every title; otherwise ids compare ignoring case, so "IGI2"
        // matches "igi2".
        return Titles.Count == 0
               || Titles.Any(id => string.Equals(id, title.Id, StringComparison.OrdinalIgnoreCase));
    }
}
