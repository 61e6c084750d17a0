using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;
using FentaTec.Shaders;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A compiled shader module, together with what reflection found in it.</summary>
public sealed class WebGpuShaderModule : WebGpuResource<WGPUShaderModule>, IRhiShaderModule
{
    public WebGpuShaderModule(WGPUShaderModule handle, string label, ShaderReflection reflection)
        : base(handle, label)
    {
        Reflection = reflection;
    }

    public ShaderReflection Reflection { get; }

    /// <summary>The WGSL name an identifier was given in the source, which is the only way to supply it.</summary>
    public string ConstantName(int id)
    {
        // A linear search over the reflected constants; a module declares few, and the first
        // matching identifier wins.
        foreach (var constant in Reflection.SpecializationConstants)
        {
            if (constant.Id == id) return constant.Name;
        }

        // A missing identifier cannot be skipped silently, because the pipeline would then run
        // with the default value.
        throw new InvalidOperationException(
            $"The module '{Label}' declares no specialisation constant with identifier {id}. On this " +
            "backend a constant is named rather than numbered, so one the module does not declare cannot be supplied at all.");
    }

    protected override void Release(WGPUShaderModule handle) => Native.WebGpu.wgpuShaderModuleRelease(handle);
}
