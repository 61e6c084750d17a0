using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarnoVik.Shaders;

/// <summary>
/// One entry of a push block the driver reports.
/// </summary>
/// <param name="Name">Push block identifier.</param>
/// <param name="Size">Block size in bytes.</param>
/// <param name="Group">Bind group index owning the block.</param>
/// <param name="Binding">Binding index within the group.</param>
/// <param name="Hlsl">Optional HLSL shader-model 5.0 (DirectX 11) placement for the same block.</param>
public sealed record ShaderPushBlock(string Name, int Size, int Group, int Binding, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ShaderHlslRegister? Hlsl = null);

/// <summary>
/// One entry of a specialization constant the artifact can be specialized with.
/// </summary>
/// <param name="Name">Specialization constant name.</param>
/// <param name="Id">Provider-defined specialization constant identifier.</param>
/// <param name="Default">Default value when the specialization does not pin one.</param>
/// <param name="HlslOffset">Optional constant-buffer byte offset for this specialization constant when an HLSL companion exists.</param>
public sealed record ShaderSpecializationConstant(string Name, int Id, uint Default = 0, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HlslOffset = null);

/// <summary>
/// A named compute entry point a shader module exposes.
/// </summary>
/// <param name="Name">Entry point name (derived from the IGI source function).</param>
/// <param name="Stage">Pipeline stage.</param>
/// <param name="WorkgroupSize">Workgroup dimensions, for compute entry points.</param>
public sealed record ShaderEntryPoint(string Name, ShaderStage Stage, IReadOnlyList<int> WorkgroupSize);

/// <summary>
/// The manifest a shader artifact ships beside its spirv, produced by the offline translation tool and carried by <see cref="ShaderRegistry"/>.
/// It is the single source of every shader fact a provider or feature needs: the bindings, the push-block declarations (the block's size and bind point),
/// the specialization constants, and the named entry points.
/// </summary>
public sealed record ShaderReflection(
    ShaderModuleId Module,
    string Variant,
    IReadOnlyList<ShaderEntryPoint> EntryPoints,
    IReadOnlyList<ShaderBinding> Bindings,
    ShaderPushBlock PushBlock,
    IReadOnlyList<ShaderSpecializationConstant> SpecializationConstants,
    ShaderUniformBlock? Globals = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ShaderHlslRegister? HlslConstants = null)
{
    /// <summary>
    /// Gets the entry point for a pipeline stage, failing with an actionable error when the module does not expose that stage.
    /// </summary>
    /// <param name="stage">Pipeline stage.</param>
    /// <returns>The matching entry point.</returns>
    public ShaderEntryPoint EntryPointFor(ShaderStage stage)
    {
        // Linear scan in list order: if several entries share a stage, the first one listed wins
        // and the later ones are never returned.
        foreach (var entry in EntryPoints)
        {
            // Only the stage is compared, so the entry name plays no part in the lookup.
            if (entry.Stage == stage)
            {
                return entry;
            }
        }

        // An empty entry-point list, or one without the requested stage, always ends here rather
        // than returning null, so callers never need a null check on the result.
        throw new InvalidOperationException(
            $"Shader module {Module} has no {stage} entry point.");
    }
}
