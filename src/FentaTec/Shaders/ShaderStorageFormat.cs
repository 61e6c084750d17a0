namespace FentaTec.Shaders;

/// <summary>The texel format a storage texture is declared with; <see cref="None"/> for other bindings.</summary>
public enum ShaderStorageFormat
{
    None,
    Rgba8Unorm,
    Rgba8Snorm,
    Rgba8Uint,
    Rgba8Sint,
    Rgba16Float,
    Rgba16Uint,
    Rgba16Sint,
    Rgba32Float,
    Rgba32Uint,
    R16Float,
    R32Float,
    R32Uint,
    R32Sint,
    Rg32Float,
    R11G11B10Float,
    R8Unorm,
}
