/*
 * Resource kinds a binding slot can hold, from buffers and textures to samplers and acceleration
 * structures.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiBindingType
{
    UniformBuffer,

    ReadOnlyStorageBuffer,

    StorageBuffer,

    SampledTexture,

    StorageTexture,

    Sampler,

    ComparisonSampler,

    AccelerationStructure
}
