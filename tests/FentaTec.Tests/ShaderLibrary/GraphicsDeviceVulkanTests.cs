using FentaTec.Core.Graphics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Rhi;
using FentaTec.Tests.Vulkan;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// The renderer's default 2D path on the Vulkan backend: the library's Sprite module drawing a
/// textured, tinted quad into the frame.
/// </summary>
[Collection(VulkanCollection.Name)]
public class GraphicsDeviceVulkanTests
{
    [Fact]
    public void A_sprite_lands_in_the_frame_tinted_by_its_vertex_colour()
    {
        const int Width = 32, Height = 16;
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        using var device = new GraphicsDevice(rhi.Device, new DisplayMode(Width, Height, 32, 60), captureFrames: true);

        var white = new Bgra32(255, 255, 255, 255);
        TextureHandle texture = device.CreateTexture(new TextureDescription(2, 2), [white, white, white, white]);
        device.Clear(new Bgra32(0, 0, 0, 255));
        device.Set2DProjection(Width, Height);
        // The left half of the frame, tinted red (B, G, R, A).
        var red = new Bgra32(0, 0, 255, 255);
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

        Bgra32 left = frame[(Height / 2) * Width + 4];
        Bgra32 right = frame[(Height / 2) * Width + Width - 4];
        Assert.Equal((255, 0, 0), (left.R, left.G, left.B));
        Assert.Equal((0, 0, 0), (right.R, right.G, right.B));
    }
}
