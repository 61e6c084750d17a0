/*
 * Works out which optional Vulkan features and extensions a physical device can use, then turns
 * that answer into the structures that enable them at device creation. Probe chains one feature
 * struct per core version or available extension and fills them all with a single query. It
 * combines the raw bits through dependency rules, queries properties only for the features that
 * survived, builds the extension list through BuildExtensionList, and copies everything into a
 * VulkanDeviceCapabilities. BuildEnabledFeatures takes that result and fills a caller-owned chain
 * with the matching enabled-feature structs.
 */
using System.Linq;

using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Capabilities;

/// <summary>
/// Probes a physical device's supported-but-not-automatically-enabled
/// <c>VkPhysicalDeviceVulkan13Features</c> and <c>VkPhysicalDeviceVulkan12Features</c>
/// flags.
/// </summary>
internal static class VulkanCapabilityProbe
{
    /// <summary>
    /// Builds the complete <see cref="VulkanDeviceCapabilities"/> for <paramref name="device"/>
    /// from its fixed feature structs plus one extension-gated feature/properties block per
    /// extension in <paramref name="available"/>. The final
    /// <see cref="VulkanDeviceCapabilities.EnabledExtensions"/> list is computed here, once per
    /// probe with every extension already known.
    /// <paramref name="apiVersion"/> is the instance API version; the Vulkan 1.3 promoted
    /// structs (and so <c>Synchronization2</c>/<c>DynamicRendering</c>) are gated on it, and
    /// the Vulkan 1.2 ones are unconditional because every device queried here reports at
    /// least 1.2.
    /// </summary>
    public static unsafe VulkanDeviceCapabilities Probe(
        Vk vk,
        PhysicalDevice device,
        HashSet<string> available,
        uint apiVersion,
        bool forStreamline = false)
    {
        // vk and available are used for every query and lookup below, so a null fails here rather
        // than partway through the probe.
        ArgumentNullException.ThrowIfNull(vk);
        ArgumentNullException.ThrowIfNull(available);

        // Gates the 1.3 struct. Every later read of vulkan13FeaturesPtr sits behind hasV13 in a
        // short-circuit &&, so the pointer is only dereferenced when it was chained. For example,
        // apiVersion 1.2 leaves it null, and Synchronization2, DynamicRendering and PrivateData
        // all come out false.
        bool hasV13 = apiVersion >= Vk.Version13;

        using VulkanStructChain chain = new();

        // Streamline enables VK_KHR_present_id from its framework side
        // (sl.interposer.dll). This adapter must request the same feature when
        // visible so Vulkan validation does not receive an enabled extension with
        // its matching feature bit masked.
        PhysicalDevicePresentIdFeaturesKHR* presentIdFeaturesPtr = null;
        // Requested only on the Streamline path and only when the device lists the extension.
        // Otherwise presentIdFeaturesPtr stays null and PresentId is reported false.
        if (forStreamline && available.Contains("VK_KHR_present_id"))
        {
            presentIdFeaturesPtr = chain.Add(new PhysicalDevicePresentIdFeaturesKHR
            {
                SType = (StructureType)VulkanExtensionNames.PresentIdFeaturesStructureType,
            });
        }

        // The 1.1 and 1.2 structs are chained unconditionally. Pointers returned by Add point into
        // chain, which is disposed when the method ends, so every value read through them is
        // copied into the result.
        PhysicalDeviceVulkan11Features* vulkan11FeaturesPtr = chain.Add(new PhysicalDeviceVulkan11Features
        {
            SType = StructureType.PhysicalDeviceVulkan11Features,
        });

        PhysicalDeviceVulkan12Features* vulkan12FeaturesPtr = chain.Add(new PhysicalDeviceVulkan12Features
        {
            SType = StructureType.PhysicalDeviceVulkan12Features,
        });

        PhysicalDeviceVulkan13Features* vulkan13FeaturesPtr = null;
        if (hasV13)
        {
            vulkan13FeaturesPtr = chain.Add(new PhysicalDeviceVulkan13Features
            {
                SType = StructureType.PhysicalDeviceVulkan13Features,
            });
        }

        PhysicalDeviceAccelerationStructureFeaturesKHR* accelerationFeaturesPtr = null;
        // Each extension-gated struct from here on is chained only when its extension name is in
        // available. Otherwise its pointer stays null, and every later use checks it for null
        // first.
        if (available.Contains("VK_KHR_acceleration_structure"))
        {
            accelerationFeaturesPtr = chain.Add(new PhysicalDeviceAccelerationStructureFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceAccelerationStructureFeaturesKhr,
            });
        }

