using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A shader module stands for its (module, variant) pair. OpenGL has no module object of its own,
/// so there is nothing to release.
/// </summary>
internal sealed class GlShaderModule : GlObject, IRhiShaderModule
{
    /// <summary>
    /// Holds only identity and reflection data; compilation happens elsewhere against the (module,
    /// variant) pair.
    /// </summary>
    public GlShaderModule(GlRhiDevice device, ShaderModuleId module, ShaderVariant variant,
        ShaderReflection reflection, string label) : base(device, label)
    {
        Module = module;
        Variant = variant;
        Reflection = reflection;
    }

    public ShaderModuleId Module { get; }
    public ShaderVariant Variant { get; }
    public ShaderReflection Reflection { get; }

    protected override void Release(GL gl)
    {
    }
}
