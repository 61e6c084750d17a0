using System.Buffers.Binary;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;
using System.Linq;

namespace FentaTec.Formats.World;

/// <summary>
///     The gameplay collision mesh of an <c>MEF4</c> level: collision faces into the shared vertex
///     table, per-surface materials, and collision spheres.
/// </summary>
/// <remarks>
///     The header chunk carries one header per mesh level; each counted table of a level is the
///     level-th chunk of its tag, and every counted range must be payload-backed and tile exactly.
/// </remarks>
public sealed class MefCollisionMesh
{
    /// <summary>The minimum size of the header chunk: one mesh-level header per mesh level.</summary>
    public const int HeaderSize = 64;

    /// <summary>
    ///     The byte size of one <b>mesh-level header</b>. The header chunk carries one header per
    ///     mesh level at offset <c>level * 32</c>.
    /// </summary>
    public const int MeshHeaderSize = 32;

    /// <summary>The number of collision <b>mesh levels</b>.</summary>
    public const int MeshLevels = 2;

    /// <summary>One collision face record: four 16-bit words.</summary>
    public const int FaceStride = 8;

    /// <summary>One vertex: three floats and its bone word.</summary>
    public const int VertexStride = 16;

    /// <summary>One collision material record.</summary>
    public const int MaterialStride = 12;

    /// <summary>One sphere: a centre of three floats, a radius and two 32-bit words.</summary>
    public const int SphereStride = 24;

    /// <summary>Byte offset of a collision material's portal word.</summary>
    public const int MaterialPortalOffset = 4;

    /// <summary>Byte offset of a collision material's global word. See <see cref="GlobalMaterial" />.</summary>
    public const int MaterialGlobalOffset = 8;

    /// <summary>The portal-index sentinel: non-portal material, no portal bone.</summary>
    public const int NotAPortal = 0xFFFF;

    /// <summary>The sentinel for no lightmap.</summary>
    public const int NoLightmap = 0xFFFF;

    private readonly MefCollisionFace[] _faces;
    private readonly bool[] _materialIsPortal;
    private readonly int[] _materialGlobal;
    private readonly int[] _materialPortal;

    /// <summary>The global material returned for a material row whose global word is <c>0xFFFF</c>.</summary>
    public const int DefaultGlobalMaterial = 1;

    private MefCollisionMesh(MefCollisionFace[] faces, Vector3f[] vertices, int[] vertexBones, MefCollisionSphere[] spheres, bool[] materialIsPortal, int[] materialGlobal = null, int[] materialPortal = null)
    {
        this._faces = faces;
        this.Vertices = vertices;
        this.VertexBones = vertexBones;
        this.Spheres = spheres;
        this.Materials = materialIsPortal.Length;
        this._materialIsPortal = materialIsPortal;
        this._materialGlobal = materialGlobal;
        this._materialPortal = materialPortal;
    }

    /// <summary>Returns this mesh with every collision vertex and sphere replaced, in decode order.</summary>
    /// <remarks>Faces, materials and vertex bones are unchanged.</remarks>
    /// <exception cref="ArgumentNullException"><paramref name="vertices"/> or <paramref name="spheres"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The counts differ from the parsed mesh's.</exception>
    public MefCollisionMesh WithVertices(IReadOnlyList<Vector3f> vertices, IReadOnlyList<MefCollisionSphere> spheres)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(spheres);
        if (vertices.Count != this.Vertices.Count || spheres.Count != this.Spheres.Count)
        {
            throw new ArgumentException("A moved collision mesh keeps its vertex and sphere counts.");
        }

