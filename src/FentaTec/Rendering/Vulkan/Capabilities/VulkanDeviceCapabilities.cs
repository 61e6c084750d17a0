using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Capabilities;

/// <summary>
/// Discovered feature availability for a Vulkan device. The RHI capability record is
/// derived from this.
/// </summary>
internal sealed class VulkanDeviceCapabilities
{
    /// <summary>
    /// Every name here is one the device was created with, so code that builds an
    /// extension-specific function table should check this list rather than the feature flags
    /// alone.
    /// </summary>
    public required IReadOnlyList<string> EnabledExtensions { get; init; }

    // Core-version features.
    public bool Synchronization2 { get; init; }
    public bool TimelineSemaphore { get; init; }
    /// <summary>
    /// Also one of the three flags that HardwareRayTracing requires, so a device without it never
    /// reports hardware ray tracing.
    /// </summary>
    public bool BufferDeviceAddress { get; init; }
    public bool DescriptorIndexing { get; init; }

    /// <summary>The individual descriptor-indexing feature fields the device reports.
    /// </summary>
    public DescriptorIndexingOptions DescriptorIndexingOptions { get; init; }

    /// <summary>
    /// <c>descriptorBindingAccelerationStructureUpdateAfterBind</c> — lets an
    /// acceleration-structure descriptor be updated after it is bound.
    /// </summary>
    public bool AccelerationStructureUpdateAfterBind { get; init; }
    public bool ScalarBlockLayout { get; init; }

    // Dynamic rendering and its local-read extension.
    public bool DynamicRendering { get; init; }
    /// <summary>
    /// Local read is an addition to dynamic rendering and is only meaningful when DynamicRendering
    /// is also true.
    /// </summary>
    public bool DynamicRenderingLocalRead { get; init; }

    /// <summary>
    /// <c>VK_EXT_host_query_reset</c> — a timestamp query pool can be reset from the host
    /// rather than re-recording a reset command, which keeps timing overhead out of the
    /// command stream.
    /// </summary>
    public bool HostQueryReset { get; init; }

    /// <summary>
    /// <c>VK_EXT_descriptor_buffer</c> support.
    /// </summary>
    public bool DescriptorBuffer { get; init; }

    /// <summary>
    /// <c>VK_EXT_mutable_descriptor_type</c> bounds how a descriptor buffer region may
    /// vary its visible type across bindings; without it the region must be
    /// descriptor-type-homogeneous.
    /// </summary>
    public bool MutableDescriptorType { get; init; }

    // Ray tracing.
    public bool AccelerationStructure { get; init; }

    /// <summary>
    /// The ray *query* feature (<c>VK_KHR_ray_query</c>).
    /// </summary>
    public bool RayQuery { get; init; }
    public bool RayTracingPipeline { get; init; }
    public bool RayTracingIndirect { get; init; }
    public bool RayTraversalPrimitiveCulling { get; init; }
    public bool RayTracingPositionFetch { get; init; }

    // Shader capabilities.
    public bool Storage16Bit { get; init; }
    public bool ShaderDrawParameters { get; init; }
    public bool ComputeDerivativeGroupQuads { get; init; }
    public bool ShaderFloat16 { get; init; }
    public bool ShaderInt64Atomics { get; init; }
    public bool SamplerAnisotropy { get; init; }
    public bool MultiDrawIndirect { get; init; }
    public bool TextureCompressionBc { get; init; }
    public bool RobustBufferAccess { get; init; }
    public bool Robustness2 { get; init; }

    /// <summary>The unextended <c>VkPhysicalDeviceFeatures.shaderInt64</c> core feature.</summary>
    public bool ShaderInt64 { get; init; }

    /// <summary>Unextended <c>VkPhysicalDeviceFeatures.fragmentStoresAndAtomics</c>.</summary>
    public bool FragmentStoresAndAtomics { get; init; }

    /// <summary>Unextended <c>VkPhysicalDeviceFeatures.vertexPipelineStoresAndAtomics</c> —
    /// paired with <see cref="FragmentStoresAndAtomics"/>.</summary>
    public bool VertexPipelineStoresAndAtomics { get; init; }

    /// <summary>Unextended <c>VkPhysicalDeviceFeatures.shaderStorageImageWriteWithoutFormat</c>.</summary>
    public bool StorageImageWriteWithoutFormat { get; init; }

    /// <summary>Unextended <c>VkPhysicalDeviceFeatures.independentBlend</c>.</summary>
    public bool IndependentBlend { get; init; }

    /// <summary>Unextended <c>VkPhysicalDeviceFeatures</c> array dynamic indexing.</summary>
    public bool ArrayDynamicIndexing { get; init; }

    // Portability and platform extensions.
    public bool PortabilitySubset { get; init; }
    /// <summary>
    /// Holds the per-feature answers from a portability implementation; it is only worth reading
    /// when PortabilitySubset is true, and otherwise it keeps its default all-false value.
    /// </summary>
    public PhysicalDevicePortabilitySubsetFeaturesKHR PortabilityFeatures { get; init; }

    /// <summary>Whether sampler mip-LOD bias can be requested portably.</summary>
    public bool SamplerMipLodBias { get; init; }

    /// <summary>
    /// The limit structures below are plain copies of the device's properties, so they hold zeroes
    /// when the matching feature was never queried.
    /// </summary>
    public PhysicalDeviceAccelerationStructurePropertiesKHR AccelerationStructureLimits { get; init; }
    public PhysicalDeviceRayTracingPipelinePropertiesKHR RayTracingLimits { get; init; }
    public PhysicalDeviceDescriptorBufferPropertiesEXT DescriptorBufferLimits { get; init; }
    /// <summary>
    /// Core device limits such as maximum sampler anisotropy, which is only usable when
    /// SamplerAnisotropy is set.
    /// </summary>
    public PhysicalDeviceLimits Limits { get; init; }

    // Debug utilities.
    public bool PrivateData { get; init; }

    /// <summary>
    /// <c>VK_KHR_present_id</c> — the present path can be paced and measured against this
    /// explicit ID instead of only the swapchain acquire index.
    /// </summary>
    public bool PresentId { get; init; }

    /// <summary>Hardware ray tracing — acceleration structures, ray queries and buffer
    /// device addresses are all available.</summary>
    public bool HardwareRayTracing => AccelerationStructure && RayQuery && BufferDeviceAddress;
}
