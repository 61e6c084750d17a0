namespace FentaTec.Core.Titles;

/// <summary>
/// Resolves the data folder a title is installed under, in the same order as the original game:
/// an explicit path first, then a title-specific environment override, then a fixed fallback.
/// Kept outside <see cref="GameProfile"/> because resolution order is launch policy, which belongs
/// with the caller rather than the value object.
/// </summary>
public static class GameProfileResolver
{
    /// <summary>
    /// The first candidate folder that is a genuine install of <paramref name="title"/>, or null when
    /// none is. The caller owns what an empty result means.
    /// </summary>
    public static string? DiscoverDataRoot(IEnumerable<string> candidates, GameTitle title)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(title);

        foreach (string candidate in candidates)
        {
            // Blank candidates are skipped rather than checked against the current directory.
            if (!string.IsNullOrWhiteSpace(candidate) && new GameProfile(title, candidate).IsInstalled)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The first candidate folder that is a genuine install of any of <paramref name="titles"/>, checked
    /// per candidate against each in the order given, and the installation found along with it. Null
    /// when none is.
    /// </summary>
    public static GameProfile? Discover(IEnumerable<string> candidates, IReadOnlyList<GameTitle> titles)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(titles);

        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            // For one folder, titles are checked in the order given, so the earlier title wins
            // when a folder holds both signatures.
            foreach (GameTitle title in titles)
            {
                GameProfile profile = new(title, candidate);
                if (profile.IsInstalled)
                {
                    return profile;
                }
            }
        }

        return null;
    }

    public static string ResolvePath(string? explicitPath, string? environmentPath, string? fallbackPath)
    {
        // Blank counts as unset, so whitespace-only values fall through to the next source.
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            return explicitPath;
        }

        if (!string.IsNullOrWhiteSpace(environmentPath))
        {
            return environmentPath;
        }

        // A blank fallback gives an empty path, never null.
        return string.IsNullOrWhiteSpace(fallbackPath) ? string.Empty : fallbackPath;
    }

    /// <summary>
    /// The active game's profile, resolved in the same order as the original game: an explicit path
    /// first, then a title-specific environment override, then a fixed fallback.
    /// </summary>
    /// <remarks>
    /// Which game is <i>active</i> is the caller's choice.
    /// </remarks>
    public static GameProfile ResolveActive(GameTitle title, string? explicitPath, string? environmentPath, string? fallbackPath) =>
        new(title, ResolvePath(explicitPath, environmentPath, fallbackPath));

    /// <summary>
    /// The folder each title of the catalogue resolves, in catalogue order: the active title over the
    /// given paths, every other over <paramref name="pathFor"/>, or an empty folder when that gives none.
    /// </summary>
    public static IReadOnlyList<GameProfile> BuildCatalogue(
        GameTitle active, string? explicitPath, string? environmentPath, string? fallbackPath,
        Func<GameTitle, string?>? pathFor = null)
    {
        ArgumentNullException.ThrowIfNull(active);
        string activePath = ResolvePath(explicitPath, environmentPath, fallbackPath);
        // Every title appears exactly once, in GameTitle.All order.
        List<GameProfile> catalogue = new(GameTitle.All.Count);
        foreach (GameTitle title in GameTitle.All)
        {
            // The precedence here is pathFor first, then the empty string if pathFor is missing or
            // returns null. Inactive titles are still listed, each with an empty root.
            string dataRoot = title == active ? activePath : pathFor?.Invoke(title) ?? string.Empty;
            catalogue.Add(new GameProfile(title, dataRoot));
        }

        return catalogue;
    }
}
