using System.Globalization;
using FentaTec.Formats.Textures;
using FentaTec.Frontend;
using FentaTec.Rendering;
using FentaTec.UI.Rhi;

namespace FentaTec.Host.Menu;

/// <summary>The launch pad's mission pictures, read from <c>Assets/missions/{title}/{mission}.jpg</c>.</summary>
/// <remarks>
/// A missing picture is an expected outcome, not a fault. A mission without a readable picture
/// yields null. Paths are read relative to <see cref="AppContext.BaseDirectory"/>.
/// </remarks>
internal sealed class MissionPictures : IDisposable
{
    private readonly RhiImageFactory _images;
    /// <summary>
    /// Null entries are cached too, so a missing or unreadable picture is not looked for again.
    /// </summary>
    private readonly Dictionary<(string Title, int Mission), MissionPicture?> _known;

    public MissionPictures(IGraphicsDevice device)
    {
        _images = new RhiImageFactory(device);
        _known = new Dictionary<(string, int), MissionPicture?>();
    }

    /// <summary>The uploaded picture for one mission, or null when there is none.</summary>
    /// <remarks>Decoded once per mission and never raises for a file that is absent or unreadable.</remarks>
    public MissionPicture? Get(string title, int mission)
    {
        if (!_known.TryGetValue((title, mission), out MissionPicture? entry))
        {
            entry = Load(title, mission);
            // The result is stored even when it is null, so each title and mission pair is loaded
            // at most once.
            _known[(title, mission)] = entry;
        }

        return entry;
    }

    public void Dispose()
    {
        foreach (MissionPicture? entry in _known.Values)
        {
            if (entry is { } picture)
            {
                // Only non-null entries hold an uploaded image that needs to be destroyed.
                _images.DestroyImage(picture.Image);
            }
        }

        // The cache is emptied after the images are destroyed, so a later Get loads and uploads
        // the picture again.
        _known.Clear();
    }

    /// <summary>Reads and uploads one picture. Returns null when the file is missing or cannot be read, and never throws for either.</summary>
    private MissionPicture? Load(string title, int mission)
    {
        // The culture-invariant format keeps the name plain digits, so mission 3 becomes "3.jpg".
        string path = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "missions",
            title,
            string.Create(CultureInfo.InvariantCulture, $"{mission}.jpg"));
        // A missing file returns null without throwing. A file removed after this check is still
        // handled by the catch below.
        if (!File.Exists(path))
        {
            return null;
        }

        // Only I/O, access and texture-format failures become null. Any other exception reaches
        // the caller and nothing is cached for that mission.
        try
        {
            TextureImage art = JpegImage.Read(File.ReadAllBytes(path));
            return new MissionPicture(
                _images.CreateImage(art.Width, art.Height, art.GetLevel(0)),
                art.Width,
                art.Height);
        }
        catch (Exception failure) when (
            failure is IOException or UnauthorizedAccessException or TextureFormatException)
        {
            return null;
        }
    }
}
