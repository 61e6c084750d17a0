/*
 * Each test brings up its own offscreen Vulkan device and drives it through the backend-neutral
 * device, encoder and readback interfaces, checking results by copying into a host-readable buffer
 * and waiting on the readback. The checks cover a cleared frame target, a staged upload into
 * device-local memory, a two-layer texture copy, strict begin/end alternation of frames and that a
 * finished encoder refuses further commands. A second class runs the physical-device selector with
 * an environment variable that withdraws optional extensions. Both classes share one collection
 * with parallelization disabled, so tests that touch the device or the process-wide environment
 * run one at a time.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan;
using FentaTec.Rendering.Vulkan.Rhi;

namespace FentaTec.Tests.Vulkan;

/// <summary>
/// The Vulkan backend brought up headless, as <see cref="VulkanRhi.CreateOffscreen"/> does for a
/// program without a window, on whatever device the machine has (Mesa's lavapipe on CI).
/// </summary>
[Collection(VulkanCollection.Name)]
public class VulkanOffscreenTests
{
    private const int Width = 16;
    private const int Height = 8;
    /// <summary>
    /// The readback row pitch is wider than a 16-texel row of 64 bytes, so each row holds 64 bytes
    /// of texels followed by 192 unused bytes.
    /// </summary>
    private const int RowBytes = 256;

    [Fact]
    public void A_cleared_frame_target_reads_back_as_the_clear_colour()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;
        using IRhiBuffer readback = device.CreateBuffer(new RhiBufferDescriptor(
            RowBytes * Height, RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, "readback"));

        // The frame target exists only between BeginFrame and EndFrame, so the clear and the copy
        // are recorded inside that span.
        Assert.True(device.BeginFrame(out RhiFrame frame));
        using (IRhiCommandEncoder encoder = device.CreateCommandEncoder("clear"))
        {
            var clear = new RhiColorAttachment(frame.Target, RhiLoadOp.Clear, RhiStoreOp.Store, new RhiClearColor(1f, 0.5f, 0.25f, 1f));
            using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor([clear], Label: "clear")))
            {
                // The pass records no draws: its Clear load op alone fills the target, and Store
                // keeps the result for the copy that follows.
                pass.EndPass();
            }

            // Recorded in the same encoder after the pass, the copy reads the cleared target,
            // writing each row at a 256-byte stride.
            encoder.CopyTextureToBuffer(new RhiTextureRegion(frame.Target.Texture), new RhiBufferTextureCopy(readback, 0, RowBytes),
                new RhiExtent3D(Width, Height));
            IRhiCommandBuffer commands = encoder.Finish();
            device.Submit([commands]);
        }
        Assert.True(device.EndFrame(in frame));

        using IRhiReadback read = device.ReadBuffer(readback);
        // A readback that does not complete within 30 seconds returns false and fails the test.
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
        ReadOnlySpan<byte> bytes = read.GetData();
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // 0.5 and 0.25 land on 128 and 64 after unorm rounding; a driver may round either way.
                ReadOnlySpan<byte> texel = bytes.Slice(y * RowBytes + x * 4, 4);
                Assert.Equal(255, texel[0]);
                Assert.InRange(texel[1], 127, 128);
                Assert.InRange(texel[2], 63, 64);
                Assert.Equal(255, texel[3]);
            }
        }
    }

    [Fact]
    public void Data_written_to_a_device_local_buffer_is_uploaded_before_the_copy_that_reads_it()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;
        byte[] data = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
        // Storage without host access lands in device-local memory, so the write goes through the
        // staged upload rather than a mapping.
        using IRhiBuffer source = device.CreateBuffer(new RhiBufferDescriptor(1024, RhiBufferUsage.Storage | RhiBufferUsage.CopySource | RhiBufferUsage.CopyDestination));
        using IRhiBuffer readback = device.CreateBuffer(new RhiBufferDescriptor(1024, RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead));

        // The write is issued before the copy is encoded and submitted; the copy must still see
        // all 1024 bytes.
        device.WriteBuffer(source, 0, data);
        using (IRhiCommandEncoder encoder = device.CreateCommandEncoder("copy"))
        {
            encoder.CopyBufferToBuffer(source, 0, readback, 0, 1024);
            device.Submit([encoder.Finish()]);
        }

        using IRhiReadback read = device.ReadBuffer(readback);
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(data, read.GetData().ToArray());
    }

    [Fact]
    public void Every_layer_of_an_array_texture_is_copied_in_and_read_back()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;
        var layers = new RhiTextureDescriptor(Width, Height, RhiTextureFormat.Rgba8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopySource | RhiTextureUsage.CopyDestination, DepthOrArrayLayers: 2,
            Dimension: RhiTextureViewDimension.Texture2DArray);
        using IRhiTexture written = device.CreateTexture(layers);
        using IRhiTexture copied = device.CreateTexture(layers);
        using IRhiBuffer readback = device.CreateBuffer(new RhiBufferDescriptor(2 * Width * 4 * Height,
            RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead));
        // Each layer is 16 * 4 * 8 = 512 bytes, so i / 512 is the layer index: layer 0 holds
        // values 0 to 6 and layer 1 values 100 to 106, and a swapped or repeated layer fails the
        // comparison.
        byte[] data = Enumerable.Range(0, 2 * Width * 4 * Height).Select(i => (byte)(i / 512 * 100 + i % 7)).ToArray();

        // Rows are tightly packed at 64 bytes, and the extent's depth of 2 covers both layers in
        // one write.
        device.WriteTexture(new RhiTextureRegion(written), data, Width * 4, new RhiExtent3D(Width, Height, 2));
        using (IRhiCommandEncoder encoder = device.CreateCommandEncoder("layers"))
        {
            // Both copies go into one encoder, and the buffer copy must read the second texture
            // after the layer copy into it.
            encoder.CopyTextureToTexture(new RhiTextureRegion(written), new RhiTextureRegion(copied), new RhiExtent3D(Width, Height, 2));
            encoder.CopyTextureToBuffer(new RhiTextureRegion(copied), new RhiBufferTextureCopy(readback, 0, Width * 4),
                new RhiExtent3D(Width, Height, 2));
            device.Submit([encoder.Finish()]);
        }

        using IRhiReadback read = device.ReadBuffer(readback);
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(data, read.GetData().ToArray());
    }

    [Fact]
    public void Frames_must_alternate_begin_and_end()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;

        // Ending a frame that was never begun throws.
        Assert.Throws<GraphicsDeviceException>(() => device.EndFrame(default));
        Assert.True(device.BeginFrame(out RhiFrame frame));
        // Beginning again while a frame is open throws.
        Assert.Throws<GraphicsDeviceException>(() => device.BeginFrame(out _));
        Assert.True(device.EndFrame(in frame));
        // Each frame in flight has its own target.
        Assert.True(device.BeginFrame(out RhiFrame next));
        Assert.NotSame(frame.Target, next.Target);
        Assert.True(device.EndFrame(in next));
    }

    [Fact]
    public void A_finished_encoder_records_nothing_more()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;
        using IRhiBuffer buffer = device.CreateBuffer(new RhiBufferDescriptor(256, RhiBufferUsage.CopyDestination));
        using IRhiCommandEncoder encoder = device.CreateCommandEncoder("once");

        // Finishing the encoder closes it; the buffer it returns is submitted empty.
        device.Submit([encoder.Finish()]);

        Assert.Throws<GraphicsDeviceException>(() => encoder.ClearBuffer(buffer));
        // Waits for the device to go idle before the using declarations dispose the encoder and
        // the buffer.
        device.WaitIdle();
    }
}

/// <summary>
/// The device selector, with and without the optional extensions withdrawn.
/// </summary>
[Collection(VulkanCollection.Name)]
public class VulkanDeviceSelectionTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("optional")]
    public void Selection_keeps_the_floor_and_withdraws_only_what_is_asked(string? disable)
    {
        // The previous value is saved and restored in the finally block so the variable's change
        // does not outlive this test.
        string? before = Environment.GetEnvironmentVariable(PhysicalDeviceSelector.DisableEnvironmentVariable);
        // A null value removes the variable, giving the selector its default set of extensions.
        Environment.SetEnvironmentVariable(PhysicalDeviceSelector.DisableEnvironmentVariable, disable);
        try
        {
            using VulkanInstance instance = new(new Headless(), enableValidation: false, NullLogger.Instance);
            PhysicalDeviceSelection selection = new PhysicalDeviceSelector(instance, NullLogger.Instance).Select();

            // The swapchain extension is required whether or not optional extensions are
            // withdrawn.
            Assert.Contains("VK_KHR_swapchain", selection.DeviceExtensions);
            // Without a surface one family draws and "presents".
            Assert.True(selection.Queues.GraphicsAndPresentUnified);
            // Exactly one queue is requested from the graphics family.
            Assert.Equal(1u, selection.Queues.QueueCounts[selection.Queues.Graphics.Family]);
            if (disable == "optional")
            {
                // With "optional" set, the swapchain extension is the only device extension left.
                Assert.Equal(["VK_KHR_swapchain"], selection.DeviceExtensions);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(PhysicalDeviceSelector.DisableEnvironmentVariable, before);
        }
    }

    /// <summary>
    /// Asks for the surface instance extension but returns a default surface handle, so selection
    /// runs without a real surface.
    /// </summary>
    private sealed class Headless : IVulkanSurfaceProvider
    {
        public IReadOnlyList<string> GetRequiredInstanceExtensions() => ["VK_KHR_surface"];

        public Silk.NET.Vulkan.SurfaceKHR CreateSurface(Silk.NET.Vulkan.Vk vk, Silk.NET.Vulkan.Instance instance,
            Silk.NET.Vulkan.Extensions.KHR.KhrSurface khrSurface) => default;
    }
}

/// <summary>
/// The collection name binds both test classes to one definition, and disabling parallelization
/// keeps them from running alongside each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class VulkanCollection
{
    public const string Name = "Vulkan";
}
