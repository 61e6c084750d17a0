/*
 * Records that hold one resource binding and one GLSL texture unit as plain data for JSON. Each
 * property is seeded from the primary constructor parameter of the same name, so positional
 * construction and deserialization through that constructor fill the same values. Optional members
 * carry JsonIgnore conditions that leave them out of the written JSON while they hold their
 * default or null value, which keeps the common case short.
 */
using System.Text.Json.Serialization;

namespace FentaTec.Shaders;

/// <summary>What reflection read of one binding, written by the builder so the runtime needs no Slang.</summary>
public sealed record ShaderBinding(
    string Name,
    int Group,
    int Binding,
    ShaderBindingKind Kind,
    int Dimensions = 0,
    ShaderStorageFormat StorageFormat = ShaderStorageFormat.None,
    ShaderStorageFormat WgslStorageFormat = ShaderStorageFormat.None,
    ShaderStorageAccess StorageAccess = ShaderStorageAccess.None,
    ShaderStorageAccess WgslStorageAccess = ShaderStorageAccess.None,
    bool Arrayed = false,
    bool Comparison = false,
    ShaderSampleType SampleType = ShaderSampleType.Float,
    ShaderHlslRegister? Hlsl = null,
    int? GlslUnit = null)
{
    public string Name { get; init; } = Name;
    public int Group { get; init; } = Group;
    public int Binding { get; init; } = Binding;
    public ShaderBindingKind Kind { get; init; } = Kind;
    public int Dimensions { get; init; } = Dimensions;
    public ShaderStorageFormat StorageFormat { get; init; } = StorageFormat;
    public ShaderStorageFormat WgslStorageFormat { get; init; } = WgslStorageFormat;
    public ShaderStorageAccess StorageAccess { get; init; } = StorageAccess;

    /// <summary>
    /// This and the next three members are skipped on write while they equal their type's default
    /// value: false for the two flags, and the zero value for the two enums.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ShaderStorageAccess WgslStorageAccess { get; init; } = WgslStorageAccess;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Arrayed { get; init; } = Arrayed;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Comparison { get; init; } = Comparison;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ShaderSampleType SampleType { get; init; } = SampleType;
    /// <summary>
    /// When no HLSL register or GLSL unit was recorded, the value is null and the key is left out
    /// of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShaderHlslRegister? Hlsl { get; init; } = Hlsl;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GlslUnit { get; init; } = GlslUnit;
}

/// <summary>A GLSL texture unit: the texture, the sampler combined with it if any, and the unit it is bound to.</summary>
public sealed record ShaderGlslSampler(string Texture, string? Sampler, int Unit)
{
    public string Texture { get; init; } = Texture;
    /// <summary>
    /// A texture with no combined sampler is written with only Texture and Unit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sampler { get; init; } = Sampler;
    public int Unit { get; init; } = Unit;
}
