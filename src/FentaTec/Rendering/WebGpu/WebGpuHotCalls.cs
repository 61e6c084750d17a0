/*
 * Declares direct native entry points into wgpu_native for render-pass and compute-pass commands
 * (binding pipelines, bind groups and buffers, then drawing or dispatching) and for writing bytes
 * into a buffer through a queue. Handles go across as raw IntPtr values and enums as raw uint
 * numbers.
 */
using System;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu;

internal static class WebGpuHotCalls
{
    /// <summary>
    /// ExactSpelling stops the runtime from trying name variants, so wgpu_native must export
    /// exactly this entry point name.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetPipeline", ExactSpelling = true)]
    public static extern void wgpuRenderPassEncoderSetPipeline(IntPtr renderPassEncoder, IntPtr pipeline);

    /// <summary>
    /// dynamicOffsets is read for dynamicOffsetCount uint values, so a managed array must be
    /// pinned, for example with fixed, for the length of the call.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetBindGroup", ExactSpelling = true)]
    public static unsafe extern void wgpuRenderPassEncoderSetBindGroup(IntPtr renderPassEncoder, uint groupIndex, IntPtr group, nuint dynamicOffsetCount, uint* dynamicOffsets);

    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetVertexBuffer", ExactSpelling = true)]
    public static extern void wgpuRenderPassEncoderSetVertexBuffer(IntPtr renderPassEncoder, uint slot, IntPtr buffer, ulong offset, ulong size);

    /// <summary>
    /// format is the native index format enum value passed as its raw number.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetIndexBuffer", ExactSpelling = true)]
    public static extern void wgpuRenderPassEncoderSetIndexBuffer(IntPtr renderPassEncoder, IntPtr buffer, uint format, ulong offset, ulong size);

    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDraw", ExactSpelling = true)]
    public static extern void wgpuRenderPassEncoderDraw(IntPtr renderPassEncoder, uint vertexCount, uint instanceCount, uint firstVertex, uint firstInstance);

    /// <summary>
    /// baseVertex is signed because it is added to each index before the vertex is fetched, and it
    /// may be negative.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDrawIndexed", ExactSpelling = true)]
    public static extern void wgpuRenderPassEncoderDrawIndexed(IntPtr renderPassEncoder, uint indexCount, uint instanceCount, uint firstIndex, int baseVertex, uint firstInstance);

    [DllImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetPipeline", ExactSpelling = true)]
    public static extern void wgpuComputePassEncoderSetPipeline(IntPtr computePassEncoder, IntPtr pipeline);

    [DllImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetBindGroup", ExactSpelling = true)]
    public static unsafe extern void wgpuComputePassEncoderSetBindGroup(IntPtr computePassEncoder, uint groupIndex, IntPtr group, nuint dynamicOffsetCount, uint* dynamicOffsets);

    /// <summary>
    /// Counts are workgroups per axis, not threads: 1024 items with a workgroup size of 64 need
    /// workgroupCountX = 16.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderDispatchWorkgroups", ExactSpelling = true)]
    public static extern void wgpuComputePassEncoderDispatchWorkgroups(IntPtr computePassEncoder, uint workgroupCountX, uint workgroupCountY, uint workgroupCountZ);

    /// <summary>
    /// Reads size bytes starting at data; WebGPU requires both bufferOffset and size to be
    /// multiples of 4.
    /// </summary>
    [DllImport("wgpu_native", EntryPoint = "wgpuQueueWriteBuffer", ExactSpelling = true)]
    public static unsafe extern void wgpuQueueWriteBuffer(IntPtr queue, IntPtr buffer, ulong bufferOffset, void* data, nuint size);
}
