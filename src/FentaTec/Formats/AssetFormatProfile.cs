/*
 * Describes, per game format, which texture, atlas, sprite, mesh and QVM versions are accepted,
 * plus the fixed layout numbers used to read meshes, collision and attachments. Three ready-made
 * instances are provided. Callers check a header version with the Accepts methods, then look up
 * per-format layouts with the TryGet methods. All lookups are read-only scans over the instance's
 * immutable arrays, so shared instances need no locking.
 */
using System;
using System.Collections.Immutable;

namespace FentaTec.Formats;

/// <summary>
/// Record equality on the ImmutableArray members compares the underlying array references, so two
/// separately built profiles with identical contents are not equal.
/// </summary>
public sealed record AssetFormatProfile
{
    public required ImmutableArray<uint> TextureVersions { get; init; }
    public required ImmutableArray<uint> TextureAtlasVersions { get; init; }
    public required ImmutableArray<uint> SpriteVersions { get; init; }
    public required ImmutableArray<float> MeshVersions { get; init; }
    public required ImmutableArray<int> QvmVersions { get; init; }
    public required int QvmInstructionSet { get; init; }
    public required ImmutableArray<string> TerrainExtensions { get; init; }
    public required ImmutableArray<MeshRenderHeaderLayout> MeshRenderHeaders { get; init; }
    public required CollisionLayout Collision { get; init; }
    public required int AttachmentStride { get; init; }
    public required int AttachmentBoneOffset { get; init; }
    public required int ObjectLightmapDescriptorStride { get; init; }
    public required MeshDrawRecordStorage DrawRecordStorage { get; init; }
    public required ImmutableArray<MeshVertexLayout> MeshVertexLayouts { get; init; }
    /// <summary>
    /// Igi1 sets this to false, Igi2 to true and Permissive to null, so readers must handle all
    /// three states.
    /// </summary>
    public required bool? MeshHeaderCountsBaseVertices { get; init; }

    /// <summary>
    /// Scans in array order and returns the first layout whose Format matches, so a duplicate
    /// format entry is never reached.
    /// </summary>
    public bool TryGetVertexLayout(uint format, out MeshVertexLayout layout)
    {
        foreach (var candidate in MeshVertexLayouts)
            if (candidate.Format == format) { layout = candidate; return true; }
        // On a miss the out value is the default layout, which must not be used.
        layout = default;
        return false;
    }

    /// <summary>
    /// Works like TryGetVertexLayout but over the render header table, with the same first-match
    /// and default-on-miss behaviour.
    /// </summary>
    public bool TryGetRenderHeader(uint format, out MeshRenderHeaderLayout layout)
    {
        foreach (var candidate in MeshRenderHeaders)
        {
            if (candidate.Format == format) { layout = candidate; return true; }
        }
        layout = default;
        return false;
    }

    public static AssetFormatProfile Igi1 { get; } = new()
    {
        TextureVersions = [2, 11],
        TextureAtlasVersions = [7, 9],
        SpriteVersions = [1, 7, 9],
        MeshVersions = [0.1f],
        QvmVersions = [5],
        QvmInstructionSet = 8,
        TerrainExtensions = [".bit", ".hmp", ".cmd", ".ctr", ".lmp"],
        MeshRenderHeaders = [
            new MeshRenderHeaderLayout(0, 8, 12, 48),
            new MeshRenderHeaderLayout(1, 8, 20, 56),
            new MeshRenderHeaderLayout(3, 12, 16, 56),
        ],
        Collision = new CollisionLayout(8, 16, 12, 24, 4, 8),
        MeshVertexLayouts = [
            new MeshVertexLayout(0, 32, 12, 24),
            new MeshVertexLayout(1, 40, 12, 24, LightmapUvOffset: 32),
            new MeshVertexLayout(3, 40, 12, 24, LightmapUvOffset: 32),
        ],
        MeshHeaderCountsBaseVertices = false,
        DrawRecordStorage = MeshDrawRecordStorage.InlineIndices, AttachmentStride = 68, AttachmentBoneOffset = 64, ObjectLightmapDescriptorStride = 44,
    };

