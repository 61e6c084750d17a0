/*
 * Drives render pipeline parts against RecordingRhiDevice and reads back what they created or
 * recorded. It covers scene target sizes, history swapping and deferred release on resize, and
 * load operations of card-atlas passes. It also covers choosing a reject-shading variant by
 * storage, matching history textures to the images they read, cutout detection from alpha, and the
 * byte order of the traced albedo atlas. Size reduces a texture to its width and height for
 * comparison.
 */
using FentaTec.Core.Graphics;
using FentaTec.Rendering.Pipeline;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.RayTracing;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Tests.Pipeline;

public class ScenePipelineTests
{
    [Fact]
    public void AnUpscaledFrameIsPlannedAtItsSizesAndKeepsTheFrameBefore()
    {
        var device = new RecordingRhiDevice();
        // Textures handed over here stay undisposed until the test calls ReleaseAll.
        var retired = new RetiredResources(framesInFlight: 2);
        // Render at half the output size, with history twice the render size, as an upscaled
        // capture asks.
        using var scene = new SceneTargetSet(device, 960, 540, 1920, 1080, retired, historyScale: 2);

        // Render-sized targets are 960 by 540. Resolve output and history follow the output size,
        // 1920 by 1080, which is also the render width 960 times historyScale 2. Occlusion is half
        // the render size, 480 by 270, and exposure is a single texel.
        Assert.Equal((960, 540), Size(scene[SceneTargetId.BaseColour]));
        Assert.Equal((1920, 1080), Size(scene[SceneTargetId.ResolveOutput]));
        Assert.Equal((1920, 1080), Size(scene[SceneTargetId.ResolveHistoryColour]));
        Assert.Equal((480, 270), Size(scene[SceneTargetId.Occlusion]));
        Assert.Equal((1, 1), Size(scene[SceneTargetId.Exposure]));
        Assert.Equal(SceneTargetSet.FormatOf(SceneTargetId.Depth), scene[SceneTargetId.Depth].Format);
        // These pairs of ids alias one target, so their views are the same object.
        Assert.Same(scene.View(SceneTargetId.ResolveOutput), scene.View(SceneTargetId.Resolved));
        Assert.Same(scene.View(SceneTargetId.Lit), scene.View(SceneTargetId.Composite));

        // The guide written this frame is read as the previous one on the next.
        var written = scene.View(SceneTargetId.Guide);
        // After the step, last frame's guide view becomes the previous view, and a different
        // texture takes the current one.
        scene.AdvanceFrame();
        Assert.Same(written, scene.PreviousView(SceneTargetId.Guide));
        Assert.NotSame(written, scene.View(SceneTargetId.Guide));
        // A target without history is the same texture every frame.
        Assert.Same(scene.View(SceneTargetId.Lit), scene.PreviousView(SceneTargetId.Lit));

        // A new render size replaces every target and hands the old ones to the retire queue.
        Assert.True(scene.Matches(960, 540, 1920, 1080, 2));
        var before = scene[SceneTargetId.Lit];
        scene.Resize(1280, 720, 1920, 1080, 2);
        Assert.Equal((1280, 720), Size(scene[SceneTargetId.Lit]));
        Assert.NotSame(before, scene[SceneTargetId.Lit]);
        // The replaced texture is only queued by the resize and is disposed when the retire queue
        // releases it.
        Assert.False(((RecordingRhiDevice.RecordedTexture)before).Disposed);
        retired.ReleaseAll();
        Assert.True(((RecordingRhiDevice.RecordedTexture)before).Disposed);
    }

    [Fact]
    public void ACardCaptureClearsColourAndKeepsTheDepthOfEarlierCaptures()
    {
        var device = new RecordingRhiDevice();
        using var atlas = new CardAtlas(device, 128, 128);
        var encoder = device.CreateCommandEncoder("cards");

        // Two captures are begun and ended on one encoder, giving two recorded passes in order.
        atlas.Begin(encoder).Dispose();
        atlas.Begin(encoder).Dispose();

        Assert.All(device.RenderPasses, pass => Assert.All(pass.ColorAttachments,
            colour => Assert.Equal(RhiLoadOp.Clear, colour.Load)));
        // Colour clears on every capture. Depth clears only on the first, and the second loads it,
        // so earlier captures keep their depth.
        Assert.Equal([RhiLoadOp.Clear, RhiLoadOp.Load],
            device.RenderPasses.Select(pass => pass.DepthAttachment!.Value.DepthLoad));
        // Index 3 is the depth target, and an index past it returns null.
        Assert.Same(atlas.Depth, atlas.Target(3));
        Assert.Null(atlas.Target(4));
    }

