/*
 * Tests for the OpenGL backend. GlBindingPlan is built from a shader's reflection plus a pipeline
 * layout and assigns each binding the GLSL unit recorded by the shader compiler.
 * GlProgram.Specialise rewrites specialisation-constant defines in GLSL source. GlTranslation maps
 * texture formats to storage and upload enums. The last test covers a GlThread disposed from
 * inside its own work item while another thread calls Invoke.
 */
using FentaTec.Rendering.OpenGL;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.OpenGL;

namespace FentaTec.Tests.OpenGL;

public class GlBackendTests
{
    // Layouts are metadata only; they never reach the device they were made for.
    static GlPipelineLayout Layout(RhiBindingType storage, bool pushPerInstance) =>
        new(null!, new RhiPipelineLayoutDescriptor(
            [new GlBindGroupLayout(null!, new RhiBindGroupLayoutDescriptor(
            [
                new RhiBindGroupLayoutEntry(0, RhiBindingType.UniformBuffer, RhiShaderStages.All),
                new RhiBindGroupLayoutEntry(1, RhiBindingType.SampledTexture, RhiShaderStages.Fragment),
                new RhiBindGroupLayoutEntry(2, RhiBindingType.Sampler, RhiShaderStages.Fragment),
                new RhiBindGroupLayoutEntry(3, storage, RhiShaderStages.Fragment),
            ]))], PushDataBytes: 64, PushDataPerInstance: pushPerInstance));

    /// <summary>
    /// Group 0 holds a uniform buffer at unit 2, a texture and sampler paired as combined sampler
    /// 0, and a storage buffer at unit 1. Group 1 holds the noise texture, whose combined sampler 3
    /// names no sampler. The push block sits at unit 4.
    /// </summary>
    static readonly ShaderReflection Reflection = new(ShaderModuleId.Card, "default", [],
        [
            new ShaderBinding("globals", 0, 0, ShaderBindingKind.UniformBuffer, GlslUnit: 2),
            new ShaderBinding("albedo", 0, 1, ShaderBindingKind.Texture),
            new ShaderBinding("linear", 0, 2, ShaderBindingKind.Sampler),
            new ShaderBinding("lights", 0, 3, ShaderBindingKind.StorageBuffer, GlslUnit: 1),
            new ShaderBinding("noise", 1, 0, ShaderBindingKind.Texture),
        ],
        new ShaderPushBlock("push", 64, 2, 0, GlslUnit: 4), [],
        GlslSamplers: [new ShaderGlslSampler("albedo", "linear", 0), new ShaderGlslSampler("noise", null, 3)]);

    [Fact]
    public void Binding_plan_offers_each_slot_at_the_unit_the_glsl_compiler_chose()
    {
        GlBindingPlan plan = GlBindingPlan.For(Reflection, Layout(RhiBindingType.ReadOnlyStorageBuffer, false));

        // The albedo texture and linear sampler share unit 0 through their combined sampler; the
        // other two entries keep the units set in their reflection bindings.
        Assert.Equal(
            [
                new GlUnit(0, GlUnitKind.UniformBuffer, 2), new GlUnit(1, GlUnitKind.Texture, 0),
                new GlUnit(2, GlUnitKind.Sampler, 0), new GlUnit(3, GlUnitKind.StorageBuffer, 1),
            ], plan.Groups[0]);
        // The push block appears as group 2, a uniform buffer at unit 4, when push data is not per
        // instance.
        Assert.Equal([new GlUnit(0, GlUnitKind.Texture, 3)], plan.Groups[1]);
        Assert.Equal([new GlUnit(0, GlUnitKind.UniformBuffer, 4)], plan.Groups[2]);
        // Unit 3 is reported as unsampled because noise's combined sampler names no sampler.
        Assert.Equal([3], plan.UnsampledUnits);
        Assert.False(plan.Writes);
    }

