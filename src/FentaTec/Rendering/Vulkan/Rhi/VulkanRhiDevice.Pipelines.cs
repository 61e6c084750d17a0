/*
 * Turns the renderer's backend-neutral descriptors into Vulkan samplers, descriptor set layouts,
 * pipeline layouts and dynamic-rendering graphics pipelines, and reads the device's limits in
 * shared terms. Each create method checks for disposal, fills Vulkan create-info structures
 * through VulkanRhiTranslation, and pins managed arrays only for the length of the native call. It
 * then wraps the returned handle in a backend object. The objects feed into one another: bind
 * group layouts become set layouts inside a pipeline layout, and a render pipeline casts that
 * pipeline layout back to its handle. Every object passed in must therefore come from this
 * backend.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Samplers, layouts and render pipelines: the objects a draw is described by, created once and
/// bound many times.
/// </summary>
internal sealed partial class VulkanRhiDevice
{
    /// <summary>
    /// Every field of the descriptor maps one-to-one onto the Vulkan sampler, except anisotropy and
    /// mip bias, which are gated by device features.
    /// </summary>
    public unsafe IRhiSampler CreateSampler(in RhiSamplerDescriptor descriptor)
    {
        ThrowIfDisposed();
        // Anisotropy is asked for only above 1 and only where the device has the feature, and it
        // never exceeds the device's limit.
        var anisotropy = _device.SamplerAnisotropy && descriptor.MaxAnisotropy > 1;
        // For example, asking for 16 on a device whose limit is 8 gives 8. Asking for 1 turns
        // anisotropy off and sends 1.
        var create = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MinFilter = VulkanRhiTranslation.Filter(descriptor.MinFilter),
            MagFilter = VulkanRhiTranslation.Filter(descriptor.MagFilter),
            MipmapMode = VulkanRhiTranslation.MipmapFilter(descriptor.MipFilter),
            AddressModeU = VulkanRhiTranslation.AddressMode(descriptor.AddressU),
            AddressModeV = VulkanRhiTranslation.AddressMode(descriptor.AddressV),
            AddressModeW = VulkanRhiTranslation.AddressMode(descriptor.AddressW),
            AnisotropyEnable = anisotropy,
            MaxAnisotropy = anisotropy
                ? Math.Min(descriptor.MaxAnisotropy, _device.Selection.Properties.Limits.MaxSamplerAnisotropy)
                : 1f,
            CompareEnable = descriptor.Compare is not null,
            CompareOp = descriptor.Compare is { } compare ? VulkanRhiTranslation.Compare(compare) : CompareOp.Always,
            MinLod = descriptor.LodMin,
            MaxLod = descriptor.LodMax,
            // A bias the device cannot apply portably is dropped, so textures sample unbiased.
            MipLodBias = _device.SamplerMipLodBias ? descriptor.MipLodBias : 0f,
            BorderColor = BorderColor.FloatTransparentBlack,
        };
        // The sampler is created with the logical device held by _device, and the wrapper is given
        // the same device handle.
        VkCheck.Ok(_vk.CreateSampler(_device.Device, &create, null, out var sampler), "vkCreateSampler");
        return new VulkanRhiSampler(_vk, _device.Device, sampler, descriptor.Label);
    }

    /// <summary>
    /// Each entry becomes one descriptor at the binding number it gives. HasDynamicOffset lets
    /// BindingType choose the dynamic variant of the type, and binding numbers pass through without
    /// any check for duplicates.
    /// </summary>
    public unsafe IRhiBindGroupLayout CreateBindGroupLayout(RhiBindGroupLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        var bindings = new DescriptorSetLayoutBinding[descriptor.Entries.Count];
        for (var i = 0; i < bindings.Length; i++)
        {
            var entry = descriptor.Entries[i];
            // DescriptorCount is always 1, so an entry can never describe an array of descriptors.
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = (uint)entry.Binding,
                DescriptorType = VulkanRhiTranslation.BindingType(entry.Type, entry.HasDynamicOffset),
                DescriptorCount = 1,
                StageFlags = VulkanRhiTranslation.ShaderStages(entry.Visibility),
            };
        }

        fixed (DescriptorSetLayoutBinding* bindingsPtr = bindings)
        {
            var create = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = (uint)bindings.Length,
                PBindings = bindingsPtr,
            };
            VkCheck.Ok(_vk.CreateDescriptorSetLayout(_device.Device, &create, null, out var layout),
                "vkCreateDescriptorSetLayout");
            // The wrapper keeps the whole descriptor together with the Vulkan handle.
            return new VulkanRhiBindGroupLayout(_vk, _device.Device, layout, descriptor);
        }
    }

    public unsafe IRhiPipelineLayout CreatePipelineLayout(RhiPipelineLayoutDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        // The position of a bind group layout in the descriptor becomes its set index: the layout
        // at index 0 is set 0, and so on.
        var setLayouts = new DescriptorSetLayout[descriptor.BindGroupLayouts.Count];
        for (var i = 0; i < setLayouts.Length; i++)
        {
            // Each layout must be a VulkanRhiBindGroupLayout, or the cast throws.
            setLayouts[i] = ((VulkanRhiBindGroupLayout)descriptor.BindGroupLayouts[i]).Handle;
        }

        // Push data is one range from offset zero, visible to the stages the descriptor names.
        var pushRange = new PushConstantRange
        {
            StageFlags = VulkanRhiTranslation.ShaderStages(descriptor.PushDataVisibility),
            Offset = 0,
            Size = (uint)descriptor.PushDataBytes,
        };
        // The push range is attached only when PushDataBytes is above zero, because Vulkan does
        // not accept a push constant range of size zero. With zero, the count is 0 and the pointer
        // is null.
        fixed (DescriptorSetLayout* setLayoutsPtr = setLayouts)
        {
            var create = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = (uint)setLayouts.Length,
                PSetLayouts = setLayoutsPtr,
                PushConstantRangeCount = descriptor.PushDataBytes > 0 ? 1u : 0u,
                PPushConstantRanges = descriptor.PushDataBytes > 0 ? &pushRange : null,
            };
            VkCheck.Ok(_vk.CreatePipelineLayout(_device.Device, &create, null, out var layout), "vkCreatePipelineLayout");
            return new VulkanRhiPipelineLayout(_vk, _device.Device, layout, descriptor);
        }
    }

    /// <summary>
    /// A graphics pipeline for dynamic rendering: the attachment formats are given with the
    /// pipeline instead of through a render pass object, and viewport, scissor and blend
    /// constant are set on the encoder.
    /// </summary>
    public unsafe IRhiRenderPipeline CreateRenderPipeline(RhiRenderPipelineDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        RequireDynamicRendering();

        // The entry-point names are converted to UTF-8 and held by using declarations until the
        // method returns, so the pointers in the stage infos stay valid through
        // vkCreateGraphicsPipelines.
        using var vertexEntry = new Utf8String(descriptor.Vertex.EntryPoint);
        using var fragmentEntry = new Utf8String(descriptor.Fragment.EntryPoint);
        using var vertexConstants = new VulkanSpecialization(descriptor.Vertex.Constants);
        using var fragmentConstants = new VulkanSpecialization(descriptor.Fragment.Constants);
        // vertexInfo and fragmentInfo are locals whose addresses go to Describe, so the
        // specialization data they describe lives as long as this call.
        SpecializationInfo vertexInfo;
        SpecializationInfo fragmentInfo;
        // Exactly two stages are always built, and descriptor.Fragment is read without a null
        // check, so this backend needs a fragment stage on every render pipeline.
        var stages = stackalloc PipelineShaderStageCreateInfo[2];
        stages[0] = new PipelineShaderStageCreateInfo
        {
            SType = StructureType.PipelineShaderStageCreateInfo,
            Stage = ShaderStageFlags.VertexBit,
            Module = ((VulkanRhiShaderModule)descriptor.Vertex.Module).Handle,
            PName = vertexEntry.Pointer,
            PSpecializationInfo = vertexConstants.Describe(&vertexInfo),
        };
        stages[1] = new PipelineShaderStageCreateInfo
        {
            SType = StructureType.PipelineShaderStageCreateInfo,
            Stage = ShaderStageFlags.FragmentBit,
            Module = ((VulkanRhiShaderModule)descriptor.Fragment.Module).Handle,
            PName = fragmentEntry.Pointer,
            PSpecializationInfo = fragmentConstants.Describe(&fragmentInfo),
        };

        // Each vertex buffer layout binds at the slot of its index.
        var vertexBindings = new VertexInputBindingDescription[descriptor.VertexBuffers.Count];
        // The attributes of every buffer go into one flat list, each tagged with its buffer's
        // slot. For example, buffers with 3 and 1 attributes give four descriptions: three on
        // binding 0 and one on binding 1.
        var vertexAttributes = new List<VertexInputAttributeDescription>();
        for (var slot = 0; slot < vertexBindings.Length; slot++)
        {
            var layout = descriptor.VertexBuffers[slot];
            vertexBindings[slot] = new VertexInputBindingDescription
            {
                Binding = (uint)slot,
                Stride = (uint)layout.Stride,
                InputRate = VulkanRhiTranslation.StepMode(layout.StepMode),
            };
            foreach (var attribute in layout.Attributes)
            {
                vertexAttributes.Add(new VertexInputAttributeDescription
                {
                    Location = (uint)attribute.Location,
                    Binding = (uint)slot,
                    Format = VulkanRhiTranslation.VertexFormat(attribute.Format),
                    Offset = (uint)attribute.Offset,
                });
            }
        }

        // colorFormats and blends are parallel, and index i is color attachment i in both the
        // rendering info and the blend state.
        var colorFormats = new Format[descriptor.ColorTargets.Count];
        var blends = new PipelineColorBlendAttachmentState[descriptor.ColorTargets.Count];
        for (var i = 0; i < colorFormats.Length; i++)
        {
            var target = descriptor.ColorTargets[i];
            colorFormats[i] = VulkanRhiTranslation.TextureFormat(target.Format);
            // No blend state means the source replaces the target.
            var blend = target.Blend ?? new RhiBlendState(RhiBlendComponent.Replace, RhiBlendComponent.Replace);
            // When blending is off, Vulkan ignores the factors, so the Replace defaults only give
            // the fields defined values.
            blends[i] = new PipelineColorBlendAttachmentState
            {
                BlendEnable = target.Blend is not null,
                SrcColorBlendFactor = VulkanRhiTranslation.BlendFactor(blend.Color.Source),
                DstColorBlendFactor = VulkanRhiTranslation.BlendFactor(blend.Color.Destination),
                ColorBlendOp = VulkanRhiTranslation.BlendOperation(blend.Color.Operation),
                SrcAlphaBlendFactor = VulkanRhiTranslation.BlendFactor(blend.Alpha.Source),
                DstAlphaBlendFactor = VulkanRhiTranslation.BlendFactor(blend.Alpha.Destination),
                AlphaBlendOp = VulkanRhiTranslation.BlendOperation(blend.Alpha.Operation),
                ColorWriteMask = VulkanRhiTranslation.ColorWrite(target.Write),
            };
        }

        var primitive = descriptor.Primitive;
        var depthStencil = descriptor.DepthStencil;
        // Without a depth state the format is Undefined, which tells dynamic rendering there is no
        // depth attachment.
        var depthFormat = depthStencil is { } depth ? VulkanRhiTranslation.TextureFormat(depth.Format) : Format.Undefined;
        // The pipeline fixes none of these three states, so the encoder must set them before
        // drawing. The count of 3 given to PipelineDynamicStateCreateInfo must match this list.
        var dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor, DynamicState.BlendConstants };

        fixed (VertexInputBindingDescription* bindingsPtr = vertexBindings)
        fixed (VertexInputAttributeDescription* attributesPtr = vertexAttributes.ToArray())
        fixed (Format* colorFormatsPtr = colorFormats)
        fixed (PipelineColorBlendAttachmentState* blendsPtr = blends)
        {
            // The stencil format copies the depth format only when that format has stencil. A
            // depth-only format leaves stencil Undefined.
            var rendering = new PipelineRenderingCreateInfo
            {
                SType = StructureType.PipelineRenderingCreateInfo,
                ColorAttachmentCount = (uint)colorFormats.Length,
                PColorAttachmentFormats = colorFormatsPtr,
                DepthAttachmentFormat = depthFormat,
                StencilAttachmentFormat = depthStencil is { } stencil && stencil.Format.HasStencil() ? depthFormat : Format.Undefined,
            };
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo,
                VertexBindingDescriptionCount = (uint)vertexBindings.Length,
                PVertexBindingDescriptions = bindingsPtr,
                VertexAttributeDescriptionCount = (uint)vertexAttributes.Count,
                PVertexAttributeDescriptions = attributesPtr,
            };
            var inputAssembly = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = VulkanRhiTranslation.Topology(primitive.Topology),
                // A strip with a strip index format restarts at the all-ones index.
                PrimitiveRestartEnable = primitive.StripIndexFormat is not null,
            };
            // One viewport and one scissor are declared with no values, since both are dynamic
            // states set on the encoder.
            var viewport = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                ScissorCount = 1,
            };
            // Depth bias turns on only when either factor is nonzero. For example, a constant of 0
            // with a slope of 1.5 enables it; a missing depth state leaves both factors at 0.
            var rasterization = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                CullMode = VulkanRhiTranslation.CullMode(primitive.CullMode),
                FrontFace = VulkanRhiTranslation.FrontFace(primitive.FrontFace),
                DepthBiasEnable = depthStencil is { } bias && (bias.DepthBiasConstant != 0f || bias.DepthBiasSlopeScale != 0f),
                DepthBiasConstantFactor = depthStencil?.DepthBiasConstant ?? 0f,
                DepthBiasSlopeFactor = depthStencil?.DepthBiasSlopeScale ?? 0f,
                LineWidth = 1f,
            };
            // SampleCountFlags bits equal the sample counts themselves, so a count of 4 casts to
            // the 4-sample bit. SampleCount must be a power of two, and values below 1 become 1.
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = (SampleCountFlags)Math.Max(1, descriptor.SampleCount),
            };
            // A depth state always enables the depth test. Stencil testing is never enabled here.
            var depthState = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo,
                DepthTestEnable = depthStencil is not null,
                DepthWriteEnable = depthStencil?.DepthWrite ?? false,
                DepthCompareOp = depthStencil is { } test ? VulkanRhiTranslation.Compare(test.DepthCompare) : CompareOp.Always,
            };
            var colorBlend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = (uint)blends.Length,
                PAttachments = blendsPtr,
            };
            var dynamic = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 3,
                PDynamicStates = dynamicStates,
            };
            // PNext chains the rendering info, and RenderPass stays null, which is how a pipeline
            // declares that it uses dynamic rendering.
            var create = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                PNext = &rendering,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewport,
                PRasterizationState = &rasterization,
                PMultisampleState = &multisample,
                PDepthStencilState = &depthState,
                PColorBlendState = &colorBlend,
                PDynamicState = &dynamic,
                Layout = ((VulkanRhiPipelineLayout)descriptor.Layout).Handle,
            };
            // The device's pipeline cache is passed so that repeated pipeline builds can reuse
            // cached results.
            VkCheck.Ok(_vk.CreateGraphicsPipelines(_device.Device, _device.PipelineCache, 1, &create, null, out var pipeline),
                "vkCreateGraphicsPipelines");
            // The render pipeline wrapper keeps the RHI layout object, not just its native handle.
            return new VulkanRhiRenderPipeline(_vk, _device.Device, pipeline, descriptor.Layout, descriptor.Label);
        }
    }

    /// <summary>The device's limits, in the shared terms; a per-stage limit is the device's own.</summary>
    private static unsafe RhiLimits ReadLimits(VulkanDevice device)
    {
        var limits = device.Selection.Properties.Limits;
        // Only sample counts that both color and depth attachments support survive the AND. For
        // example, color {1,2,4,8} AND depth {1,2,4} leaves {1,2,4}, which is then passed to
        // SampleCount.
        var samples = limits.FramebufferColorSampleCounts & limits.FramebufferDepthSampleCounts;
        return new RhiLimits(
            MaxTextureDimension2D: Clamp(limits.MaxImageDimension2D),
            MaxTextureDimension3D: Clamp(limits.MaxImageDimension3D),
            MaxTextureArrayLayers: Clamp(limits.MaxImageArrayLayers),
            MaxBindGroups: Clamp(limits.MaxBoundDescriptorSets),
            MaxSamplersPerStage: Clamp(limits.MaxPerStageDescriptorSamplers),
            MaxSampledTexturesPerStage: Clamp(limits.MaxPerStageDescriptorSampledImages),
            MaxStorageBuffersPerStage: Clamp(limits.MaxPerStageDescriptorStorageBuffers),
            MaxStorageTexturesPerStage: Clamp(limits.MaxPerStageDescriptorStorageImages),
            MaxUniformBufferBindingSize: limits.MaxUniformBufferRange,
            MaxStorageBufferBindingSize: limits.MaxStorageBufferRange,
            MaxPushDataBytes: Clamp(limits.MaxPushConstantsSize),
            MaxComputeWorkgroupStorageBytes: Clamp(limits.MaxComputeSharedMemorySize),
            MaxComputeInvocationsPerWorkgroup: Clamp(limits.MaxComputeWorkGroupInvocations),
            MaxComputeWorkgroupsPerDimension: Clamp(Math.Min(limits.MaxComputeWorkGroupCount[0],
                Math.Min(limits.MaxComputeWorkGroupCount[1], limits.MaxComputeWorkGroupCount[2]))),
            MaxColorAttachments: Clamp(limits.MaxColorAttachments),
            MaxSampleCount: SampleCount(samples));

        // A limit above int.MaxValue, such as 0xFFFFFFFF, is reported as int.MaxValue instead of
        // wrapping to a negative number.
        static int Clamp(uint value) => (int)Math.Min(value, int.MaxValue);
    }
}
