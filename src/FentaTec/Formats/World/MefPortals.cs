using System.Buffers.Binary;
using System.Collections.ObjectModel;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.World;

/// <summary>
/// One portal face: three indices into its model's <c>XVTP</c> vertices.
/// </summary>
/// <param name="Vertex0">The first triangle vertex, a model-relative vertex index.</param>
/// <param name="Vertex1">The second triangle vertex, a model-relative vertex index.</param>
/// <param name="Vertex2">The third triangle vertex, a model-relative vertex index.</param>
public readonly record struct MefPortalFace(int Vertex0, int Vertex1, int Vertex2)
{
    /// <summary>One face record, in bytes: three little-endian integers.</summary>
    public const int Size = 12;
}

/// <summary>
/// One portal: a range of vertices, a range of faces, and a cell slot.
/// </summary>
/// <param name="FirstVertex">The first <c>XVTP</c> vertex the portal owns, model-relative.</param>
/// <param name="VertexCount">The number of vertices the portal owns.</param>
/// <param name="FirstFace">The first <see cref="MefPortalFace"/> the portal owns, model-relative.</param>
/// <param name="FaceCount">The number of faces the portal owns.</param>
/// <param name="Slot">The cell slot of the portal.</param>
/// <remarks>
/// Twenty bytes, five little-endian integers, in the order the members are listed.
/// </remarks>
public readonly record struct MefPortal(
    int FirstVertex,
    int VertexCount,
    int FirstFace,
    int FaceCount,
    int Slot)
{
    /// <summary>One portal record, in bytes: five little-endian integers.</summary>
    public const int Size = 20;
}

/// <summary>
/// Every portal a model file carries, with the faces and vertices they own.
/// </summary>
/// <remarks>
/// The chunks carry no count of their own: each holds as many records as fit its length, and a
/// chunk that stops part way through a record is refused — see <see cref="Read"/>.
/// </remarks>
public sealed class MefPortalSet
{
    private readonly MefPortal[] _portals;
    private readonly MefPortalFace[] _faces;
    private readonly Vector3f[] _vertices;

    private MefPortalSet(
        IReadOnlyList<MefPortal> portals,
        IReadOnlyList<MefPortalFace> faces,
        IReadOnlyList<Vector3f> vertices)
    {
        Portals  = portals;
        Faces    = faces;
        Vertices = vertices;

        // Private copies back the span views, so the spans and the lists hold the same records in
        // the same order.
        _portals  = [.. portals];
        _faces    = [.. faces];
        _vertices = [.. vertices];
    }

    /// <summary>Every portal, in the order the model stores them.</summary>
    public IReadOnlyList<MefPortal> Portals { get; }

    /// <summary>
    /// Every face every portal cuts, in the file's order. A portal's own faces are
    /// <c>[FirstFace, FirstFace + FaceCount)</c>.
    /// </summary>
    public IReadOnlyList<MefPortalFace> Faces { get; }

    /// <summary>
    /// The positions every face indexes, twelve bytes per entry: three floats.
    /// </summary>
    public IReadOnlyList<Vector3f> Vertices { get; }

    /// <summary>Every face, contiguously, without the <see cref="ReadOnlyCollection{T}"/> boundary.</summary>
    public ReadOnlySpan<MefPortalFace> FaceSpan => _faces;

    /// <summary>Every vertex, contiguously, without the <see cref="ReadOnlyCollection{T}"/> boundary.</summary>
    public ReadOnlySpan<Vector3f> VertexSpan => _vertices;

    /// <summary>Every portal, contiguously, without the <see cref="ReadOnlyCollection{T}"/> boundary.</summary>
    public ReadOnlySpan<MefPortal> PortalSpan => _portals;

    /// <summary>The set a model with no portals reads as.</summary>
    public static MefPortalSet Empty { get; } = new(
        ReadOnlyCollection<MefPortal>.Empty,
        ReadOnlyCollection<MefPortalFace>.Empty,
        ReadOnlyCollection<Vector3f>.Empty);

    /// <summary>Gets a value indicating whether this set carries any portals.</summary>
    public bool IsSector => Portals.Count > 0;

