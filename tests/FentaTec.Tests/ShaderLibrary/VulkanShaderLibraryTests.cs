/*
 * Runs shader library modules through the Vulkan backend on an offscreen 16 by 8 Rgba8Unorm
 * device. One test builds a pipeline for each manifest variant that is not External and also
 * compiles for OpenGL GLSL 4.50. It gathers thrown exceptions and error-level validation messages
 * from a logger passed to the device. The other test uploads a three-colour picture and draws the
 * DisplayCopy module into the frame target with three vertices. It then copies that target into a
 * readback buffer and checks one texel from each colour region.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan;
using FentaTec.Rendering.Vulkan.Rhi;
using FentaTec.Shaders;
using FentaTec.Tests.Vulkan;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// A library module drawn by the Vulkan backend on the machine's device (lavapipe on CI): the
/// embedded SPIR-V made into a pipeline through the layout its reflection declares.
/// </summary>
[Collection(VulkanCollection.Name)]
public class VulkanShaderLibraryTests
{
    private const int Width = 16;
    private const int Height = 8;
    /// <summary>
    /// Byte pitch of each row in the readback buffer. A 16-texel row of four-byte texels needs only
    /// 64 bytes, so rows are padded to 256 and texel (x, y) sits at y * 256 + x * 4.
    /// </summary>
    private const int RowBytes = 256;

    [Fact]
    public void Every_Vulkan_module_makes_a_pipeline_the_validation_layer_accepts()
    {
        // With the validation layer (Debian's vulkan-validationlayers) a layout that disagrees with
        // the SPIR-V it serves is reported; without it, the driver's own compile still runs.
        var validation = new ValidationErrors();
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm, validation, enableValidation: true);
        var failures = new List<string>();
        foreach (var module in ShaderCatalog.Manifest.Modules)
            foreach (var variant in module.Variants)
            {
                // The ray-query builds (Vulkan alone) need a device that traces rays.
                if (module.Id == ShaderModuleId.External || !variant.Compiles(ShaderTarget.OpenGlGlsl450))
                    continue;
                // Each failure is caught and recorded, so one bad variant does not hide the
                // others; the list is asserted empty only after the loop.
                try
                {
                    // The returned pipeline is not kept; the test cares only whether creation
                    // throws and what the validation layer logs.
                    LibraryPipeline.Create(rhi.Device, module.Id, new ShaderVariant(variant.Name));
                }
                catch (Exception error)
                {
                    failures.Add($"{module.Id}.{variant.Name}: {error.Message}");
                }
            }
        // Waits for the device to finish before the error lists are read.
        rhi.Device.WaitIdle();
        Assert.Empty(failures);
        // Distinct and Take(40) keep the assertion message readable when the same layer report
        // repeats across many variants.
        Assert.True(validation.Errors.Count == 0, string.Join("\n", validation.Errors.Distinct().Take(40)));
    }

    /// <summary>
    /// Logger given to the device that keeps validation errors. Each addition takes a lock on the
    /// list itself, and the list is read only after WaitIdle.
    /// </summary>
    private sealed class ValidationErrors : IFentaTecLogger
    {
        public List<string> Errors { get; } = [];

        /// <summary>
        /// Reports only Error and above as enabled; Log repeats the level check itself, so records
        /// that skip this test are filtered too.
        /// </summary>
        public bool IsEnabled(LogLevel level, string category) => level >= LogLevel.Error;

        /// <summary>
        /// Keeps a record only if it is at least Error and its category is Vulkan.Validation.
        /// Records whose text mentions input consumed at a location are dropped.
        /// </summary>
        public void Log(in LogRecord record)
        {
            // The pipelines are made without the passes' vertex buffers, which the layer notes.
            if (record.Level >= LogLevel.Error && record.Category == "Vulkan.Validation"
                && !record.Message.Contains("consumes input at location", StringComparison.Ordinal))
                lock (Errors)
                    Errors.Add(record.Message);
        }
    }

    [Fact]
    public void DisplayCopy_draws_its_picture_onto_the_frame_target()
    {
        using VulkanRhi rhi = VulkanRhi.CreateOffscreen(Width, Height, RhiTextureFormat.Rgba8Unorm);
        IRhiDevice device = rhi.Device;
        ShaderModuleId id = ShaderModuleId.DisplayCopy;
        // Reflection supplies the binding numbers and entry point names, so neither is written
        // into the test.
        ShaderReflection reflection = ShaderCatalog.GetReflection(id);

        // The picture: its left half red, its right half blue, its top row green.
        using IRhiTexture picture = device.CreateTexture(new RhiTextureDescriptor(Width, Height, RhiTextureFormat.Rgba8Unorm,
            RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination, Label: "picture"));
        // Tightly packed RGBA8 texels: 16 * 8 * 4 = 512 bytes, uploaded below with a row pitch of
        // Width * 4 = 64.
        var texels = new byte[Width * Height * 4];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                // Row 0 is green across its width; below it, x 0..7 is red and x 8..15 is blue,
                // since Width / 2 is 8.
                byte[] colour = y == 0 ? [0, 255, 0, 255] : x < Width / 2 ? [255, 0, 0, 255] : [0, 0, 255, 255];
                colour.CopyTo(texels, (y * Width + x) * 4);
            }
        device.WriteTexture(new RhiTextureRegion(picture), texels.AsSpan(), Width * 4, new RhiExtent3D(Width, Height));

        // Every reflected binding is declared as a fragment-stage sampled texture, but only the
        // one named uPicture gets a resource in the bind group.
        var entries = reflection.Bindings.Select(b => new RhiBindGroupLayoutEntry(b.Binding, RhiBindingType.SampledTexture, RhiShaderStages.Fragment)).ToArray();
        using IRhiBindGroupLayout layout = device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(entries, "copy"));
        using IRhiBindGroup group = device.CreateBindGroup(new RhiBindGroupDescriptor(layout,
            [RhiBindGroupEntry.Of(Assert.Single(reflection.Bindings, b => b.Name == "uPicture").Binding, picture.View)], "copy"));
        using IRhiShaderModule module = device.CreateShaderModule(new RhiShaderModuleDescriptor(id, ShaderVariant.Default, "copy"));
        using IRhiPipelineLayout pipelineLayout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor([layout], 0,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment, "copy"));
        using IRhiRenderPipeline pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(pipelineLayout,
            new RhiShaderStage(module, reflection.EntryPointFor(ShaderStage.Vertex).Name),
            new RhiShaderStage(module, reflection.EntryPointFor(ShaderStage.Fragment).Name),
            [], [new RhiColorTargetState(RhiTextureFormat.Rgba8Unorm)], null,
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList), 1, "copy"));
        using IRhiBuffer readback = device.CreateBuffer(new RhiBufferDescriptor(RowBytes * Height,
            RhiBufferUsage.CopyDestination | RhiBufferUsage.MapRead, "readback"));

        // The frame's Target is both drawn into and copied from; the frame is closed by EndFrame
        // after the submit.
        Assert.True(device.BeginFrame(out RhiFrame frame));
        using (IRhiCommandEncoder encoder = device.CreateCommandEncoder("copy"))
        {
            // Clearing to transparent means a texel the triangle failed to cover reads as zeros
            // and fails the checks below.
            var target = new RhiColorAttachment(frame.Target, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent);
            using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor([target], Label: "copy")))
            {
                pass.SetViewport(0, 0, Width, Height, 0, 1);
                pass.SetScissor(0, 0, Width, Height);
                pass.SetPipeline(pipeline);
                pass.SetBindGroup(0, group);
                // The pipeline declares no vertex buffers, so the vertex stage has to place these
                // three vertices over the target on its own.
                pass.Draw(3);
                pass.EndPass();
            }
            // Copies into the buffer at offset 0 with the padded 256-byte row pitch.
            encoder.CopyTextureToBuffer(new RhiTextureRegion(frame.Target.Texture), new RhiBufferTextureCopy(readback, 0, RowBytes),
                new RhiExtent3D(Width, Height));
            device.Submit([encoder.Finish()]);
        }
        Assert.True(device.EndFrame(in frame));

        using IRhiReadback read = device.ReadBuffer(readback);
        // Waits up to 30 seconds for the copied data to become readable.
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
        byte[] bytes = read.GetData().ToArray();
        // Reads the four bytes at y * 256 + x * 4; for example, texel (2, 7) starts at 1792 + 8 =
        // 1800.
        byte[] Texel(int x, int y) => bytes.AsSpan(y * RowBytes + x * 4, 4).ToArray();
        // Checks (3, 0) on the top row for green, (2, 7) in the left half for red and (13, 4) in
        // the right half for blue.
        Assert.Equal([0, 255, 0, 255], Texel(3, 0));
        Assert.Equal([255, 0, 0, 255], Texel(2, Height - 1));
        Assert.Equal([0, 0, 255, 255], Texel(Width - 3, Height / 2));
    }
}
