/*
 * Drives GraphicsDevice over an offscreen 32×16 VulkanRhi and checks single pixels of the captured
 * frame. Each test builds its own RHI and device, uploads a 2×2 white texture, draws, calls
 * SwapBuffers, and then reads the frame back with CaptureFrame. The result is a Bgra32 array
 * indexed row by row as y * Width + x. The 2D tests set a pixel-space projection and draw quads.
 * The deferred test builds a mesh and runs scene capture, a geometry pass and the resolve before
 * each present.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Rhi;
using FentaTec.Tests.Vulkan;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// The renderer on the Vulkan backend with the library's modules: the 2D path, and a deferred
/// frame (geometry buffer, sky, lighting, the post chain and the resolve) run end to end.
/// </summary>
[Collection(VulkanCollection.Name)]
public class GraphicsDeviceVulkanTests
{
    [Fact]
    public void A_sprite_lands_in_the_frame_tinted_by_its_vertex_colour()
    {
        const int Width = 32, Height = 16;
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        // captureFrames: true is passed so that CaptureFrame has the presented frame to read back
        // after SwapBuffers.
        using var device = new GraphicsDevice(rhi.Device, new DisplayMode(Width, Height, 32, 60), captureFrames: true);

        var white = new Bgra32(255, 255, 255, 255);
        // White texels leave the vertex colour as the only source of the sprite's tint, which the
        // asserts below rely on.
        TextureHandle texture = device.CreateTexture(new TextureDescription(2, 2), [white, white, white, white]);
        device.Clear(new Bgra32(0, 0, 0, 255));
        device.Set2DProjection(Width, Height);
        // The left half of the frame, tinted red (B, G, R, A).
        var red = new Bgra32(0, 0, 255, 255);
        // Indices 0,1,2 and 2,1,3 split the four corners into two triangles that cover x 0 to 16
        // over the full height.
        Vertex2D[] quad =
        [
            new(0, 0, 0, 0, red), new(Width / 2f, 0, 1, 0, red),
            new(0, Height, 0, 1, red), new(Width / 2f, Height, 1, 1, red),
        ];
        device.DrawTriangles2D(quad, [0, 1, 2, 2, 1, 3], texture, BlendMode.Opaque);
        device.SwapBuffers();
        // The frame just presented, as the capture kept it.
        var frame = new Bgra32[Width * Height];
        device.CaptureFrame(Width, Height, frame);

        // Row 8 at x = 4 gives index 8 * 32 + 4 = 260, inside the red half; x = 28 lies in the
        // right half, which keeps the black clear colour.
        Bgra32 left = frame[(Height / 2) * Width + 4];
        Bgra32 right = frame[(Height / 2) * Width + Width - 4];
        Assert.Equal((255, 0, 0), (left.R, left.G, left.B));
        Assert.Equal((0, 0, 0), (right.R, right.G, right.B));
    }

    [Fact]
    public void A_blurred_backdrop_keeps_the_colour_of_the_frame_behind_it()
    {
        const int Width = 32, Height = 16;
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        using var device = new GraphicsDevice(rhi.Device, new DisplayMode(Width, Height, 32, 60), captureFrames: true);

        // A green frame, blurred, then its sharpest level drawn over the whole frame as a glass pane draws it.
        var white = new Bgra32(255, 255, 255, 255);
        TextureHandle texture = device.CreateTexture(new TextureDescription(2, 2), [white, white, white, white]);
        device.Set2DProjection(Width, Height);
        Vertex2D[] Quad(Bgra32 tint) =>
        [
            new(0, 0, 0, 0, tint), new(Width, 0, 1, 0, tint),
            new(0, Height, 0, 1, tint), new(Width, Height, 1, 1, tint),
        ];
        // The whole frame is one uniform green, so any blur of it stays green and the centre pixel
        // can be compared exactly.
        device.DrawTriangles2D(Quad(new Bgra32(0, 255, 0, 255)), [0, 1, 2, 2, 1, 3], texture, BlendMode.Opaque);
        TextureHandle level = device.BlurFrameForBackdrop().Levels[0].Texture;
        // A white tint passes the blurred level's texels through unchanged.
        device.DrawTriangles2D(Quad(white), [0, 1, 2, 2, 1, 3], level, BlendMode.Opaque);
        device.SwapBuffers();
        var frame = new Bgra32[Width * Height];
        device.CaptureFrame(Width, Height, frame);

        Bgra32 centre = frame[(Height / 2) * Width + Width / 2];
        Assert.Equal((0, 255, 0), (centre.R, centre.G, centre.B));
    }

    [Fact]
    public void A_deferred_frame_shows_a_lit_quad_against_the_sky()
    {
        const int Width = 32, Height = 16;
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        using var device = new GraphicsDevice(rhi.Device, new DisplayMode(Width, Height, 32, 60), captureFrames: true);
        var white = new Bgra32(255, 255, 255, 255);
        TextureHandle texture = device.CreateTexture(new TextureDescription(2, 2), [white, white, white, white]);
        // Four vertices: position, normal (towards the camera), uv, lightmap uv, colour, packed normal.
        float[] v = new float[4 * 12];
        float[][] corners = [[-1, -1], [1, -1], [-1, 1], [1, 1]];
        for (int i = 0; i < 4; i++)
        {
            v[i * 12 + 0] = corners[i][0]; v[i * 12 + 1] = corners[i][1]; v[i * 12 + 2] = 0;
            v[i * 12 + 5] = -1;
            // Maps the corners from -1..1 to uv 0..1, so corner (-1, 1) gets uv (0, 1).
            v[i * 12 + 6] = (corners[i][0] + 1) / 2; v[i * 12 + 7] = (corners[i][1] + 1) / 2;
            // The colour and packed normal are 32-bit patterns stored through UInt32BitsToSingle,
            // so their bits survive unchanged in the float array.
            v[i * 12 + 10] = BitConverter.UInt32BitsToSingle(0xFFFFFFFF);
            v[i * 12 + 11] = BitConverter.UInt32BitsToSingle(0xFF8080FF);
        }
        // MemoryMarshal.Cast reinterprets the 48 floats as Vertex3D values without copying, so the
        // float layout above must match Vertex3D's fields.
        var vertices = MemoryMarshal.Cast<float, Vertex3D>(v);
        MeshHandle mesh = device.CreateMesh(vertices, [0, 1, 2, 2, 1, 3]);
        // Only the capture taken after the third frame is checked.
        for (int frame = 0; frame < 3; frame++)
        {
            device.Clear(new Bgra32(0, 0, 0, 255));
            // The test fails here if a deferred scene target cannot be started.
            Assert.True(device.BeginSceneCapture(new SceneTargetDescription(Width, Height, Deferred: true)));
            device.SetLighting(new SceneLighting(LightingModel.Hybrid, new Vector3f(0, 0, 1), new Vector3f(1, 1, 1), new Vector3f(0.5f, 0.5f, 0.5f)));
            device.SetProjection(Matrix4f.CreatePerspective(1.0f, 2f, 1000f, 0.1f));
            device.BeginPass(ScenePass.Geometry);
            // The quad is moved 5 units along z and draws 6 indices from offset 0, with no second
            // texture.
            device.DrawMesh(mesh, 0, 6, Matrix4f.CreateTranslation(0, 0, 5), texture, TextureHandle.None, BlendMode.Opaque);
            device.EndPass();
            device.EndSceneCapture();
            device.ResolveScene(PostProcessSettings.Identity);
            device.SwapBuffers();
        }
        var pixels = new Bgra32[Width * Height];
        device.CaptureFrame(Width, Height, pixels);
        Bgra32 centre = pixels[(Height / 2) * Width + Width / 2];
        Bgra32 corner = pixels[0];
        // The quad covers the centre and the sky covers the corner, so the two must differ; a
        // black corner would mean the sky never drew over the clear colour.
        Assert.NotEqual((centre.R, centre.G, centre.B), (corner.R, corner.G, corner.B));
        Assert.NotEqual((0, 0, 0), (corner.R, corner.G, corner.B));
    }
}
