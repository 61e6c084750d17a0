using System.IO.Compression;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Host.Lighting;

/// <summary>
/// Remembers path-traced lightmap bakes between runs, so a level is baked but once: the first
/// visit path-traces and writes a file, every later visit reads it instead of re-baking, and
/// shipping those files makes a low-end machine's first visit a read as well.
/// </summary>
public sealed class LightmapBakeCache
{
    /// <summary>
    /// Read as the first four bytes of a bake file; a file whose first uint differs is treated as
    /// another format and skipped.
    /// </summary>
    private const uint Magic = 0x424D_4C49; // 'ILMB'
    /// <summary>
    /// Any file written with a different version byte is passed over, so changing the layout after
    /// the header needs this bumped.
    /// </summary>
    private const byte FormatVersion = 4;

    /// <summary>
    /// How close a recorded sun direction or colour, or the sky's colour, must be to the one
    /// asked for to count as what a bake was made with.
    /// </summary>
    private const float ColourEpsilon = 0.01f;

    /// <summary>Where new bakes are written.</summary>
    private readonly string _writeDirectory;

    /// <summary>The directories searched, in order, for a bake file.</summary>
    private readonly IReadOnlyList<string> _readDirectories;

    private readonly IFentaTecLogger _logger;

    /// <summary>
    /// Neither directory argument may be null; the logger falls back to a no-op one.
    /// </summary>
    public LightmapBakeCache(string writeDirectory, IReadOnlyList<string> readDirectories,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(writeDirectory);
        ArgumentNullException.ThrowIfNull(readDirectories);

        _writeDirectory = writeDirectory;
        _readDirectories = readDirectories;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Reads first from the game's shipped directory, then from the user's own one, and writes
    /// to the user's.
    /// </summary>
    public static LightmapBakeCache Create(string shippedDirectory, string userDirectory,
        IFentaTecLogger? logger = null)
        => new(userDirectory, [shippedDirectory, userDirectory], logger);

    /// <summary>The mission's bakes, or <c>null</c> when no matching one was found.</summary>
    public BakedLightmaps? TryLoad(int missionId, Vector3f sunDirection, Vector3f sunColour,
        Vector3f skyColour)
    {
        // Directories are tried in order and the first readable, matching file wins, so a shipped
        // bake shadows the user's own.
        foreach (string directory in _readDirectories)
        {
            string path = Path.Combine(directory, FileName(missionId));
            // A missing file, a mismatched one and an unreadable one all fall through to the next
            // directory; null only after every directory fails.
            if (!File.Exists(path) || !TryReadFile(path, sunDirection, sunColour, skyColour, out BakedLightmaps? baked))
            {
                continue;
            }

            _logger.Information("Lightmap",
                $"Loaded a path-traced lightmap bake for mission {missionId} from {path}.");
            return baked;
        }

        return null;
    }

    private static string FileName(int missionId) => $"mission-{missionId}.lmb";

    /// <summary>
    /// Reads one bake file, or returns <c>false</c> for one that does not belong to what is
    /// asked of it: another format, or another sun and sky. A file that cannot be read is
    /// logged as a warning and the bake simply runs as if no file were there.
    /// </summary>
    private bool TryReadFile(string path, Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour,
        out BakedLightmaps? baked)
    {
        baked = null;
        try
        {
            using FileStream file = File.OpenRead(path);
            using GZipStream gzip = new(file, CompressionMode.Decompress);
            using BinaryReader reader = new(gzip);

            // The magic is checked before the version byte; short-circuiting means a wrong magic
            // never reads the version.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion)
            {
                return false;
            }

            Vector3f recordedSunDirection = ReadVector(reader);
            Vector3f recordedSunColour = ReadVector(reader);
            Vector3f recordedSkyColour = ReadVector(reader);
            // Each of the three vectors must match per component within ColourEpsilon, so for
            // example a recorded sun X of 0.500 accepts a requested 0.509 but not 0.52.
            if (!Match(recordedSunDirection, sunDirection) || !Match(recordedSunColour, sunColour)
                || !Match(recordedSkyColour, skyColour))
            {
                return false;
            }

            // The rest of the stream belongs to BakedLightmaps; a null result counts as no match
            // rather than an error.
            baked = BakedLightmaps.Read(reader);
            return baked is not null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            // Only IO and corrupt-compression failures are caught; any other exception from
            // reading still propagates to the caller.
            _logger.Warning("Lightmap",
                $"A lightmap bake at {path} could not be read; it will be re-baked: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Files <paramref name="baked"/> as the bake of <paramref name="missionId"/> under the sun and
    /// sky it was made for, in the folder this cache writes to. A write that fails is logged and the
    /// bake is simply made again next time.
    /// </summary>
    public void Save(int missionId, Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour, BakedLightmaps baked)
    {
        ArgumentNullException.ThrowIfNull(baked);
        string path = Path.Combine(_writeDirectory, FileName(missionId));
        try
        {
            Directory.CreateDirectory(_writeDirectory);
            using (FileStream file = File.Create(path))
            using (GZipStream gzip = new(file, CompressionLevel.Optimal))
            using (BinaryWriter writer = new(gzip))
            {
                // The order TryReadFile reads: magic, version, the three vectors, then the bake.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                WriteVector(writer, sunDirection);
                WriteVector(writer, sunColour);
                WriteVector(writer, skyColour);
                baked.Write(writer);
            }

            _logger.Information("Lightmap", $"Saved the lightmap bake for mission {missionId} to {path}.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Lightmap", $"The lightmap bake for mission {missionId} could not be saved to {path}: {exception.Message}");
        }
    }

    private static void WriteVector(BinaryWriter writer, Vector3f value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    private static Vector3f ReadVector(BinaryReader reader)
        => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>
    /// Inclusive bound on every axis independently; it is not a distance between the vectors.
    /// </summary>
    private static bool Match(Vector3f a, Vector3f b)
        => Math.Abs(a.X - b.X) <= ColourEpsilon
        && Math.Abs(a.Y - b.Y) <= ColourEpsilon
        && Math.Abs(a.Z - b.Z) <= ColourEpsilon;
}
