/*
 * Saves detected light fixtures and lamp matches as a versioned JSON document and loads them back.
 * Save turns each LightFixture into a flat Record of numbers and a texture name, then writes
 * indented, uncompressed JSON. TryLoad reads either that JSON or a gzip copy of it, discards any
 * document whose number differs from Version, and rebuilds the fixtures and the case-insensitive
 * lamp lookups. Both methods go through the same generated serializer context, so the properties
 * of Document and Record define the file layout.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public static partial class LightFixtureStore
{
    private const string LogCategory = "Emissive";

    /// <summary>
    /// Any property that is missing from a file deserializes to zero or null. So a changed Record
    /// or Document layout needs a new number, and then every older file makes TryLoad return false
    /// and detection runs again.
    /// </summary>
    public const int Version = 9;

    /// <summary>
    /// Reads a stored proposal. True only for a document of the current <see cref="Version"/>
    /// with its fixtures; <paramref name="fixtures"/> and <paramref name="lamps"/> are set only
    /// then. A gzip stream (by its magic bytes) is read through the decompressor, a plain one as is.
    /// </summary>
    public static bool TryLoad(string path, ref IReadOnlyList<LightFixture> fixtures, ref LampDetector.Lamps lamps, IFentaTecLogger logger)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        Document? document;
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // These are the two gzip magic bytes. The length test keeps a file of zero or one byte
            // off the indexers. Such a file goes down the plain branch, where the JsonException is
            // caught below.
            if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
            {
                using var compressed = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
                document = JsonSerializer.Deserialize(compressed, LightFixtureJsonContext.Default.Document);
            }
            else
            {
                document = JsonSerializer.Deserialize(bytes, LightFixtureJsonContext.Default.Document);
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
        {
            logger.Warning(LogCategory, $"Stored fixtures in {path} could not be read; detecting again.", exception);
            return false;
        }

        // A file holding the JSON literal null gives a null document. A file without a Version
        // property reads as 0 and fails the comparison, and one without Fixtures leaves that
        // property null.
        if (document is null || document.Version != Version || document.Fixtures is null)
        {
            logger.Information(LogCategory, $"Stored fixtures in {path} are of another version; detecting again.");
            return false;
        }

        // The ref parameters are assigned only here, after every check has passed, so a false
        // result leaves the caller's values untouched. ToArray builds each fixture once and does
        // not rebuild it on every enumeration.
        fixtures = document.Fixtures.Select(static record => record.ToFixture()).ToArray();
        // A missing Textures or SubMeshes becomes an empty collection. Both are copied with
        // OrdinalIgnoreCase because the deserialized dictionary uses the default comparer. For
        // example, "Lamp.dds" and "LAMP.DDS" collapse into one texture entry.
        lamps = new LampDetector.Lamps(
            new HashSet<string>(document.Textures ?? [], StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, float>(document.SubMeshes ?? [], StringComparer.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// Writes a proposal for <see cref="TryLoad"/> to read back, creating the folder; a failed
    /// write is logged and the proposal simply stays unstored.
    /// </summary>
    public static void Save(string path, IReadOnlyList<LightFixture> fixtures, LampDetector.Lamps lamps, IFentaTecLogger logger)
    {
        // When lamps.Textures or lamps.SubMeshes is null, an empty collection is written in its
        // place. A saved file therefore always carries both properties as arrays or objects, never
        // as null.
        var document = new Document
        {
            Version = Version,
            Textures = lamps.Textures?.ToArray() ?? [],
            SubMeshes = lamps.SubMeshes is null ? [] : new Dictionary<string, float>(lamps.SubMeshes, StringComparer.OrdinalIgnoreCase),
            Fixtures = fixtures.Select(Record.From).ToArray(),
        };

        try
        {
            // GetDirectoryName gives null or an empty string for a bare file name. In that case no
            // folder is created and the write resolves against the current directory.
            if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
            {
                Directory.CreateDirectory(folder);
            }

            // The JSON is written uncompressed. The gzip branch in TryLoad reads a file only after
            // it has been compressed by some other means.
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(document, LightFixtureJsonContext.Default.Document));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning(LogCategory, $"Fixtures could not be stored in {path}.", exception);
        }
    }

    private sealed record Document
    {
        public int Version { get; init; }

        public string[]? Textures { get; init; }

        public Dictionary<string, float>? SubMeshes { get; init; }

        public Record[]? Fixtures { get; init; }
    }

    /// <summary>
    /// Each vector is stored as separate component properties, so the JSON holds only numbers and
    /// the texture string. Position components stay double while colour, direction and axis stay
    /// float, matching Vector3d and Vector3f.
    /// </summary>
    private sealed record Record
    {
        public string Texture { get; init; } = string.Empty;

        public double PositionX { get; init; }

        public double PositionY { get; init; }

        public double PositionZ { get; init; }

        public float Radius { get; init; }

        public float ColourR { get; init; }

        public float ColourG { get; init; }

        public float ColourB { get; init; }

        public float Area { get; init; }

        public float Extent { get; init; }

        public int TriangleCount { get; init; }

        public float DirectionX { get; init; }

        public float DirectionY { get; init; }

        public float DirectionZ { get; init; }

        public float AxisX { get; init; }

        public float AxisY { get; init; }

        public float AxisZ { get; init; }

        public float HalfLength { get; init; }

        public float HalfWidth { get; init; }

        public static Record From(LightFixture fixture) => new()
        {
            Texture = fixture.Texture,
            PositionX = fixture.Position.X,
            PositionY = fixture.Position.Y,
            PositionZ = fixture.Position.Z,
            Radius = fixture.Radius,
            ColourR = fixture.Colour.X,
            ColourG = fixture.Colour.Y,
            ColourB = fixture.Colour.Z,
            Area = fixture.Area,
            Extent = fixture.Extent,
            TriangleCount = fixture.TriangleCount,
            DirectionX = fixture.Direction.X,
            DirectionY = fixture.Direction.Y,
            DirectionZ = fixture.Direction.Z,
            AxisX = fixture.Axis.X,
            AxisY = fixture.Axis.Y,
            AxisZ = fixture.Axis.Z,
            HalfLength = fixture.HalfLength,
            HalfWidth = fixture.HalfWidth,
        };

        /// <summary>
        /// The null check is needed because a JSON null for Texture overrides the property
        /// initializer.
        /// </summary>
        public LightFixture ToFixture() => new(
            Texture ?? string.Empty,
            new Vector3d(PositionX, PositionY, PositionZ),
            Radius,
            new Vector3f(ColourR, ColourG, ColourB),
            Area,
            Extent,
            TriangleCount,
            new Vector3f(DirectionX, DirectionY, DirectionZ),
            new Vector3f(AxisX, AxisY, AxisZ),
            HalfLength,
            HalfWidth);
    }

    [JsonSourceGenerationOptions(
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(Document))]
    private sealed partial class LightFixtureJsonContext : JsonSerializerContext
    {
    }
}
