/*
 * Holds a shader variant's entry points, bindings, push block and specialization constants, and
 * finds the entry point for a given stage.
 */
using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>
/// Only HlslConstants and GlslSamplers are left out of JSON when null; Globals is written even when
/// null.
/// </summary>
public sealed record ShaderReflection(
    ShaderModuleId Module,
    string Variant,
    IReadOnlyList<ShaderEntryPoint> EntryPoints,
    IReadOnlyList<ShaderBinding> Bindings,
    ShaderPushBlock PushBlock,
    IReadOnlyList<ShaderSpecializationConstant> SpecializationConstants,
    ShaderUniformBlock? Globals = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ShaderHlslRegister? HlslConstants = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ShaderGlslSampler>? GlslSamplers = null) {
    public ShaderEntryPoint EntryPointFor(ShaderStage stage) {
        // Returns the first entry point whose stage matches, and throws below when none does.
        foreach (ShaderEntryPoint entryPoint in EntryPoints)
        {
            if (entryPoint.Stage == stage)
                return entryPoint;
        }

        throw new InvalidOperationException($"Shader module {Module} has no {stage} entry point.");
    }
}
