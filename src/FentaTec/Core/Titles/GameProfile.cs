namespace FentaTec.Core.Titles;

/// <summary>
/// A title's data folder: <see cref="DataRoot"/> holds its <see cref="GameTitle.SignatureFile"/>, and
/// every <see cref="GameTitle.AssetRoots"/> entry is the folder of that name inside it.
/// </summary>
public sealed class GameProfile
{
    public GameProfile(GameTitle title, string dataRoot)
    {
        ArgumentNullException.ThrowIfNull(title);
        Title = title;
        // A null root becomes empty, which IsInstalled then treats as not installed.
        DataRoot = dataRoot ?? string.Empty;
    }

    public GameTitle Title { get; }
    public string DataRoot { get; }

    public string Id => Title.Id;
    public string DisplayName => Title.DisplayName;

    /// <summary>True only when the folder exists and holds the title's own signature.</summary>
    public bool IsInstalled =>
        !string.IsNullOrWhiteSpace(DataRoot)
        && Directory.Exists(DataRoot)
        && File.Exists(Path.Combine(DataRoot, Title.SignatureFile));

    /// <summary>
    /// Available only when the title's support level is the default one and its data is installed.
    /// </summary>
    public GameAvailability Availability =>
        Title.Support != default(GameAvailability) || !IsInstalled ? GameAvailability.Unavailable : GameAvailability.Available;

    /// <summary>Whether the title can actually be played end to end; <see cref="Availability"/>.</summary>
    public bool IsPlayable => Availability == GameAvailability.Available;

    /// <summary>The absolute path of each of the title's asset roots under its data folder.</summary>
    public IEnumerable<string> AssetRootPaths()
    {
        foreach (string relative in Title.AssetRoots)
        {
            // These paths are built, not checked, so they may not exist.
            yield return Path.Combine(DataRoot, relative);
        }
    }
}
