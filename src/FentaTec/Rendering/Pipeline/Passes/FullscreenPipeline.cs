/*
 * Compiles one catalogued shader module into a render pipeline that draws a single three-vertex
 * triangle list with no vertex buffers, and issues that draw. The constructor reads the module's
 * reflection once, to size the push block and to name the vertex and fragment entry points. It
 * then creates the module, the layout and the pipeline in that order, because each later
 * descriptor refers to the objects built before it.
 */
using System.Collections.Generic;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Passes;

/// <summary>
/// A compiled fullscreen-triangle pipeline: module, layout and graph. Owns all three.
/// Built once, drawn every frame.
/// </summary>
public sealed class FullscreenPipeline : IDisposable
{
    /// <summary>
    /// Shared empty map used when no fragment constants are passed, so the fragment stage always
    /// receives a non-null dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, RhiConstant> NoConstants = new Dictionary<int, RhiConstant>();

    private bool _disposed;

    public FullscreenPipeline(IRhiDevice device,
        ShaderModuleId module,
        IRhiBindGroupLayout bindGroupLayout,
        RhiTextureFormat targetFormat,
        RhiBlendState? blend = null,
        ShaderVariant variant = default,
        RhiTextureFormat depthFormat = RhiTextureFormat.Undefined,
        IReadOnlyDictionary<int, RhiConstant>? fragmentConstants = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(bindGroupLayout);

        var reflection = ShaderCatalog.GetReflection(module, variant);
        // A module with no push block yields zero, which gives the layout a push size of zero.
        PushDataBytes = reflection.PushBlock?.Size ?? 0;

        Module = device.CreateShaderModule(new RhiShaderModuleDescriptor(module, variant, module.ToString()));
        // The layout holds exactly one bind group layout, so the group that Draw binds at index 0
        // must match bindGroupLayout.
        Layout = device.CreatePipelineLayout(new RhiPipelineLayoutDescriptor(
            new[] { bindGroupLayout },
            PushDataBytes,
            RhiShaderStages.Vertex | RhiShaderStages.Fragment,
            module.ToString()));

        Pipeline = device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            Layout,
            new RhiShaderStage(Module,
                reflection.EntryPointFor(ShaderStage.Vertex).Name,
                ShaderConstants.Declared(reflection, Mesh3D.Mesh3DConstants.TargetConstants)),
            new RhiShaderStage(Module,
                reflection.EntryPointFor(ShaderStage.Fragment).Name,
                ShaderConstants.Declared(reflection, fragmentConstants ?? NoConstants)),
            Array.Empty<RhiVertexBufferLayout>(),
            new[] { new RhiColorTargetState(targetFormat, blend) },
            depthFormat == RhiTextureFormat.Undefined
                ? null
                : new RhiDepthStencilState(depthFormat, DepthWrite: false, RhiCompare.Always),
            new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList),
            1,
            module.ToString()));
    }

    public IRhiShaderModule Module { get; }

    public IRhiPipelineLayout Layout { get; }

    public IRhiRenderPipeline Pipeline { get; }

    /// <summary>Push-data bytes the module declares. The caller fills these before drawing.</summary>
    public int PushDataBytes { get; }

    /// <summary>Draw the triangle. <paramref name="push"/> must be exactly <see cref="PushDataBytes"/>.</summary>
    public void Draw(IRhiRenderPassEncoder pass, IRhiBindGroup group, ReadOnlySpan<byte> push = default)
    {
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(group);

        // The pipeline is set before the group and the push data, whose placement its layout
        // defines.
        pass.SetPipeline(Pipeline);
        pass.SetBindGroup(0, group);
        // An empty span skips the push, which is the path for a module whose PushDataBytes is
        // zero.
        if (!push.IsEmpty) pass.SetPushData(push);
        // Three vertices and no vertex buffers make up the one triangle.
        pass.Draw(3);
    }

    public void Dispose()
    {
        // Repeat calls return here, so each object is disposed at most once.
        if (_disposed) return;
        _disposed = true;
        // Disposal runs in reverse creation order. The pipeline refers to the layout and the
        // module, and the layout was built after the module.
        Pipeline.Dispose();
        Layout.Dispose();
        Module.Dispose();
    }
}