    [Fact]
    public void Writable_storage_and_per_instance_push_change_the_plan()
    {
        GlBindingPlan plan = GlBindingPlan.For(Reflection, Layout(RhiBindingType.StorageBuffer, true));

        // A writable storage buffer in the layout sets Writes. Per-instance push data turns group
        // 2 into a storage buffer at the same unit 4.
        Assert.True(plan.Writes);
        Assert.Equal([new GlUnit(0, GlUnitKind.StorageBuffer, 4)], plan.Groups[2]);
    }

    /// <summary>
    /// Each row gives the declared default, the constant and its expected spelling. The default's
    /// form decides how the constant's bits are read: "1u" gives 7u; "true" makes 0 false; "1.0"
    /// reads an int holding 0.5f's bits as 0.5; "3" reads uint.MaxValue as -1.
    /// </summary>
    public static TheoryData<string, RhiConstant, string> Constants => new()
    {
        { "1u", RhiConstant.Of(7u), "7u" },
        { "true", RhiConstant.Of(0), "false" },
        { "1.0", RhiConstant.Of(2f), "2.0" },
        { "1.0", RhiConstant.Of(BitConverter.SingleToInt32Bits(0.5f)), "0.5" },
        { "3", RhiConstant.Of(-1), "-1" },
        { "3", RhiConstant.Of(uint.MaxValue), "-1" },
    };

    [Theory]
    [MemberData(nameof(Constants))]
    public void Constants_are_spelled_as_the_declared_default_after_the_version_line(string declared,
        RhiConstant constant, string spelled)
    {
        string source = $"#version 450\n#ifndef SPIRV_CROSS_CONSTANT_ID_5\n#define SPIRV_CROSS_CONSTANT_ID_5 {declared}\n#endif\n";

        // Constant 9 has no define in the source, and the expected output shows no trace of it.
        string specialised = GlProgram.Specialise(source, new Dictionary<int, RhiConstant> { [5] = constant, [9] = constant });

        // The new define is placed right after the version line, and the whole original text
        // follows unchanged, so the guarded default is kept; since the macro is already defined,
        // its #ifndef skips it.
        Assert.Equal($"#version 450\n#define SPIRV_CROSS_CONSTANT_ID_5 {spelled}\n" + source["#version 450\n".Length..],
            specialised);
    }

    [Theory]
    [InlineData(RhiTextureFormat.Bgra8UnormSrgb, GLEnum.Srgb8Alpha8, GLEnum.Bgra, false)]
    [InlineData(RhiTextureFormat.Rg11B10Ufloat, GLEnum.R11fG11fB10f, GLEnum.Rgb, false)]
    [InlineData(RhiTextureFormat.Bc1RgbaUnormSrgb, (GLEnum)InternalFormat.CompressedSrgbAlphaS3TCDxt1Ext, default(GLEnum), true)]
    public void Formats_map_to_storage_and_upload_formats(RhiTextureFormat format, GLEnum storage, GLEnum upload,
        bool compressed)
    {
        GlFormat gl = GlTranslation.Format(format);

        // The BC1 format has no upload format (the default enum) and is marked compressed.
        Assert.Equal((storage, upload, compressed), (gl.Internal, gl.Format, gl.Compressed));
    }

    [Fact]
    public void Asking_a_stopping_OpenGL_thread_fails_instead_of_waiting_forever()
    {
        using var gl = new GlThread();
        using var stopped = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        gl.Start(() => { }, () => { }, () => false);
        // Stopped from its own last work, the thread is still alive while another thread asks it.
        gl.Run(() => { gl.Dispose(); stopped.Set(); release.Wait(); });
        stopped.Wait();
        // LongRunning gives the Invoke a thread of its own, so it can block without holding up the
        // test.
        Task<int> asking = Task.Factory.StartNew(() => gl.Invoke(() => 1), TaskCreationOptions.LongRunning);
        // The sleep gives the Invoke time to reach the thread before release lets the GL thread
        // finish.
        Thread.Sleep(200);
        release.Set();

        Exception? failure = Record.Exception(() => asking.Wait(TimeSpan.FromSeconds(30)));

        // Wait wraps the call's failure in an AggregateException. If Wait timed out it would
        // return false and leave failure null, failing this assertion.
        Assert.IsType<InvalidOperationException>((failure as AggregateException)?.InnerException);
    }
}
