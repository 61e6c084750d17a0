using FentaTec.Rendering.Rhi.Push;
using FentaTec.Shaders;

namespace FentaTec.Rendering.WebGpu;

/// <summary>Where the push-data block sits in this backend's binding model.</summary>
public static class WebGpuPushBlocks
{
    /// <summary>The bind group the block is read from, by every pipeline that reads one.</summary>
    public static int Group => RhiPushBlocks.For(ShaderTarget.WebGPU).Group;

    /// <summary>The binding within it.</summary>
    public static int Binding => RhiPushBlocks.For(ShaderTarget.WebGPU).Binding;

    /// <summary>The largest block, in bytes.</summary>
    public static int LargestBlock => RhiPushBlocks.For(ShaderTarget.WebGPU).LargestBlock;
}
