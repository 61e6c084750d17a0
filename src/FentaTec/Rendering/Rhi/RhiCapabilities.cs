using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Rhi;

/// <summary>The device's queryable constraints — each a configurable dial with WebGPU defaults, never hardcoded to satisfy a backend.</summary>
public readonly record struct RhiLimits(int MaxTextureDimension2D,
                                        int MaxTextureDimension3D,
                                        int MaxTextureArrayLayers,
                                        int MaxBindGroups,
                                        int MaxSamplersPerStage,
                                        int MaxSampledTexturesPerStage,
                                        int MaxStorageBuffersPerStage,
                                        int MaxStorageTexturesPerStage,
                                        ulong MaxUniformBufferBindingSize,
                                        ulong MaxStorageBufferBindingSize,
                                        int MaxPushDataBytes,
                                        int MaxComputeWorkgroupStorageBytes,
                                        int MaxComputeInvocationsPerWorkgroup,
                                        int MaxComputeWorkgroupsPerDimension,
                                        int MaxColorAttachments,
                                        int MaxSampleCount)
{
  /// <summary>The WebGPU default device limits — the reference ceiling.</summary>
  public static RhiLimits WebGpuDefaults { get; } = new(MaxTextureDimension2D: 8192,
                                                        MaxTextureDimension3D: 2048,
                                                        MaxTextureArrayLayers: 256,
                                                        MaxBindGroups: 4,
                                                        MaxSamplersPerStage: 16,
                                                        MaxSampledTexturesPerStage: 16,
                                                        MaxStorageBuffersPerStage: 8,
                                                        MaxStorageTexturesPerStage: 4,
                                                        MaxUniformBufferBindingSize: 64 * 1024,
                                                        MaxStorageBufferBindingSize: 128ul * 1024 * 1024,
                                                        MaxPushDataBytes: 256,
                                                        MaxComputeWorkgroupStorageBytes: 16 * 1024,
                                                        MaxComputeInvocationsPerWorkgroup: 256,
                                                        MaxComputeWorkgroupsPerDimension: 65535,
                                                        MaxColorAttachments: 8,
                                                        MaxSampleCount: 4);

  /// <summary>True when this device satisfies every field of <paramref name="floor"/> — the startup check that escalates a failed floor rather than silently under-serving the contract.</summary>
  public bool Meets(RhiLimits floor) => MaxTextureDimension2D >= floor.MaxTextureDimension2D
                                     && MaxTextureDimension3D >= floor.MaxTextureDimension3D
                                     && MaxTextureArrayLayers >= floor.MaxTextureArrayLayers
                                     && MaxBindGroups >= floor.MaxBindGroups
                                     && MaxSamplersPerStage >= floor.MaxSamplersPerStage
                                     && MaxSampledTexturesPerStage >= floor.MaxSampledTexturesPerStage
                                     && MaxStorageBuffersPerStage >= floor.MaxStorageBuffersPerStage
                                     && MaxStorageTexturesPerStage >= floor.MaxStorageTexturesPerStage
                                     && MaxUniformBufferBindingSize >= floor.MaxUniformBufferBindingSize
                                     && MaxStorageBufferBindingSize >= floor.MaxStorageBufferBindingSize
                                     && MaxPushDataBytes >= floor.MaxPushDataBytes
                                     && MaxComputeWorkgroupStorageBytes >= floor.MaxComputeWorkgroupStorageBytes
                                     && MaxComputeInvocationsPerWorkgroup >= floor.MaxComputeInvocationsPerWorkgroup
                                     && MaxComputeWorkgroupsPerDimension >= floor.MaxComputeWorkgroupsPerDimension
                                     && MaxColorAttachments >= floor.MaxColorAttachments
                                     && MaxSampleCount >= floor.MaxSampleCount;
}

/// <summary>The opt-in feature flags — everything else is upgrade-gracefully-under, never required.</summary>
public readonly record struct RhiFeatures(bool RayQuery,
                                          bool TimestampQuery,
                                          bool Float32Filterable,
                                          bool DepthClamp,
                                          bool IndirectFirstInstance,
                                          bool TextureCompressionBc,
                                          bool StrictTextureSampleTypes = false,
                                          bool MultiDrawIndirect = false)
{
  /// <summary>No optional features.</summary>
  public static RhiFeatures None { get; } = new();
}

/// <summary>One indexed indirect draw's argument block — the 20-byte record <see cref="RhiCommandEncoder.DrawIndexedIndirect"/> reads, at the resource's stride.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public readonly record struct RhiDrawIndexedArguments(uint IndexCount,
                                                       uint InstanceCount,
                                                       uint FirstIndex,
                                                       int BaseVertex,
                                                       uint FirstInstance)
{
  /// <summary>Exact size in bytes.</summary>
  public const int Size = 20;
}
