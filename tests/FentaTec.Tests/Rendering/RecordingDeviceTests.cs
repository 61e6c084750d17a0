using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Headless;

namespace FentaTec.Tests.Rendering;

/// <summary>
/// Checks what the sprite batch, mesh drawing, shadow cascade fitting and backend choice hand to
/// the recording device. The device keeps every draw it receives, so the tests read back the
/// texture, blend, indices, vertices and render state in force at each call.
/// </summary>
public class RecordingDeviceTests
{
    private static readonly Bgra32 White = new(255, 255, 255, 255);

    [Fact]
    public void SpriteBatchSubmitsOneDrawPerTextureRun()
    {
        var device = new RecordingGraphicsDevice();
        var batch = new SpriteBatch(device);
        var sign = new TextureHandle(7);

        batch.Begin();
        batch.Draw(sign, new RectF(10, 20, 30, 40), RectF.Unit, White);
        // This quad has the same texture and default alpha blend as the draw before it, so it
        // joins that run; the untextured additive fill after it must start a second draw.
        batch.Draw(sign, new RectF(50, 20, 30, 40), new RectF(0, 0, 0.5f, 0.5f), White);
        batch.FillRect(new RectF(0, 0, 100, 8), White, BlendMode.Additive);
        batch.End();

        Assert.Equal(2, batch.DrawCallCount);
        Assert.Equal(3, batch.QuadCount);
        var signs = device.Draws[0];
        Assert.Equal((sign, BlendMode.AlphaBlend, 2), (signs.Texture, signs.Blend, signs.QuadCount));
        // Each quad is two triangles over its own four vertices, so the second quad's indices are
        // offset by four.
        Assert.Equal([0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7], signs.Indices);
        // Vertex 6 is the third corner of the second quad: 50 + 30 = 80 and 20 + 40 = 60, and the
        // far corner of the source rectangle gives 0.5 for both texture coordinates.
        var corner = signs.Vertices[6];
        Assert.Equal((80f, 60f, 0.5f, 0.5f), (corner.X, corner.Y, corner.U, corner.V));
        var bar = device.Draws[1];
        Assert.Equal((TextureHandle.None, BlendMode.Additive, 1), (bar.Texture, bar.Blend, bar.QuadCount));
    }

    [Fact]
    public void MeshDrawRecordsTheRangesWithTheStateInForce()
    {
        var device = new RecordingGraphicsDevice();
        IGraphicsDevice renderer = device;
        var mesh = renderer.CreateMesh(new Vertex3D[4], QuadIndices.Build(2));
        var modelView = Matrix4f.CreateTranslation(0, 0, -5);
        var diffuse = new TextureHandle(3);

        renderer.SetDepthState(DepthState.TestOnly);
        renderer.SetCullMode(CullMode.Clockwise);
        renderer.DrawMeshRanges(mesh, [new MeshDrawRange(0, 6), new MeshDrawRange(6, 6)], in modelView,
            diffuse, TextureHandle.None, BlendMode.Opaque);
        // This state is set after the draw, so the recorded draw must still carry TestOnly.
        renderer.SetDepthState(DepthState.Disabled);

        Assert.Equal(1, device.MeshBatchDrawCount);
        // Two ranges in one call make one batched draw but two recorded draws, each of six
        // indices, which is two triangles.
        Assert.Equal([0, 6], device.MeshDraws.Select(draw => draw.IndexOffset));
        var first = device.MeshDraws[0];
        Assert.Equal((mesh, 2, diffuse, DepthState.TestOnly, CullMode.Clockwise),
            (first.Mesh, first.TriangleCount, first.Diffuse, first.DepthState, first.CullMode));
        Assert.Equal(modelView, first.ModelView);
    }

    [Fact]
    public void SpriteBatchFlushesAFullBufferAndRefusesDrawsOutsideABatch()
    {
        var device = new RecordingGraphicsDevice();
        var batch = new SpriteBatch(device, capacityInQuads: 2);

        Assert.Throws<InvalidOperationException>(() => batch.FillRect(new RectF(0, 0, 1, 1), White));
        batch.Begin();
        for (var i = 0; i < 5; i++)
            batch.FillRect(new RectF(i, 0, 1, 1), White);
        batch.End();

        Assert.Equal([2, 2, 1], device.Draws.Select(draw => draw.QuadCount));
    }

    [Fact]
    public void ShadowCascadesSplitTheRangeFromTheCameraNearPlane()
    {
        var cascades = new ShadowCascade[3];

        int count = ShadowCascades.Fit(Camera3D.Default, new Vector3f(0, 0, -1), new ShadowSettings(CascadeCount: 3), 1f, 1.5f, 0.1f, cascades);

        // Three cascades over 0.1 to 220 at a 0.75 blend end near 19.3, 49.4 and 220.
        Assert.Equal(3, count);
        // The values match three quarters of the logarithmic split plus a quarter of the even
        // split: for the first, 0.75 × 0.1 × 2200^(1/3) ≈ 0.98, plus 0.25 × (0.1 + 219.9 / 3) ≈
        // 18.35, comes to about 19.33. Rounding to two places lets the floats compare exactly.
        Assert.Equal([19.33f, 49.36f, 220f], cascades.Select(cascade => MathF.Round(cascade.SplitDistance, 2)));
    }

    [Theory]
    [InlineData(RendererBackend.Auto, RendererBackend.D3D12, RendererBackend.Vulkan)]
    [InlineData(RendererBackend.D3D12, RendererBackend.D3D12, RendererBackend.Vulkan)]
    [InlineData(RendererBackend.OpenGL, RendererBackend.OpenGL, RendererBackend.OpenGL)]
    public void BackendChoiceResolvesToOneThisMachineRuns(RendererBackend choice, RendererBackend onWindows, RendererBackend elsewhere)
    {
        // Auto and D3D12 resolve to D3D12 under Windows and to Vulkan elsewhere; OpenGL stays
        // OpenGL everywhere.
        Assert.Equal(OperatingSystem.IsWindows() ? onWindows : elsewhere, RendererBackends.Resolve(choice));
    }
}
