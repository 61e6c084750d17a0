using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A terrain chunk's mesh built from its command block, as the terrain renderer, its batcher and the
/// shadow caster read it: one run of vertices per pass, each pass's indices into its own run.
/// </summary>
public sealed class TerrainChunkMeshTests
{
    /// <summary>A packed vertex at lattice steps (x, y, z), its morph source itself.</summary>
    private static uint Vertex(int x, int y, int z, int self) =>
        (uint)(x + 24) << 26 | (uint)(y + 24) << 20 | (uint)(z + 24) << 14 | (uint)self;

    private static TerrainCommandBlock OneTriangle()
    {
        var triangles = BitConverter.GetBytes(0u | 1u << 8 | 2u << 16);
        var vertices = new List<byte>();
        vertices.AddRange(BitConverter.GetBytes(Vertex(0, 0, 0, 0)));
        vertices.AddRange(BitConverter.GetBytes(Vertex(8, 0, 0, 1)));
        vertices.AddRange(BitConverter.GetBytes(Vertex(0, 8, 0, 2)));
        return new TerrainCommandBlock(1, 3, 0, triangles, vertices.ToArray());
    }

    private static TerrainSurface OneMaterial() => TerrainSurface.Bare(Terrain());

    private static TerrainData Terrain()
    {
        // Material 0, the base, draws tile map 0 at scale 2 in every band and has no detail.
        var bands = Enumerable.Repeat(new TerrainMaterialBand(1, 0, 0, 2f, 0, 0f, 0), TerrainMaterial.BandCount).ToArray();
        return new TerrainData(
            TerrainOctree.Read(new byte[2 * TerrainNode.Stride]),
            TerrainCommands.Read(Array.Empty<byte>()),
            TerrainVisibility.Read(new byte[TerrainGridTable.TableSize]),
            null!, null!, null!,
            new Dictionary<int, TerrainMaterial> { [0] = new TerrainMaterial(0, 0, bands) },
            new Dictionary<int, TerrainTileMap>(),
            []);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Each_pass_has_its_own_run_of_the_chunks_vertices_and_the_light_pass_comes_last(bool lit)
    {
        var chunk = new TerrainChunk(Vector3d.Zero, 20, 0, 0);
        var lights = lit ? new TerrainLightBinding(5, 0, 0, 1d / 1024, 0) : default;

        TerrainChunkGeometry? geometry = TerrainChunkMesh.Build(in chunk, OneTriangle(), OneMaterial(), 1f, default, lights: lights);

        Assert.NotNull(geometry);
        TerrainChunkLayer layer = Assert.Single(geometry.Layers);
        Assert.True(layer.IsBase);
        Assert.Equal((0, 3), (layer.IndexOffset, layer.IndexCount));
        Assert.Equal(3, geometry.VerticesPerPass);
        // Lattice step 8 at depth 20 is 8 * 2^7 / 3 units from the chunk's centre.
        Assert.Equal(8 * 128 / 3f, geometry.Vertices[1].Position.X, 3);
        Assert.Null(geometry.Coarse);
        if (!lit)
        {
            Assert.Null(geometry.Light);
            Assert.Equal(3, geometry.Vertices.Length);
            return;
        }

        TerrainChunkLightLayer light = Assert.IsType<TerrainChunkLightLayer>(geometry.Light);
        Assert.Equal((5, 3, 3), (light.Page, light.IndexOffset, light.IndexCount));
        Assert.Equal(6, geometry.Vertices.Length);
        Assert.Equal(new ushort[] { 3, 4, 5 }, geometry.Indices[3..6]);
        // The light run carries the page's projection of each vertex.
        Assert.Equal(8 * 128 / 3f / 1024, geometry.Vertices[4].DiffuseU, 5);
    }

    [Fact]
    public void A_smoothed_depth_splits_each_triangle_and_keeps_the_unsplit_ones_as_the_coarse_mesh()
    {
        // Depth 16 is drawn smoothed; two subdivisions split the triangle in four, sharing the
        // three edge midpoints.
        var chunk = new TerrainChunk(Vector3d.Zero, 16, 0, 0);
        TerrainSurface surface = OneMaterial();
        var smooth = new TerrainSmoothing(surface.Terrain, 2, 0, 100);

        TerrainChunkGeometry? geometry = TerrainChunkMesh.Build(in chunk, OneTriangle(), surface, 1f, default, smooth: smooth);

        Assert.NotNull(geometry);
        Assert.Equal(12, Assert.Single(geometry.Layers).IndexCount);
        Assert.Equal(6, geometry.VerticesPerPass);
        Assert.Equal(new ushort[] { 0, 1, 2 }, geometry.Coarse);
        Assert.Equal(3, geometry.CoarseVertexCount);
    }

    /// <summary>The chunks the renderer builds meshes for are the ones the octree walk collects.</summary>
    [Fact]
    public void A_leaf_within_the_view_distance_above_the_deepest_level_is_collected()
    {
        // Records 1 to 7 each hold one child in slot 0, the next record; record 8 is a leaf at level 7.
        var records = new byte[9 * TerrainNode.Stride];
        for (int node = 1; node < 8; node++)
        {
            BitConverter.TryWriteBytes(records.AsSpan(node * TerrainNode.Stride), (ushort)(node + 1));
            records[node * TerrainNode.Stride + 24] = 1;
        }
        // The eye sits at the leaf's centre, in the low octant at every level.
        double centre = -((1 << 30) - (1 << 23));
        var camera = new Camera3D(new Vector3d(centre, centre, centre), Camera3D.LookRotation(0f, 0f));
        var view = new TerrainView(camera, 1f, 1f, TerrainView.DefaultViewDistance, long.MinValue) { Panoramic = true };
        var chunks = new List<TerrainChunk>();

        TerrainTraversal.Collect(TerrainOctree.Read(records), in view, chunks, []);

        Assert.Equal(TerrainTraversal.MinimumExponent, Assert.Single(chunks).LodExponent);
    }
}
