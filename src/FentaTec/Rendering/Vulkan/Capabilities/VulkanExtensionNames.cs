/*
 * String constants naming the Vulkan extensions the capability probe consumes, plus two raw
 * structure-type values for the present-ID extension. Each const is copied into its call sites at
 * compile time, so changing a string changes what gets requested or checked.
 */
namespace FentaTec.Rendering.Vulkan.Capabilities;

/// <summary>
/// Extension names the capability probe consumes, collected in one place so the enabled
/// extension list is auditable.
/// </summary>
internal static class VulkanExtensionNames
{
    public const string RayQuery = "VK_KHR_ray_query";
    public const string DescriptorIndexing = "VK_EXT_descriptor_indexing";
    public const string DescriptorBuffer = "VK_EXT_descriptor_buffer";
    public const string MutableDescriptorType = "VK_EXT_mutable_descriptor_type";
    /// <summary>
    /// The Vulkan specification lists SPIR-V 1.4 and shader float controls as prerequisites of ray
    /// tracing pipelines.
    /// </summary>
    public const string SpirV14 = "VK_KHR_spirv_1_4";
    public const string ShaderFloatControls = "VK_KHR_shader_float_controls";
    public const string PipelineLibrary = "VK_KHR_pipeline_library";
    public const string ComputeShaderDerivatives = "VK_KHR_compute_shader_derivatives";
    public const string RayTracingPositionFetch = "VK_KHR_ray_tracing_position_fetch";
    public const string BufferDeviceAddress = "VK_KHR_buffer_device_address";
    public const string MemoryBudget = "VK_EXT_memory_budget";
    public const string MemoryPriority = "VK_EXT_memory_priority";
    public const string HostQueryReset = "VK_EXT_host_query_reset";
    public const string Robustness2 = "VK_EXT_robustness2";
    public const string DynamicRenderingLocalRead = "VK_KHR_dynamic_rendering_local_read";
    /// <summary>
    /// Portability enumeration is an instance extension; portability subset is a device extension.
    /// </summary>
    public const string PortabilityEnumeration = "VK_KHR_portability_enumeration";
    public const string PortabilitySubset = "VK_KHR_portability_subset";

    /// <summary>
    /// Present timing / measured pacing.
    /// </summary>
    public const string PresentId = "VK_KHR_present_id";

    // VK_KHR_present_id's extension-owned structure IDs.
    public const int PresentIdFeaturesStructureType = 1000294001;
    /// <summary>
    /// Plain ints, so they must be cast to StructureType before filling an sType field.
    /// </summary>
    public const int PresentIdStructureType = 1000294000;
}
