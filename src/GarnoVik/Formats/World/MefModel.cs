using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text;
using GarnoVik.Core;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.Ilff;

namespace GarnoVik.Formats.World;

/// <summary>
/// A single mesh model decoded from a <c>.MEF</c> asset.
/// </summary>
/// <remarks>
/// A <c>.MEF</c> is an ILFF container whose form type is <c>OCEM</c>.
/// </remarks>
public sealed class MefModel
{
    /// <summary>Size of the <c>HEDR</c> header in bytes.</summary>
    public const int MeshHeaderSize = 156;

    /// <summary>Mesh version value 0.1.</summary>
    public const float SupportedVersion = 0.1f;

    /// <summary>Width of every null-terminated bone name in the <c>BNMS</c> chunk.</summary>
    public const int BoneNameSize = 16;

    /// <summary>Size of one record in the legacy-vertex chunk.</summary>
    private const int MagicVertexStride = 16;

    /// <summary>Face-group record sizes on rigid and lightmapped models.</summary>
    private const int RigidFaceGroupStride = 32;
    private const int LightmapFaceGroupStride = 28;

    private readonly MefVertex[] _vertices;
    private readonly MefSkinInfluence[] _skinInfluences;

    private MefModel(
        IlffContainer container,
        MefMeshFormat format,
        int triangleCount,
        MefVertex[] vertices,
        IReadOnlyList<MefDrawRecord> drawRecords,
        IReadOnlyList<MefLightmapPage> lightmapPages,
        IReadOnlyList<MefAttachment> attachments,
        int baseVertexCount,
        int extraInfluenceCount,
        MefSkinInfluence[] skinInfluences,
        float nativeMarkerBound,
        Igi2BoneHierarchy? boneHierarchy,
        IReadOnlyList<string> boneNames)
    {
        BoneHierarchy = boneHierarchy;
        BoneNames = boneNames;
        Container = container;
        Format = format;
        TriangleCount = triangleCount;
        _vertices = vertices;
        DrawRecords = drawRecords;
        LightmapPages = lightmapPages;
        Attachments = attachments;
        BaseVertexCount = baseVertexCount;
        ExtraInfluenceCount = extraInfluenceCount;
        _skinInfluences = skinInfluences;
        NativeMarkerBound = nativeMarkerBound;
        // Starting at -1 leaves the value at -1 for a model with no influences, as the property
        // documents.
        var highest = -1;
        foreach (var influence in skinInfluences)
        {
            highest = Math.Max(highest, influence.BoneIndex);
        }
        HighestSkinBone = highest;
    }

    /// <summary>The bone hierarchy, or <see langword="null"/> when the model has none.</summary>
    public Igi2BoneHierarchy? BoneHierarchy { get; }

    /// <summary>The <c>BNMS</c> bone names; empty when the model names none.</summary>
    public IReadOnlyList<string> BoneNames { get; }

    /// <summary>
    /// On a <see cref="MefMeshFormat.Skinned"/> model, the primary vertices that precede the extra bone
    /// influences; on any other model, the whole vertex count.
    /// </summary>
    public int BaseVertexCount { get; }

    /// <summary>Extra bone influences appended after <see cref="BaseVertexCount"/> (see also <see cref="SkinInfluences"/>).</summary>
    public int ExtraInfluenceCount { get; }

    /// <summary>
    /// The highest bone index any influence names, or <c>-1</c> on a model with none.
    /// </summary>
    public int HighestSkinBone { get; }

    /// <summary>
    /// Every influence the model declares, in file order.
    /// </summary>
    public ReadOnlySpan<MefSkinInfluence> SkinInfluences => _skinInfluences;

    /// <summary>The underlying ILFF container.</summary>
    public IlffContainer Container { get; }

    /// <summary>Vertex-stream layout read from the mesh header.</summary>
    public MefMeshFormat Format { get; }

    /// <summary>Total triangle count across every draw record.</summary>
    public int TriangleCount { get; }

    /// <summary>
    /// The bound stored at <c>HEDR</c> offset 120.
    /// </summary>
    public float NativeMarkerBound { get; }

    /// <summary><c>HEDR</c> offset 48: the model-space centre of the render sphere.</summary>
    public Vector3f RenderSphereCentre { get; private init; }

    /// <summary><c>HEDR</c> offset 60: the radius of the render sphere.</summary>
    public float RenderSphereRadius { get; private init; }

