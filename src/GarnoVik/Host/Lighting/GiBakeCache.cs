/*
 * Finds and writes a mission's baked probe field as a gzip-compressed binary file. TryLoad walks
 * the read directories in order and returns the first file that TryReadFile accepts. A file is
 * accepted only when its magic and version match, its spacing is within 1e-4 of the request, its
 * sun direction is within 0.01 on each axis, and every grid count is at least 1. WriteFile emits
 * the header in the order TryReadFile consumes it, followed by all coefficients and then all
 * distances. An I/O or data error while reading is logged and treated as a miss, so the search
 * continues with the next directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;

namespace GarnoVik.Host.Lighting;

/// <summary>
/// Saves and finds a mission's baked probe field.
/// </summary>
public sealed class GiBakeCache
{
    private const uint Magic = 0x4947_4956; // "VIGI" as little-endian bytes
    private const byte FormatVersion = 1;
    /// <summary>
    /// Per-axis tolerance for DirectionsMatch; a stored sun that is off by 0.005 on each axis still
    /// matches.
    /// </summary>
    private const float DirectionEpsilon = 0.01f;

    private readonly string _writeDirectory;
    private readonly IReadOnlyList<string> _readDirectories;
    private readonly IGarnoVikLogger _logger;

    public GiBakeCache(string writeDirectory, IReadOnlyList<string> readDirectories,
        IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(writeDirectory);
        ArgumentNullException.ThrowIfNull(readDirectories);
        _writeDirectory = writeDirectory;
        _readDirectories = readDirectories;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The standard layout: shipped first, then the per-user folder.</summary>
    public static GiBakeCache Create(string shippedDirectory, string userDirectory,
        IGarnoVikLogger? logger = null) =>
        new(userDirectory, [shippedDirectory, userDirectory], logger);

    /// <summary>The mission's baked field, or <see langword="null"/> when there is none.</summary>
    public IrradianceVolume? TryLoad(int missionId, float spacing, Vector3f sunDirection)
    {
        foreach (string directory in _readDirectories)
        {
            string path = Path.Combine(directory, FileName(missionId));
            if (!File.Exists(path) || !TryReadFile(path, spacing, sunDirection, out IrradianceVolume? volume))
                continue;
            _logger.Information("Light", $"Loaded a baked probe field for mission {missionId} from {path}.");
            return volume;
        }
        return null;
    }

    private static string FileName(int missionId) => $"mission-{missionId}.giv";

    private bool TryReadFile(string path, float spacing, Vector3f sunDirection, out IrradianceVolume? volume)
    {
        volume = null;
        try
        {
            using FileStream input = File.OpenRead(path);
            using GZipStream gzip = new(input, CompressionMode.Decompress);
            using BinaryReader reader = new(gzip);

            // The version byte is read only when the magic matches; either mismatch is a quiet
            // miss, not an exception.
            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion)
                return false;

            // The stored spacing and sun direction have to match to use the field: a moved sun
            // or a changed spacing is a new bake, not the same field.
            float storedSpacing = reader.ReadSingle();
            Vector3f storedSun = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Example: a stored spacing of 0.5 against a request of 0.50005 differs by 5e-5 and is
            // accepted, while 0.501 is rejected.
            if (MathF.Abs(storedSpacing - spacing) > 1e-4f || !DirectionsMatch(storedSun, sunDirection))
                return false;

            Vector3f origin = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int countX = reader.ReadInt32();
            int countY = reader.ReadInt32();
            int countZ = reader.ReadInt32();
            // Zero or negative counts are rejected before any volume is built.
            if (countX < 1 || countY < 1 || countZ < 1)
                return false;

            // Built with the stored spacing, which can differ from the requested one by up to the
            // 1e-4 tolerance.
            IrradianceVolume loaded = new(origin, storedSpacing, countX, countY, countZ);
            // ProbeCount decides how many coefficient floats and distance pairs are read, so it
            // has to agree with the span lengths WriteFile wrote.
            int probeCount = loaded.ProbeCount;
            // WriteFile puts the 12 coefficients of every probe first, then each probe's two
            // distances, so all the coefficients are read before any distance.
            float[] coefficients = new float[probeCount * 12];
            // With a ProbeCount of 8, this reads 96 floats before the first distance.
            for (int i = 0; i < coefficients.Length; i++) coefficients[i] = reader.ReadSingle();
            for (int probe = 0; probe < probeCount; probe++)
            {
                // The first float of each pair goes to SetProbe as the brightest value and the
                // second as the distance; this pair order has to match how the Distances span is
                // laid out.
                float brightest = reader.ReadSingle();
                float distance = reader.ReadSingle();
                // Each probe gets a 12-float slice starting at probe × 12, so probe 3 uses indices
                // 36 to 47.
                loaded.SetProbe(probe, coefficients.AsSpan(probe * 12, 12), brightest, distance);
            }

            // The out value is set only after every value has been read, so a failed or truncated
            // read leaves it null.
            volume = loaded;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // A corrupt cache entry is a cache miss, not a failure: the bake replaces it.
            _logger.Warning("Light", $"A baked probe field at {path} could not be read; it will be re-baked: {ex.Message}");
            // EndOfStreamException derives from IOException, so a truncated file also lands here;
            // other exception types are not caught.
            return false;
        }
    }

    /// <summary>
    /// The sun direction is stored exactly as given, and reading compares raw components with no
    /// normalization, so both sides must pass it in the same form.
    /// </summary>
    private static void WriteFile(string path, float spacing, Vector3f sunDirection, IrradianceVolume volume)
    {
        using FileStream output = File.Create(path);
        using GZipStream gzip = new(output, CompressionLevel.Optimal);
        using BinaryWriter writer = new(gzip);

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

        // One flat run of floats, 12 per probe, matching the block TryReadFile reads before any
        // distance.
        ReadOnlySpan<float> coefficients = volume.Coefficients;
        for (int i = 0; i < coefficients.Length; i++)
            writer.Write(coefficients[i]);

        ReadOnlySpan<float> distances = volume.Distances;
        for (int i = 0; i < distances.Length; i++)
            writer.Write(distances[i]);
    }

    /// <summary>
    /// This is a per-component test, not an angle test: (1, 0, 0) against (0.995, 0.1, 0) fails on
    /// Y, because 0.1 is more than 0.01.
    /// </summary>
    private static bool DirectionsMatch(Vector3f a, Vector3f b) =>
        MathF.Abs(a.X - b.X) <= DirectionEpsilon &&
        MathF.Abs(a.Y - b.Y) <= DirectionEpsilon &&
        MathF.Abs(a.Z - b.Z) <= DirectionEpsilon;
}