    /// <summary>
    /// Differs from Igi1 in its version lists, header and collision numbers, draw record storage
    /// and strides. Its empty TerrainExtensions list means no terrain extension is listed.
    /// </summary>
    public static AssetFormatProfile Igi2 { get; } = new()
    {
        TextureVersions = [11],
        TextureAtlasVersions = [7, 9],
        SpriteVersions = [9],
        MeshVersions = [0.16f],
        QvmVersions = [7],
        QvmInstructionSet = 8,
        TerrainExtensions = [],
        MeshRenderHeaders = [
            new MeshRenderHeaderLayout(0, 8, 12, 36),
            new MeshRenderHeaderLayout(1, 8, 20, 40),
            new MeshRenderHeaderLayout(3, 12, 16, 44),
        ],
        Collision = new CollisionLayout(12, 20, 16, 24, 4, 12),
        MeshVertexLayouts = [
            new MeshVertexLayout(0, 32, 12, 24),
            new MeshVertexLayout(1, 40, 12, 24),
            // Diffuse/light/u/v, not an interleaved position.
            new MeshVertexLayout(3, 28, -1, 12, 20),
        ],
        MeshHeaderCountsBaseVertices = true,
        DrawRecordStorage = MeshDrawRecordStorage.FaceGroupTable, AttachmentStride = 72, AttachmentBoneOffset = 68, ObjectLightmapDescriptorStride = 52,
    };

    /// <summary>
    /// Accepts the union of the Igi1 and Igi2 version lists. Every layout, collision value and
    /// stride is copied from Igi1, so an accepted 0.16 mesh is still described by Igi1 layout
    /// numbers.
    /// </summary>
    public static AssetFormatProfile Permissive { get; } = new()
    {
        TextureVersions = [2, 11],
        TextureAtlasVersions = [7, 9],
        SpriteVersions = [1, 7, 9],
        MeshVersions = [0.1f, 0.16f],
        QvmVersions = [5, 7],
        QvmInstructionSet = 8,
        TerrainExtensions = [".bit", ".hmp", ".cmd", ".ctr", ".lmp"],
        MeshRenderHeaders = [
            new MeshRenderHeaderLayout(0, 8, 12, 48),
            new MeshRenderHeaderLayout(1, 8, 20, 56),
            new MeshRenderHeaderLayout(3, 12, 16, 56),
        ],
        Collision = new CollisionLayout(8, 16, 12, 24, 4, 8),
        MeshVertexLayouts = [
            new MeshVertexLayout(0, 32, 12, 24),
            new MeshVertexLayout(1, 40, 12, 24, LightmapUvOffset: 32),
            new MeshVertexLayout(3, 40, 12, 24, LightmapUvOffset: 32),
        ],
        MeshHeaderCountsBaseVertices = null,
        DrawRecordStorage = MeshDrawRecordStorage.InlineIndices, AttachmentStride = 68, AttachmentBoneOffset = 64, ObjectLightmapDescriptorStride = 44,
    };

    /// <summary>
    /// Uses default uint equality through ImmutableArray.Contains. A version missing from the list,
    /// or an empty list, returns false.
    /// </summary>
    public bool AcceptsTexture(uint version) => TextureVersions.Contains(version);
    public bool AcceptsTextureAtlas(uint version) => TextureAtlasVersions.Contains(version);
    public bool AcceptsSprite(uint version) => SpriteVersions.Contains(version);
    /// <summary>
    /// Compares raw IEEE bit patterns instead of using ==. A stored 0.16f therefore matches only
    /// the exact same bits, and a value such as 0.1600001f is rejected. Positive and negative zero
    /// also compare as different.
    /// </summary>
    public bool AcceptsMesh(float version)
    {
        foreach (var candidate in MeshVersions)
            if (BitConverter.SingleToInt32Bits(candidate) == BitConverter.SingleToInt32Bits(version)) return true;
        return false;
    }
    /// <summary>
    /// Returns false for any QVM version not in the list. Permissive accepts both 5 and 7.
    /// </summary>
    public bool AcceptsQvm(int version) => QvmVersions.Contains(version);
}