    /// <summary><c>HEDR</c> offset 80: the model-space centre of the bounding sphere.</summary>
    public Vector3f BoundingSphereCentre { get; private init; }

    /// <summary><c>HEDR</c> offset 92: radius of <see cref="BoundingSphereCentre"/>.</summary>
    public float BoundingSphereRadius { get; private init; }

    /// <summary>Decoded vertices in file order.</summary>
    public ReadOnlySpan<MefVertex> Vertices => _vertices;

    /// <summary>
    /// Draw records, in file order.
    /// </summary>
    public IReadOnlyList<MefDrawRecord> DrawRecords { get; }

    /// <summary><c>LP+</c> entries; empty when the model has none.</summary>
    public IReadOnlyList<MefLightmapPage> LightmapPages { get; }

    /// <summary><c>ATCH</c> entries: named attachment points with a position, a 3x3 orientation and an owning bone.</summary>
    public IReadOnlyList<MefAttachment> Attachments { get; }

    /// <summary>True when the model carries no vertices at all.</summary>
    public bool IsEmpty => _vertices.Length == 0;

    /// <summary>
    /// True when the model carries a non-empty portal chunk.
    /// </summary>
    public bool IsSector =>
        Container.TryFindChunk(MefTags.Portals, out var chunk) && chunk.Payload.Length > 0;

    /// <summary>
    /// The model's portal set (<see cref="MefTags.Portals"/>), decoded on first access.
    /// </summary>
    public MefPortalSet Portals => _portals ??= MefPortalSet.Read(Container);
    /// <summary>
    /// Decoded on first access and cached; the read is not synchronised, so concurrent first reads
    /// may each decode.
    /// </summary>
    private MefPortalSet? _portals;

    /// <summary>Reads a <c>.MEF</c> mesh container from raw bytes.</summary>
    public static MefModel Read(ReadOnlyMemory<byte> data) =>
        FromContainer(IlffContainer.Read(data));

    /// <summary>
    /// Reads a mesh container under a title's profile.
    /// </summary>
    public static MefModel Read(ReadOnlyMemory<byte> data, AssetFormatProfile profile) =>
        FromContainer(IlffContainer.Read(data), profile);

    /// <summary>
    /// Decodes a mesh from an already-parsed container under the default profile.
    /// </summary>
    public static MefModel FromContainer(IlffContainer container) =>
        FromContainer(container, AssetFormatProfile.Igi1);

