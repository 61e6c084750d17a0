using System.IO.Compression;
using System.Security.Cryptography;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Host.Lighting;

/// <summary>
///     The bake cache: every mission's baked probe field is filed away after it is baked, so a returning player
///     does not pay for it again. A little <c>.giv</c> per mission, with a header that says whether the cache is
///     current, and never a throw about a file it cannot read.
/// </summary>
/// <remarks>
///     <para>
///         <b>A valid cache is checked against the lighting</b> — the spacing it was baked at (a cache baked at 2.0
///         is not a hint for a bake at 1.0) and the sun's direction (a different sun is a different bake). Any miss
///         is a <i>miss</i>: the caller re-bakes, and only a warning is logged for an unreadable file.
///     </para>
///     <para>
///         <b>The file is gzip-compressed</b> at the optimal level; the probe coefficients and the distances are
///         written one after the other.
///     </para>
/// </remarks>
public sealed class GiBakeCache
{
    /// <summary>"IGIV" as a big-endian uint32: the file's own magic, so a stray file is a stray file.</summary>
    private const uint Magic = ('I' << 24) | ('G' << 16) | ('I' << 8) | 'V';

    /// <summary>Bumped when the probe's <i>meaning</i> changes — the coefficient order, the layout. A stale number is a miss.</summary>
    private const byte FormatVersion = 1;

    /// <summary>Within this (units, per axis) the mission's direction is the cached direction: float-epsilon-ish, not a tolerance.</summary>
    private const float DirectionEpsilon = 0.01f;

    private readonly string _writeDirectory;
    private readonly IReadOnlyList<string> _readDirectories;
    private readonly IFentaTecLogger _logger;

