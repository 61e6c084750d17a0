using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.World;

/// <summary>
/// An immutable decoded MEF mesh model: the drawable geometry of a skin, a bone, a dynamic object,
/// or a sector.
/// </summary>
/// <remarks>
/// The container is an <c>OCEM</c>-typed ILFF form. <c>MESH</c> is the 156-byte header and
/// <c>mshR</c> the render header; the two carry the counts the decoder cross-checks. <c>mshV</c>
/// is the vertex buffer at a per-format stride, and the draw records follow either as an index
/// stream or as a face-group table, as the title profile says.
/// </remarks>
public sealed class MefModel
{
    /// <summary>
    /// The width of one bone name field, in bytes.
    /// </summary>
    public const int BoneNameSize = 16;

    /// <summary>
    /// The byte length of the 'MESH' header.
    /// </summary>
    public const int MeshHeaderSize = 156;

    /// <summary>
    /// The mesh version this model was built against.
    /// </summary>
    public const float SupportedVersion = 0.1f;

    private MefPortalSet? _portals;
    private readonly MefVertex[] _vertices;
    private readonly MefSkinInfluence[] _skinInfluences;
    private const int MagicVertexStride = 16;
    private const int RigidFaceGroupStride = 32;
    private const int LightmapFaceGroupStride = 28;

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
        // Starting at -1 gives an empty influence array a highest bone of -1, which is the
        // documented value for a model with no influences.
        int highest = -1;
        foreach (MefSkinInfluence influence in skinInfluences)
        {
            highest = Math.Max(highest, influence.BoneIndex);
        }

