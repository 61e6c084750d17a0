using System.IO.Compression;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;

namespace FentaTec.Host.Lighting;

/// <summary>
/// The pre-built distance fields a level carries, one file per mission.
///
/// A field is built once, stored with a copy of every instance's world transform so a reader can
/// check the file still describes the level it is about to light, and read back on the next start.
/// </summary>
public sealed partial class DistanceFieldCache
{
    private const uint Magic = 0x4644_5349; // "ISDF" on disk
    private const byte FormatVersion = 1;

    private const string LogCategory = "DistanceField";

    private readonly string _writeDirectory;
    private readonly IReadOnlyList<string> _readDirectories;
    private readonly IFentaTecLogger _logger;

    public DistanceFieldCache(string writeDirectory, IReadOnlyList<string> readDirectories, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(writeDirectory);
        ArgumentNullException.ThrowIfNull(readDirectories);

        _writeDirectory = writeDirectory;
        _readDirectories = readDirectories;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// A cache that reads from and writes to the user-data folder.
    /// <paramref name="shippedDirectory"/> is searched first all the same, so a copy shipped beside
    /// the game makes the first start worth skipping.
    /// </summary>
    public static DistanceFieldCache Create(string shippedDirectory, string userDirectory, IFentaTecLogger? logger = null)
    {
        // The shipped folder comes first, so a shipped file wins over a user copy, while new files
        // are only ever written to the user folder.
        return new DistanceFieldCache(userDirectory, [shippedDirectory, userDirectory], logger);
    }

    /// <summary>
    /// The mission's field at <paramref name="resolution"/>, or <c>null</c> when there is none.
    /// Any file whose header does not match what is asked for - a different resolution, or instances
    /// that have since moved - is ignored rather than applied to the wrong scene.
    /// </summary>
    public SceneDistanceField? TryLoad(int missionId, int resolution)
    {
        // The folders are tried in order. A file that fails validation falls through to the next
        // folder instead of ending the search.
        foreach (string directory in _readDirectories)
        {
            string path = Path.Combine(directory, FileName(missionId));

            if (!File.Exists(path))
            {
                continue;
            }

            // A file that does not match is only skipped. It stays on disk until something
            // overwrites it.
            if (TryReadFile(path, resolution, out SceneDistanceField? field))
            {
                _logger.Information(LogCategory, $"Loaded a baked distance field for mission {missionId} from {path}: {field!.FieldCount} field(s), {field!.InstanceCount} placement(s).");
                return field;
            }
        }

        return null;
    }

    /// <summary>The file a mission's field is kept under, without any folder.</summary>
    private static string FileName(int missionId) => $"mission-{missionId}.sdf";

    /// <summary>
    /// Files the mission's field, built at <paramref name="resolution"/>, in the user-data folder,
    /// replacing an earlier one. A write that fails is logged and the field is built again next time.
    /// </summary>
    public void Save(int missionId, int resolution, SceneDistanceField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        string path = Path.Combine(_writeDirectory, FileName(missionId));
        try
        {
            Directory.CreateDirectory(_writeDirectory);
            WriteFile(path, resolution, field);
            _logger.Information(LogCategory, $"Saved the distance field for mission {missionId} to {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning(LogCategory, $"The distance field for mission {missionId} could not be saved to {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads one file in the order <see cref="WriteFile"/> writes it. A foreign or older file, or one
    /// built at another resolution, is a quiet miss; one that cannot be read is logged and missed.
    /// </summary>
    private bool TryReadFile(string path, int resolution, out SceneDistanceField? field)
    {
        field = null;
        try
        {
            using FileStream file = File.OpenRead(path);
            using GZipStream compressed = new GZipStream(file, CompressionMode.Decompress);
            using BinaryReader reader = new BinaryReader(compressed);

            if (reader.ReadUInt32() != Magic || reader.ReadByte() != FormatVersion || reader.ReadInt32() != resolution)
            {
                return false;
            }

            int tableCount = reader.ReadInt32();
            if (tableCount < 0)
            {
                return false;
            }

            MeshDistanceField[] tables = new MeshDistanceField[tableCount];
            for (int i = 0; i < tableCount; i++)
            {
                var origin = new FentaTec.Core.Numerics.Vector3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                var voxelSize = new FentaTec.Core.Numerics.Vector3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                int sizeX = reader.ReadInt32();
                int sizeY = reader.ReadInt32();
                int sizeZ = reader.ReadInt32();
                float range = reader.ReadSingle();
                if (sizeX < 1 || sizeY < 1 || sizeZ < 1)
                {
                    return false;
                }

                int length = sizeX * sizeY * sizeZ;
                byte[] distances = reader.ReadBytes(length);
                if (distances.Length != length)
                {
                    throw new EndOfStreamException("the file ends inside a field's distances");
                }

                tables[i] = new MeshDistanceField(origin, voxelSize, sizeX, sizeY, sizeZ, range, distances);
            }

            int placementCount = reader.ReadInt32();
            if (placementCount < 0)
            {
                return false;
            }

            var placements = new (int Index, FentaTec.Core.Numerics.Vector3d Position, FentaTec.Core.Numerics.Matrix3f Orientation)[placementCount];
            for (int i = 0; i < placementCount; i++)
            {
                int index = reader.ReadInt32();
                var position = new FentaTec.Core.Numerics.Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                var orientation = new FentaTec.Core.Numerics.Matrix3f(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // A placement naming a field the file does not hold makes the file useless.
                if (index < 0 || index >= tableCount)
                {
                    return false;
                }

                placements[i] = (index, position, orientation);
            }

            field = SceneDistanceField.FromInstances(tables, placements);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            _logger.Warning(LogCategory, $"A baked distance field at {path} could not be read; it will be built again: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The field order written here is the file format. The reader must read the same values in the
    /// same order, and a layout change needs FormatVersion to change too.
    /// </summary>
    private static void WriteFile(string path, int resolution, SceneDistanceField field)
    {
        using FileStream file = File.Create(path);
        using GZipStream compressed = new GZipStream(file, CompressionLevel.Optimal);
        using BinaryWriter writer = new BinaryWriter(compressed);

        // The magic and version come first, so a foreign or older file can be turned away before
        // anything else is read.
        writer.Write(Magic);
        writer.Write(FormatVersion);
        // The resolution is in the header, so a request at another resolution can reject the file
        // before the tables are read.
        writer.Write(resolution);

        IReadOnlyList<MeshDistanceField> tables = field.Fields;
        writer.Write(tables.Count);

        foreach (MeshDistanceField one in tables)
        {
            writer.Write(one.Origin.X);
            writer.Write(one.Origin.Y);
            writer.Write(one.Origin.Z);
            writer.Write(one.VoxelSize.X);
            writer.Write(one.VoxelSize.Y);
            writer.Write(one.VoxelSize.Z);
            writer.Write(one.SizeX);
            writer.Write(one.SizeY);
            writer.Write(one.SizeZ);
            writer.Write(one.Range);
            writer.Write(one.Distances);
        }

        // Each placement is stored with its world transform, so a reader can tell whether the
        // instances have moved since the file was written.
        SceneDistanceField.InstanceView[] views = field.Describe();
        writer.Write(views.Length);

        foreach (SceneDistanceField.InstanceView view in views)
        {
            // FieldIndex points into the table list written above, counted from zero in that
            // order.
            writer.Write(view.FieldIndex);
            writer.Write(view.Position.X);
            writer.Write(view.Position.Y);
            writer.Write(view.Position.Z);
            writer.Write(view.Orientation.M11);
            writer.Write(view.Orientation.M12);
            writer.Write(view.Orientation.M13);
            writer.Write(view.Orientation.M21);
            writer.Write(view.Orientation.M22);
            writer.Write(view.Orientation.M23);
            writer.Write(view.Orientation.M31);
            writer.Write(view.Orientation.M32);
            writer.Write(view.Orientation.M33);
        }
    }
}
