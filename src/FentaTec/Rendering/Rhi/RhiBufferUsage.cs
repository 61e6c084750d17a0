using System;
namespace FentaTec.Rendering.Rhi;

/// <summary>
/// Buffer usage flags. The push ring creates its buffers with Uniform and CopyDestination only,
/// which is enough for WriteBuffer uploads.
/// </summary>
[Flags]
public enum RhiBufferUsage
{
    None = 0,

    CopySource = 1 << 0,
    CopyDestination = 1 << 1,

    Vertex = 1 << 2,
    Index = 1 << 3,

    Uniform = 1 << 4,
    Storage = 1 << 5,

    Indirect = 1 << 6,

    MapRead = 1 << 7,
    MapWrite = 1 << 8,

    QueryResolve = 1 << 9,

    RayTracingInput = 1 << 10,

    AccelerationStructureScratch = 1 << 11,

    /// <summary>Shaders reach the buffer through a handle (<see cref="IRhiBuffer.ShaderHandle"/>) rather than a binding.</summary>
    ShaderDeviceAddress = 1 << 12,

    /// <summary>The buffer holds built acceleration structures.</summary>
    AccelerationStructureStorage = 1 << 13
}