    [Theory]
    [InlineData(32 * 1024u, true, "wide")]
    [InlineData(16 * 1024u, true, "default")]
    [InlineData(32 * 1024u, false, "default")]
    public void RejectShadingTakesTheWidestTileTheDeviceFits(uint storage, bool wideCompiles, string expected)
    {
        // The predicate says which variants compile. With 32 KiB and a compiling wide variant,
        // wide is chosen. With 16 KiB, or when wide fails to compile, default is chosen.
        var chosen = UpscaleRejectShadingVariants.Select(storage,
            variant => wideCompiles || variant.Name != "wide");

        Assert.Equal(expected, chosen.Variant.Name);
    }

    [Theory]
    [InlineData("uAccumHistory", ShaderBindingKind.Texture, "uAccum")]
    [InlineData("uAccum", ShaderBindingKind.Texture, null)]
    [InlineData("uHistory", ShaderBindingKind.Texture, null)]
    [InlineData("uAccumHistory", ShaderBindingKind.Image, null)]
    public void AHistoryTextureNamesTheImageItReads(string name, ShaderBindingKind kind, string? image)
    {
        // Only uAccum is an image binding. A texture named uAccumHistory maps back to it, while
        // plain names or an image-kind binding give null.
        ShaderBinding accum = new("uAccum", 0, 0, ShaderBindingKind.Image, 2);
        ShaderBinding binding = new(name, 0, 32, kind, 2);
        var reflection = new ShaderReflection(ShaderModuleId.External, "default", [], [accum, binding], null!, []);

        Assert.Equal(image, ImageHistories.ImageOf(reflection, binding)?.Name);
        // Whether history images are read depends on the device's shader target: true for Wgsl,
        // false for Spirv.
        Assert.True(ImageHistories.AreRead(new RecordingRhiDevice(ShaderTarget.Wgsl)));
        Assert.False(ImageHistories.AreRead(new RecordingRhiDevice(ShaderTarget.Spirv)));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void ATextureIsACutoutOnceMoreThanOneTexelInAHundredIsCutAway(int cutTexels, bool cutout)
    {
        // A 10 by 10 texture of 100 opaque texels where the first cutTexels have alpha 127. One
        // such texel in a hundred is not a cutout, and two are.
        var pixels = Enumerable.Repeat(new Bgra32(255, 255, 255, 255), 100).ToArray();
        for (int i = 0; i < cutTexels; i++)
            pixels[i] = new Bgra32(255, 255, 255, 127);

        Assert.Equal(cutout, OpacityMasks.IsCutout(pixels, 10, 10));
    }

    [Fact]
    public void ATracedTextureIsStoredInTheBlueFirstOrderOfItsAtlas()
    {
        var device = new RecordingRhiDevice();
        using var albedo = new TracedAlbedo(device, 32);
        // Sixty-four texels fill the 8 by 8 size given to Register.
        var red = Enumerable.Repeat(new Bgra32(0, 0, 255, 255), 64).ToArray();

        Assert.Equal(0, albedo.Register(1, red, 8, 8));
        Assert.Equal(RhiTextureFormat.Bgra8UnormSrgb, albedo.Texture.Format);
        // The first slot is 0, and the first written texel's bytes come out in the Bgra32
        // constructor's argument order.
        Assert.Equal([0, 0, 255, 255], device.TextureWrites.Single()[..4]);
    }

    /// <summary>
    /// Lets tests compare a texture's dimensions as one tuple.
    /// </summary>
    private static (int Width, int Height) Size(IRhiTexture texture) => (texture.Width, texture.Height);
}