        PhysicalDeviceRayQueryFeaturesKHR* rayQueryFeaturesPtr = null;
        if (available.Contains("VK_KHR_ray_query"))
        {
            rayQueryFeaturesPtr = chain.Add(new PhysicalDeviceRayQueryFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayQueryFeaturesKhr,
            });
        }

        PhysicalDeviceRayTracingPipelineFeaturesKHR* rayTracingPipelineFeaturesPtr = null;
        if (available.Contains("VK_KHR_ray_tracing_pipeline"))
        {
            rayTracingPipelineFeaturesPtr = chain.Add(new PhysicalDeviceRayTracingPipelineFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayTracingPipelineFeaturesKhr,
            });
        }

        PhysicalDeviceRayTracingPositionFetchFeaturesKHR* positionFetchFeaturesPtr = null;
        if (available.Contains("VK_KHR_ray_tracing_position_fetch"))
        {
            positionFetchFeaturesPtr = chain.Add(new PhysicalDeviceRayTracingPositionFetchFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayTracingPositionFetchFeaturesKhr,
            });
        }

        PhysicalDeviceComputeShaderDerivativesFeaturesKHR* derivativesFeaturesPtr = null;
        if (available.Contains("VK_KHR_compute_shader_derivatives"))
        {
            derivativesFeaturesPtr = chain.Add(new PhysicalDeviceComputeShaderDerivativesFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceComputeShaderDerivativesFeaturesKhr,
            });
        }

        PhysicalDeviceDescriptorBufferFeaturesEXT* descriptorBufferFeaturesPtr = null;
        if (available.Contains("VK_EXT_descriptor_buffer"))
        {
            descriptorBufferFeaturesPtr = chain.Add(new PhysicalDeviceDescriptorBufferFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceDescriptorBufferFeaturesExt,
            });
        }

        PhysicalDeviceMutableDescriptorTypeFeaturesEXT* mutableDescriptorTypeFeaturesPtr = null;
        if (available.Contains("VK_EXT_mutable_descriptor_type"))
        {
            mutableDescriptorTypeFeaturesPtr = chain.Add(new PhysicalDeviceMutableDescriptorTypeFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceMutableDescriptorTypeFeaturesExt,
            });
        }

        PhysicalDeviceDynamicRenderingLocalReadFeaturesKHR* localReadFeaturesPtr = null;
        if (available.Contains("VK_KHR_dynamic_rendering_local_read"))
        {
            localReadFeaturesPtr = chain.Add(new PhysicalDeviceDynamicRenderingLocalReadFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceDynamicRenderingLocalReadFeaturesKhr,
            });
        }

        PhysicalDeviceRobustness2FeaturesEXT* robustness2FeaturesPtr = null;
        if (available.Contains("VK_EXT_robustness2"))
        {
            robustness2FeaturesPtr = chain.Add(new PhysicalDeviceRobustness2FeaturesEXT
            {
                SType = StructureType.PhysicalDeviceRobustness2FeaturesExt,
            });
        }

        PhysicalDevicePortabilitySubsetFeaturesKHR* portabilitySubsetFeaturesPtr = null;
        // Chained whenever the extension is listed. Its presence alone later sets
        // PortabilitySubset, whatever its individual feature bits say.
        if (available.Contains("VK_KHR_portability_subset"))
        {
            portabilitySubsetFeaturesPtr = chain.Add(new PhysicalDevicePortabilitySubsetFeaturesKHR
            {
                SType = StructureType.PhysicalDevicePortabilitySubsetFeaturesKhr,
            });
        }

        // One query fills the core features in features2 and every struct linked from chain.Head.
        // The reads below go through each struct's own pointer, so the order in which structs were
        // added does not affect them.
        PhysicalDeviceFeatures2 features2 = new()
        {
            SType = StructureType.PhysicalDeviceFeatures2,
            PNext = chain.Head,
        };
        vk.GetPhysicalDeviceFeatures2(device, &features2);

        // Descriptor indexing counts as supported only if all seven baseline flags are set. A
        // device lacking only DescriptorBindingVariableDescriptorCount reports false. That also
        // blocks descriptor buffer below and makes BuildEnabledFeatures leave every indexing flag
        // off.
        bool descriptorIndexing =
            (bool)vulkan12FeaturesPtr->DescriptorIndexing &&
            (bool)vulkan12FeaturesPtr->RuntimeDescriptorArray &&
            (bool)vulkan12FeaturesPtr->DescriptorBindingPartiallyBound &&
            (bool)vulkan12FeaturesPtr->DescriptorBindingUpdateUnusedWhilePending &&
            (bool)vulkan12FeaturesPtr->DescriptorBindingVariableDescriptorCount &&
            (bool)vulkan12FeaturesPtr->ShaderSampledImageArrayNonUniformIndexing &&
            (bool)vulkan12FeaturesPtr->ShaderStorageBufferArrayNonUniformIndexing;

        bool bufferDeviceAddress = (bool)vulkan12FeaturesPtr->BufferDeviceAddress;
        bool timelineSemaphore = (bool)vulkan12FeaturesPtr->TimelineSemaphore;

        bool synchronization2 = hasV13 && (bool)vulkan13FeaturesPtr->Synchronization2;
        bool dynamicRendering = hasV13 && (bool)vulkan13FeaturesPtr->DynamicRendering;

        // Acceleration structures also need buffer device address and the deferred host operations
        // name in available. That extension has no feature struct here, so only its name is
        // checked.
        bool probedAccelerationStructure =
            accelerationFeaturesPtr != null
            && (bool)accelerationFeaturesPtr->AccelerationStructure
            && bufferDeviceAddress
            && available.Contains("VK_KHR_deferred_host_operations");

        // Ray query, ray tracing pipeline and position fetch each need their own feature bit plus
        // the acceleration structure result computed above.
        bool rayQuery =
            rayQueryFeaturesPtr != null && (bool)rayQueryFeaturesPtr->RayQuery && probedAccelerationStructure;
        bool rayTracingPipeline =
            rayTracingPipelineFeaturesPtr != null && (bool)rayTracingPipelineFeaturesPtr->RayTracingPipeline && probedAccelerationStructure;
        bool rayTracingPositionFetch =
            positionFetchFeaturesPtr != null && (bool)positionFetchFeaturesPtr->RayTracingPositionFetch && probedAccelerationStructure;
        // Ray query anchors the ray tracing set: without it, acceleration structures, the pipeline
        // and position fetch are all cleared. For example, a device with acceleration structures
        // and ray tracing pipelines but no ray query ends with all four false. No ray tracing
        // extension is then listed and no ray tracing properties are queried.
        if (!rayQuery)
        {
            probedAccelerationStructure = false;
            rayTracingPipeline = false;
            rayTracingPositionFetch = false;
        }

        // Tied to dynamic rendering as well, so local read is false on any instance below 1.3.
        bool dynamicRenderingLocalRead =
            localReadFeaturesPtr != null && (bool)localReadFeaturesPtr->DynamicRenderingLocalRead && dynamicRendering;

        // All-or-nothing over its three bits, matching BuildEnabledFeatures, which enables all
        // three together.
        bool robustness2 =
            robustness2FeaturesPtr != null
            && (bool)robustness2FeaturesPtr->RobustBufferAccess2
            && (bool)robustness2FeaturesPtr->RobustImageAccess2
            && (bool)robustness2FeaturesPtr->NullDescriptor;

        // Reported on its own, but its extension name is only listed together with descriptor
        // buffer. BuildEnabledFeatures therefore enables it only when descriptor buffer survived.
        bool mutableDescriptorType =
            mutableDescriptorTypeFeaturesPtr != null && (bool)mutableDescriptorTypeFeaturesPtr->MutableDescriptorType;

        // Descriptor buffer requires mutable descriptor types, VK_KHR_maintenance5 in available,
        // the full descriptor indexing set and buffer device address. One more check on its
        // properties follows the properties query.
        bool probedDescriptorBuffer =
            descriptorBufferFeaturesPtr != null
            && (bool)descriptorBufferFeaturesPtr->DescriptorBuffer
            && mutableDescriptorType
            && available.Contains("VK_KHR_maintenance5")
            && descriptorIndexing
            && bufferDeviceAddress;

        // Disposed explicitly in finally. The return statement's object initializer dereferences
        // the property pointers, and that copy completes before finally runs, so the returned
        // limits do not point into this chain.
        VulkanStructChain propertiesChain = new();
        try
        {
            // Property structs are chained only for features that survived the rules above. A
            // cleared feature therefore leaves its limits at default in the result.
            PhysicalDeviceAccelerationStructurePropertiesKHR* accelerationPropertiesPtr = null;
            if (probedAccelerationStructure)
            {
                accelerationPropertiesPtr = propertiesChain.Add(new PhysicalDeviceAccelerationStructurePropertiesKHR
                {
                    SType = StructureType.PhysicalDeviceAccelerationStructurePropertiesKhr,
                });
            }

            PhysicalDeviceRayTracingPipelinePropertiesKHR* rayTracingPropertiesPtr = null;
            if (rayTracingPipeline)
            {
                rayTracingPropertiesPtr = propertiesChain.Add(new PhysicalDeviceRayTracingPipelinePropertiesKHR
                {
                    SType = StructureType.PhysicalDeviceRayTracingPipelinePropertiesKhr,
                });
            }

            PhysicalDeviceDescriptorBufferPropertiesEXT* descriptorBufferPropertiesPtr = null;
            if (probedDescriptorBuffer)
            {
                descriptorBufferPropertiesPtr = propertiesChain.Add(new PhysicalDeviceDescriptorBufferPropertiesEXT
                {
                    SType = StructureType.PhysicalDeviceDescriptorBufferPropertiesExt,
                });
            }

            PhysicalDeviceProperties2 properties2 = new()
            {
                SType = StructureType.PhysicalDeviceProperties2,
                PNext = propertiesChain.Head,
            };
            // Fills the core properties, including Limits, and every chained properties struct.
            vk.GetPhysicalDeviceProperties2(device, &properties2);

            // Descriptor buffer is dropped when bufferless push descriptors are unsupported, and
            // nulling the pointer makes DescriptorBufferLimits default. This runs before
            // BuildExtensionList, so VK_EXT_descriptor_buffer and VK_EXT_mutable_descriptor_type
            // are left out too. MutableDescriptorType keeps its probed value.
            if (probedDescriptorBuffer && !(bool)descriptorBufferPropertiesPtr->BufferlessPushDescriptors)
            {
                probedDescriptorBuffer = false;
                descriptorBufferPropertiesPtr = null;
            }

            // Can only be true on the Streamline path, since the present id struct is chained
            // nowhere else.
            bool presentId = presentIdFeaturesPtr != null && (bool)presentIdFeaturesPtr->PresentId;
            // Built from the final flags, after every dependency rule and the properties check, so
            // the flag-gated entries follow any flag that was cleared.
            List<string> enabledExtensions = BuildExtensionList(
                available,
                probedAccelerationStructure,
                rayTracingPipeline,
                rayQuery,
                probedDescriptorBuffer,
                rayTracingPositionFetch,
                dynamicRenderingLocalRead,
                robustness2,
                presentId);

            // PrivateData is only reported for Streamline on a 1.3 instance. The hasV13 term keeps
            // the 1.3 pointer from being read when it was never chained.
            bool privateDataAvailable = forStreamline && hasV13 && (bool)vulkan13FeaturesPtr->PrivateData;

            // RayTracingIndirect, RayTraversalPrimitiveCulling and
            // AccelerationStructureUpdateAfterBind read raw bits even when their parent feature
            // was cleared. BuildEnabledFeatures applies them only inside blocks gated on
            // RayTracingPipeline and AccelerationStructure. SamplerMipLodBias defaults to true
            // when no portability subset struct was chained.
            return new VulkanDeviceCapabilities
            {
                EnabledExtensions = enabledExtensions,

                PrivateData = privateDataAvailable,
                PresentId = presentId,
                Synchronization2 = synchronization2,
                TimelineSemaphore = timelineSemaphore,
                BufferDeviceAddress = bufferDeviceAddress,
                DescriptorIndexing = descriptorIndexing,
                DescriptorIndexingOptions = new DescriptorIndexingOptions(
                    StorageImageArrayNonUniformIndexing: (bool)vulkan12FeaturesPtr->ShaderStorageImageArrayNonUniformIndexing,
                    UniformBufferArrayNonUniformIndexing: (bool)vulkan12FeaturesPtr->ShaderUniformBufferArrayNonUniformIndexing,
                    SampledImageUpdateAfterBind: (bool)vulkan12FeaturesPtr->DescriptorBindingSampledImageUpdateAfterBind,
                    StorageImageUpdateAfterBind: (bool)vulkan12FeaturesPtr->DescriptorBindingStorageImageUpdateAfterBind,
                    StorageBufferUpdateAfterBind: (bool)vulkan12FeaturesPtr->DescriptorBindingStorageBufferUpdateAfterBind,
                    UniformBufferUpdateAfterBind: (bool)vulkan12FeaturesPtr->DescriptorBindingUniformBufferUpdateAfterBind),
                AccelerationStructureUpdateAfterBind =
                    accelerationFeaturesPtr != null
                    && (bool)accelerationFeaturesPtr->DescriptorBindingAccelerationStructureUpdateAfterBind,
                ScalarBlockLayout = (bool)vulkan12FeaturesPtr->ScalarBlockLayout,
                DynamicRendering = dynamicRendering,
                DynamicRenderingLocalRead = dynamicRenderingLocalRead,
                HostQueryReset = (bool)vulkan12FeaturesPtr->HostQueryReset,
                DescriptorBuffer = probedDescriptorBuffer,
                MutableDescriptorType = mutableDescriptorType,
                AccelerationStructure = probedAccelerationStructure,
                RayQuery = rayQuery,
                RayTracingPipeline = rayTracingPipeline,
                RayTracingIndirect = rayTracingPipelineFeaturesPtr != null
                    && (bool)rayTracingPipelineFeaturesPtr->RayTracingPipelineTraceRaysIndirect,
                RayTraversalPrimitiveCulling = rayTracingPipelineFeaturesPtr != null
                    && (bool)rayTracingPipelineFeaturesPtr->RayTraversalPrimitiveCulling,
                RayTracingPositionFetch = rayTracingPositionFetch,
                Storage16Bit = vulkan11FeaturesPtr != null
                    && (bool)vulkan11FeaturesPtr->StorageBuffer16BitAccess
                    && (bool)vulkan11FeaturesPtr->UniformAndStorageBuffer16BitAccess,
                ShaderDrawParameters = vulkan11FeaturesPtr != null && (bool)vulkan11FeaturesPtr->ShaderDrawParameters,
                ComputeDerivativeGroupQuads = derivativesFeaturesPtr != null
                    && (bool)derivativesFeaturesPtr->ComputeDerivativeGroupQuads,
                ShaderFloat16 = (bool)vulkan12FeaturesPtr->ShaderFloat16,
                ShaderInt64Atomics = (bool)vulkan12FeaturesPtr->ShaderBufferInt64Atomics,
                SamplerAnisotropy = (bool)features2.Features.SamplerAnisotropy,
                MultiDrawIndirect = (bool)features2.Features.MultiDrawIndirect,
                TextureCompressionBc = (bool)features2.Features.TextureCompressionBC,
                RobustBufferAccess = (bool)features2.Features.RobustBufferAccess,
                Robustness2 = robustness2,
                ShaderInt64 = (bool)features2.Features.ShaderInt64,
                FragmentStoresAndAtomics = (bool)features2.Features.FragmentStoresAndAtomics,
                VertexPipelineStoresAndAtomics = (bool)features2.Features.VertexPipelineStoresAndAtomics,
                StorageImageWriteWithoutFormat = (bool)features2.Features.ShaderStorageImageWriteWithoutFormat,
                IndependentBlend = (bool)features2.Features.IndependentBlend,
                ArrayDynamicIndexing =
                    (bool)features2.Features.ShaderSampledImageArrayDynamicIndexing
                    && (bool)features2.Features.ShaderStorageBufferArrayDynamicIndexing
                    && (bool)features2.Features.ShaderStorageImageArrayDynamicIndexing
                    && (bool)features2.Features.ShaderUniformBufferArrayDynamicIndexing,
                PortabilitySubset = portabilitySubsetFeaturesPtr is not null,
                PortabilityFeatures = portabilitySubsetFeaturesPtr is null
                    ? default
                    : *portabilitySubsetFeaturesPtr,
                SamplerMipLodBias = portabilitySubsetFeaturesPtr is null
                    || (bool)portabilitySubsetFeaturesPtr->SamplerMipLodBias,

                AccelerationStructureLimits = accelerationPropertiesPtr is null
                    ? default
                    : *accelerationPropertiesPtr,
                RayTracingLimits = rayTracingPropertiesPtr is null ? default : *rayTracingPropertiesPtr,
                DescriptorBufferLimits = descriptorBufferPropertiesPtr is null ? default : *descriptorBufferPropertiesPtr,
                Limits = properties2.Properties.Limits,
            };
        }
        finally
        {
            // Runs on both return and exception, releasing the property structs only after the
            // result has copied them.
            propertiesChain.Dispose();
        }
    }

    /// <summary>
    /// Builds the enabled-feature chain for device creation from a completed
    /// <see cref="VulkanDeviceCapabilities"/>, enabling exactly the features the
    /// probe found set and whose extensions are in
    /// <see cref="VulkanDeviceCapabilities.EnabledExtensions"/>. The inverse of
    /// <see cref="Probe"/>, which only reads what's supported.
    ///
    /// The core descriptor-indexing flags are enabled straight from the single
    /// <see cref="VulkanDeviceCapabilities.DescriptorIndexing"/> answer; the optional
    /// non-uniform-indexing and update-after-bind flags come from
    /// <see cref="VulkanDeviceCapabilities.DescriptorIndexingOptions"/> and are
    /// left off when descriptor indexing is unsupported.
    /// </summary>
    public static unsafe PhysicalDeviceFeatures BuildEnabledFeatures(
        VulkanDeviceCapabilities capabilities,
        VulkanStructChain chain,
        uint apiVersion)
    {
        // Enabling is keyed to EnabledExtensions, so each block below needs both the capability
        // flag and the listed name. This local function is declared before the null checks but
        // only called after them.
        bool EnabledExtension(string extension) => capabilities.EnabledExtensions.Contains(extension);

        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(chain);

        // Adds all three robustness2 bits together, mirroring the all-or-nothing probe.
        if (capabilities.Robustness2 && EnabledExtension("VK_EXT_robustness2"))
        {
            chain.Add(new PhysicalDeviceRobustness2FeaturesEXT
            {
                SType = StructureType.PhysicalDeviceRobustness2FeaturesExt,
                RobustBufferAccess2 = true,
                RobustImageAccess2 = true,
                NullDescriptor = true,
            });
        }

        // Device fault has no capability flag here. It is enabled whenever its name is in the
        // list, and BuildExtensionList adds that name whenever the device reports it.
        if (EnabledExtension("VK_EXT_device_fault"))
        {
            chain.Add(new PhysicalDeviceFaultFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceFaultFeaturesExt,
                DeviceFault = true,
            });
        }

        if (capabilities.DynamicRenderingLocalRead && EnabledExtension("VK_KHR_dynamic_rendering_local_read"))
        {
            chain.Add(new PhysicalDeviceDynamicRenderingLocalReadFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceDynamicRenderingLocalReadFeaturesKhr,
                DynamicRenderingLocalRead = true,
            });
        }

        if (capabilities.MutableDescriptorType && EnabledExtension("VK_EXT_mutable_descriptor_type"))
        {
            chain.Add(new PhysicalDeviceMutableDescriptorTypeFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceMutableDescriptorTypeFeaturesExt,
                MutableDescriptorType = true,
            });
        }

        // Descriptor buffer and mutable descriptor type are only listed together, because
        // BuildExtensionList adds both names under the same flag.
        if (capabilities.DescriptorBuffer && EnabledExtension("VK_EXT_descriptor_buffer"))
        {
            chain.Add(new PhysicalDeviceDescriptorBufferFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceDescriptorBufferFeaturesExt,
                DescriptorBuffer = true,
            });
        }

        // The extension name is listed whenever it is available, so the capability bit is what
        // decides here.
        if (capabilities.ComputeDerivativeGroupQuads && EnabledExtension("VK_KHR_compute_shader_derivatives"))
        {
            chain.Add(new PhysicalDeviceComputeShaderDerivativesFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceComputeShaderDerivativesFeaturesKhr,
                ComputeDerivativeGroupQuads = true,
            });
        }

        if (capabilities.RayTracingPositionFetch && EnabledExtension("VK_KHR_ray_tracing_position_fetch"))
        {
            chain.Add(new PhysicalDeviceRayTracingPositionFetchFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayTracingPositionFetchFeaturesKhr,
                RayTracingPositionFetch = true,
            });
        }

        // Indirect tracing and primitive culling pass through from the probe's raw bits and are
        // only set inside this gated block.
        if (capabilities.RayTracingPipeline && EnabledExtension("VK_KHR_ray_tracing_pipeline"))
        {
            chain.Add(new PhysicalDeviceRayTracingPipelineFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayTracingPipelineFeaturesKhr,
                RayTracingPipeline = true,
                RayTracingPipelineTraceRaysIndirect = capabilities.RayTracingIndirect,
                RayTraversalPrimitiveCulling = capabilities.RayTraversalPrimitiveCulling,
            });
        }

        if (capabilities.RayQuery && EnabledExtension("VK_KHR_ray_query"))
        {
            chain.Add(new PhysicalDeviceRayQueryFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceRayQueryFeaturesKhr,
                RayQuery = true,
            });
        }

        // Update-after-bind for acceleration structures comes straight from the probed bit and
        // applies only when acceleration structures are enabled.
        if (capabilities.AccelerationStructure && EnabledExtension("VK_KHR_acceleration_structure"))
        {
            chain.Add(new PhysicalDeviceAccelerationStructureFeaturesKHR
            {
                SType = StructureType.PhysicalDeviceAccelerationStructureFeaturesKhr,
                AccelerationStructure = true,
                DescriptorBindingAccelerationStructureUpdateAfterBind = capabilities.AccelerationStructureUpdateAfterBind,
            });
        }

        // Only a Streamline probe can set PresentId, so this block adds nothing otherwise.
        if (capabilities.PresentId && EnabledExtension("VK_KHR_present_id"))
        {
            chain.Add(new PhysicalDevicePresentIdFeaturesKHR
            {
                SType = (StructureType)VulkanExtensionNames.PresentIdFeaturesStructureType,
                PresentId = true,
            });
        }

        // Probe reported the 1.3 features only when its apiVersion reached 1.3. A lower version
        // here skips the struct, so Synchronization2, DynamicRendering and PrivateData stay off
        // even if reported. Maintenance4 is requested whenever this struct is added, with no
        // probed flag behind it.
        if (apiVersion >= Vk.Version13)
        {
            chain.Add(new PhysicalDeviceVulkan13Features
            {
                SType = StructureType.PhysicalDeviceVulkan13Features,
                Synchronization2 = capabilities.Synchronization2,
                DynamicRendering = capabilities.DynamicRendering,
                Maintenance4 = true,
                PrivateData = capabilities.PrivateData,
            });
        }

        // With descriptor indexing unsupported, default options turn every optional indexing flag
        // off. A device reporting update-after-bind without the baseline set therefore gets
        // neither.
        DescriptorIndexingOptions indexing = capabilities.DescriptorIndexing
            ? capabilities.DescriptorIndexingOptions
            : default;
        // Always added. The seven baseline indexing flags mirror the single DescriptorIndexing
        // answer, which Probe built from the same seven bits.
        chain.Add(new PhysicalDeviceVulkan12Features
        {
            SType = StructureType.PhysicalDeviceVulkan12Features,
            BufferDeviceAddress = capabilities.BufferDeviceAddress,
            TimelineSemaphore = capabilities.TimelineSemaphore,
            ScalarBlockLayout = capabilities.ScalarBlockLayout,
            HostQueryReset = capabilities.HostQueryReset,
            ShaderFloat16 = capabilities.ShaderFloat16,
            ShaderBufferInt64Atomics = capabilities.ShaderInt64Atomics,
            DescriptorIndexing = capabilities.DescriptorIndexing,
            RuntimeDescriptorArray = capabilities.DescriptorIndexing,
            DescriptorBindingPartiallyBound = capabilities.DescriptorIndexing,
            DescriptorBindingUpdateUnusedWhilePending = capabilities.DescriptorIndexing,
            DescriptorBindingVariableDescriptorCount = capabilities.DescriptorIndexing,
            ShaderSampledImageArrayNonUniformIndexing = capabilities.DescriptorIndexing,
            ShaderStorageBufferArrayNonUniformIndexing = capabilities.DescriptorIndexing,
            ShaderStorageImageArrayNonUniformIndexing = indexing.StorageImageArrayNonUniformIndexing,
            ShaderUniformBufferArrayNonUniformIndexing = indexing.UniformBufferArrayNonUniformIndexing,
            DescriptorBindingSampledImageUpdateAfterBind = indexing.SampledImageUpdateAfterBind,
            DescriptorBindingStorageImageUpdateAfterBind = indexing.StorageImageUpdateAfterBind,
            DescriptorBindingStorageBufferUpdateAfterBind = indexing.StorageBufferUpdateAfterBind,
            DescriptorBindingUniformBufferUpdateAfterBind = indexing.UniformBufferUpdateAfterBind,
        });

        if (capabilities.PortabilitySubset && EnabledExtension("VK_KHR_portability_subset"))
        {
            // Starts from the probed portability bits so the device gets exactly what it reported.
            // SType is set again and PNext cleared so that any link kept in the stored copy is not
            // carried into this chain.
            PhysicalDevicePortabilitySubsetFeaturesKHR portability = capabilities.PortabilityFeatures;
            portability.SType = StructureType.PhysicalDevicePortabilitySubsetFeaturesKhr;
            portability.PNext = null;
            chain.Add(portability);
        }

        // Added only if at least one of its features is wanted. Storage16Bit sets both 16-bit
        // access bits together, as Probe required both.
        if (capabilities.Storage16Bit || capabilities.ShaderDrawParameters)
        {
            chain.Add(new PhysicalDeviceVulkan11Features
            {
                SType = StructureType.PhysicalDeviceVulkan11Features,
                StorageBuffer16BitAccess = capabilities.Storage16Bit,
                UniformAndStorageBuffer16BitAccess = capabilities.Storage16Bit,
                ShaderDrawParameters = capabilities.ShaderDrawParameters,
            });
        }

        // Core features are returned by value rather than chained. The four dynamic-indexing flags
        // share the single ArrayDynamicIndexing answer, which Probe set only when all four were
        // supported.
        return new PhysicalDeviceFeatures
        {
            SamplerAnisotropy = capabilities.SamplerAnisotropy,
            MultiDrawIndirect = capabilities.MultiDrawIndirect,
            TextureCompressionBC = capabilities.TextureCompressionBc,
            RobustBufferAccess = capabilities.RobustBufferAccess,
            ShaderInt64 = capabilities.ShaderInt64,
            FragmentStoresAndAtomics = capabilities.FragmentStoresAndAtomics,
            VertexPipelineStoresAndAtomics = capabilities.VertexPipelineStoresAndAtomics,
            ShaderStorageImageWriteWithoutFormat = capabilities.StorageImageWriteWithoutFormat,
            IndependentBlend = capabilities.IndependentBlend,

            ShaderSampledImageArrayDynamicIndexing = capabilities.ArrayDynamicIndexing,
            ShaderStorageBufferArrayDynamicIndexing = capabilities.ArrayDynamicIndexing,
            ShaderStorageImageArrayDynamicIndexing = capabilities.ArrayDynamicIndexing,
            ShaderUniformBufferArrayDynamicIndexing = capabilities.ArrayDynamicIndexing,
        };
    }

    /// <summary>
    /// Turns the final flags into the list Probe stores as EnabledExtensions. Unconditional names
    /// are taken whenever the device lists them, and gated names only when their flag is true.
    /// </summary>
    private static List<string> BuildExtensionList(
        HashSet<string> available,
        bool accelerationStructure,
        bool rayTracingPipeline,
        bool rayQuery,
        bool descriptorBuffer,
        bool positionFetch,
        bool localRead,
        bool robustness2,
        bool presentId)
    {
        // Always first, and added without checking available.
        List<string> enabled =
        [
            "VK_KHR_swapchain",
        ];

        // Skips names the device does not list and names already taken, so no entry appears twice.
        // For example, with accelerationStructure true and available lacking
        // VK_KHR_buffer_device_address, the other three names in that group are still added.
        void Take(string name)
        {
            if (available.Contains(name) && !enabled.Contains(name))
            {
                enabled.Add(name);
            }
        }

        // Taken on availability alone, the same condition under which Probe chained its feature
        // struct and set PortabilitySubset.
        Take("VK_KHR_portability_subset");
        if (robustness2)
        {
            Take("VK_EXT_robustness2");
        }

        // Diagnostics, memory and maintenance names are taken on availability alone. Maintenance5
        // is always present when descriptor buffer survived, because Probe required it in
        // available.
        Take("VK_EXT_device_fault");
        Take("VK_NV_device_diagnostic_checkpoints");
        Take("VK_EXT_memory_budget");
        Take("VK_EXT_memory_priority");
        Take("VK_KHR_maintenance4");
        Take("VK_KHR_maintenance5");
        Take("VK_KHR_maintenance6");
        // Taken on availability even when ComputeDerivativeGroupQuads is false, in which case
        // BuildEnabledFeatures adds no struct for it.
        Take("VK_KHR_compute_shader_derivatives");

        if (localRead)
        {
            Take("VK_KHR_dynamic_rendering_local_read");
        }

        // The only place mutable descriptor type is listed, under the descriptor buffer flag.
        if (descriptorBuffer)
        {
            Take("VK_EXT_descriptor_buffer");
            Take("VK_EXT_mutable_descriptor_type");
        }

        // Probe already required deferred host operations in available. The buffer device address
        // and descriptor indexing names are taken if the device lists them.
        if (accelerationStructure)
        {
            Take("VK_KHR_acceleration_structure");
            Take("VK_KHR_deferred_host_operations");
            Take("VK_KHR_buffer_device_address");
            Take("VK_EXT_descriptor_indexing");
        }

        // Probe keeps rayQuery true whenever accelerationStructure, rayTracingPipeline or
        // positionFetch is true. Those groups therefore never appear without the ray query name,
        // whose availability the probe also confirmed.
        if (rayQuery)
        {
            Take("VK_KHR_ray_query");
        }

        // Pipeline support pulls in its companion names where the device lists them.
        if (rayTracingPipeline)
        {
            Take("VK_KHR_ray_tracing_pipeline");
            Take("VK_KHR_pipeline_library");
            Take("VK_KHR_shader_float_controls");
            Take("VK_KHR_spirv_1_4");
        }

        if (positionFetch)
        {
            Take("VK_KHR_ray_tracing_position_fetch");
        }

        // Listed only on the Streamline path, since presentId cannot be true otherwise.
        if (presentId)
        {
            Take("VK_KHR_present_id");
        }

        return enabled;
    }
}
