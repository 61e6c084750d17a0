/*
 * Looks up a mission's baked distance-field set in an ordered list of read directories, and writes
 * such a set as a gzip-compressed binary file. TryLoad tries each directory in turn and returns
 * the first file that both exists and reads back, logging its source; if no directory yields one,
 * it returns null. WriteFile writes a header of magic, format version and resolution. It then
 * writes each mesh field's origin, voxel size, grid sizes, range and distances, and then each
 * placement's field index, position and 3×3 orientation. Built through Create, the shipped folder
 * is searched before the user folder, which is also the write target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Host.Lighting;

/// <summary>
/// Saves and finds a mission's baked signed-distance-field set.
/// </summary>
public sealed partial class DistanceFieldCache
{
    /// <summary>
    /// Written as the first four bytes of every file, ahead of the version byte.
    /// </summary>
    private const uint Magic = 0x4644_5349; // "ISDF" as little-endian bytes
    private const byte FormatVersion = 1;
    private const string LogCategory = "DistanceField";

    /// <summary>
    /// The folder WriteFile output is meant for; Create sets it to the user folder, which also sits
    /// last in the read list.
    /// </summary>
    private readonly string _writeDirectory;
    /// <summary>
    /// Searched strictly in list order, and the first readable file wins.
    /// </summary>
    private readonly IReadOnlyList<string> _readDirectories;
    private readonly IGarnoVikLogger _logger;

    public DistanceFieldCache(string writeDirectory, IReadOnlyList<string> readDirectories,
        IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(writeDirectory);
        ArgumentNullException.ThrowIfNull(readDirectories);
        _writeDirectory = writeDirectory;
        _readDirectories = readDirectories;
        // A null logger becomes NullLogger.Instance, so later logging calls need no null checks.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The standard layout: shipped first, then the per-user folder.</summary>
    public static DistanceFieldCache Create(string shippedDirectory, string userDirectory,
        IGarnoVikLogger? logger = null) =>
        new(userDirectory, [shippedDirectory, userDirectory], logger);

    /// <summary>The mission's baked field, or <see langword="null"/> when there is none.</summary>
    public SceneDistanceField? TryLoad(int missionId, int resolution)
    {
        // Order decides precedence: with Create, a shipped file shadows a user file of the same
        // name, because the shipped folder comes first.
        foreach (string directory in _readDirectories)
        {
            string path = Path.Combine(directory, FileName(missionId));
            // A missing file or a failed read moves on to the next directory instead of ending the
            // search.
            if (!File.Exists(path) || !TryReadFile(path, resolution, out SceneDistanceField? field))
                continue;
            _logger.Information(LogCategory,
                $"Loaded a baked distance field for mission {missionId} from {path}: {field!.FieldCount} " +
                $"field(s), {field.InstanceCount} placement(s).");
            return field;
        }
        return null;
    }

    /// <summary>
    /// Every directory uses the same name, for example mission 7 gives "mission-7.sdf".
    /// </summary>
    private static string FileName(int missionId) => $"mission-{missionId}.sdf";

    private static void WriteFile(string path, int resolution, SceneDistanceField field)
    {
        using FileStream output = File.Create(path);
        using GZipStream gzip = new(output, CompressionLevel.Optimal);
        using BinaryWriter writer = new(gzip);

        // Header order is magic, version byte, resolution; anything reading the file has to
        // consume it in that order.
        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(resolution);

        IReadOnlyList<MeshDistanceField> fields = field.Fields;
        writer.Write(fields.Count);
        foreach (MeshDistanceField mesh in fields)
        {
            writer.Write(mesh.Origin.X);
            writer.Write(mesh.Origin.Y);
            writer.Write(mesh.Origin.Z);
            writer.Write(mesh.VoxelSize.X);
            writer.Write(mesh.VoxelSize.Y);
            writer.Write(mesh.VoxelSize.Z);
            writer.Write(mesh.SizeX);
            writer.Write(mesh.SizeY);
            writer.Write(mesh.SizeZ);
            writer.Write(mesh.Range);
            writer.Write(mesh.Distances);
        }

        // Placements are written after all fields because each one refers to a field by index.
        SceneDistanceField.InstanceView[] instances = field.Describe();
        writer.Write(instances.Length);
        foreach (SceneDistanceField.InstanceView instance in instances)
        {
            // Index into the field list written above, so that list's order has to be kept for
            // placements to resolve.
            writer.Write(instance.FieldIndex);
            writer.Write(instance.Position.X);
            writer.Write(instance.Position.Y);
            writer.Write(instance.Position.Z);
            // Only the nine 3×3 orientation entries are stored, row by row; translation is carried
            // separately by Position.
            writer.Write(instance.Orientation.M11);
            writer.Write(instance.Orientation.M12);
            writer.Write(instance.Orientation.M13);
            writer.Write(instance.Orientation.M21);
            writer.Write(instance.Orientation.M22);
            writer.Write(instance.Orientation.M23);
            writer.Write(instance.Orientation.M31);
            writer.Write(instance.Orientation.M32);
            writer.Write(instance.Orientation.M33);
        }
    }
}