        HighestSkinBone = highest;
    }

    /// <summary>
    /// Gets the bone hierarchy the bone names are keyed on, or null when the model carries none.
    /// </summary>
    public Igi2BoneHierarchy? BoneHierarchy { get; }

    /// <summary>
    /// Gets the bone names in hierarchy order; empty when the model carries none.
    /// </summary>
    public IReadOnlyList<string> BoneNames { get; }

    /// <summary>
    /// Gets the mesh's own vertex count from the render header, without the extra influences.
    /// </summary>
    public int BaseVertexCount { get; }

    /// <summary>
    /// Gets the count of extra influence records a skinned model declares.
    /// </summary>
    public int ExtraInfluenceCount { get; }

    /// <summary>
    /// Gets the highest influence bone index the mesh names, or -1 when it has no influences.
    /// </summary>
    public int HighestSkinBone { get; }

    /// <summary>
    /// Gets the influences, one per vertex slot. Empty for a model that is not skinned.
    /// </summary>
    public ReadOnlySpan<MefSkinInfluence> SkinInfluences => _skinInfluences;

    /// <summary>
    /// Gets the container the model was read from, which still holds every chunk untouched.
    /// </summary>
    public IlffContainer Container { get; }

    /// <summary>
    /// Gets the mesh format.
    /// </summary>
    public MefMeshFormat Format { get; }

    /// <summary>
    /// Gets the triangle count from the header.
    /// </summary>
    public int TriangleCount { get; }

    /// <summary>
    /// Gets the raw float stored at offset 120 of the mesh header.
    /// </summary>
    public float NativeMarkerBound { get; }

    /// <summary>
    /// Gets the centre of the render sphere declared in the mesh header.
    /// </summary>
    public Vector3f RenderSphereCentre { get; private init; }

    /// <summary>
    /// Gets the radius of the render sphere declared in the mesh header.
    /// </summary>
    public float RenderSphereRadius { get; private init; }

    /// <summary>
    /// Gets the centre of the bounding sphere declared in the mesh header.
    /// </summary>
    public Vector3f BoundingSphereCentre { get; private init; }

    /// <summary>
    /// Gets the radius of the bounding sphere declared in the mesh header.
    /// </summary>
    public float BoundingSphereRadius { get; private init; }

    /// <summary>
    /// Gets the parsed vertex buffer.
    /// </summary>
    public ReadOnlySpan<MefVertex> Vertices => _vertices;

    /// <summary>
    /// Gets the draw records in their stored order. Each carries its own indices with its
    /// lightmap page and vertex range.
    /// </summary>
    public IReadOnlyList<MefDrawRecord> DrawRecords { get; }

    /// <summary>
    /// Enumerates the triangles of every draw record as indices into <see cref="Vertices"/>,
    /// skipping any triangle that falls outside the buffer.
    /// </summary>
    public IEnumerable<(int A, int B, int C)> Triangles() =>
        DrawRecords.SelectMany(Triangles);

    /// <summary>
    /// Enumerates one draw record's triangles into the shared vertex buffer.
    /// </summary>
    public IEnumerable<(int A, int B, int C)> Triangles(MefDrawRecord record)
    {
        int count = _vertices.Length;
        ReadOnlyMemory<ushort> indices = record.Indices;
        // Trailing indices that do not make a full triangle are ignored.
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int a = record.ToVertexIndex(indices.Span[i]);
            int b = record.ToVertexIndex(indices.Span[i + 1]);
            int c = record.ToVertexIndex(indices.Span[i + 2]);
            // The unsigned casts turn a negative index into a large value, so one comparison per
            // index covers both ends. A triangle with any index out of range is dropped silently,
            // and the rest of the record is still enumerated.
            if ((uint)a < (uint)count && (uint)b < (uint)count && (uint)c < (uint)count)
            {
                yield return (a, b, c);
            }
        }
    }

    /// <summary>
    /// The lightmap pages the draw records name, in table order. Empty for an unlit model.
    /// </summary>
    public IReadOnlyList<MefLightmapPage> LightmapPages { get; }

    /// <summary>
    /// The named attachment frames the model declares, in file order.
    /// </summary>
    public IReadOnlyList<MefAttachment> Attachments { get; }

    /// <summary>
    /// Gets a value indicating whether the mesh has no vertices.
    /// </summary>
    public bool IsEmpty => _vertices.Length == 0;

    /// <summary>
    /// Gets a value indicating whether the model carries a non-empty <c>PORT</c> portal chunk,
    /// which marks it as a sector.
    /// </summary>
    public bool IsSector
    {
        get
        {
            // A PORT chunk that is present but empty does not make the model a sector.
            return Container.TryFindChunk(MefTags.Portals, out IlffChunk portals) &&
                portals.Payload.Length > 0;
        }
    }

    /// <summary>
    /// Gets the decoded <c>PORT</c> portal table, read on first access.
    /// </summary>
    public MefPortalSet? Portals => _portals ??= MefPortalSet.Read(Container);

    /// <summary>
    /// Reads a model from a complete <c>OCEM</c> container.
    /// </summary>
    public static MefModel Read(ReadOnlyMemory<byte> data) => FromContainer(IlffContainer.Read(data));

    /// <summary>
    /// Reads a model under an explicit title profile.
    /// </summary>
    public static MefModel Read(ReadOnlyMemory<byte> data, AssetFormatProfile profile) =>
        FromContainer(IlffContainer.Read(data), profile);

    /// <summary>
    /// Reads a model from an already-parsed container, decoding the header, the render header, the
    /// vertex buffer, and the draw records.
    /// </summary>
    public static MefModel FromContainer(IlffContainer container) =>
        FromContainer(container, AssetFormatProfile.Igi1);

    /// <summary>
    /// Reads a model from an already-parsed container under an explicit title profile.
    /// </summary>
    public static MefModel FromContainer(IlffContainer container, AssetFormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(profile);

        if (container.FormType != IlffTags.Ocem)
        {
            throw new PackFormatException(
                $"Expected form type 'OCEM', found '{container.FormType}'.");
        }

        ReadOnlySpan<byte> mesh = RequireChunk(container, MefTags.Mesh).Span;
        // A header longer than 156 bytes is accepted, and only the first 156 bytes are read.
        if (mesh.Length < MeshHeaderSize)
        {
            throw new PackFormatException(
                $"The mesh header is {mesh.Length} bytes, expected {MeshHeaderSize}.");
        }

        float version = BinaryPrimitives.ReadSingleLittleEndian(mesh);
        // The profile decides which versions are acceptable; SupportedVersion is not consulted
        // here.
        if (!profile.AcceptsMesh(version))
        {
            throw new PackFormatException(
                $"Mesh version is {version:0.00}, which this title does not ship " +
                $"(it ships {string.Join(", ", profile.MeshVersions.Select(
                    v => v.ToString("0.00", CultureInfo.InvariantCulture)))}).");
        }

        uint formatValue = BinaryPrimitives.ReadUInt32LittleEndian(mesh[32..]);
        // Only formats 0, 1 and 3 are accepted, and format 2 is always rejected. The profile may
        // still lack layouts for some of these.
        if (formatValue is not 0 and not 1 and not 3)
        {
            throw new PackFormatException($"Mesh format {formatValue} is not supported.");
        }

        var format = (MefMeshFormat)formatValue;
        int triangleCount = ReadInt32(mesh[96..], "the mesh triangle count");
        int declaredVertexCount = ReadInt32(mesh[100..], "the mesh vertex count");
        float nativeMarkerBound = BinaryPrimitives.ReadSingleLittleEndian(mesh[120..]);
        var declaredRenderCentre = new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(mesh[48..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[52..]),
            BinaryPrimitives.ReadSingleLittleEndian(mesh[56..]));

        ReadOnlySpan<byte> render = RequireChunk(container, MefTags.RenderHeader).Span;
        (int vertexCount, int subMeshCount, int lightmapCount) = ReadRenderHeader(render, format, profile);
        Igi2BoneHierarchy? boneHierarchy;
        IReadOnlyList<string> boneNames;
        (boneHierarchy, boneNames) = ReadBones(container, mesh);

        ReadOnlySpan<byte> vertexData = RequireChunk(container, MefTags.Vertices).Span;
        MefVertex[] vertices = ReadVertices(vertexData, format, vertexCount, profile);

        int baseVertexCount = vertexCount;
        int extra = 0;
        MefSkinInfluence[] skinInfluences = [];
        if (format == MefMeshFormat.Skinned)
        {
            extra = ReadInt32(render[12..], "the render extra-influence count");
            baseVertexCount = ReadInt32(render[16..], "the render base vertex count");
            // Checked in this order because a negative base count with a positive extra count
            // could otherwise still sum to the vertex count. The decoded vertex array and the
            // influence array both assume base plus extra equals the total.
            if (extra < 0 || baseVertexCount < 0 || baseVertexCount + extra != vertexCount)
            {
                throw new PackFormatException(
                    $"A skinned model declares {baseVertexCount} base vertices and {extra} " +
                    $"extra influences, which do not sum to its {vertexCount} vertices.");
            }

            skinInfluences = ReadSkinInfluences(vertexData, vertexCount);
        }

        // Under a profile that fixes the rule, true means the header counts only base vertices and
        // false means it counts the total. A null rule is handled below by accepting either count.
        int expectedVertices = profile.MeshHeaderCountsBaseVertices == true ? baseVertexCount : vertexCount;
        if (profile.MeshHeaderCountsBaseVertices is not null && declaredVertexCount != expectedVertices)
        {
            throw new PackFormatException(
                $"The mesh header declares {declaredVertexCount} vertices but the render " +
                $"header declares {expectedVertices}.");
        }

        // A profile that does not fix the rule accepts a header count equal to either the total or
        // the base count. For an unskinned model the base count equals the total, so the check
        // reduces to one value.
        if (profile.MeshHeaderCountsBaseVertices is null &&
            declaredVertexCount != vertexCount && declaredVertexCount != baseVertexCount)
        {
            throw new PackFormatException(
                $"The mesh header declares {declaredVertexCount} vertices, which is neither the " +
                $"render header's {vertexCount} total nor its {baseVertexCount} base.");
        }

        IReadOnlyList<MefLightmapPage> lightmaps = ReadLightmapPages(container, lightmapCount);
        IReadOnlyList<MefDrawRecord> records = profile.DrawRecordStorage == MeshDrawRecordStorage.FaceGroupTable
            ? ReadFaceGroups(container, format, subMeshCount, vertexCount, triangleCount, lightmaps.Count)
            : ReadDrawRecords(
                RequireChunk(container, MefTags.DrawRecords), format, subMeshCount, vertexCount,
                triangleCount, lightmaps.Count);

        return new MefModel(
            container,
            format,
            triangleCount,
            vertices,
            records,
            lightmaps,
            ReadAttachments(container, profile),
            baseVertexCount,
            extra,
            skinInfluences,
            nativeMarkerBound,
            boneHierarchy,
            boneNames)
        {
            RenderSphereCentre = declaredRenderCentre,
            RenderSphereRadius = BinaryPrimitives.ReadSingleLittleEndian(mesh[60..]),
            BoundingSphereCentre = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(mesh[80..]),
                BinaryPrimitives.ReadSingleLittleEndian(mesh[84..]),
                BinaryPrimitives.ReadSingleLittleEndian(mesh[88..])),
            BoundingSphereRadius = BinaryPrimitives.ReadSingleLittleEndian(mesh[92..])
        };
    }

    /// <summary>
    /// Reads the bone hierarchy and, when present, one name per body; both are empty when the
    /// model carries no hierarchy chunk.
    /// </summary>
    static (Igi2BoneHierarchy? Hierarchy, IReadOnlyList<string> Names) ReadBones(IlffContainer container, ReadOnlySpan<byte> mesh)
    {
        if (!container.TryFindChunk(MefTags.BoneHierarchy, out IlffChunk chunk))
        {
            return (null, Array.Empty<string>());
        }

        // The body count is a signed 16-bit value. A negative count is passed to the hierarchy
        // reader unchanged.
        int bodyCount = BinaryPrimitives.ReadInt16LittleEndian(mesh[134..]);
        Igi2BoneHierarchy hierarchy;
        try
        {
            hierarchy = Igi2BoneHierarchy.Read(chunk.Payload.Span, bodyCount);
        }
        catch (IlffFormatException cause)
        {
            throw new PackFormatException(
                "The bone mesh's hierarchy is malformed: " + cause.Message, cause);
        }

        // A hierarchy with no names chunk yields an empty name list, not placeholder names, so
        // BoneNames.Count may differ from the hierarchy's body count.
        if (!container.TryFindChunk(MefTags.BoneNames, out IlffChunk namesChunk))
        {
            return (hierarchy, Array.Empty<string>());
        }

        ReadOnlySpan<byte> names = namesChunk.Payload.Span;
        // A names chunk longer than needed is accepted, and only the first bodyCount names are
        // read.
        if (names.Length < bodyCount * BoneNameSize)
        {
            throw new PackFormatException(
                $"The bone mesh names {names.Length / BoneNameSize} bones but its hierarchy has " +
                $"{bodyCount}.");
        }

        var resolved = new string[bodyCount];
        for (int i = 0; i < bodyCount; i++)
        {
            resolved[i] = ReadName(names.Slice(i * BoneNameSize, BoneNameSize));
        }

        return (hierarchy, resolved);
    }

    /// <summary>
    /// Gets the payload of the first chunk with the given tag inside the form. Returns false when
    /// there is none.
    /// </summary>
    public bool TryGetRawChunk(FourCc tag, out ReadOnlyMemory<byte> payload)
    {
        if (Container.TryFindChunk(tag, out IlffChunk chunk))
        {
            payload = chunk.Payload;
            return true;
        }

        payload = default;
        return false;
    }

    /// <summary>
    /// The decoded morph chunk, or null when the model carries none.
    /// </summary>
    public MefMorph? Morph
    {
        get
        {
            // The morph chunk is decoded again on every access. Callers that need it repeatedly
            // should keep the result.
            return TryGetRawChunk(MefTags.Morphs, out ReadOnlyMemory<byte> payload)
                ? MefMorph.Read(payload.Span)
                : null;
        }
    }

    /// <summary>
    /// The glow records, read from the glow chunk in 32-byte records; empty when the chunk is
    /// missing or shorter than one record.
    /// </summary>
    public IReadOnlyList<MefGlow> Glows
    {
        get
        {
            // Trailing bytes beyond the last whole 32-byte record are dropped. Bytes 28 to 31 of
            // each record are not decoded.
            if (!TryGetRawChunk(MefTags.Glows, out ReadOnlyMemory<byte> payload) || payload.Length < 32)
            {
                return Array.Empty<MefGlow>();
            }

            ReadOnlySpan<byte> data = payload.Span;
            var glows = new MefGlow[data.Length / 32];
            for (int i = 0; i < glows.Length; i++)
            {
                ReadOnlySpan<byte> b = data.Slice(i * 32, 32);
                glows[i] = new MefGlow(
                    new Vector3f(
                        BinaryPrimitives.ReadSingleLittleEndian(b),
                        BinaryPrimitives.ReadSingleLittleEndian(b[4..]),
                        BinaryPrimitives.ReadSingleLittleEndian(b[8..])),
                    BinaryPrimitives.ReadSingleLittleEndian(b[12..]),
                    new Vector3f(
                        BinaryPrimitives.ReadSingleLittleEndian(b[16..]),
                        BinaryPrimitives.ReadSingleLittleEndian(b[20..]),
                        BinaryPrimitives.ReadSingleLittleEndian(b[24..])));
            }

            return glows;
        }
    }

    /// <summary>
    /// The number of 16-byte records in the legacy vertex chunk, or zero when there is none.
    /// </summary>
    public int MagicVertexCount =>
        TryGetRawChunk(MefTags.LegacyVertices, out ReadOnlyMemory<byte> payload) ? payload.Length / MagicVertexStride : 0;

    /// <summary>
    /// Reads the position held in the first twelve bytes of one legacy vertex record.
    /// </summary>
    public bool TryGetMagicVertex(int index, out Vector3f vertex)
    {
        vertex = default;
        if (index < 0 || !TryGetRawChunk(MefTags.LegacyVertices, out ReadOnlyMemory<byte> payload))
        {
            return false;
        }

        ReadOnlySpan<byte> data = payload.Span;
        // The end is checked without overflow guarding. A very large index makes the product wrap
        // negative and pass this check.
        int record = index * MagicVertexStride;
        if (record + 12 > data.Length)
        {
            return false;
        }

        vertex = new Vector3f(
            BinaryPrimitives.ReadSingleLittleEndian(data[record..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[(record + 4)..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[(record + 8)..]));
        return true;
    }

    /// <summary>
    /// Reads the bone index held in the last four bytes of one legacy vertex record.
    /// </summary>
    public bool TryGetMagicVertexBone(int index, out int bone)
    {
        bone = 0;
        if (index < 0 || !TryGetRawChunk(MefTags.LegacyVertices, out ReadOnlyMemory<byte> payload))
        {
            return false;
        }

        // The bone occupies bytes 12 to 15 of the 16-byte record, right after the position.
        int offset = index * MagicVertexStride + 12;
        if (offset + 4 > payload.Length)
        {
            return false;
        }

        bone = BinaryPrimitives.ReadInt32LittleEndian(payload.Span[offset..]);
        return true;
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"MEF {Format} model: {_vertices.Length} vertices, {TriangleCount} triangles, " +
        $"{DrawRecords.Count} records";

    /// <summary>
    /// Gets a required chunk.
    /// </summary>
    static ReadOnlyMemory<byte> RequireChunk(IlffContainer container, FourCc tag)
    {
        if (!container.TryFindChunk(tag, out IlffChunk chunk))
        {
            throw new PackFormatException($"The model has no '{tag}' chunk.");
        }

        return chunk.Payload;
    }

    /// <summary>
    /// Reads the render header's vertex, sub-mesh, and lightmap counts at the offsets the profile
    /// gives for the format.
    /// </summary>
    static (int Vertices, int SubMeshes, int LightmapCount) ReadRenderHeader(
        ReadOnlySpan<byte> render, MefMeshFormat format, AssetFormatProfile profile)
    {
        if (!profile.TryGetRenderHeader((uint)format, out MeshRenderHeaderLayout header))
        {
            throw new PackFormatException($"This title ships no mesh of format {(int)format}.");
        }

        // These values are byte offsets into the render chunk, not the counts themselves. The
        // counts are read at these offsets below.
        int subMeshCount = header.SubMeshOffset;
        int vertexCount = header.VertexOffset;
        int size = header.Size;
        if (render.Length < size)
        {
            throw new PackFormatException(
                $"The '{MefTags.RenderHeader}' chunk is {render.Length} bytes, expected {size} for " +
                $"mesh format {(int)format}.");
        }

        return (
            ReadInt32(render[vertexCount..], "the render vertex count"),
            ReadInt32(render[subMeshCount..], "the render sub-mesh count"),
            format == MefMeshFormat.Lightmapped
                ? ReadInt32(render[4..], "the render lightmap count")
                : 0);
    }

    /// <summary>
    /// Reads the <c>mshL</c> lightmap page table, checking its length against the count the
    /// render header declared.
    /// </summary>
    static IReadOnlyList<MefLightmapPage> ReadLightmapPages(IlffContainer container, int declared)
    {
        if (!container.TryFindChunk(MefTags.LightmapPages, out IlffChunk chunk))
        {
            // A missing mshL chunk is accepted only when no pages are declared.
            if (declared != 0)
            {
                throw new PackFormatException(
                    $"The render header declares {declared} lightmap pages but there is no " +
                    $"'{MefTags.LightmapPages}' chunk.");
            }

            return ReadOnlyCollection<MefLightmapPage>.Empty;
        }

        ReadOnlySpan<byte> data = chunk.Payload.Span;
        // Pages are 8-byte records, and only the first two 16-bit values of each are decoded.
        // Three pages need exactly 24 bytes. A declared count of zero with the chunk present
        // requires an empty chunk.
        if (data.Length != declared * 8)
        {
            throw new PackFormatException(
                $"The '{MefTags.LightmapPages}' chunk is {data.Length} bytes but {declared} pages " +
                $"need {declared * 8}.");
        }

        var pages = new MefLightmapPage[declared];
        for (int i = 0; i < declared; i++)
        {
            ReadOnlySpan<byte> page = data.Slice(i * 8, 8);
            pages[i] = new MefLightmapPage(
                BinaryPrimitives.ReadUInt16LittleEndian(page),
                BinaryPrimitives.ReadUInt16LittleEndian(page[2..]));
        }

        return new ReadOnlyCollection<MefLightmapPage>(pages);
    }

    /// <summary>
    /// Decodes the <c>FRAM</c> chunk into named attachment frames: a 16-byte name, a three-vector
    /// offset, a 3x3 basis in rows, and a bone index at the profile's offset.
    /// </summary>
    static IReadOnlyList<MefAttachment> ReadAttachments(IlffContainer container, AssetFormatProfile profile)
    {
        if (!container.TryFindChunk(MefTags.Attachments, out IlffChunk chunk) || chunk.Payload.Length == 0)
        {
            return ReadOnlyCollection<MefAttachment>.Empty;
        }

        int stride = profile.AttachmentStride;
        ReadOnlySpan<byte> data = chunk.Payload.Span;
        // A chunk holding a partial record is rejected as a whole, with no attempt to read the
        // complete records before it.
        if (data.Length % stride != 0)
        {
            throw new PackFormatException(
                $"The '{MefTags.Attachments}' chunk is {data.Length} bytes, not a whole number of " +
                $"{stride}-byte records.");
        }

        var attachments = new MefAttachment[data.Length / stride];
        Span<float> values = stackalloc float[9];
        for (int i = 0; i < attachments.Length; i++)
        {
            ReadOnlySpan<byte> record = data.Slice(i * stride, stride);
            for (int j = 0; j < values.Length; j++)
            {
                // The nine basis floats start right after the 16-byte name and the 12-byte offset,
                // at byte 28, and run through byte 63. The stride and bone offset come from the
                // profile, so each record is assumed to be at least that long.
                values[j] = BinaryPrimitives.ReadSingleLittleEndian(record[(28 + (j * 4))..]);
            }

            attachments[i] = new MefAttachment(
                ReadName(record[..16]),
                new Vector3f(
                    BinaryPrimitives.ReadSingleLittleEndian(record[16..]),
                    BinaryPrimitives.ReadSingleLittleEndian(record[20..]),
                    BinaryPrimitives.ReadSingleLittleEndian(record[24..])),
                Matrix3f.FromRowMajor(values),
                BinaryPrimitives.ReadInt32LittleEndian(record[profile.AttachmentBoneOffset..]));
        }

        return new ReadOnlyCollection<MefAttachment>(attachments);
    }

    static string ReadName(ReadOnlySpan<byte> field)
    {
        // A name without a zero terminator uses the whole 16-byte field.
        int terminator = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(
            terminator < 0 ? field : field[..terminator]);
    }

    /// <summary>
    /// Reads the vertex buffer at the stride and offsets of its format's layout.
    /// </summary>
    static MefVertex[] ReadVertices(
        ReadOnlySpan<byte> data, MefMeshFormat format, int count, AssetFormatProfile profile)
    {
        // A zero count returns an empty array without looking up the layout. A model whose format
        // has no vertex layout in this profile still loads when it has no vertices.
        if (count == 0)
        {
            return Array.Empty<MefVertex>();
        }

        if (!profile.TryGetVertexLayout((uint)format, out MeshVertexLayout layout))
        {
            throw new PackFormatException($"This title ships no mesh of format {(int)format}.");
        }

        // The product is computed in long so that a large declared count cannot overflow before
        // the comparison. The chunk length must match exactly, with no trailing bytes.
        long expected = (long)layout.Stride * count;
        if (expected != data.Length)
        {
            throw new PackFormatException(
                $"The '{MefTags.Vertices}' chunk is {data.Length} bytes but {count} vertices at a " +
                $"{layout.Stride}-byte stride need {expected}.");
        }

        var vertices = new MefVertex[count];
        for (int i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> v = data.Slice(i * layout.Stride, layout.Stride);
            // A negative offset means the layout has no such field. A missing normal becomes the
            // zero vector, and missing lightmap coordinates become zero.
            Vector3f normal = layout.NormalOffset >= 0
                ? new Vector3f(
                    BinaryPrimitives.ReadSingleLittleEndian(v[layout.NormalOffset..]),
                    BinaryPrimitives.ReadSingleLittleEndian(v[(layout.NormalOffset + 4)..]),
                    BinaryPrimitives.ReadSingleLittleEndian(v[(layout.NormalOffset + 8)..]))
                : default;
            vertices[i] = new MefVertex(
                new Vector3f(
                    BinaryPrimitives.ReadSingleLittleEndian(v),
                    BinaryPrimitives.ReadSingleLittleEndian(v[4..]),
                    BinaryPrimitives.ReadSingleLittleEndian(v[8..])),
                normal,
                BinaryPrimitives.ReadSingleLittleEndian(v[layout.DiffuseUvOffset..]),
                BinaryPrimitives.ReadSingleLittleEndian(v[(layout.DiffuseUvOffset + 4)..]),
                layout.LightmapUvOffset < 0 ? 0 : BinaryPrimitives.ReadSingleLittleEndian(v[layout.LightmapUvOffset..]),
                layout.LightmapUvOffset < 0 ? 0 : BinaryPrimitives.ReadSingleLittleEndian(v[(layout.LightmapUvOffset + 4)..]));
        }

        return vertices;
    }

    /// <summary>
    /// Reads the 8-byte influence tail behind the first 32 bytes of each 40-byte skinned vertex:
    /// the weight as a float, then two 16-bit values.
    /// </summary>
    static MefSkinInfluence[] ReadSkinInfluences(ReadOnlySpan<byte> data, int count)
    {
        var influences = new MefSkinInfluence[count];
        for (int i = 0; i < count; i++)
        {
            // Each skinned vertex is assumed to be 40 bytes: 32 bytes of geometry, then an 8-byte
            // tail holding the weight float and two 16-bit values. Vertex 3's tail starts at byte
            // 152. ReadVertices has already matched the chunk length to count times the layout
            // stride, so this slice stays in bounds only while that stride is 40.
            ReadOnlySpan<byte> tail = data[(i * 40 + 32)..][..8];
            influences[i] = new MefSkinInfluence(
                BinaryPrimitives.ReadSingleLittleEndian(tail),
                BinaryPrimitives.ReadUInt16LittleEndian(tail[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(tail[6..]));
        }

        return influences;
    }

    /// <summary>
    /// Reads the face-group draw table: fixed-size group records in the draw-record chunk, each
    /// naming a run of triangles in the shared face-index chunk.
    /// </summary>
    static IReadOnlyList<MefDrawRecord> ReadFaceGroups(
        IlffContainer container, MefMeshFormat format, int groupCount, int vertexCount,
        int triangleCount, int lightmapPageCount)
    {
        if (groupCount == 0)
        {
            return ReadOnlyCollection<MefDrawRecord>.Empty;
        }

        bool lightmapped = format == MefMeshFormat.Lightmapped;
        int stride = lightmapped ? LightmapFaceGroupStride : RigidFaceGroupStride;
        ReadOnlySpan<byte> header = RequireChunk(container, MefTags.DrawRecords).Span;
        ReadOnlySpan<byte> indexData = RequireChunk(container, MefTags.FaceIndices).Span;

        long expectedHeader = (long)groupCount * stride;
        if (header.Length != expectedHeader)
        {
            throw new PackFormatException(
                $"The '{MefTags.DrawRecords}' chunk is {header.Length} bytes but {groupCount} face " +
                $"groups at a {stride}-byte stride need {expectedHeader}.");
        }

        int totalIndices = indexData.Length / 2;
        // The index chunk must hold exactly three 16-bit indices per header triangle. For 10
        // triangles that is 60 bytes, and an odd byte count is always rejected.
        if ((indexData.Length % 2) != 0 || totalIndices != triangleCount * 3)
        {
            throw new PackFormatException(
                $"The '{MefTags.FaceIndices}' chunk holds {indexData.Length} bytes but " +
                $"{triangleCount} triangles need {triangleCount * 6}.");
        }

        var records = new MefDrawRecord[groupCount];
        int totalTriangles = 0;
        for (int i = 0; i < groupCount; i++)
        {
            ReadOnlySpan<byte> g = header.Slice(i * stride, stride);
            var translation = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(g[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(g[8..]),
                BinaryPrimitives.ReadSingleLittleEndian(g[12..]));

            int offset = BinaryPrimitives.ReadUInt16LittleEndian(g[16..]);
            int triangles = BinaryPrimitives.ReadUInt16LittleEndian(g[18..]);
            int vertexStart = BinaryPrimitives.ReadUInt16LittleEndian(g[20..]);
            int vertexSpan = BinaryPrimitives.ReadUInt16LittleEndian(g[22..]);
            int materialIndex = BinaryPrimitives.ReadUInt16LittleEndian(g[24..]);
            int lightmap = lightmapped ? BinaryPrimitives.ReadUInt16LittleEndian(g[26..]) : 0;
            // Page 0 is allowed even when the model has no lightmap pages, so an unlit or pageless
            // group may name page 0. Any other page must index into the mshL table.
            if (lightmap >= lightmapPageCount && lightmap != 0)
            {
                throw new PackFormatException(
                    $"Face group {i} samples lightmap page {lightmap} but the model has " +
                    $"{lightmapPageCount}.");
            }

            // Computed in long so that an offset and triangle count near the 16-bit limits cannot
            // wrap before the comparison. The largest case is 65535 + 65535 * 3 = 262140.
            long end = (long)offset + ((long)triangles * 3);
            if (end > totalIndices)
            {
                throw new PackFormatException(
                    $"Face group {i} names indices {offset}..{end} but the '{MefTags.FaceIndices}' " +
                    $"chunk holds {totalIndices}.");
            }

            var indices = new ushort[triangles * 3];
            for (int j = 0; j < indices.Length; j++)
            {
                ushort value = BinaryPrimitives.ReadUInt16LittleEndian(indexData[((offset + j) * 2)..]);
                // Face-group indices are checked against the whole vertex buffer, not against the
                // group's vertexStart and vertexSpan. The record is built with false in the sixth
                // argument, and the stream reader uses true at the same place.
                if (value >= vertexCount)
                {
                    throw new PackFormatException(
                        $"Face group {i} index {j} is {value}, past the model's {vertexCount} vertices.");
                }

                indices[j] = value;
            }

            byte flags = g[0];
            // Bit 0x40 marks the group double-sided, and a double-sided group is never reported as
            // culling back faces even when bit 0x04 is set. Bit 0x01 sets the emissive flag.
            bool doubleSided = (flags & 0x40) != 0;
            records[i] = new MefDrawRecord(
                translation,
                materialIndex,
                lightmap,
                vertexStart,
                vertexSpan,
                false,
                indices,
                !doubleSided && (flags & 0x04) != 0,
                (flags & 0x01) != 0,
                doubleSided);
            totalTriangles += triangles;
        }

        // Each group is bounds-checked on its own, but groups may overlap or leave gaps. Only the
        // total triangle count is tied back to the header.
        if (totalTriangles != triangleCount)
        {
            throw new PackFormatException(
                $"The face groups cover {totalTriangles} triangles but the mesh header declares " +
                $"{triangleCount}.");
        }

        return new ReadOnlyCollection<MefDrawRecord>(records);
    }

    /// <summary>
    /// Reads the draw records from the <c>msTP</c> stream: each a format-sized header followed by
    /// its 16-bit indices.
    /// </summary>
    static IReadOnlyList<MefDrawRecord> ReadDrawRecords(
        ReadOnlyMemory<byte> chunk, MefMeshFormat format, int subMeshCount, int vertexCount,
        int triangleCount, int lightmapPageCount)
    {
        ReadOnlySpan<byte> stream = chunk.Span;
        int headerSize = MefDrawRecord.HeaderSizeOf(format);

        // A model with no sub-meshes, or no vertices and no room for a header, has no records.
        if (subMeshCount == 0 || (vertexCount == 0 && stream.Length < headerSize))
        {
            return ReadOnlyCollection<MefDrawRecord>.Empty;
        }

        bool lightmapped = format == MefMeshFormat.Lightmapped;

        var records = new MefDrawRecord[subMeshCount];
        int offset = 0;
        int totalTriangles = 0;
        for (int record = 0; record < subMeshCount; record++)
        {
            /// <summary>
            /// The header must fit before any field is read. The walk runs header by header, so one
            /// bad index count shifts every later record.
            /// </summary>
            if (offset + headerSize > stream.Length)
            {
                throw new PackFormatException(
                    $"The '{MefTags.DrawRecords}' chunk ran out after {record} of {subMeshCount} " +
                    $"records ({stream.Length} bytes).");
            }

            ReadOnlySpan<byte> h = stream[offset..];
            var translation = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(h),
                BinaryPrimitives.ReadSingleLittleEndian(h[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(h[8..]));

            int indexCount = BinaryPrimitives.ReadUInt16LittleEndian(h[12..]);
            int materialIndex = BinaryPrimitives.ReadUInt16LittleEndian(h[16..]);
            int lightmap = lightmapped ? BinaryPrimitives.ReadUInt16LittleEndian(h[18..]) : 0;
            /// <summary>
            /// In the lightmapped layout the page sits at 18 and pushes the vertex start to 20.
            /// Only that layout carries a vertex span at 22, so other formats always get span 0.
            /// </summary>
            int vertexStart = BinaryPrimitives.ReadUInt16LittleEndian(h[(lightmapped ? 20 : 18)..]);
            int vertexSpan = lightmapped ? BinaryPrimitives.ReadUInt16LittleEndian(h[22..]) : 0;
            /// <summary>
            /// Page 0 is allowed even with no lightmap pages, the same rule the face-group reader
            /// applies. Any other page must index into the mshL table.
            /// </summary>
            if (lightmap >= lightmapPageCount && lightmap != 0)
            {
                throw new PackFormatException(
                    $"Draw record {record} samples lightmap page {lightmap} but the model has " +
                    $"{lightmapPageCount}.");
            }
            if (indexCount % 3 != 0)
            {
                throw new PackFormatException(
                    $"Draw record {record} declares {indexCount} indices, which is not a whole " +
                    "number of triangles.");
            }

            int bytes = indexCount * 2;
            /// <summary>
            /// Each record's header plus its indices must fit in the remaining stream. With a
            /// 24-byte header and 30 indices, one record takes 84 bytes.
            /// </summary>
            if (offset + headerSize + bytes > stream.Length)
            {
                throw new PackFormatException(
                    $"Draw record {record} declares {indexCount} indices, which do not fit the " +
                    $"'{MefTags.DrawRecords}' chunk.");
            }

            var indices = new ushort[indexCount];
            ReadOnlySpan<byte> data = stream.Slice(offset + headerSize, bytes);

            // A record without its own span may index the rest of the vertex buffer from its start.
            int span = vertexSpan > 0 ? vertexSpan : vertexCount - vertexStart;
            for (int i = 0; i < indexCount; i++)
            {
                ushort value = BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 2)..]);
                // Indices here are relative to the record's vertex start, so they are bounded by
                // the span and not by vertexCount. ToVertexIndex maps them back when triangles are
                // enumerated.
                if (value >= span)
                {
                    throw new PackFormatException(
                        $"Draw record {record} index {i} is {value}, past its vertex span of {span}.");
                }

                indices[i] = value;
            }

            /// <summary>
            /// The flag offsets move by the lightmapped layout's extra page and span fields: the
            /// cull word sits at 24 instead of 22, and the emissive byte at 28 instead of 24.
            /// </summary>
            bool cullsBackFaces = BinaryPrimitives.ReadUInt16LittleEndian(h[(lightmapped ? 24 : 22)..]) != 0;
            bool emissive = (h[lightmapped ? 28 : 24] & 0x01) != 0;
            records[record] = new MefDrawRecord(
                translation,
                materialIndex,
                lightmap,
                vertexStart,
                vertexSpan,
                true,
                indices,
                cullsBackFaces,
                emissive,
                false);
            totalTriangles += indexCount / 3;
            offset += headerSize + bytes;
        }

        // The records must fill the chunk exactly.
        if (offset != stream.Length)
        {
            throw new PackFormatException(
                $"The '{MefTags.DrawRecords}' walk consumed {offset} of {stream.Length} bytes after " +
                $"{subMeshCount} records.");
        }

        if (totalTriangles != triangleCount)
        {
            throw new PackFormatException(
                $"The draw records total {totalTriangles} triangles but the mesh header declares " +
                $"{triangleCount}.");
        }

        return new ReadOnlyCollection<MefDrawRecord>(records);
    }

    static int ReadInt32(ReadOnlySpan<byte> source, string what)
    {
        // Read unsigned so that any value above int.MaxValue is rejected, rather than wrapping to
        // a negative count that would pass later checks.
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (value > int.MaxValue)
        {
            throw new PackFormatException($"The value of {what} is {value}, too large to address.");
        }

        return (int)value;
    }
}
