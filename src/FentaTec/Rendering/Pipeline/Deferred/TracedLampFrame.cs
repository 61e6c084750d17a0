using System;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>One frame's lamp-shadow inputs.</summary>
public readonly record struct TracedLampFrame(
    IRhiAccelerationStructure? World,
    Vector3f CameraPosition,
    ReadOnlyMemory<float> Lamps,
    int FrameIndex,
    bool Filter,
    IRhiTextureView? CutoutMasks,
    ulong RecordAddress,
    IRhiTextureView? FieldClipmaps = null,
    ReadOnlyMemory<float> Field = default,
    float MinimumVisible = 0f,
    IRhiTextureView? SunVisibility = null,
    Vector3f SunDirection = default,
    float SunLuminance = 0f,
    IRhiTextureView? LampMaps = null,
    IRhiSampler? LampMapSampler = null,
    bool LightingChanged = false,
    IRhiTextureView? CoarseMaps = null,
    ReadOnlyMemory<float> Coarse = default,
    bool Raw = false,
    IRhiBuffer? LampGrid = null);
