using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Tests.PresentationIgi2;

/// <summary>The terrain presenter's view: the eye and the side planes the tessellation culls against.</summary>
public sealed class Igi2TerrainViewTests
{
    /// <summary>
    /// A camera at (100, 200, 300) looking along +Y with a 90-degree field of view: a point is
    /// outside the view when its offset from the eye dots positive with one of the planes.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 0, false)]
    [InlineData(9, 10, -9, false)]
    [InlineData(20, 10, 0, true)]
    [InlineData(-20, 10, 0, true)]
    [InlineData(0, 10, 20, true)]
    [InlineData(0, -10, 0, true)]
    public void TheViewHoldsWhatLiesWithinTheCamerasFieldOfView(float x, float y, float z, bool outside)
    {
        var camera = new Camera3D(new Vector3d(100, 200, 300), Camera3D.LookRotation(0f, 0f));

        var view = Igi2TerrainView.FromCamera(camera, MathF.PI / 2f, 1f);

        Assert.Equal(camera.Position, view.Eye);
        Assert.Equal(4, view.PlaneNormals.Length);
        var offset = new Vector3f(x, y, z);
        var culled = false;
        foreach (var normal in view.PlaneNormals)
            culled |= Vector3f.Dot(offset, normal) > 0f;
        Assert.Equal(outside, culled);
    }
}
