using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Presentation.Igi2.World;

namespace FentaTec.Tests.PresentationIgi2;

/// <summary>A water sheet's mesh built for one view, as the water presenter builds it every frame.</summary>
public sealed class Igi2WaterTessellationTests
{
    /// <summary>A still sheet ten metres across each way from its centre, four squares a side.</summary>
    private static Igi2WaterSheet Sheet(float alpha = 0.5f, float absorption = 0f) => new(
        TaskId: 1,
        Centre: new Vector3d(0, 0, 0),
        Radius: 10 * 4096,
        Detail: 4,
        Alpha: alpha,
        FadeOut: 0f,
        UvScale: 1f,
        Colour: Vector3f.One,
        EnvmapIndices: [],
        Texture: string.Empty,
        Envmap: string.Empty,
        Waves: [],
        AbsorptionLength: absorption);

    private static Igi2WaterTessellation Build(Igi2WaterSheet sheet, float pitch, Func<double, double, double?>? ground = null)
    {
        var tessellation = new Igi2WaterTessellation();
        // Five metres over the centre, in record units.
        var eye = new Vector3f(0f, 0f, 5f * 4096f);
        tessellation.Build(in sheet, Igi2WaterWaveField.For(sheet), 0d, eye,
            Camera3D.LookRotation(0f, pitch), Matrix4f.CreatePerspective(MathF.PI / 2f, 1f, 0.1f, 1000f), ground);
        return tessellation;
    }

    [Fact]
    public void ASheetSeenFromAboveIsSplitUnderTheEyeAndPlacedInMetresWithinIt()
    {
        var built = Build(Sheet(), -MathF.PI / 2f);

        // The starting grid is 5 x 5 corners; the squares close under the eye are split further.
        Assert.True(built.VertexCount > 25, $"{built.VertexCount} vertices");
        Assert.True(built.IndexCount > 0 && built.IndexCount % 3 == 0);
        Assert.True(built.IndexCount <= Igi2WaterTessellation.MaximumIndices);
        foreach (var vertex in built.Vertices)
        {
            Assert.InRange(vertex.Position.X, -10f, 10f);
            Assert.InRange(vertex.Position.Y, -10f, 10f);
            Assert.Equal(0f, vertex.Position.Z);
            Assert.Equal(Vector3f.UnitZ, vertex.Normal);
        }
        foreach (var index in built.Indices)
        {
            Assert.InRange(index, 0, built.VertexCount - 1);
        }
    }

    [Fact]
    public void ASheetBehindTheEyeBuildsNoTriangles()
    {
        // Looking straight up from above the water, the whole sheet lies behind the view.
        var built = Build(Sheet(), MathF.PI / 2f);

        Assert.Equal(0, built.IndexCount);
    }

    [Theory]
    [InlineData(false, 127)]
    [InlineData(true, 0)]
    public void TheSheetsAlphaThinsWhereTheGroundLiesCloseBelow(bool groundAtSurface, int alpha)
    {
        // A ground level with the surface is wholly shallow; with no ground the sheet keeps its alpha.
        var built = Build(Sheet(alpha: 0.5f, absorption: 1f), -MathF.PI / 2f,
            groundAtSurface ? (_, _) => 0d : (_, _) => null);

        Assert.All(built.Vertices.ToArray(), vertex => Assert.Equal(alpha, vertex.Colour.A));
    }
}
