using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;

namespace FentaTec.Host.Content;

/// <summary>Builds the game's loose-file override layers — the dev folders, the profile, the legacy
/// folder — read the same everywhere the game starts, front end or dedicated.</summary>
/// <remarks>No UI reference: the dedicated server reads the same layering without pulling a
/// user interface into it.</remarks>
public static class ContentLayers
{
    /// <summary>The legacy single-folder content override variable.</summary>
    public const string LegacyVariable = "FENTATEC_OVERRIDES";

    /// <summary>The category that names this file's problems in the log.</summary>
    private const string LogCategory = "Overrides";

    /// <summary>Stacks the game's loose-file layers, highest first.</summary>
    public static IReadOnlyList<OverrideLayer> Resolve(
                string titleId,
                string? dataRoot,
                string? profilePath,
                IReadOnlyList<string> developmentFolders,
                string? legacyFolder,
                IFentaTecLogger? logger = null,
                IReadOnlyList<FentaTec.Engine.Titles.TitleContentFolder>? modFolders = null)
    {
        ArgumentNullException.ThrowIfNull(titleId);
        ArgumentNullException.ThrowIfNull(developmentFolders);
        logger ??= NullLogger.Instance;

        List<OverrideLayer> layers = [];

        // Development folders -content appended, highest priority in command-line order.
        foreach (string folder in developmentFolders)
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Trimming the trailing separator first keeps "mods/" from yielding an empty name;
                // the full path resolves "." to the folder's real name.
                string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
                // Layers are added highest priority first, so command-line order decides which
                // development folder wins.
                layers.Add(new OverrideLayer(Unique(layers, "dev-" + name), name + " (-content)", folder));
            }
        }

        // The legacy flat folder is read only when no content profile is given: a profile
        // outranks the old variable, which may linger in the machine's environment.
        bool profileResolved = !string.IsNullOrWhiteSpace(profilePath);
        // A profile given but unreadable still shuts the legacy folder out, since only the path's
        // presence is checked.
        if (!string.IsNullOrWhiteSpace(legacyFolder) && !profileResolved)
        {
            layers.Add(new OverrideLayer(Unique(layers, "legacy"), "Legacy (" + LegacyVariable + ")", legacyFolder));
        }

        // Mod folders come after the development and legacy folders and ahead of the profile's layers.
        foreach (FentaTec.Engine.Titles.TitleContentFolder mod in modFolders ?? [])
        {
            layers.Add(new OverrideLayer(Unique(layers, mod.Id), mod.Name + " (mod)", mod.Root));
        }

        IReadOnlyList<ContentLayerSpec> specs = ReadProfile(titleId, profilePath, logger);
        // With no profile layers the game falls back to the single local overrides layer under the
        // data root.
        if (specs.Count == 0)
        {
            specs = [ContentLayerSpec.Local()];
        }

        foreach (ContentLayerSpec layer in specs)
        {
            // A local layer with no data root keeps a null path instead of being dropped, so it
            // still appears in the list.
            string? path = layer.Kind == ContentLayerKind.Local
                ? (dataRoot is null ? null : Path.Combine(dataRoot, "overrides"))
                : layer.Path;
            // The profile's enabled flag is carried over; only these layers can be switched off,
            // the earlier ones are always on.
            layers.Add(new OverrideLayer(Unique(layers, layer.Id), layer.Name, path, layer.Enabled));
        }

        return layers;
    }

    public static IReadOnlyList<OverrideLayer> Resolve(
        string titleId,
        string? dataRoot,
        Configuration.HostOptions options,
        IFentaTecLogger? logger = null,
        IReadOnlyList<FentaTec.Engine.Titles.TitleContentFolder>? modFolders = null)
        => Resolve(titleId, dataRoot,
            options.ContentProfilePath ?? NonEmpty(Environment.GetEnvironmentVariable("FENTATEC_CONTENT_PROFILE")),
            options.ContentDirectories,
            NonEmpty(Environment.GetEnvironmentVariable(LegacyVariable)),
            logger,
            modFolders);

    /// <summary>The profile's layers for <paramref name="titleId"/>, or nothing: a file that cannot
    /// be read says so and the game starts on the folder's own overrides instead.</summary>
    private static IReadOnlyList<ContentLayerSpec> ReadProfile(string titleId, string? profilePath, IFentaTecLogger logger)
    {
        if (string.IsNullOrWhiteSpace(profilePath))
        {
            return [];
        }

        try
        {
            return ContentProfile.Read(profilePath).For(titleId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            logger.Warning(LogCategory, $"Content profile '{profilePath}' could not be read, so only the game folder's overrides are used: {error.Message}");
            return [];
        }
    }

    /// <summary>A layer id that no earlier layer already uses, letter case aside.</summary>
    private static string Unique(List<OverrideLayer> layers, string id)
    {
        string candidate = id;
        // Suffixes count from 2, so a second "dev-maps" becomes "dev-maps-2" and a third
        // "dev-maps-3".
        for (int i = 2; layers.Any(layer => string.Equals(layer.Id, candidate, StringComparison.OrdinalIgnoreCase)); i++)
        {
            candidate = $"{id}-{i}";
        }

        return candidate;
    }

    /// <summary>The value, or nothing when it is blank — environment reads never yield an empty path.</summary>
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
