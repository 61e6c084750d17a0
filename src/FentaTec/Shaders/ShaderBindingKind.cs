namespace FentaTec.Shaders;

/// <summary>
/// What a reflected binding is.
/// </summary>
/// <remarks>
/// The compute path names the kinds as <see cref="ComputeBindingSpace"/> lays them out (texture,
/// image, buffer, block); the graphics layouts and the devices name the same kinds by what they
/// bind (sampled texture, storage texture or image, storage or uniform buffer). Each pair is one
/// value, so both read the same reflection alike.
/// </remarks>
public enum ShaderBindingKind
{
    /// <summary>A texture that is sampled or loaded.</summary>
    Texture,

    /// <summary>A storage texture, written or read and written.</summary>
    Image,

    /// <summary>A storage buffer.</summary>
    Buffer,

    /// <summary>A uniform (constant) buffer.</summary>
    Block,

    Sampler,

    /// <summary>The scene a ray query traces.</summary>
    AccelerationStructure,

    SampledTexture = Texture,
    StorageTexture = Image,
    StorageImage = Image,
    StorageBuffer = Buffer,
    UniformBuffer = Block,
}
