/*
 * Gives each kind of native WebGPU object pointer its own one-field value type, so handles of
 * different kinds cannot be swapped by mistake while each stays exactly pointer-sized. Every
 * wrapper has a zero-handle Null value and an IsValid check against zero. Because they are record
 * structs, two wrappers of one type are equal exactly when their Handle values match.
 */
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu.Native;

/// <summary>
/// Handle to a WebGPU object living inside the wgpu-native Rust instance.
/// Opaque pointer — never dereferenced from C#, only passed back to native.
/// One per wgpu-native object (instance, adapter, device, queue, buffer,
/// texture, pipeline, etc).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUInstance(nint Handle)
{
    /// <summary>
    /// default sets Handle to nint.Zero, so Null is the zero handle and its IsValid is false.
    /// </summary>
    public static WGPUInstance Null => default;
    /// <summary>
    /// Only tests for zero; a nonzero handle is not checked against any live native object.
    /// </summary>
    public bool IsValid => Handle != nint.Zero;
}

/// <summary>
/// Sequential layout around a single nint field keeps the struct the same size as a pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUAdapter(nint Handle)
{
    public static WGPUAdapter Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUDevice(nint Handle)
{
    public static WGPUDevice Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUBuffer(nint Handle)
{
    public static WGPUBuffer Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUComputePipeline(nint Handle)
{
    public static WGPUComputePipeline Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUBindGroup(nint Handle)
{
    public static WGPUBindGroup Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUBindGroupLayout(nint Handle)
{
    public static WGPUBindGroupLayout Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUCommandBuffer(nint Handle)
{
    /// <summary>
    /// WGPUCommandBuffer.Null == new WGPUCommandBuffer(nint.Zero) holds, since record equality
    /// compares only Handle.
    /// </summary>
    public static WGPUCommandBuffer Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUCommandEncoder(nint Handle)
{
    public static WGPUCommandEncoder Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUComputePassEncoder(nint Handle)
{
    public static WGPUComputePassEncoder Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUQuerySet(nint Handle)
{
    public static WGPUQuerySet Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUExternalTexture(nint Handle)
{
    public static WGPUExternalTexture Null => default;
    public bool IsValid => Handle != nint.Zero;
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct WGPUPipelineLayout(nint Handle)
{
    /// <summary>
    /// Because Null is default, an unassigned field or new array element of this type already
    /// equals Null.
    /// </summary>
    public static WGPUPipelineLayout Null => default;
    public bool IsValid => Handle != nint.Zero;
}