    /// <summary>
    /// Decodes a mesh under a title's profile, which supplies the vertex stride, the render-header layout,
    /// the draw-record storage and the attachment record layout.
    /// </summary>
    public static MefModel FromContainer(IlffContainer container, AssetFormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(profile);

        if (container.FormType != IlffTags.Ocem)
            throw new PackFormatException($"Expected form type 'OCEM', found '{container.FormType}'.");
        var mesh = RequireChunk(container, MefTags.Mesh).Span;
        // Every fixed header offset read below, the highest being the short at 134, lies inside
        // this minimum size.
        if (mesh.Length < MeshHeaderSize)
            throw new PackFormatException(
                $"The mesh header is {mesh.Length} bytes, expected {MeshHeaderSize}.");

        var version = BinaryPrimitives.ReadSingleLittleEndian(mesh);
        if (!profile.AcceptsMesh(version))
            throw new PackFormatException(
                $"Mesh version is {version:0.00}, which this title does not ship (it ships " +
                $"{string.Join(", ", profile.MeshVersions.Select(v => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))}).");

        // Offset 32 is the mesh format.
        var meshFormat = BinaryPrimitives.ReadUInt32LittleEndian(mesh[32..]);
        // Only formats 0, 1 and 3 are recognised; any other value is rejected before the cast, so
        // the enum never holds an undefined value.
        if (meshFormat is not (0 or 1 or 3))
            throw new PackFormatException($"Mesh format {meshFormat} is not supported.");
        var format = (MefMeshFormat)meshFormat;

        var triangleCount = ReadInt32(mesh[96..], "the mesh triangle count");
        var vertexCount = ReadInt32(mesh[100..], "the mesh vertex count");

        var nativeMarkerBound = BinaryPrimitives.ReadSingleLittleEndian(mesh[120..]);
        var renderSphereCentre = new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(mesh[48..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[52..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[56..]));
        var renderSphereRadius = BinaryPrimitives.ReadSingleLittleEndian(mesh[60..]);
        var boundingSphereCentre = new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(mesh[80..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[84..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[88..]));
        var boundingSphereRadius = BinaryPrimitives.ReadSingleLittleEndian(mesh[92..]);

        var render = RequireChunk(container, MefTags.RenderHeader).Span;
        var (renderVertexCount, subMeshCount, lightmapCount) =
            ReadRenderHeader(render, format, profile);

        // Bones are read before vertices, but both only read their own chunks, so the order does
        // not affect validation.
        var (boneHierarchy, boneNames) = ReadBones(container, mesh);

        var vertexChunk = RequireChunk(container, MefTags.Vertices).Span;
        var vertices = ReadVertices(vertexChunk, format, renderVertexCount, profile);

        // A skinned model splits its vertices into base vertices followed by one extra per influence; the
        // two counts must sum to the render header's vertex count.
        var baseVertexCount = renderVertexCount;
        var extraInfluenceCount = 0;
        var influences = Array.Empty<MefSkinInfluence>();
        if (format == MefMeshFormat.Skinned)
        {
            extraInfluenceCount = ReadInt32(render[12..], "the render extra-influence count");
            baseVertexCount = ReadInt32(render[16..], "the render base vertex count");
            // The sum is compared only after both counts are known to be non-negative, since two
            // large signed values could otherwise wrap around to the expected total.
            if (extraInfluenceCount < 0 || baseVertexCount < 0
                                        || baseVertexCount + extraInfluenceCount != renderVertexCount)
            {
                throw new PackFormatException(
                    $"A skinned model declares {baseVertexCount} base vertices and {extraInfluenceCount} " +
                    $"extra influences, which do not sum to its {renderVertexCount} vertices.");
            }
            influences = ReadSkinInfluences(vertexChunk, renderVertexCount);
        }

        // A profile that states how the mesh header counts vertices is checked against that count; one that
        // does not accepts either the total or the base count.
        var meshHeaderVertexCount = profile.MeshHeaderCountsBaseVertices == true
            ? baseVertexCount
            : renderVertexCount;
        // When the profile states which count the mesh header holds, only that count is accepted.
        if (profile.MeshHeaderCountsBaseVertices.HasValue && vertexCount != meshHeaderVertexCount)
            throw new PackFormatException(
                $"The mesh header declares {vertexCount} vertices but the render header declares " +
                $"{meshHeaderVertexCount}.");
        // With no stated rule, a header matching either the total or the base count is accepted;
        // on a non-skinned model both equal the render count.
        if (!profile.MeshHeaderCountsBaseVertices.HasValue &&
            vertexCount != renderVertexCount && vertexCount != baseVertexCount)
            throw new PackFormatException(
                $"The mesh header declares {vertexCount} vertices, which is neither the render header's " +
                $"{renderVertexCount} total nor its {baseVertexCount} base.");

        var pages = ReadLightmapPages(container, lightmapCount);
        var drawRecords = profile.DrawRecordStorage == MeshDrawRecordStorage.FaceGroupTable
            ? ReadFaceGroups(container, format, subMeshCount, renderVertexCount, triangleCount, pages.Count)
            : ReadDrawRecords(
                RequireChunk(container, MefTags.DrawRecords), format, subMeshCount,
                renderVertexCount, triangleCount, pages.Count);

        return new MefModel(
            container, format, triangleCount, vertices, drawRecords, pages,
            ReadAttachments(container, profile), baseVertexCount, extraInfluenceCount, influences,
            nativeMarkerBound, boneHierarchy, boneNames)
        {
            RenderSphereCentre = renderSphereCentre,
            RenderSphereRadius = renderSphereRadius,
            BoundingSphereCentre = boundingSphereCentre,
            BoundingSphereRadius = boundingSphereRadius,
        };
    }

    private static (Igi2BoneHierarchy?, IReadOnlyList<string>) ReadBones(
        IlffContainer container,
        ReadOnlySpan<byte> mesh)
    {
        if (!container.TryFindChunk(MefTags.BoneHierarchy, out var chunk))
            return (null, Array.Empty<string>());

        // The node count is the short at offset 134 of the mesh header.
        var count = BinaryPrimitives.ReadInt16LittleEndian(mesh[134..]);
        Igi2BoneHierarchy hierarchy;
        try
        {
            hierarchy = Igi2BoneHierarchy.Read(chunk.Payload.Span, count);
        }
        catch (IlffFormatException error)
        {
            // Hierarchy errors are rethrown as this reader's exception type so callers catch one
            // kind, with the inner error kept.
            throw new PackFormatException("The bone mesh's hierarchy is malformed: " + error.Message, error);
        }

        if (!container.TryFindChunk(MefTags.BoneNames, out var names))
            return (hierarchy, Array.Empty<string>());

        var data = names.Payload.Span;
        // Extra name slots past the hierarchy's node count are ignored; too few slots are
        // rejected.
        if (data.Length < count * BoneNameSize)
            throw new PackFormatException($"The bone mesh names {data.Length / BoneNameSize} bones but its hierarchy has {count}.");

        var result = new string[count];
        for (var index = 0; index < count; index++)
        {
            result[index] = ReadName(data.Slice(index * BoneNameSize, BoneNameSize));
        }
        return (hierarchy, result);
    }

    /// <summary>Returns the raw payload of a named chunk, for readers that have not decoded it yet.</summary>
    public bool TryGetRawChunk(FourCc tag, out ReadOnlyMemory<byte> payload)
    {
        if (Container.TryFindChunk(tag, out var chunk))
        {
            payload = chunk.Payload;
            return true;
        }

        payload = default;
        return false;
    }

    /// <summary>
    /// The mesh's <c>MRPH</c> vertex-morph table, or <see langword="null"/> when it has none.
    /// </summary>
    public MefMorph? Morph =>
        TryGetRawChunk(MefTags.Morphs, out var payload) ? MefMorph.Read(payload.Span) : null;

    /// <summary>
    /// Number of 16-byte records in the legacy-vertex chunk, or 0 when the mesh has none.
    /// </summary>
    public int MagicVertexCount =>
        TryGetRawChunk(MefTags.LegacyVertices, out var payload) ? payload.Length / MagicVertexStride : 0;

    /// <summary>
    /// Reads the first three floats of one legacy-vertex record.
    /// </summary>
    public bool TryGetMagicVertex(int index, out Vector3f vertex)
    {
        vertex = default;
        if (index < 0 || !TryGetRawChunk(MefTags.LegacyVertices, out var payload))
            return false;

        var data = payload.Span;
        var offset = index * MagicVertexStride;
        // Only the first 12 bytes of the record are needed, so a final record cut short after its
        // position still reads.
        if (offset + 12 > data.Length)
            return false;

        vertex = new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(data[offset..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 4)..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 8)..]));
        return true;
    }

    /// <summary>
    /// Reads the integer at offset 12 of one legacy-vertex record.
    /// </summary>
    public bool TryGetMagicVertexBone(int index, out int bone)
    {
        bone = 0;
        if (index < 0 || !TryGetRawChunk(MefTags.LegacyVertices, out var payload))
            return false;
        var offset = index * MagicVertexStride + 12;
        if (offset + 4 > payload.Length)
            return false;
        bone = BinaryPrimitives.ReadInt32LittleEndian(payload.Span[offset..]);
        return true;
    }

    public override string ToString() =>
        $"MEF {Format} model: {_vertices.Length} vertices, {TriangleCount} triangles, {DrawRecords.Count} records";

    /// <summary>
    /// Decodes the <c>ATCH</c> records: a 16-byte name, a position, nine row-major floats and a bone index,
    /// laid out by the profile's stride and bone offset.
    /// </summary>
    private static ReadOnlyCollection<MefAttachment> ReadAttachments(IlffContainer container, AssetFormatProfile profile)
    {
        if (!container.TryFindChunk(MefTags.Attachments, out var chunk) || chunk.Payload.Length == 0)
            return ReadOnlyCollection<MefAttachment>.Empty;
        var stride = profile.AttachmentStride;
        var data = chunk.Payload.Span;
        // The chunk must divide evenly into profile-sized records; an empty chunk was already
        // turned into an empty list.
        if (data.Length % stride != 0)
            throw new PackFormatException(
                $"The '{MefTags.Attachments}' chunk is {data.Length} bytes, not a whole number of " +
                $"{stride}-byte records.");
        var attachments = new MefAttachment[data.Length / stride];
        Span<float> basis = stackalloc float[9];
        for (var index = 0; index < attachments.Length; index++)
        {
            var entry = data.Slice(index * stride, stride);
            for (var component = 0; component < basis.Length; component++)
            {
                // The nine basis floats start after the 16-byte name and the 12-byte position.
                basis[component] = BinaryPrimitives.ReadSingleLittleEndian(entry[(28 + component * 4)..]);
            }
            attachments[index] = new MefAttachment(
                ReadName(entry[..16]),
                new Vector3f(
                    BinaryPrimitives.ReadSingleLittleEndian(entry[16..]),
                    BinaryPrimitives.ReadSingleLittleEndian(entry[20..]),
                    BinaryPrimitives.ReadSingleLittleEndian(entry[24..])),
                Matrix3f.FromRowMajor(basis),
                BinaryPrimitives.ReadInt32LittleEndian(entry[profile.AttachmentBoneOffset..]));
        }
        return new ReadOnlyCollection<MefAttachment>(attachments);
    }

    private static ReadOnlyMemory<byte> RequireChunk(IlffContainer container, FourCc tag)
    {
        if (!container.TryFindChunk(tag, out var chunk))
            throw new PackFormatException($"The model has no '{tag}' chunk.");
        return chunk.Payload;
    }

    /// <summary>
    /// Reads the vertex, sub-mesh and lightmap counts from the render header, using the profile's layout
    /// for the mesh format.
    /// </summary>
    private static (int vertices, int subMeshes, int lightmapPages) ReadRenderHeader(
        ReadOnlySpan<byte> render,
        MefMeshFormat format,
        AssetFormatProfile profile)
    {
        if (!profile.TryGetRenderHeader((uint)format, out var layout))
            throw new PackFormatException($"This title ships no mesh of format {(int)format}.");
        var vertexOffset = layout.VertexOffset;
        var subMeshOffset = layout.SubMeshOffset;
        var size = layout.Size;
        if (render.Length < size)
            throw new PackFormatException(
                $"The '{MefTags.RenderHeader}' chunk is {render.Length} bytes, expected {size} for mesh " +
                $"format {(int)format}.");

        return (
            ReadInt32(render[vertexOffset..], "the render vertex count"),
            ReadInt32(render[subMeshOffset..], "the render sub-mesh count"),
            format == MefMeshFormat.Lightmapped
                ? ReadInt32(render[4..], "the render lightmap count")
                : 0);
    }

    /// <summary>
    /// Reads the <c>LP+</c> page table and insists it agrees with the render header.
    /// </summary>
    private static ReadOnlyCollection<MefLightmapPage> ReadLightmapPages(IlffContainer container, int declared)
    {
        if (!container.TryFindChunk(MefTags.LightmapPages, out var chunk))
        {
            // A missing page chunk is accepted only when the header declares no pages.
            if (declared != 0)
                throw new PackFormatException(
                    $"The render header declares {declared} lightmap pages but there is no " +
                    $"'{MefTags.LightmapPages}' chunk.");
            return ReadOnlyCollection<MefLightmapPage>.Empty;
        }

        var data = chunk.Payload.Span;
        // The page table must be exactly eight bytes per declared page; only the first four bytes
        // of each entry are decoded.
        if (data.Length != declared * 8)
            throw new PackFormatException(
                $"The '{MefTags.LightmapPages}' chunk is {data.Length} bytes but {declared} pages need " +
                $"{declared * 8}.");

        var pages = new MefLightmapPage[declared];
        for (var index = 0; index < declared; index++)
        {
            var entry = data.Slice(index * 8, 8);
            pages[index] = new MefLightmapPage(
                BinaryPrimitives.ReadUInt16LittleEndian(entry), BinaryPrimitives.ReadUInt16LittleEndian(entry[2..]));
        }
        return new ReadOnlyCollection<MefLightmapPage>(pages);
    }

    /// <summary>
    /// Reads a fixed-width null-terminated ASCII name - <c>BNMS</c> bone names and <c>ATCH</c> names alike.
    /// Bytes after the terminator are ignored.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> field)
    {
        // Without a terminator the whole field is taken as the name.
        var length = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(length < 0 ? field : field[..length]);
    }

    private static MefVertex[] ReadVertices(
        ReadOnlySpan<byte> data,
        MefMeshFormat format,
        int count,
        AssetFormatProfile profile)
    {
        // With no vertices the chunk is not checked at all, and the profile need not define a
        // vertex layout.
        if (count == 0)
            return Array.Empty<MefVertex>();

        if (!profile.TryGetVertexLayout((uint)format, out var layout))
            throw new PackFormatException($"This title ships no mesh of format {(int)format}.");
        var stride = layout.Stride;
        // The product is taken as long so a large count times the stride cannot overflow before it
        // is compared with the chunk length.
        var expected = (long)stride * count;
        if (expected != data.Length)
            throw new PackFormatException(
                $"The '{MefTags.Vertices}' chunk is {data.Length} bytes but {count} vertices at a " +
                $"{stride}-byte stride need {expected}.");

        var vertices = new MefVertex[count];
        for (var index = 0; index < count; index++)
        {
            var v = data.Slice(index * stride, stride);

            vertices[index] = new MefVertex(
                new Vector3f(
                    BinaryPrimitives.ReadSingleLittleEndian(v),
                    BinaryPrimitives.ReadSingleLittleEndian(v[4..]),
                    BinaryPrimitives.ReadSingleLittleEndian(v[8..])),
                layout.NormalOffset < 0
                    ? default
                    : new Vector3f(
                        BinaryPrimitives.ReadSingleLittleEndian(v[layout.NormalOffset..]),
                        BinaryPrimitives.ReadSingleLittleEndian(v[(layout.NormalOffset + 4)..]),
                        BinaryPrimitives.ReadSingleLittleEndian(v[(layout.NormalOffset + 8)..])),
                BinaryPrimitives.ReadSingleLittleEndian(v[layout.DiffuseUvOffset..]),
                BinaryPrimitives.ReadSingleLittleEndian(v[(layout.DiffuseUvOffset + 4)..]),
                layout.LightmapUvOffset < 0
                    ? 0f
                    : BinaryPrimitives.ReadSingleLittleEndian(v[layout.LightmapUvOffset..]),
                layout.LightmapUvOffset < 0
                    ? 0f
                    : BinaryPrimitives.ReadSingleLittleEndian(v[(layout.LightmapUvOffset + 4)..]));
        }
        return vertices;
    }

    /// <summary>
    /// Decodes the 8-byte influence block at offset 32 of each 40-byte vertex record: a float followed by
    /// two unsigned shorts.
    /// </summary>
    private static MefSkinInfluence[] ReadSkinInfluences(ReadOnlySpan<byte> data, int count)
    {
        var influences = new MefSkinInfluence[count];
        for (var index = 0; index < count; index++)
        {
            // Influences are read from the same vertex chunk, one per vertex including the extras,
            // at a fixed 40-byte record with the block at offset 32; the chunk length was already
            // checked against the vertex stride in ReadVertices.
            var slot = data.Slice(index * 40 + 32, 8);
            influences[index] = new MefSkinInfluence(
                BinaryPrimitives.ReadSingleLittleEndian(slot),
                BinaryPrimitives.ReadUInt16LittleEndian(slot[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(slot[6..]));
        }
        return influences;
    }

    /// <summary>
    /// Decodes fixed-size face-group records whose triangle indices live in a separate chunk.
    /// </summary>
    private static ReadOnlyCollection<MefDrawRecord> ReadFaceGroups(
        IlffContainer container,
        MefMeshFormat format,
        int groupCount,
        int vertexCount,
        int triangleCount,
        int lightmapPageCount)
    {
        if (groupCount == 0)
            return ReadOnlyCollection<MefDrawRecord>.Empty;
        var lightmapped = format == MefMeshFormat.Lightmapped;
        var stride = lightmapped ? LightmapFaceGroupStride : RigidFaceGroupStride;

        var data = RequireChunk(container, MefTags.DrawRecords).Span;
        var indices = RequireChunk(container, MefTags.FaceIndices).Span;
        var expected = (long)groupCount * stride;
        if (data.Length != expected)
            throw new PackFormatException(
                $"The '{MefTags.DrawRecords}' chunk is {data.Length} bytes but {groupCount} face groups " +
                $"at a {stride}-byte stride need {expected}.");
        var indexCount = indices.Length / 2;
        // The index chunk must hold exactly three 16-bit indices per header triangle, so 10
        // triangles need 60 bytes.
        if (indices.Length % 2 != 0 || indexCount != triangleCount * 3)
            throw new PackFormatException(
                $"The '{MefTags.FaceIndices}' chunk holds {indices.Length} bytes but {triangleCount} " +
                "triangles need " + triangleCount * 6 + ".");

        var groups = new MefDrawRecord[groupCount];
        var groupTriangleTotal = 0;
        for (var index = 0; index < groupCount; index++)
        {
            var g = data.Slice(index * stride, stride);
            var normal = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(g[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(g[8..]),
                BinaryPrimitives.ReadSingleLittleEndian(g[12..]));
            var offset = BinaryPrimitives.ReadUInt16LittleEndian(g[16..]);
            var count = BinaryPrimitives.ReadUInt16LittleEndian(g[18..]);
            var baseVertex = BinaryPrimitives.ReadUInt16LittleEndian(g[20..]);
            var vertexCountOverride = BinaryPrimitives.ReadUInt16LittleEndian(g[22..]);
            var textureId = BinaryPrimitives.ReadUInt16LittleEndian(g[24..]);
            var lightmapPage = lightmapped ? BinaryPrimitives.ReadUInt16LittleEndian(g[26..]) : 0;
            var normalToken = g[0];
            // Bit 0x40 of the first byte marks a group that forces solid fill; when it is set, bit
            // 0x04 is not read as a mode declaration.
            var usesUpperPageTable = (normalToken & 0x40) != 0;
            var declaresModes = !usesUpperPageTable && (normalToken & 0x04) != 0;

            // Page 0 is accepted even when the model has no pages, so a lightmapped group that
            // names no real page still loads.
            if (lightmapped && lightmapPage >= lightmapPageCount && lightmapPage != 0)
                throw new PackFormatException(
                    $"Face group {index} samples lightmap page {lightmapPage} but the model has " +
                    $"{lightmapPageCount}.");

            // Offset and count are in triangles-times-three units of the shared index chunk;
            // widening to long keeps the sum from overflowing before the bounds check. A group at
            // offset 30 with 4 triangles ends at index 42.
            var indexEnd = (long)offset + ((long)count * 3);
            if (indexEnd > indexCount)
                throw new PackFormatException(
                    $"Face group {index} names indices {offset}..{indexEnd} but the " +
                    $"'{MefTags.FaceIndices}' chunk holds {indexCount}.");
            var groupIndices = new ushort[count * 3];
            for (var slot = 0; slot < groupIndices.Length; slot++)
            {
                var value = BinaryPrimitives.ReadUInt16LittleEndian(indices[((offset + slot) * 2)..]);
                // Face-group indices are checked against the whole vertex count, not a per-group
                // span, unlike the sub-mesh records read by ReadDrawRecords.
                if (value >= vertexCount)
                    throw new PackFormatException(
                        $"Face group {index} index {slot} is {value}, past the model's {vertexCount} vertices.");
                groupIndices[slot] = value;
            }
            groups[index] = new MefDrawRecord(
                normal,
                textureId,
                lightmapPage,
                baseVertex,
                vertexCountOverride,
                enforceSubMeshTriangleMultiple: false,
                groupIndices,
                declaresModes,
                (normalToken & 0x01) != 0,
                forcesSolidFill: usesUpperPageTable);
            groupTriangleTotal += count;
        }
        // The groups together must account for every triangle the mesh header declares, which also
        // catches groups that overlap or leave gaps in the index chunk.
        if (groupTriangleTotal != triangleCount)
            throw new PackFormatException(
                $"The face groups cover {groupTriangleTotal} triangles but the mesh header declares " +
                $"{triangleCount}.");

        return new ReadOnlyCollection<MefDrawRecord>(groups);
    }

    private static ReadOnlyCollection<MefDrawRecord> ReadDrawRecords(
        ReadOnlyMemory<byte> chunk,
        MefMeshFormat format,
        int subMeshCount,
        int vertexCount,
        int triangleCount,
        int lightmapPageCount)
    {
        var data = chunk.Span;
        var headerSize = MefDrawRecord.HeaderSizeOf(format);

        // A model without sub-meshes, or without vertices and a full record header, has no draw records.
        if (subMeshCount == 0 || (vertexCount == 0 && data.Length < headerSize))
            return ReadOnlyCollection<MefDrawRecord>.Empty;

        var lightmapped = format == MefMeshFormat.Lightmapped;
        var records = new MefDrawRecord[subMeshCount];
        var position = 0;
        var triangleTotal = 0;
        for (var index = 0; index < subMeshCount; index++)
        {
            if (position + headerSize > data.Length)
                throw new PackFormatException(
                    $"The '{MefTags.DrawRecords}' chunk ran out after {index} of {subMeshCount} records " +
                    $"({data.Length} bytes).");
            var record = data[position..];
            var normal = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(record),
                BinaryPrimitives.ReadSingleLittleEndian(record[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[8..]));
            var indexCount = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
            var textureId = BinaryPrimitives.ReadUInt16LittleEndian(record[16..]);
            var lightmapPage = lightmapped ? BinaryPrimitives.ReadUInt16LittleEndian(record[18..]) : 0;
            // Lightmapped headers insert the page before the base vertex, so later fields shift by
            // two bytes and then by four.
            var baseVertex = BinaryPrimitives.ReadUInt16LittleEndian(record[(lightmapped ? 20 : 18)..]);
            var vertexCountOverride = lightmapped
                ? BinaryPrimitives.ReadUInt16LittleEndian(record[22..])
                : 0;

            // Page 0 passes even with no pages; on a non-lightmapped format the page is always 0,
            // so this check only bites on lightmapped records.
            if (lightmapPage >= lightmapPageCount && lightmapPage != 0)
                throw new PackFormatException(
                    $"Draw record {index} samples lightmap page {lightmapPage} but the model has " +
                    $"{lightmapPageCount}.");
            if (indexCount % 3 != 0)
                throw new PackFormatException(
                    $"Draw record {index} declares {indexCount} indices, which is not a whole number of " +
                    "triangles.");

            // Each sub-mesh record is a fixed header followed by its own inline indices, so the
            // next record starts two bytes per index later. A 24-byte header with 36 indices
            // advances the position by 96 bytes.
            var next = position + headerSize + indexCount * 2;
            if (next > data.Length)
                throw new PackFormatException(
                    $"Draw record {index} declares {indexCount} indices, which do not fit the " +
                    $"'{MefTags.DrawRecords}' chunk.");

            var indices = new ushort[indexCount];
            var indexData = data.Slice(position + headerSize, indexCount * 2);
            var vertexSpan = vertexCountOverride > 0 ? vertexCountOverride : vertexCount - baseVertex;
            for (var slot = 0; slot < indexCount; slot++)
            {
                var value = BinaryPrimitives.ReadUInt16LittleEndian(indexData[(slot * 2)..]);
                // Each index is relative to the record's base vertex, so it is checked against the
                // span that starts there: the override when it is positive, otherwise every vertex
                // from the base onward. With 100 vertices and a base of 40, indices must stay
                // below 60.
                if (value >= vertexSpan)
                    throw new PackFormatException(
                        $"Draw record {index} index {slot} is {value}, past its vertex span of {vertexSpan}.");
                indices[slot] = value;
            }

            // Any non-zero value in this field counts as declaring modes.
            var flags24 = BinaryPrimitives.ReadUInt16LittleEndian(record[(lightmapped ? 24 : 22)..]);
            var spriteFlags = record[lightmapped ? 28 : 24];
            records[index] = new MefDrawRecord(
                normal, textureId, lightmapPage, baseVertex,
                vertexCountOverride,
                enforceSubMeshTriangleMultiple: true,
                indices, flags24 != 0,
                (spriteFlags & 0x01) != 0);
            triangleTotal += indexCount / 3;
            position = next;
        }

        // Every byte of the chunk must be consumed by the declared records; trailing bytes mean
        // the sub-mesh count or an index count disagrees with the data.
        if (position != data.Length)
            throw new PackFormatException(
                $"The '{MefTags.DrawRecords}' walk consumed {position} of {data.Length} bytes after " +
                $"{subMeshCount} records.");
        // The summed triangles of all records must match the header count, so a missing or extra
        // record is rejected even when the bytes line up.
        if (triangleTotal != triangleCount)
            throw new PackFormatException(
                $"The draw records total {triangleTotal} triangles but the mesh header declares " +
                $"{triangleCount}.");
        return new ReadOnlyCollection<MefDrawRecord>(records);
    }

    private static int ReadInt32(ReadOnlySpan<byte> source, string what)
    {
        var value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        // Counts are stored unsigned; anything above int.MaxValue is rejected so it cannot turn
        // negative when cast.
        if (value > int.MaxValue)
            throw new PackFormatException($"The value of {what} is {value}, too large to address.");
        return (int)value;
    }
}
