namespace FentaTec.Game.Igi2.Audio;

using System.Buffers.Binary;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;

/// <summary>The lip envelopes, keyed by the same five digit names as the banks.</summary>
public sealed class Igi2LipSync
{
    private const string Extension = ".syn";

    private readonly Dictionary<string, float[]> _tracks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The number of sounds a track answers for.</summary>
    public int Count => _tracks.Count;

    /// <summary>Collects every track in the listed directories.</summary>
    /// <remarks>
    /// Each directory's archives are indexed first, then the loose .syn files beside them; the
    /// first track read under a name keeps it.
    /// </remarks>
    public static Igi2LipSync Load(VirtualFileSystem files, IReadOnlyList<string> directories)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(directories);

        Igi2LipSync lip = new();

        foreach (string directory in directories)
        {
            foreach (string archive in Listed(files, directory, "*.res"))
            {
                IresArchive ilff;
                try
                {
                    // An archive that fails to parse or read is skipped, and loading carries on
                    // with the rest.
                    ilff = files.ReadArchive(archive);
                }
                catch (Exception ex) when (ex is IlffFormatException or IOException)
                {
                    // An unreadable archive is skipped.
                    continue;
                }

                foreach (IresEntry entry in ilff.Entries)
                {
                    lip.Add(entry.Name, entry.Data.Span);
                }
            }

            foreach (string loose in Listed(files, directory, "*" + Extension))
            {
                lip.Add(loose, files.ReadAllBytes(loose));
            }
        }

        return lip;
    }

    /// <summary>The amplitude per frame, empty for an unknown sound.</summary>
    public ReadOnlySpan<float> Track(string sound) =>
        sound is not null && _tracks.TryGetValue(sound, out float[]? track) ? track : [];

    private static IEnumerable<string> Listed(VirtualFileSystem files, string directory, string pattern)
    {
        try
        {
            // A missing or invalid directory yields no files rather than failing the whole load.
            return files.EnumerateFiles(directory, pattern);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // A missing directory is an empty one.
            return [];
        }
    }

    private void Add(string path, ReadOnlySpan<byte> data)
    {
        // Anything other than a .syn entry is ignored, so archives can hold other data alongside
        // the tracks.
        if (!path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) return;

        // Colons are turned into slashes so archive-style paths reduce to the bare file name.
        string name = Path.GetFileNameWithoutExtension(path.Replace(':', '/'));
        // Unnamed entries are skipped. A duplicate name keeps the earlier track, so an archive
        // track beats a loose file, and earlier directories beat later ones.
        if (name.Length == 0 || _tracks.ContainsKey(name)) return;

        // Each track value is a little-endian float. Trailing bytes short of four are ignored, so
        // a 10 byte file gives two values.
        float[] track = new float[data.Length / sizeof(float)];
        for (int i = 0; i < track.Length; i++)
        {
            track[i] = BinaryPrimitives.ReadSingleLittleEndian(data[(i * 4)..]);
        }

        _tracks[name] = track;
    }
}
