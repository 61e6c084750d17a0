/*
 * Records that describe a shader's bindings and are serialized with System.Text.Json. Optional
 * HLSL-specific values are left out of the JSON when null or default, and the DXIL lookups read
 * them in place of the general values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>
/// Stride is not written to JSON when it is 0.
/// </summary>
public sealed record ShaderHlslRegister(
    ShaderHlslClass Class,
    int Register,
    int Space = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Stride = 0);

public sealed record ShaderUniformField(
    string Name, int Offset, int Size,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HlslOffset = null)
{
    /// <summary>
    /// Non-DXIL targets get Offset. DXIL needs HlslOffset, and throws when it is null.
    /// </summary>
    public int OffsetFor(ShaderTarget target) =>
        target != ShaderTarget.Dxil ? Offset
        : HlslOffset ?? throw new InvalidOperationException($"'{Name}' has no place in a DXIL constant buffer.");
}

public sealed record ShaderUniformBlock(
    string Name, int Group, int Binding, int Size, IReadOnlyList<ShaderUniformField> Fields,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HlslSize = null)
{
    /// <summary>
    /// Unlike OffsetFor, a missing HlslSize does not throw. DXIL falls back to Size.
    /// </summary>
    public int SizeFor(ShaderTarget target) =>
        target != ShaderTarget.Dxil ? Size : HlslSize ?? Size;
}

public sealed record ShaderPushBlock(
    string Name, int Size, int Group, int Binding,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ShaderHlslRegister? Hlsl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? GlslUnit = null);

public sealed record ShaderSpecializationConstant(
    string Name, int Id, uint Default = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? HlslOffset = null);

public sealed record ShaderEntryPoint(string Name, ShaderStage Stage, IReadOnlyList<int> WorkgroupSize);