    /// <summary>
    /// Reads a model container. A model without portals reads as <see cref="Empty"/>. A present
    /// chunk that is not a whole number of its records throws; so does one that names a vertex
    /// or a face its model does not hold.
    /// </summary>
    public static MefPortalSet Read(IlffContainer container)
    {
        ArgumentNullException.ThrowIfNull(container);

        const int vertexSize = 3 * sizeof(float);

        var portalBytes = Payload(container, MefTags.Portals);

        // No portal chunk, or an empty one, means no portals; the face and vertex chunks are then
        // not read or checked at all.
        if (portalBytes.Length == 0)
        {
            return Empty;
        }

        var faceBytes   = Payload(container, MefTags.PortalFaces);
        var vertexBytes = Payload(container, MefTags.PortalVertices);

        // All three counts are taken before any record is read, so a torn chunk is refused before
        // anything is built.
        var portalCount = Count(portalBytes, MefPortal.Size, MefTags.Portals);
        var faceCount   = Count(faceBytes, MefPortalFace.Size, MefTags.PortalFaces);
        var vertexCount = Count(vertexBytes, vertexSize, MefTags.PortalVertices);

        var portals  = new MefPortal[portalCount];
        var faces    = new MefPortalFace[faceCount];
        var vertices = new Vector3f[vertexCount];

        // Vertices are read first so that the vertex count is known when faces are checked against
        // it.
        for (var i = 0; i < vertexCount; i++)
        {
            var record = vertexBytes[(i * vertexSize)..];

            vertices[i] = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(record),
                BinaryPrimitives.ReadSingleLittleEndian(record[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[8..]));
        }

        for (var i = 0; i < faceCount; i++)
        {
            var record = faceBytes[(i * MefPortalFace.Size)..];

            faces[i] = new MefPortalFace(
                BinaryPrimitives.ReadInt32LittleEndian(record),
                BinaryPrimitives.ReadInt32LittleEndian(record[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(record[8..]));

            // Every face is checked against the vertex count, so a face lookup in NormalOf cannot
            // go out of range for faces read here.
            if (Outside(faces[i].Vertex0, vertexCount) ||
                Outside(faces[i].Vertex1, vertexCount) ||
                Outside(faces[i].Vertex2, vertexCount))
            {
                throw new PackFormatException(
                    $"Portal face {i} names a vertex outside the {vertexCount} the model holds.");
            }
        }

        // Portals come last since their ranges are checked against both the face and the vertex
        // counts.
        for (var i = 0; i < portalCount; i++)
        {
            var record = portalBytes[(i * MefPortal.Size)..];

            var portal = new MefPortal(
                BinaryPrimitives.ReadInt32LittleEndian(record),
                BinaryPrimitives.ReadInt32LittleEndian(record[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(record[8..]),
                BinaryPrimitives.ReadInt32LittleEndian(record[12..]),
                BinaryPrimitives.ReadInt32LittleEndian(record[16..]));

            // A portal's vertex range is its own claim and is checked apart from its faces; its
            // faces' indices may still lie outside that range.
            if (Spans(portal.FirstVertex, portal.VertexCount, vertexCount))
            {
                throw new PackFormatException(
                    $"Portal {i} claims vertices {portal.FirstVertex}..{portal.FirstVertex + portal.VertexCount - 1} of {vertexCount}.");
            }

            if (Spans(portal.FirstFace, portal.FaceCount, faceCount))
            {
                throw new PackFormatException(
                    $"Portal {i} claims faces {portal.FirstFace}..{portal.FirstFace + portal.FaceCount - 1} of {faceCount}.");
            }

            portals[i] = portal;
        }

        return new MefPortalSet(
            new ReadOnlyCollection<MefPortal>(portals),
            new ReadOnlyCollection<MefPortalFace>(faces),
            new ReadOnlyCollection<Vector3f>(vertices));
    }

    /// <summary>
    /// The normal of a portal's first face: the cross product of its two edges from the first
    /// vertex, not normalised. Zero for a portal without faces.
    /// </summary>
    public Vector3f NormalOf(MefPortal portal)
    {
        // A portal passed in from elsewhere may have a negative count; that too is treated as
        // having no faces.
        if (portal.FaceCount <= 0)
        {
            return new Vector3f(0f, 0f, 0f);
        }

        // This indexes the stored faces directly, so a portal not read by this set may throw here
        // if FirstFace is out of range.
        var face = _faces[portal.FirstFace];

        var a = _vertices[face.Vertex0];
        // Edges from the first vertex; with b = (1, 0, 0) and c = (0, 1, 0) the result is (0, 0,
        // 1), and its length is twice the face's area.
        var b = _vertices[face.Vertex1] - a;
        var c = _vertices[face.Vertex2] - a;

        return new Vector3f(
            (b.Y * c.Z) - (b.Z * c.Y),
            (b.Z * c.X) - (b.X * c.Z),
            (b.X * c.Y) - (b.Y * c.X));
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"{Portals.Count} portals, {Faces.Count} faces, {Vertices.Count} vertices";

    /// <summary>Gets a value indicating whether <paramref name="index"/> is outside <c>[0, count)</c>.</summary>
    private static bool Outside(int index, int count) =>
        index < 0 || index >= count;

    /// <summary>
    /// Gets a value indicating whether the range does not fit in <c>[0, total)</c>. Done in 64
    /// bits so that the sum cannot overflow.
    /// </summary>
    private static bool Spans(int first, int count, int total) =>
        first < 0 || count < 0 || (long)first + count > total;

    /// <summary>
    /// The payload a tag was written with, or empty: an absent chunk and an empty one are the
    /// same here.
    /// </summary>
    private static ReadOnlySpan<byte> Payload(IlffContainer container, FourCc tag)
    {
        // Both an absent chunk and an empty one give an empty span, so callers cannot tell them
        // apart.
        return container.TryFindChunk(tag, out var chunk)
            ? chunk.Payload.Span
            : ReadOnlySpan<byte>.Empty;
    }

    /// <summary>How many whole records a payload holds, refusing one that is part of a record.</summary>
    private static int Count(ReadOnlySpan<byte> payload, int stride, FourCc tag)
    {
        // A payload of zero length divides evenly and counts as zero records, so an absent face or
        // vertex chunk is not refused here.
        if (payload.Length % stride != 0)
        {
            throw new PackFormatException(
                $"The '{tag}' chunk is {payload.Length} bytes, which is not a whole number of {stride}-byte records.");
        }

        return payload.Length / stride;
    }
}
