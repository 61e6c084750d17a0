namespace FentaTec.Shaders;

/// <summary>What a sampled texture binding returns; <see cref="Float"/> unless the shader says otherwise.</summary>
public enum ShaderSampleType
{
    Float,
    Depth,
    SignedInt,
    UnsignedInt,
}
