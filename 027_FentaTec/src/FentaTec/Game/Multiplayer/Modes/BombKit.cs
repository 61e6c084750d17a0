using FentaTec.Core.Titles;
using FentaTec.Formats.Ilff;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The multiplayer bomb's own assets, which only the second title ships: its models and the clips of
/// planting and defusing it, read from that title's installation where one is found (see
/// <see cref="GameInstalls"/>). A lookup answers <see langword="null"/> when there is no such installation
/// or it lacks the asset.
/// </summary>
public static class BombKit
{
    private static readonly Lazy<string?> Root = new(() => GameInstalls.Find(GameTitle.Igi2).FirstOrDefault());

    /// <summary>The title's common model archives, read once.</summary>
    private static readonly Lazy<IReadOnlyList<IresArchive>> ModelArchives = new(() =>
    {
        if (Root.Value is not { } root || !Directory.Exists(Path.Combine(root, "common", "models")))
            return [];
        var archives = new List<IresArchive>();
        foreach (string file in Directory.EnumerateFiles(Path.Combine(root, "common", "models"), "*.res"))
        {
            try
            {
                archives.Add(IresArchive.Read(File.ReadAllBytes(file)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
            {
                // An archive that does not read adds no models.
            }
        }
        return archives;
    });

    /// <summary>The animation clip of that name, the title's <c>anims/&lt;name&gt;.iff</c>.</summary>
    public static byte[]? Clip(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (Root.Value is not { } root)
            return null;
        string path = Path.Combine(root, "anims", name + ".iff");
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The model of that name from the title's common model archives, matched by its bare name (no folder,
    /// no extension, any case), the first archive holding it winning.
    /// </summary>
    public static byte[]? Model(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        foreach (IresArchive archive in ModelArchives.Value)
            foreach (IresEntry entry in archive.Entries)
                if (string.Equals(Path.GetFileNameWithoutExtension(entry.Name.Replace('\\', '/')), name,
                        StringComparison.OrdinalIgnoreCase))
                    return entry.Data.ToArray();
        return null;
    }
}