        // The face and material arrays are shared with this mesh; the vertex, bone and sphere
        // lists are copied into new arrays.
        return new MefCollisionMesh(this._faces, [.. vertices], [.. this.VertexBones], [.. spheres], this._materialIsPortal, this._materialGlobal, this._materialPortal);
    }

    /// <summary>
    ///     The global word of a material row, <see cref="DefaultGlobalMaterial"/> where the row
    ///     stores <c>0xFFFF</c>, or the material index itself when there is no such row.
    /// </summary>
    public int GlobalMaterial(int material)
    {
        int[] global = this._materialGlobal;
        if (global is null || (uint)material >= (uint)global.Length)
        {
            // Out-of-range or missing rows map to the index itself, so callers never get an
            // exception for an unknown material.
            return material;
        }

        // Only the stored 0xFFFF is replaced; every other word, including 0, is returned
        // unchanged.
        return global[material] == 0xFFFF ? DefaultGlobalMaterial : global[material];
    }

    /// <summary>The material word as stored in a material record, without the fallback applied.</summary>
    public int MaterialRow(int material)
    {
        int[] global = this._materialGlobal;
        return global is null || (uint)material >= (uint)global.Length ? material : global[material];
    }

    /// <summary>The portal-index entry of a collision material row, or <see cref="NotAPortal"/>.</summary>
    public int PortalIndex(int material)
    {
        int[] portal = this._materialPortal;
        return portal is null || (uint)material >= (uint)portal.Length ? NotAPortal : portal[material];
    }

    /// <summary>The collision faces of this mesh level.</summary>
    public ReadOnlySpan<MefCollisionFace> Faces => this._faces;

    /// <summary>Shared collision vertices as authored level coordinates.</summary>
    public IReadOnlyList<Vector3f> Vertices { get; }

    /// <summary>The per-vertex <b>bone words</b> carried beside each collision vertex, as stored.</summary>
    public IReadOnlyList<int> VertexBones { get; }

    /// <summary>The collision spheres of this mesh level.</summary>
    public IReadOnlyList<MefCollisionSphere> Spheres { get; }

    /// <summary>The number of collision material rows.</summary>
    public int Materials { get; }

    /// <summary>Whether a material has a portal entry rather than the sentinel.</summary>
    public bool IsPortal(int material) => (uint)material < (uint)this._materialIsPortal.Length && this._materialIsPortal[material];

    /// <summary>
    ///     Whether the sphere count is the tree's full node count, <c>2N-1</c> for N faces.
    /// </summary>
    public bool SphereCountIsBinaryTree => this._faces.Length != 0 && this.Spheres.Count == (2 * this._faces.Length) - 1;

    /// <summary>Parses the collision mesh of an <c>MEF4</c> container.</summary>
    public static bool TryRead(IlffContainer container, out MefCollisionMesh mesh, CollisionLayout? layout = null)
        => TryRead(container, 0, out mesh, layout);

    /// <summary>
    ///     Parses collision for one mesh level. The header chunk carries one header per level at
    ///     <c>level * MeshHeaderSize</c>; each counted table of the level is the level-th chunk of
    ///     its tag, and every counted range must be payload-backed and tile exactly.
    /// </summary>
    public static bool TryRead(IlffContainer container, int meshIndex, out MefCollisionMesh mesh, CollisionLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentOutOfRangeException.ThrowIfNegative(meshIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(meshIndex, MeshLevels);
        mesh = null;
        if (!container.TryFindChunk(MefTags.CollisionMesh, out IlffChunk chunk) || chunk.Payload.Length == 0)
        {
            return false;
        }

        // Without a layout the default strides apply, so faces are four words each and carry no
        // fifth word; a layout whose face stride is at least 10 adds it.
        CollisionLayout resolved = layout ?? new CollisionLayout(FaceStride, VertexStride, MaterialStride, SphereStride, MaterialPortalOffset, MaterialGlobalOffset);
        ReadOnlySpan<byte> header = chunk.Payload.Span;
        // Both level headers must fit even when only level 0 is read, so a 32-byte chunk is
        // rejected rather than sliced short.
        if (header.Length < HeaderSize)
        {
            throw new PackFormatException($"The '{MefTags.CollisionMesh}' chunk is {header.Length} bytes, too short for its {HeaderSize}-byte mesh-level headers.");
        }

        // Level 1's header starts at byte 32; meshIndex is already range-checked, so this slice
        // stays inside the 64-byte minimum.
        ReadOnlySpan<byte> levelHeader = header.Slice(meshIndex * MeshHeaderSize, MeshHeaderSize);
        int faces = BinaryPrimitives.ReadInt32LittleEndian(levelHeader);
        int vertices = BinaryPrimitives.ReadInt32LittleEndian(levelHeader[4..]);
        int materials = BinaryPrimitives.ReadInt32LittleEndian(levelHeader[8..]);
        int spheres = BinaryPrimitives.ReadInt32LittleEndian(levelHeader[12..]);
        // A level with neither faces nor vertices counts as absent and returns false, though its
        // material and sphere counts are never checked.
        if (faces == 0 && vertices == 0)
        {
            return false;
        }

        // Each table is the meshIndex-th chunk of its tag, so level 1 needs a level 0 chunk before
        // it even when level 0 counts no records of that tag.
        ReadOnlySpan<byte> faceRange = Payload(container, MefTags.CollisionFaces, meshIndex, faces, resolved.FaceStride);
        // Vertices may hold more records than the header counts; every whole record is decoded, so
        // vertexCount comes from the chunk length, not the header.
        ReadOnlySpan<byte> vertexRange = Payload(container, MefTags.CollisionVertices, meshIndex, vertices, resolved.VertexStride, allowAdditionalRecords: true);
        // ValidatePayload already requires a whole number of records here, so this only fires if
        // that rule changes.
        if (vertexRange.Length % resolved.VertexStride != 0)
        {
            throw new PackFormatException($"The level {meshIndex} '{MefTags.CollisionVertices}' chunk is {vertexRange.Length} bytes, " +
                $"not a whole number of {resolved.VertexStride}-byte records.");
        }

        ReadOnlySpan<byte> sphereTable = Payload(container, MefTags.CollisionSpheres, meshIndex, spheres, resolved.SphereStride);
        ReadOnlySpan<byte> materialTable = Payload(container, MefTags.CollisionMaterials, meshIndex, materials, resolved.MaterialStride);

        // For example, a 160-byte vertex chunk at a 16-byte stride decodes 10 vertices even if the
        // header counts 8.
        int vertexCount = vertexRange.Length / resolved.VertexStride;
        // Three parallel arrays indexed by material row: a portal flag, the raw global word and
        // the raw portal word.
        bool[] materialPortal = new bool[materials];
        int[] materialGlobal = new int[materials];
        int[] materialPortalRaw = new int[materials];
        for (int row = 0; row < materials; row++)
        {
            // Portal and global words are unsigned 16-bit, so 0xFFFF reads as 65535 and matches
            // the NotAPortal and fallback sentinels.
            int portal = BinaryPrimitives.ReadUInt16LittleEndian(materialTable.Slice((row * resolved.MaterialStride) + resolved.MaterialPortalOffset, sizeof(ushort)));
            materialPortalRaw[row] = portal;
            materialPortal[row] = portal != NotAPortal;
            materialGlobal[row] = BinaryPrimitives.ReadUInt16LittleEndian(materialTable.Slice((row * resolved.MaterialStride) + resolved.MaterialGlobalOffset, sizeof(ushort)));
        }

        Vector3f[] authoredVertices = new Vector3f[vertexCount];
        int[] vertexBones = new int[vertexCount];
        for (int index = 0; index < vertexCount; index++)
        {
            ReadOnlySpan<byte> vertex = vertexRange.Slice(index * resolved.VertexStride, resolved.VertexStride);
            authoredVertices[index] = new(BinaryPrimitives.ReadSingleLittleEndian(vertex), BinaryPrimitives.ReadSingleLittleEndian(vertex[4..]), BinaryPrimitives.ReadSingleLittleEndian(vertex[8..]));

            // The bone word at +0x0C is kept as stored.
            vertexBones[index] = BinaryPrimitives.ReadInt32LittleEndian(vertex[12..]);
        }

        // Face words are stored as read; nothing here checks them against vertexCount or the
        // material count.
        MefCollisionFace[] faceArray = new MefCollisionFace[faces];
        for (int index = 0; index < faces; index++)
        {
            ReadOnlySpan<byte> face = faceRange.Slice(index * resolved.FaceStride, resolved.FaceStride);
            faceArray[index] = new(BinaryPrimitives.ReadUInt16LittleEndian(face),
                BinaryPrimitives.ReadUInt16LittleEndian(face[2..]),
                BinaryPrimitives.ReadUInt16LittleEndian(face[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(face[6..]),
                resolved.FaceStride >= 10
                    ? BinaryPrimitives.ReadUInt16LittleEndian(face[8..])
                    : 0xFFFF);
        }

        MefCollisionSphere[] sphereArray = new MefCollisionSphere[spheres];
        for (int index = 0; index < spheres; index++)
        {
            ReadOnlySpan<byte> sphere = sphereTable.Slice(index * resolved.SphereStride, resolved.SphereStride);
            sphereArray[index] = new(
                new(BinaryPrimitives.ReadSingleLittleEndian(sphere), BinaryPrimitives.ReadSingleLittleEndian(sphere[4..]), BinaryPrimitives.ReadSingleLittleEndian(sphere[8..])),
                BinaryPrimitives.ReadSingleLittleEndian(sphere[12..]),
                BinaryPrimitives.ReadInt32LittleEndian(sphere[16..]),
                BinaryPrimitives.ReadInt32LittleEndian(sphere[20..]));
        }

        // The arrays are handed over without copies, so WithVertices can share the face and
        // material arrays between meshes.
        mesh = new(faceArray, authoredVertices, vertexBones, sphereArray, materialPortal, materialGlobal, materialPortalRaw);

        return true;
    }

    private static ReadOnlySpan<byte> Payload(IlffContainer container, FourCc tag, int meshIndex, int count, int stride, bool allowAdditionalRecords = false)
    {
        // A zero count needs no chunk, so a level may omit a tag it does not use.
        if (count == 0)
        {
            return default;
        }

        // A mesh level's payload chunks are ordered by mesh level, so the level's counted ranges
        // are the level-th chunk of a repeated tag.
        int ordinal = 0;
        foreach (IlffChunk candidate in container.Chunks)
        {
            if (candidate.Id != tag)
            {
                continue;
            }

            // The ordinal counts only chunks with this tag, so other tags between them do not
            // shift a level's match.
            if (ordinal++ == meshIndex)
            {
                return ValidatePayload(candidate, tag, meshIndex, count, stride, allowAdditionalRecords);
            }
        }

        // A missing chunk for a nonzero count is a format error, not a false return, so callers
        // see which table is short.
        throw new PackFormatException($"The collision mesh level {meshIndex} declares {count} '{tag}' records but that level's chunk is missing.");
    }

    /// <summary>
    ///     Checks that a chunk holds exactly <paramref name="count"/> records, or, with
    ///     <paramref name="allowAdditionalRecords" />, at least that many whole records.
    /// </summary>
    private static ReadOnlySpan<byte> ValidatePayload(IlffChunk chunk, FourCc tag, int meshIndex, int count, int stride, bool allowAdditionalRecords)
    {
        ReadOnlySpan<byte> payload = chunk.Payload.Span;
        // The product is taken in long so that a large or negative count cannot wrap around and
        // match a short payload.
        long expected = (long)count * stride;
        if (allowAdditionalRecords
            ? payload.Length >= expected && payload.Length % stride == 0
            : payload.Length == expected)
        {
            return payload;
        }

        throw allowAdditionalRecords
            ? new PackFormatException($"The level {meshIndex} '{tag}' chunk is {payload.Length} bytes; it must contain at least {count} records at a {stride}-byte stride and end on a record boundary.")
            : new PackFormatException($"The level {meshIndex} '{tag}' chunk is {payload.Length} bytes but {count} records at a {stride}-byte stride need {expected}.");
    }
}
