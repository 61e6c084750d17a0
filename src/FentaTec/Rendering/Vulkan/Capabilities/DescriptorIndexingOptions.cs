/*
 * An immutable value type holding six descriptor-indexing flags. All is a preset with every flag
 * set to true. Instances compare by value, so a caller can check a set against All.
 */
namespace FentaTec.Rendering.Vulkan.Capabilities;

internal readonly record struct DescriptorIndexingOptions(
    bool StorageImageArrayNonUniformIndexing,
    bool UniformBufferArrayNonUniformIndexing,
    bool SampledImageUpdateAfterBind,
    bool StorageImageUpdateAfterBind,
    bool StorageBufferUpdateAfterBind,
    bool UniformBufferUpdateAfterBind)
{
    public static DescriptorIndexingOptions All { get; } = new(
        StorageImageArrayNonUniformIndexing: true,
        UniformBufferArrayNonUniformIndexing: true,
        SampledImageUpdateAfterBind: true,
        StorageImageUpdateAfterBind: true,
        StorageBufferUpdateAfterBind: true,
        UniformBufferUpdateAfterBind: true);
}
