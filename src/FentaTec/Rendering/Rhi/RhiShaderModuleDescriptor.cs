/*
 * Picks a shader module by id and variant; variant and label may be omitted.
 */
using FentaTec.Shaders;

namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiShaderModuleDescriptor(
    ShaderModuleId Module,
    ShaderVariant Variant = default,
    string Label = ""
);
