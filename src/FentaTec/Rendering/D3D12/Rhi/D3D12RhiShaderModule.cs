using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using FentaTec.Shaders.Dxil;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A module of the shader catalogue and the variant chosen; pipelines take each stage's DXIL and the
/// reflection from it.
/// </summary>
internal sealed class D3D12RhiShaderModule(ShaderModuleId module, ShaderVariant variant, string label) : IRhiShaderModule
{
    private ShaderReflection? _reflection;

    public ShaderModuleId Module { get; } = module;

    public ShaderVariant Variant { get; } = variant;

    public string Label { get; } = label;

    /// <summary>The module's reflection, read from the catalogue on first use.</summary>
    public ShaderReflection Reflection => _reflection ??= ShaderCatalog.GetReflection(Module, Variant);

    /// <summary>The DXIL of one stage.</summary>
    public ReadOnlyMemory<byte> Bytecode(ShaderStage stage) => DxilCatalog.Get(Module, Variant, stage);

    /// <summary>
    /// The module holds no native object of its own.
    /// </summary>
    public void Dispose()
    {
    }
}