    /// <summary>A cache that writes to <paramref name="writeDirectory"/> and reads from whatever it is given, in order.</summary>
    public GiBakeCache(string writeDirectory, IReadOnlyList<string> readDirectories, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(writeDirectory);
        ArgumentNullException.ThrowIfNull(readDirectories);
        _writeDirectory = writeDirectory;
        _readDirectories = readDirectories;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    ///     The product's own cache: <paramref name="shippedDirectory"/> read first, and <paramref name="userDirectory"/>
    ///     read after it and used to write.
    /// </summary>
    public static GiBakeCache Create(string shippedDirectory, string userDirectory, IFentaTecLogger? logger = null)
        => new(userDirectory, [shippedDirectory, userDirectory], logger);

    /// <summary>The cached bake of <paramref name="missionId"/>, or <c>null</c> if there is none this installation may use.</summary>
    public IrradianceVolume? TryLoad(int missionId, float spacing, Vector3f sunDirection)
    {
        // Directories are searched in order and the first readable, matching file wins, so with
        // Create the shipped copy is preferred over the user copy.
        foreach (string directory in _readDirectories)
        {
            string path = Path.Combine(directory, FileName(missionId));
            if (File.Exists(path) && TryReadFile(path, spacing, sunDirection, out IrradianceVolume? volume))
            {
                _logger.Information("Light", $"Loaded a baked probe field for mission {missionId} from {path}.");
                return volume;
            }
        }

        return null;
    }

    private static string FileName(int missionId) => $"mission-{missionId}.giv";

    /// <summary>
    /// Files <paramref name="volume"/> as the bake of <paramref name="missionId"/> in the folder this
    /// cache writes to, replacing an earlier one. A write that fails is logged and the bake is
    /// simply made again next time.
    /// </summary>
    public void Save(int missionId, float spacing, Vector3f sunDirection, IrradianceVolume volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        string path = Path.Combine(_writeDirectory, FileName(missionId));
        try
        {
            Directory.CreateDirectory(_writeDirectory);
            WriteFile(path, spacing, sunDirection, volume);
            _logger.Information("Light", $"Saved the baked probe field for mission {missionId} to {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Light", $"The baked probe field for mission {missionId} could not be saved to {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes every bake this cache has written, so each mission is baked afresh; the shipped
    /// copies are never touched. Returns how many files went.
    /// </summary>
    public int DeleteAll()
    {
        if (!Directory.Exists(_writeDirectory))
        {
            return 0;
        }

        int removed = 0;
        foreach (string path in Directory.EnumerateFiles(_writeDirectory, "mission-*.giv"))
        {
            try
            {
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning("Light", $"The baked probe field {path} could not be deleted: {ex.Message}");
            }
        }

        return removed;
    }

    private bool TryReadFile(string path, float spacing, Vector3f sunDirection, out IrradianceVolume? volume)
    {
        volume = null;
        try
        {
            using FileStream file = File.OpenRead(path);
            using GZipStream zip = new(file, CompressionMode.Decompress);
            using BinaryReader reader = new(zip);

            // Magic and version are checked before any lighting field is read, so a foreign or
            // older file is rejected without parsing the rest; this is a quiet miss and logs no
            // warning.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion)
            {
                return false;
            }

            float cachedSpacing = reader.ReadSingle();
            Vector3f cachedDirection = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Spacing must match within 0.0001 and each sun axis within DirectionEpsilon; any
            // other value means a different bake, so the caller re-bakes.
            if (MathF.Abs(cachedSpacing - spacing) > 0.0001f || !DirectionsMatch(cachedDirection, sunDirection))
            {
                return false;
            }

            Vector3f origin = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int countX = reader.ReadInt32();
            int countY = reader.ReadInt32();
            int countZ = reader.ReadInt32();
            // A zero or negative axis count cannot describe a grid, so it is rejected here before
            // the volume is built from it.
            if (countX < 1 || countY < 1 || countZ < 1)
            {
                return false;
            }

            IrradianceVolume result = new(origin, cachedSpacing, countX, countY, countZ);
            int probes = result.ProbeCount;
            // As WriteFile lays them out: the 12 coefficients of every probe first, then each
            // probe's average distance and average squared distance.
            float[] latitudeLongitude = new float[probes * 12];
            for (int field = 0; field < latitudeLongitude.Length; field++)
            {
                latitudeLongitude[field] = reader.ReadSingle();
            }

            for (int index = 0; index < probes; index++)
            {
                float averageDistance = reader.ReadSingle();
                float averageDistanceSquared = reader.ReadSingle();
                result.SetProbe(index, latitudeLongitude.AsSpan(index * 12, 12), averageDistance, averageDistanceSquared);
            }

            volume = result;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _logger.Warning("Light", $"A baked probe field at {path} could not be read; it will be re-baked: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Field order must stay identical to TryReadFile; changing the layout calls for a new
    /// FormatVersion.
    /// </summary>
    private static void WriteFile(string path, float spacing, Vector3f sunDirection, IrradianceVolume volume)
    {
        using FileStream file = File.Create(path);
        using GZipStream zip = new(file, CompressionLevel.Optimal);
        using BinaryWriter writer = new(zip);

        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(spacing);
        writer.Write(sunDirection.X);
        writer.Write(sunDirection.Y);
        writer.Write(sunDirection.Z);
        writer.Write(volume.Origin.X);
        writer.Write(volume.Origin.Y);
        writer.Write(volume.Origin.Z);
        writer.Write(volume.CountX);
        writer.Write(volume.CountY);
        writer.Write(volume.CountZ);
        // All coefficients are written before all distances, one block after the other, and the
        // reader takes them in the same order.
        foreach (float value in volume.Coefficients)
        {
            writer.Write(value);
        }

        foreach (float value in volume.Distances)
        {
            writer.Write(value);
        }
    }

    /// <summary>
    /// The test is per axis, not by angle: (0, 0.005, 1) matches (0, 0, 1) because every axis
    /// differs by at most 0.01.
    /// </summary>
    private static bool DirectionsMatch(Vector3f a, Vector3f b)
        => MathF.Abs(a.X - b.X) <= DirectionEpsilon
           && MathF.Abs(a.Y - b.Y) <= DirectionEpsilon
           && MathF.Abs(a.Z - b.Z) <= DirectionEpsilon;
}
