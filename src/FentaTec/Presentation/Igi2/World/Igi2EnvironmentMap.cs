using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Textures;
using FentaTec.Game.Igi2;
using FentaTec.Game.Igi2.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// One environment map of an I.G.I. 2 water task: six square faces of a cube map, read from the
/// water's archive (<c>water_&lt;taskid&gt;.res</c>).
/// </summary>
/// <remarks>
/// A cube map's six faces are the six sides of a box seen from one point inside it. A direction
/// taken from the centre names the face it passes through, and a texel on that face.
/// </remarks>
public sealed class Igi2EnvironmentMap
{
    /// <summary>The log channel the collection is loaded on.</summary>
    public const string LogCategory = "igi2.envmap";

    /// <summary>A cube map has six square sides.</summary>
    public const int FaceCount = 6;

    /// <summary>The directory the environment map archives are mounted under.</summary>
    public const string ArchiveDirectory = "envmaps";

    private readonly Bgra32[][] _faces;

    private Igi2EnvironmentMap(int taskId, int index, int edge, Bgra32[][] faces)
    {
        TaskId = taskId;
        Index = index;
        Edge = edge;
        _faces = faces;
    }

    /// <summary>The water task this map belongs to.</summary>
    public int TaskId { get; }

    /// <summary>The object's own environment map index.</summary>
    public int Index { get; }

    /// <summary>The face edge in texels; every face is square and of this size.</summary>
    public int Edge { get; }

