/*
 * Maps WebGPU feature lists and limit structs onto the RHI's RhiFeatures and RhiLimits. Of the
 * feature flags, only float32 filtering and BC compression are read from the supported list, ray
 * query comes from the caller, and every other flag is fixed.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Translates a WebGPU adapter's supported features and limits into the RHI's capability description.
/// </summary>
public static class WebGpuCapabilities
{
    /// <summary>The push-constant size reported to the RHI.</summary>
    public const int PushDataBytes = 256;

    /// <summary>
    /// Order and duplicates in the list make no difference, because each matching entry only sets
    /// its flag to true, and an empty span leaves both flags false.
    /// </summary>
    public static RhiFeatures Features(ReadOnlySpan<WGPUFeatureName> supported, bool rayQuery)
    {
        var float32Filterable = false;
        var bcCompression = false;
        foreach (var feature in supported)
        {
            switch (feature)
            {
                case WGPUFeatureName.Float32Filterable: float32Filterable = true; break;
                case WGPUFeatureName.TextureCompressionBC: bcCompression = true; break;
            }
        }

        // The last two flags are always true and false, whatever the adapter reports. Timestamp
        // queries, depth clamping and indirect first instances are not asked of the device, so they
        // are reported absent.
        return new RhiFeatures(
            RayQuery: rayQuery,
            TimestampQuery: false,
            Float32Filterable: float32Filterable,
            DepthClamp: false,
            IndirectFirstInstance: false,
            TextureCompressionBc: bcCompression,
            StrictTextureSampleTypes: true,
            MultiDrawIndirect: false);
    }

    /// <summary>
    /// Returns true if either storage feature appears anywhere in the list, and false for an empty
    /// span.
    /// </summary>
    public static bool HasExtendedStorageFormats(ReadOnlySpan<WGPUFeatureName> supported)
    {
        foreach (var feature in supported)
        {
            if (feature is WGPUFeatureName.BGRA8UnormStorage or WGPUFeatureName.Float32BlendableStorage)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Most fields are cast straight from the native struct. The push-data size comes from
    /// PushDataBytes and the sample count from the parameter, which defaults to 4, not from the
    /// adapter.
    /// </summary>
    public static RhiLimits Limits(in WGPULimits limits, int maxSampleCount = 4)
        => new(
            MaxTextureDimension2D: (int)limits.maxTextureDimension2D,
            MaxTextureDimension3D: (int)limits.maxTextureDimension3D,
            MaxTextureArrayLayers: (int)limits.maxTextureArrayLayers,
            MaxBindGroups: (int)limits.maxBindGroups,
            MaxSamplersPerStage: (int)limits.maxSamplersPerShaderStage,
            MaxSampledTexturesPerStage: (int)limits.maxSampledTexturesPerShaderStage,
            MaxStorageBuffersPerStage: (int)limits.maxStorageBuffersPerShaderStage,
            MaxStorageTexturesPerStage: (int)limits.maxStorageTexturesPerShaderStage,
            MaxUniformBufferBindingSize: limits.maxUniformBufferBindingSize,
            MaxStorageBufferBindingSize: limits.maxStorageBufferBindingSize,
            MaxPushDataBytes: PushDataBytes,
            MaxComputeWorkgroupStorageBytes: (int)limits.maxComputeWorkgroupStorageSize,
            MaxComputeInvocationsPerWorkgroup: (int)limits.maxComputeInvocationsPerWorkgroup,
            MaxComputeWorkgroupsPerDimension: (int)limits.maxComputeWorkgroupsPerDimension,
            MaxColorAttachments: (int)limits.maxColorAttachments,
            MaxSampleCount: maxSampleCount);
}