    /// <summary>
    /// One face's <see cref="Edge"/>×<see cref="Edge"/> texels, row-major from that face's own
    /// top-left.
    /// </summary>
    public ReadOnlySpan<Bgra32> this[Igi2CubeFace face]
    {
        get
        {
            // A cast from an out-of-range enum value reaches these checks rather than indexing
            // past the array.
            var index = (int)face;
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, FaceCount);
            return _faces[index];
        }
    }

    /// <summary>
    /// Uploads the six faces as a cube texture. The caller owns the handle and destroys it.
    /// </summary>
    public TextureHandle Upload(IGraphicsDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The debug name carries the task and index so several water maps can be told apart on the
        // device.
        var handle = device.CreateCubeTexture(Edge, $"water {TaskId} envmap {Index}");
        for (var face = 0; face < FaceCount; face++)
        {
            // The face loop index doubles as the device's cube face slot, so the device's face
            // order must agree with Igi2CubeFace.
            device.UpdateCubeFace(handle, face, _faces[face]);
        }

        return handle;
    }

    /// <summary>Names the archive the way the game's resources are named — <c>water_&lt;taskid&gt;.res</c>.</summary>
    public static string ArchiveName(int taskId) => string.Create(
        CultureInfo.InvariantCulture,
        $"water_{taskId}.res");

    /// <summary>
    /// Loads every environment map the water task owns out of its archive.
    /// </summary>
    public static IReadOnlyList<Igi2EnvironmentMap> LoadAll(WaterTask water, IresArchive archive, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(water);
        ArgumentNullException.ThrowIfNull(archive);

        logger ??= NullLogger.Instance;

        var maps = new List<Igi2EnvironmentMap>();
        // Any missing or malformed map throws out of this loop, so no partial list is returned.
        foreach (var index in water.EnvmapIndices)
        {
            maps.Add(Load(water, index, archive));
        }

        // Every map holds all six faces, so the face count is simply the map count times six.
        logger.Information(LogCategory, $"Water {water.Id}: {maps.Count} environment map(s), {maps.Count * FaceCount} face(s).");
        return maps;
    }

    /// <summary>
    /// Loads one environment map by its object index.
    /// </summary>
    /// <remarks>
    /// Throws when a face is missing, is not square, or differs in size from face 0.
    /// </remarks>
    public static Igi2EnvironmentMap Load(WaterTask water, int index, IresArchive archive)
    {
        ArgumentNullException.ThrowIfNull(water);
        ArgumentNullException.ThrowIfNull(archive);

        var faces = new Bgra32[FaceCount][];
        var edge = -1;
        for (var face = 0; face < FaceCount; face++)
        {
            // Faces are read in enum order 0 to 5, which is the order Upload and the indexer
            // expect.
            var resource = water.CubeMapFaceResource(index, face);
            if (!TryRead(archive, resource, out var bytes))
            {
                throw new InvalidOperationException(
                    $"Environment map {index} of water {water.Id} is missing face {face} ('{resource}').");
            }

            var bitmap = BitmapImage.Read(bytes.Span);
            if (bitmap.Width != bitmap.Height)
            {
                throw new InvalidOperationException(
                    $"Face {face} of environment map {index} of water {water.Id} is {bitmap.Width}×{bitmap.Height}, which is not square.");
            }

            // The first face read sets the edge every later face must match, so a mismatch is
            // always reported against face 0.
            if (edge < 0)
            {
                edge = bitmap.Width;
            }
            else if (bitmap.Width != edge)
            {
                throw new InvalidOperationException(
                    $"Face {face} of environment map {index} of water {water.Id} is {bitmap.Width} across, " +
                    $"but face 0 is {edge}.");
            }

            // Copied out of the bitmap so the map keeps its own texels, independent of the decoded
            // image.
            faces[face] = bitmap.Pixels.ToArray();
        }

        return new Igi2EnvironmentMap(water.Id, index, edge, faces);
    }

    /// <summary>
    /// The cube direction for a surface seen from the eye: the eye-ward direction reflected about
    /// the surface normal, with the reflection cosine held at no less than
    /// <paramref name="maxReflectionCosine"/>, in the cube's own axes.
    /// </summary>
    public static Vector3f CubeDirection(Vector3f eyeToSurface, Vector3f normal, float maxReflectionCosine)
    {
        var incoming = (-eyeToSurface).Normalized();
        // Holding the cosine at no less than the floor keeps grazing views from reflecting too far
        // towards the horizon; with a floor of 0.2, a cosine of 0.05 is treated as 0.2.
        var cosine = MathF.Max(Vector3f.Dot(incoming, normal), maxReflectionCosine);
        // Standard reflection r = 2(n·i)n − i, which assumes the normal is already unit length;
        // only the incoming vector is normalised here.
        var reflected = (2f * cosine * normal) - incoming;

        // To the cube's own axes: Y and Z swap.
        return new Vector3f(reflected.X, reflected.Z, reflected.Y);
    }

    /// <summary>
    /// Names the cube face a direction passes through and the position it names on it.
    /// <c>(u, v)</c> runs over <c>[0, 1]</c>, 0 at the face's top-left. Refuses a zero vector.
    /// </summary>
    public static (Igi2CubeFace Face, float U, float V) Project(Vector3f direction)
    {
        var absX = MathF.Abs(direction.X);
        var absY = MathF.Abs(direction.Y);
        var absZ = MathF.Abs(direction.Z);

        Igi2CubeFace face;
        float u;
        float v;
        float major;

        // `>=` on purpose: on a tie the X axis wins, then the Y axis.
        if (absX >= absY && absX >= absZ)
        {
            major = absX;
            face = direction.X >= 0f ? Igi2CubeFace.PositiveX : Igi2CubeFace.NegativeX;
            u = direction.X >= 0f ? -direction.Z : direction.Z;
            v = -direction.Y;
        }
        else if (absY >= absZ)
        {
            major = absY;
            // The Y-major directions go to the Z-named faces and Z-major to the Y-named faces,
            // matching the Y/Z swap made in CubeDirection and the axes in Direction.
            face = direction.Y >= 0f ? Igi2CubeFace.PositiveZ : Igi2CubeFace.NegativeZ;
            u = direction.X;
            v = direction.Y >= 0f ? direction.Z : -direction.Z;
        }
        else
        {
            major = absZ;
            face = direction.Z >= 0f ? Igi2CubeFace.PositiveY : Igi2CubeFace.NegativeY;
            u = direction.Z >= 0f ? direction.X : -direction.X;
            v = -direction.Y;
        }

        // Checked after the branches because a zero vector ties on every axis and lands in the X
        // branch; dividing by major there would give NaN.
        if (major <= 0f)
        {
            throw new ArgumentException("A cube direction of zero length names no face.", nameof(direction));
        }

        // Maps u/major from [-1, 1] to [0, 1]; for direction (2, 1, -1) on PositiveX, u = 1/2
        // gives 0.75 and v = -1/2 gives 0.25.
        return (face, ((u / major) + 1f) * 0.5f, ((v / major) + 1f) * 0.5f);
    }

    /// <summary>
    /// The direction a face position represents: the inverse of <see cref="Project"/> for
    /// positions inside a face.
    /// </summary>
    public static Vector3f Direction(Igi2CubeFace face, float u, float v)
    {
        var s = (2f * u) - 1f;
        var t = (2f * v) - 1f;
        return face switch
        {
            Igi2CubeFace.PositiveX => new Vector3f(1f, -t, -s),
            Igi2CubeFace.NegativeX => new Vector3f(-1f, -t, s),
            Igi2CubeFace.PositiveZ => new Vector3f(s, 1f, t),
            Igi2CubeFace.NegativeZ => new Vector3f(s, -1f, -t),
            Igi2CubeFace.PositiveY => new Vector3f(s, -t, 1f),
            Igi2CubeFace.NegativeY => new Vector3f(-s, -t, -1f),

            // An int outside the enum is the named case, not an undefined one.
            _ => throw new ArgumentOutOfRangeException(nameof(face), face, "Not one of the six cube faces."),
        };
    }

    /// <summary>
    /// The texel a direction from the cube's centre names, sampled nearest.
    /// </summary>
    public Bgra32 Sample(Vector3f direction)
    {
        var (face, u, v) = Project(direction);
        // Truncation puts u = 1 at Edge, one past the last texel, so the clamp pulls it back; with
        // Edge 256, u = 0.999 gives texel 255.
        var x = Math.Clamp((int)(u * Edge), 0, Edge - 1);
        var y = Math.Clamp((int)(v * Edge), 0, Edge - 1);
        return _faces[(int)face][(y * Edge) + x];
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"I.G.I. 2 environment map {Index} of water {TaskId}, {FaceCount}×{Edge}²";

    // Matched case-insensitively on the file name, ignoring any directory part.
    private static bool TryRead(IresArchive archive, string resource, out ReadOnlyMemory<byte> bytes)
    {
        var fileName = FileNameOf(resource);
        foreach (var entry in archive.Entries)
        {
            // The first matching entry wins, so a duplicate file name in another directory of the
            // archive is never read.
            if (FileNameOf(entry.Name).Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                bytes = entry.Data;
                return true;
            }
        }

        bytes = default;
        return false;
    }

    /// <summary>
    /// With no '/', LastIndexOf returns -1 and the whole name is kept.
    /// </summary>
    private static string FileNameOf(string resource) => resource[(resource.LastIndexOf('/') + 1)..];
}
