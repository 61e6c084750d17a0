/*
 * Binds the native WebGPU C library to C#: each partial method is bound by LibraryImport to the
 * export of the same name, using the C calling convention. Object handles travel by value.
 * Descriptors, output structs and data blocks travel as raw pointers, and the caller must keep
 * them valid for the call. A typical path creates an instance, requests an adapter and then a
 * device through future-returning calls, builds resources, records commands on an encoder,
 * finishes and submits them on the queue, and presents a surface texture. Objects are reference
 * counted through AddRef and Release pairs, and output structs holding native-owned arrays go back
 * through the FreeMembers functions.
 */
namespace FentaTec.Rendering.WebGpu.Native;

using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// Imports of the wgpu-native library functions.
/// </summary>
public static partial class WebGpu
{
    /// <summary>
    /// The import attributes below repeat the literal "wgpu_native" instead of referencing this
    /// constant, so renaming the library means editing every attribute as well as this value. The
    /// .NET native library loader adds the platform prefix and extension when it probes for the
    /// file.
    /// </summary>
    public const string LibraryName = "wgpu_native";
    /// <summary>
    /// A plain string; nothing in this class compares it with the number returned by
    /// wgpuGetVersion, so keeping it in step with the loaded binary is a manual task.
    /// </summary>
    public const string Version = "v29.0.1.1";

    // Adapter extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuAdapterAddRef(WGPUAdapter adapter);

    /// <summary>
    /// Fills a caller-owned WGPUSupportedFeatures, passed as the address of a local declared as
    /// default. The feature array it points at is allocated natively and must go back through
    /// wgpuSupportedFeaturesFreeMembers once it has been read.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterGetFeatures")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuAdapterGetFeatures(WGPUAdapter adapter, WGPUSupportedFeatures* features);

    /// <summary>
    /// Returns a WGPUStatus, and the struct is meaningful only on success. Its string members are
    /// owned by the library, so copy them into managed strings first and then call
    /// wgpuAdapterInfoFreeMembers exactly once.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterGetInfo")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuAdapterGetInfo(WGPUAdapter adapter, WGPUAdapterInfo* info);

    /// <summary>
    /// Writes the adapter's limits into the caller's WGPULimits; check the returned status before
    /// reading any field. These are the ceilings a later device request can ask for.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterGetLimits")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuAdapterGetLimits(WGPUAdapter adapter, WGPULimits* limits);

    /// <summary>
    /// The C API's boolean is a 32-bit integer, so the result arrives as uint; compare it with 0
    /// rather than with 1. This checks one feature without the allocation that
    /// wgpuAdapterGetFeatures needs.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterHasFeature")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuAdapterHasFeature(WGPUAdapter adapter, WGPUFeatureName feature);

    /// <summary>
    /// Takes the struct by value and frees the memory its string members point at. The caller's
    /// copy keeps the old pointer values, which dangle afterwards, so read nothing from it after
    /// this call and call it only once per successful info query.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterInfoFreeMembers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuAdapterInfoFreeMembers(WGPUAdapterInfo adapterInfo);

    /// <summary>
    /// Drops one reference, and the adapter goes away when the count reaches zero. Balance every
    /// wgpuAdapterAddRef, and every adapter received from a request or from enumeration, with
    /// exactly one Release.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuAdapterRelease(WGPUAdapter adapter);

    /// <summary>
    /// Starts an asynchronous device request. The device arrives through the callback described by
    /// callbackInfo, which is passed by value and carries the function pointer and user data. The
    /// returned WGPUFuture can be passed to wgpuInstanceWaitAny, or callbacks can be pumped with
    /// wgpuInstanceProcessEvents, depending on the callback mode in callbackInfo.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuAdapterRequestDevice")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUFuture wgpuAdapterRequestDevice(WGPUAdapter adapter, WGPUDeviceDescriptor* descriptor, WGPURequestDeviceCallbackInfo callbackInfo);

    // BindGroup extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupAddRef(WGPUBindGroup bindGroup);

    // BindGroupLayout extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupLayoutAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupLayoutAddRef(WGPUBindGroupLayout bindGroupLayout);

    /// <summary>
    /// Drops one reference on a bind group layout; each reference held needs its own Release.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupLayoutRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupLayoutRelease(WGPUBindGroupLayout bindGroupLayout);

    /// <summary>
    /// Label setters take WGPUStringView by value: a pointer and a length into caller memory, for
    /// example a pinned UTF-8 byte array, which must stay readable until the call returns. Labels
    /// show up in validation messages and in debugger captures.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupLayoutSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupLayoutSetLabel(WGPUBindGroupLayout bindGroupLayout, WGPUStringView label);

    /// <summary>
    /// Drops one reference on a bind group created by wgpuDeviceCreateBindGroup; pair it with each
    /// wgpuBindGroupAddRef.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupRelease(WGPUBindGroup bindGroup);

    /// <summary>
    /// Names the bind group; the string view follows the same rule as the layout label setter.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBindGroupSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBindGroupSetLabel(WGPUBindGroup bindGroup, WGPUStringView label);

    // Buffer extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBufferAddRef(WGPUBuffer buffer);

    /// <summary>
    /// Frees the buffer's GPU storage but leaves the handle alive. A destroyed buffer still needs
    /// wgpuBufferRelease, and neither of the two calls replaces the other.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferDestroy")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBufferDestroy(WGPUBuffer buffer);

    /// <summary>
    /// Returns a read-only pointer into a buffer mapped for reading. With offset 256 and size 64 it
    /// exposes bytes 256 to 319. Check for null before reading, and do not use the pointer after
    /// wgpuBufferUnmap.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferGetConstMappedRange")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void* wgpuBufferGetConstMappedRange(WGPUBuffer buffer, nuint offset, nuint size);

    /// <summary>
    /// Reports whether the buffer is unmapped, has a map pending, or is mapped. This lets a caller
    /// avoid asking for a mapped range before the map callback has run.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferGetMapState")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUBufferMapState wgpuBufferGetMapState(WGPUBuffer buffer);

    /// <summary>
    /// The writable counterpart of wgpuBufferGetConstMappedRange, for buffers mapped for writing or
    /// created already mapped. Bytes written through the pointer reach the buffer when
    /// wgpuBufferUnmap runs.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferGetMappedRange")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void* wgpuBufferGetMappedRange(WGPUBuffer buffer, nuint offset, nuint size);

    /// <summary>
    /// Size in bytes, fixed at creation. It is a ulong even on 32-bit hosts, while the mapping
    /// calls take nuint offsets and sizes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferGetSize")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial ulong wgpuBufferGetSize(WGPUBuffer buffer);

    /// <summary>
    /// Returns the usage flags fixed at creation. A map request succeeds only when these include
    /// the matching map flag.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferGetUsage")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUBufferUsage wgpuBufferGetUsage(WGPUBuffer buffer);

    /// <summary>
    /// Asks for size bytes from offset to be mapped in the given mode; the buffer is not yet mapped
    /// when this returns. Use the mapped-range getters or the Read/WriteMappedRange copies only
    /// after the callback in callbackInfo reports success. Await the WGPUFuture with
    /// wgpuInstanceWaitAny, or drive the mapping with wgpuDevicePoll. WebGPU requires offset to be
    /// a multiple of 8 and size a multiple of 4.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferMapAsync")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUFuture wgpuBufferMapAsync(WGPUBuffer buffer, WGPUMapMode mode, nuint offset, nuint size, WGPUBufferMapCallbackInfo callbackInfo);

    /// <summary>
    /// Copies size bytes, starting at offset in the mapped range, into data, and returns a status
    /// instead of handing out a pointer. The buffer must already be mapped, and data must have room
    /// for size bytes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferReadMappedRange")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuBufferReadMappedRange(WGPUBuffer buffer, nuint offset, void* data, nuint size);

    /// <summary>
    /// Drops one reference; balance it with the creating call and with every wgpuBufferAddRef.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBufferRelease(WGPUBuffer buffer);

    /// <summary>
    /// Names the buffer for diagnostics.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBufferSetLabel(WGPUBuffer buffer, WGPUStringView label);

    /// <summary>
    /// Ends the mapping, and every pointer from the mapped-range getters becomes invalid. For write
    /// mappings, the written bytes become visible to the GPU. A buffer must be unmapped before
    /// submitted commands use it.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferUnmap")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuBufferUnmap(WGPUBuffer buffer);

    /// <summary>
    /// Copies size bytes from data into the mapped range at offset and returns a status. It is the
    /// write-side partner of wgpuBufferReadMappedRange and needs a buffer mapped for writing.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuBufferWriteMappedRange")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuBufferWriteMappedRange(WGPUBuffer buffer, nuint offset, void* data, nuint size);

    // CommandBuffer extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandBufferAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandBufferAddRef(WGPUCommandBuffer commandBuffer);

    /// <summary>
    /// Drops one reference on a command buffer. A buffer from wgpuCommandEncoderFinish is submitted
    /// once and can be released after wgpuQueueSubmit.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandBufferRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandBufferRelease(WGPUCommandBuffer commandBuffer);

    /// <summary>
    /// Names the command buffer.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandBufferSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandBufferSetLabel(WGPUCommandBuffer commandBuffer, WGPUStringView label);

    // CommandEncoder extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderAddRef(WGPUCommandEncoder commandEncoder);

    /// <summary>
    /// Opens a compute pass and returns its encoder. The parent command encoder can record nothing
    /// else until wgpuComputePassEncoderEnd closes the pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderBeginComputePass")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUComputePassEncoder wgpuCommandEncoderBeginComputePass(WGPUCommandEncoder commandEncoder, WGPUComputePassDescriptor* descriptor);

    /// <summary>
    /// Opens a render pass whose descriptor lists the color attachments, with their views, load and
    /// store operations and clear colors, plus an optional depth-stencil attachment. The parent
    /// encoder is locked until wgpuRenderPassEncoderEnd, and the pass encoder still needs its own
    /// Release afterwards.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderBeginRenderPass")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPURenderPassEncoder wgpuCommandEncoderBeginRenderPass(WGPUCommandEncoder commandEncoder, WGPURenderPassDescriptor* descriptor);

    /// <summary>
    /// Zero-fills size bytes from offset. WebGPU requires offset and size to be multiples of 4, so
    /// clearing 10 bytes fails validation while clearing 12 bytes is accepted.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderClearBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderClearBuffer(WGPUCommandEncoder commandEncoder, WGPUBuffer buffer, ulong offset, ulong size);

    /// <summary>
    /// Clears the mip levels, array layers and aspect selected by range. The range goes by pointer,
    /// so it must live on the stack or be pinned for the call.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderClearTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuCommandEncoderClearTexture(WGPUCommandEncoder commandEncoder, WGPUTexture texture, WGPUImageSubresourceRange* range);

    /// <summary>
    /// Records a copy of size bytes. Offsets and size must be multiples of 4, and source and
    /// destination must be different buffers. Copying 1024 bytes to destination offset 512 needs a
    /// destination of at least 1536 bytes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderCopyBufferToBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderCopyBufferToBuffer(WGPUCommandEncoder commandEncoder, WGPUBuffer source, ulong sourceOffset, WGPUBuffer destination, ulong destinationOffset, ulong size);

    /// <summary>
    /// Uploads texels from a buffer region into a texture. In the buffer layout, bytesPerRow must
    /// be a multiple of 256. A 100-pixel row of a 4-byte format is 400 bytes, which pads to 512, so
    /// the source data must use that stride.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderCopyBufferToTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuCommandEncoderCopyBufferToTexture(WGPUCommandEncoder commandEncoder, WGPUTexelCopyBufferInfo* source, WGPUTexelCopyTextureInfo* destination, WGPUExtent3D* copySize);

    /// <summary>
    /// The reverse of the buffer-to-texture copy, with the same 256-byte bytesPerRow rule on the
    /// destination. To read a texture back, record this copy, submit, and then call
    /// wgpuBufferMapAsync on the destination.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderCopyTextureToBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuCommandEncoderCopyTextureToBuffer(WGPUCommandEncoder commandEncoder, WGPUTexelCopyTextureInfo* source, WGPUTexelCopyBufferInfo* destination, WGPUExtent3D* copySize);

    /// <summary>
    /// Copies copySize texels between textures. The formats must be copy-compatible and the region
    /// must fit inside both textures.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderCopyTextureToTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuCommandEncoderCopyTextureToTexture(WGPUCommandEncoder commandEncoder, WGPUTexelCopyTextureInfo* source, WGPUTexelCopyTextureInfo* destination, WGPUExtent3D* copySize);

    /// <summary>
    /// Ends recording and returns a command buffer for wgpuQueueSubmit; no pass may still be open.
    /// The encoder records nothing afterwards but still needs wgpuCommandEncoderRelease.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderFinish")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUCommandBuffer wgpuCommandEncoderFinish(WGPUCommandEncoder commandEncoder, WGPUCommandBufferDescriptor* descriptor);

    /// <summary>
    /// Inserts one named point into the command stream for GPU debuggers; unlike push and pop it
    /// opens no group.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderInsertDebugMarker")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderInsertDebugMarker(WGPUCommandEncoder commandEncoder, WGPUStringView markerLabel);

    /// <summary>
    /// Closes the group most recently opened by wgpuCommandEncoderPushDebugGroup. Pushes and pops
    /// must balance before Finish.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderPopDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderPopDebugGroup(WGPUCommandEncoder commandEncoder);

    /// <summary>
    /// Opens a named debug group that lasts until the matching pop.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderPushDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderPushDebugGroup(WGPUCommandEncoder commandEncoder, WGPUStringView groupLabel);

    /// <summary>
    /// Drops one reference on the command encoder.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderRelease(WGPUCommandEncoder commandEncoder);

    /// <summary>
    /// Writes queryCount results, starting at firstQuery, into destination from destinationOffset.
    /// Each result is 64 bits, so resolving 4 queries needs 32 bytes. WebGPU requires
    /// destinationOffset to be a multiple of 256. To read results on the CPU, copy them into a
    /// mappable buffer.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderResolveQuerySet")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderResolveQuerySet(WGPUCommandEncoder commandEncoder, WGPUQuerySet querySet, uint firstQuery, uint queryCount, WGPUBuffer destination, ulong destinationOffset);

    /// <summary>
    /// Names the command encoder.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderSetLabel(WGPUCommandEncoder commandEncoder, WGPUStringView label);

    /// <summary>
    /// Records a GPU timestamp into querySet at queryIndex between commands. Multiplying the raw
    /// tick differences by wgpuQueueGetTimestampPeriod gives nanoseconds.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuCommandEncoderWriteTimestamp")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuCommandEncoderWriteTimestamp(WGPUCommandEncoder commandEncoder, WGPUQuerySet querySet, uint queryIndex);

    // ComputePassEncoder extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderAddRef(WGPUComputePassEncoder computePassEncoder);

    /// <summary>
    /// Starts a pipeline-statistics query at queryIndex. The matching End takes no index, so each
    /// Begin must be closed before the next one starts.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderBeginPipelineStatisticsQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderBeginPipelineStatisticsQuery(WGPUComputePassEncoder computePassEncoder, WGPUQuerySet querySet, uint queryIndex);

    /// <summary>
    /// Launches X × Y × Z workgroups with the current pipeline and bind groups. A 1000-pixel-wide
    /// image in 8-wide groups needs (1000 + 7) / 8 = 125 in X, and a zero in any dimension
    /// dispatches nothing.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderDispatchWorkgroups")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderDispatchWorkgroups(WGPUComputePassEncoder computePassEncoder, uint workgroupCountX, uint workgroupCountY, uint workgroupCountZ);

    /// <summary>
    /// Reads the three workgroup counts as consecutive 32-bit values from indirectBuffer at
    /// indirectOffset when the GPU executes the command, so earlier GPU work can produce them. The
    /// offset must be a multiple of 4.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderDispatchWorkgroupsIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderDispatchWorkgroupsIndirect(WGPUComputePassEncoder computePassEncoder, WGPUBuffer indirectBuffer, ulong indirectOffset);

    /// <summary>
    /// Closes the compute pass and unlocks the parent encoder; this pass encoder accepts nothing
    /// further.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderEnd")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderEnd(WGPUComputePassEncoder computePassEncoder);

    /// <summary>
    /// Ends the statistics query most recently begun on this pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderEndPipelineStatisticsQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderEndPipelineStatisticsQuery(WGPUComputePassEncoder computePassEncoder);

    /// <summary>
    /// Places a single debug marker inside the compute pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderInsertDebugMarker")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderInsertDebugMarker(WGPUComputePassEncoder computePassEncoder, WGPUStringView markerLabel);

    /// <summary>
    /// Pops the pass's most recent debug group; groups pushed inside a pass must be popped before
    /// the pass ends.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderPopDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderPopDebugGroup(WGPUComputePassEncoder computePassEncoder);

    /// <summary>
    /// Opens a debug group scoped to this compute pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderPushDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderPushDebugGroup(WGPUComputePassEncoder computePassEncoder, WGPUStringView groupLabel);

    /// <summary>
    /// Drops one reference on the pass encoder; call it once the pass has ended.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderRelease(WGPUComputePassEncoder computePassEncoder);

    /// <summary>
    /// Binds group at groupIndex for later dispatches. dynamicOffsets must point at
    /// dynamicOffsetCount values, one for each dynamic binding in layout order, such as {0, 256}
    /// for two dynamic uniform bindings. Pass 0 and null when there are none.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetBindGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuComputePassEncoderSetBindGroup(WGPUComputePassEncoder computePassEncoder, uint groupIndex, WGPUBindGroup group, nuint dynamicOffsetCount, uint* dynamicOffsets);

    /// <summary>
    /// Copies size bytes from data into the pass's immediate data starting at byte offset. To write
    /// one 16-byte vector after the first 16 bytes, pass offset 16 and size 16.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetImmediates")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuComputePassEncoderSetImmediates(WGPUComputePassEncoder computePassEncoder, uint offset, void* data, nuint size);

    /// <summary>
    /// Names the compute pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderSetLabel(WGPUComputePassEncoder computePassEncoder, WGPUStringView label);

    /// <summary>
    /// Selects the compute pipeline; the bound groups must match its layout by the time of the next
    /// dispatch.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderSetPipeline")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderSetPipeline(WGPUComputePassEncoder computePassEncoder, WGPUComputePipeline pipeline);

    /// <summary>
    /// Records a timestamp inside the pass. Results come back through
    /// wgpuCommandEncoderResolveQuerySet like encoder-level timestamps.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePassEncoderWriteTimestamp")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePassEncoderWriteTimestamp(WGPUComputePassEncoder computePassEncoder, WGPUQuerySet querySet, uint queryIndex);

    // ComputePipeline extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePipelineAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePipelineAddRef(WGPUComputePipeline computePipeline);

    /// <summary>
    /// Returns the layout at groupIndex as the compute pipeline defines it. Bind groups for a
    /// pipeline with an automatic layout must be built from this exact layout.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePipelineGetBindGroupLayout")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUBindGroupLayout wgpuComputePipelineGetBindGroupLayout(WGPUComputePipeline computePipeline, uint groupIndex);

    /// <summary>
    /// Drops one reference on the compute pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePipelineRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePipelineRelease(WGPUComputePipeline computePipeline);

    /// <summary>
    /// Names the compute pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuComputePipelineSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuComputePipelineSetLabel(WGPUComputePipeline computePipeline, WGPUStringView label);

    // Instance extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuCreateInstance")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUInstance wgpuCreateInstance(WGPUInstanceDescriptor* descriptor);

    // Device extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDeviceAddRef(WGPUDevice device);

    /// <summary>
    /// Creates a bind group. Its entries pair binding numbers with buffer ranges, samplers or
    /// texture views, and they must agree with the layout the descriptor names.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateBindGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUBindGroup wgpuDeviceCreateBindGroup(WGPUDevice device, WGPUBindGroupDescriptor* descriptor);

    /// <summary>
    /// Declares, for each binding number, the resource kind and the shader stages that see it. The
    /// result feeds both wgpuDeviceCreatePipelineLayout and wgpuDeviceCreateBindGroup.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateBindGroupLayout")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUBindGroupLayout wgpuDeviceCreateBindGroupLayout(WGPUDevice device, WGPUBindGroupLayoutDescriptor* descriptor);

    /// <summary>
    /// Creates a buffer with the descriptor's size and usage. With mappedAtCreation set it starts
    /// mapped, so wgpuBufferGetMappedRange works at once, but it needs wgpuBufferUnmap before any
    /// GPU use.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUBuffer wgpuDeviceCreateBuffer(WGPUDevice device, WGPUBufferDescriptor* descriptor);

    /// <summary>
    /// Starts a single-use command recording that ends with wgpuCommandEncoderFinish.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateCommandEncoder")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUCommandEncoder wgpuDeviceCreateCommandEncoder(WGPUDevice device, WGPUCommandEncoderDescriptor* descriptor);

    /// <summary>
    /// Builds a compute pipeline from a shader module and entry point, blocking the call. Failures
    /// are reported through the device's error handling, such as error scopes, not through the
    /// returned handle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateComputePipeline")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUComputePipeline wgpuDeviceCreateComputePipeline(WGPUDevice device, WGPUComputePipelineDescriptor* descriptor);

    /// <summary>
    /// Builds the pipeline in the background. The handle arrives through the callback in
    /// callbackInfo, and the WGPUFuture can be waited on.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateComputePipelineAsync")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUFuture wgpuDeviceCreateComputePipelineAsync(WGPUDevice device, WGPUComputePipelineDescriptor* descriptor, WGPUCreateComputePipelineAsyncCallbackInfo callbackInfo);

    /// <summary>
    /// Orders bind group layouts; a layout's position in this list is the groupIndex later passed
    /// to SetBindGroup.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreatePipelineLayout")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUPipelineLayout wgpuDeviceCreatePipelineLayout(WGPUDevice device, WGPUPipelineLayoutDescriptor* descriptor);

    /// <summary>
    /// Creates a query set of the descriptor's type and count; valid indices run from 0 to count
    /// minus 1.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateQuerySet")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUQuerySet wgpuDeviceCreateQuerySet(WGPUDevice device, WGPUQuerySetDescriptor* descriptor);

    /// <summary>
    /// Creates an encoder for a reusable render bundle. Its attachment formats must match every
    /// render pass that later executes the bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateRenderBundleEncoder")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPURenderBundleEncoder wgpuDeviceCreateRenderBundleEncoder(WGPUDevice device, WGPURenderBundleEncoderDescriptor* descriptor);

    /// <summary>
    /// Builds a render pipeline from vertex and fragment stages, vertex layouts, primitive,
    /// depth-stencil and multisample state, and target formats. Those formats must match the
    /// attachments of passes that use the pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateRenderPipeline")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPURenderPipeline wgpuDeviceCreateRenderPipeline(WGPUDevice device, WGPURenderPipelineDescriptor* descriptor);

    /// <summary>
    /// The asynchronous form of render pipeline creation: the result comes through the callback and
    /// the WGPUFuture can be awaited.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateRenderPipelineAsync")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUFuture wgpuDeviceCreateRenderPipelineAsync(WGPUDevice device, WGPURenderPipelineDescriptor* descriptor, WGPUCreateRenderPipelineAsyncCallbackInfo callbackInfo);

    /// <summary>
    /// Creates a sampler describing filtering, address modes, level-of-detail clamps and an
    /// optional compare function.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateSampler")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUSampler wgpuDeviceCreateSampler(WGPUDevice device, WGPUSamplerDescriptor* descriptor);

    /// <summary>
    /// Creates a shader module whose source comes from a struct chained onto the descriptor, such
    /// as WGSL text. Compilation messages are read with wgpuShaderModuleGetCompilationInfo.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateShaderModule")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUShaderModule wgpuDeviceCreateShaderModule(WGPUDevice device, WGPUShaderModuleDescriptor* descriptor);

    /// <summary>
    /// Takes SPIR-V through its own descriptor type instead of the chained source used by
    /// wgpuDeviceCreateShaderModule.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateShaderModuleSpirV")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUShaderModule wgpuDeviceCreateShaderModuleSpirV(WGPUDevice device, WGPUShaderModuleDescriptorSpirV* descriptor);

    /// <summary>
    /// Takes the same descriptor as wgpuDeviceCreateShaderModule together with a
    /// WGPUShaderRuntimeChecks value passed by value.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateShaderModuleTrusted")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUShaderModule wgpuDeviceCreateShaderModuleTrusted(WGPUDevice device, WGPUShaderModuleDescriptor* descriptor, WGPUShaderRuntimeChecks runtimeChecks);

    /// <summary>
    /// Creates a texture with the descriptor's dimension, size, format, mip count, sample count and
    /// usage; the texture getters below read these back.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceCreateTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUTexture wgpuDeviceCreateTexture(WGPUDevice device, WGPUTextureDescriptor* descriptor);

    /// <summary>
    /// Releases the device's GPU resources immediately, and the device-lost future completes. The
    /// handle still needs wgpuDeviceRelease.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceDestroy")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDeviceDestroy(WGPUDevice device);

    /// <summary>
    /// Same output and FreeMembers rule as wgpuAdapterGetInfo, reached through a device.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceGetAdapterInfo")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuDeviceGetAdapterInfo(WGPUDevice device, WGPUAdapterInfo* adapterInfo);

    /// <summary>
    /// Lists the features actually enabled on the device, which can be fewer than the adapter
    /// offers; free the list with wgpuSupportedFeaturesFreeMembers.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceGetFeatures")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuDeviceGetFeatures(WGPUDevice device, WGPUSupportedFeatures* features);

    /// <summary>
    /// Reads the limits the device was created with; validation checks against these, not against
    /// the adapter's limits.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceGetLimits")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuDeviceGetLimits(WGPUDevice device, WGPULimits* limits);

    /// <summary>
    /// Returns a future that completes when the device is lost, including after wgpuDeviceDestroy.
    /// It can be waited on together with other futures.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceGetLostFuture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUFuture wgpuDeviceGetLostFuture(WGPUDevice device);

    /// <summary>
    /// Returns the device's queue, which all submissions and queue writes go through.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceGetQueue")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUQueue wgpuDeviceGetQueue(WGPUDevice device);

    /// <summary>
    /// Device-level feature check; the result is a uint boolean, as with the adapter version.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceHasFeature")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuDeviceHasFeature(WGPUDevice device, WGPUFeatureName feature);

    /// <summary>
    /// The wait argument is a 32-bit boolean: nonzero blocks. submissionIndex may point at a value
    /// from wgpuQueueSubmitForIndex to target that submission, or it may be null. Polling is what
    /// moves pending maps and work-done callbacks forward, and the uint result is a 32-bit boolean.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDevicePoll")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial uint wgpuDevicePoll(WGPUDevice device, uint wait, ulong* submissionIndex);

    /// <summary>
    /// Closes the innermost error scope and reports through the callback the first error it
    /// captured, if any. Every push must be matched by a pop.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDevicePopErrorScope")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUFuture wgpuDevicePopErrorScope(WGPUDevice device, WGPUPopErrorScopeCallbackInfo callbackInfo);

    /// <summary>
    /// Captures errors matching filter from the following calls on this device until the matching
    /// pop. For example, push a validation scope, create a pipeline, then pop to learn whether
    /// creation failed.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDevicePushErrorScope")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDevicePushErrorScope(WGPUDevice device, WGPUErrorFilter filter);

    /// <summary>
    /// Drops one reference on the device.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDeviceRelease(WGPUDevice device);

    /// <summary>
    /// Names the device.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDeviceSetLabel(WGPUDevice device, WGPUStringView label);

    /// <summary>
    /// Asks an attached graphics debugger to start capturing; returns a uint boolean. Pair it with
    /// the Stop call.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceStartGraphicsDebuggerCapture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuDeviceStartGraphicsDebuggerCapture(WGPUDevice device);

    /// <summary>
    /// Ends the capture begun by wgpuDeviceStartGraphicsDebuggerCapture.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuDeviceStopGraphicsDebuggerCapture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuDeviceStopGraphicsDebuggerCapture(WGPUDevice device);

    // ExternalTexture extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuExternalTextureAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuExternalTextureAddRef(WGPUExternalTexture externalTexture);

    /// <summary>
    /// Drops one reference on an external texture.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuExternalTextureRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuExternalTextureRelease(WGPUExternalTexture externalTexture);

    /// <summary>
    /// Names the external texture.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuExternalTextureSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuExternalTextureSetLabel(WGPUExternalTexture externalTexture, WGPUStringView label);

    // Global extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuGenerateReport")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuGenerateReport(WGPUInstance instance, WGPUGlobalReport* report);

    /// <summary>
    /// Needs no instance. It fills the instance-level feature list, which must go back through
    /// wgpuSupportedInstanceFeaturesFreeMembers.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuGetInstanceFeatures")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuGetInstanceFeatures(WGPUSupportedInstanceFeatures* features);

    /// <summary>
    /// Writes instance-level limits into the caller's struct; check the returned status before
    /// reading it.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuGetInstanceLimits")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuGetInstanceLimits(WGPUInstanceLimits* limits);

    /// <summary>
    /// Looks up an export by name and returns its address as nint. Cast it to an unmanaged function
    /// pointer with the exact native signature before calling it.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuGetProcAddress")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial nint wgpuGetProcAddress(WGPUStringView procName);

    /// <summary>
    /// Returns the loaded library's version packed into a single uint.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuGetVersion")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuGetVersion();

    /// <summary>
    /// Checks one instance feature without an instance; the result is a uint boolean.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuHasInstanceFeature")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuHasInstanceFeature(WGPUInstanceFeatureName feature);

    /// <summary>
    /// Installs a logging callback for the whole library, since no instance is involved. The C#
    /// language only allows a delegate* unmanaged[Cdecl] to target a static method marked
    /// UnmanagedCallersOnly. userdata is passed back on each call, so a GCHandle turned into a
    /// pointer can carry managed state. Copy the message view if it is needed after the callback
    /// returns.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSetLogCallback")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuSetLogCallback(delegate* unmanaged[Cdecl]<WGPULogLevel, WGPUStringView, void*, void> callback, void* userdata);

    /// <summary>
    /// Sets the verbosity threshold; messages more verbose than level do not reach the callback.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSetLogLevel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSetLogLevel(WGPULogLevel level);

    // Instance extern functions (continued)

    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuInstanceAddRef(WGPUInstance instance);

    /// <summary>
    /// Creates a surface from a descriptor whose chained struct identifies the platform window. It
    /// must be configured before any texture is acquired.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceCreateSurface")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUSurface wgpuInstanceCreateSurface(WGPUInstance instance, WGPUSurfaceDescriptor* descriptor);

    /// <summary>
    /// Used in two calls. With adapters null it returns the count, for example 2. Allocate that
    /// many WGPUAdapter slots, then call again to fill them. Each returned adapter needs its own
    /// Release.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceEnumerateAdapters")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial nuint wgpuInstanceEnumerateAdapters(WGPUInstance instance, WGPUInstanceEnumerateAdapterOptions* options, WGPUAdapter* adapters);

    /// <summary>
    /// Fills the WGSL language feature list; free it with
    /// wgpuSupportedWGSLLanguageFeaturesFreeMembers.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceGetWGSLLanguageFeatures")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuInstanceGetWGSLLanguageFeatures(WGPUInstance instance, WGPUSupportedWGSLLanguageFeatures* features);

    /// <summary>
    /// Checks a single WGSL language feature; the result is a uint boolean.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceHasWGSLLanguageFeature")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuInstanceHasWGSLLanguageFeature(WGPUInstance instance, WGPUWGSLLanguageFeatureName feature);

    /// <summary>
    /// Runs, on the calling thread, the callbacks that are ready for futures in process-events
    /// mode; it does not wait for pending work.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceProcessEvents")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuInstanceProcessEvents(WGPUInstance instance);

    /// <summary>
    /// Drops one reference on the instance.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuInstanceRelease(WGPUInstance instance);

    /// <summary>
    /// Requests an adapter. The options can state a power preference or a compatible surface, the
    /// adapter arrives through the callback, and the future can be passed to wgpuInstanceWaitAny.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceRequestAdapter")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUFuture wgpuInstanceRequestAdapter(WGPUInstance instance, WGPURequestAdapterOptions* options, WGPURequestAdapterCallbackInfo callbackInfo);

    /// <summary>
    /// Waits up to timeoutNS for any of futureCount futures and marks each completed entry in the
    /// array. A timeout of 0 only checks, and a 16 ms wait is 16,000,000 ns. The status tells
    /// completion, timeout and error apart.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuInstanceWaitAny")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUWaitStatus wgpuInstanceWaitAny(WGPUInstance instance, nuint futureCount, WGPUFutureWaitInfo* futures, ulong timeoutNS);

    // PipelineLayout extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuPipelineLayoutAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuPipelineLayoutAddRef(WGPUPipelineLayout pipelineLayout);

    /// <summary>
    /// Drops one reference on the pipeline layout.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuPipelineLayoutRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuPipelineLayoutRelease(WGPUPipelineLayout pipelineLayout);

    /// <summary>
    /// Names the pipeline layout.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuPipelineLayoutSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuPipelineLayoutSetLabel(WGPUPipelineLayout pipelineLayout, WGPUStringView label);

    // QuerySet extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQuerySetAddRef(WGPUQuerySet querySet);

    /// <summary>
    /// Frees the query set's storage; the handle still needs wgpuQuerySetRelease.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetDestroy")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQuerySetDestroy(WGPUQuerySet querySet);

    /// <summary>
    /// Returns the query count fixed at creation, which bounds every queryIndex.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetGetCount")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuQuerySetGetCount(WGPUQuerySet querySet);

    /// <summary>
    /// Returns the query type fixed at creation.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetGetType")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUQueryType wgpuQuerySetGetType(WGPUQuerySet querySet);

    /// <summary>
    /// Drops one reference on the query set.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQuerySetRelease(WGPUQuerySet querySet);

    /// <summary>
    /// Names the query set.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQuerySetSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQuerySetSetLabel(WGPUQuerySet querySet, WGPUStringView label);

    // Queue extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQueueAddRef(WGPUQueue queue);

    /// <summary>
    /// Returns nanoseconds per timestamp tick as a float. Two timestamps 2,000,000 ticks apart with
    /// a period of 0.5 span 1,000,000 ns, which is 1 ms.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueGetTimestampPeriod")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial float wgpuQueueGetTimestampPeriod(WGPUQueue queue);

    /// <summary>
    /// Fires the callback once all work submitted before this call has finished on the GPU.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueOnSubmittedWorkDone")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUFuture wgpuQueueOnSubmittedWorkDone(WGPUQueue queue, WGPUQueueWorkDoneCallbackInfo callbackInfo);

    /// <summary>
    /// Drops one reference on the queue.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQueueRelease(WGPUQueue queue);

    /// <summary>
    /// Names the queue.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuQueueSetLabel(WGPUQueue queue, WGPUStringView label);

    /// <summary>
    /// Submits commandCount command buffers, which execute in array order; each buffer can be
    /// submitted only once.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueSubmit")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuQueueSubmit(WGPUQueue queue, nuint commandCount, WGPUCommandBuffer* commands);

    /// <summary>
    /// Behaves like wgpuQueueSubmit but returns a submission index that wgpuDevicePoll can wait on.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueSubmitForIndex")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial ulong wgpuQueueSubmitForIndex(WGPUQueue queue, nuint commandCount, WGPUCommandBuffer* commands);

    /// <summary>
    /// Writes size bytes from data into buffer at bufferOffset as a queue operation ordered before
    /// later submissions; the offset and size must be multiples of 4.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueWriteBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuQueueWriteBuffer(WGPUQueue queue, WGPUBuffer buffer, ulong bufferOffset, void* data, nuint size);

    /// <summary>
    /// Writes texels from CPU memory. dataLayout gives the offset, bytesPerRow and rowsPerImage of
    /// the data block, and dataSize is its total length. Unlike buffer-to-texture copies,
    /// bytesPerRow needs no 256 alignment: a tight 100×50 block of 4-byte texels uses bytesPerRow
    /// 400 and a dataSize of 20000.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuQueueWriteTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuQueueWriteTexture(WGPUQueue queue, WGPUTexelCopyTextureInfo* destination, void* data, nuint dataSize, WGPUTexelCopyBufferLayout* dataLayout, WGPUExtent3D* writeSize);

    // RenderBundle extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleAddRef(WGPURenderBundle renderBundle);

    /// <summary>
    /// Adds a reference to the bundle encoder.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderAddRef(WGPURenderBundleEncoder renderBundleEncoder);

    /// <summary>
    /// Draws vertexCount vertices for each of instanceCount instances, starting at firstVertex and
    /// firstInstance; 3 vertices with 10 instances draws 10 triangles.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderDraw")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderDraw(WGPURenderBundleEncoder renderBundleEncoder, uint vertexCount, uint instanceCount, uint firstVertex, uint firstInstance);

    /// <summary>
    /// baseVertex is signed and is added to each fetched index, so index 10 with baseVertex -4
    /// reads vertex 6.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderDrawIndexed")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderDrawIndexed(WGPURenderBundleEncoder renderBundleEncoder, uint indexCount, uint instanceCount, uint firstIndex, int baseVertex, uint firstInstance);

    /// <summary>
    /// Reads five 32-bit values, 20 bytes in all, from indirectBuffer at indirectOffset: index
    /// count, instance count, first index, base vertex and first instance. The offset must be a
    /// multiple of 4.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderDrawIndexedIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderDrawIndexedIndirect(WGPURenderBundleEncoder renderBundleEncoder, WGPUBuffer indirectBuffer, ulong indirectOffset);

    /// <summary>
    /// Reads four 32-bit values, 16 bytes: vertex count, instance count, first vertex and first
    /// instance.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderDrawIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderDrawIndirect(WGPURenderBundleEncoder renderBundleEncoder, WGPUBuffer indirectBuffer, ulong indirectOffset);

    /// <summary>
    /// Turns the recorded commands into a bundle. The encoder accepts nothing more, and the bundle
    /// is replayed with wgpuRenderPassEncoderExecuteBundles.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderFinish")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPURenderBundle wgpuRenderBundleEncoderFinish(WGPURenderBundleEncoder renderBundleEncoder, WGPURenderBundleDescriptor* descriptor);

    /// <summary>
    /// Places a debug marker in the bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderInsertDebugMarker")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderInsertDebugMarker(WGPURenderBundleEncoder renderBundleEncoder, WGPUStringView markerLabel);

    /// <summary>
    /// Pops the bundle's most recent debug group.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderPopDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderPopDebugGroup(WGPURenderBundleEncoder renderBundleEncoder);

    /// <summary>
    /// Opens a debug group inside the bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderPushDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderPushDebugGroup(WGPURenderBundleEncoder renderBundleEncoder, WGPUStringView groupLabel);

    /// <summary>
    /// Drops one reference on the bundle encoder.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderRelease(WGPURenderBundleEncoder renderBundleEncoder);

    /// <summary>
    /// Same dynamic-offset rules as the compute pass SetBindGroup: a count of values and a pointer
    /// to them, or 0 and null.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetBindGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderBundleEncoderSetBindGroup(WGPURenderBundleEncoder renderBundleEncoder, uint groupIndex, WGPUBindGroup group, nuint dynamicOffsetCount, uint* dynamicOffsets);

    /// <summary>
    /// Copies size bytes of immediate data at the given offset for draws recorded later in the
    /// bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetImmediates")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderBundleEncoderSetImmediates(WGPURenderBundleEncoder renderBundleEncoder, uint offset, void* data, nuint size);

    /// <summary>
    /// The index format sets the bytes per index: 2 for 16-bit and 4 for 32-bit. The offset must be
    /// a multiple of that size, so 300 16-bit indices span 600 bytes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetIndexBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderSetIndexBuffer(WGPURenderBundleEncoder renderBundleEncoder, WGPUBuffer buffer, WGPUIndexFormat format, ulong offset, ulong size);

    /// <summary>
    /// Names the bundle encoder.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderSetLabel(WGPURenderBundleEncoder renderBundleEncoder, WGPUStringView label);

    /// <summary>
    /// Selects the render pipeline for subsequent bundle draws.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetPipeline")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderSetPipeline(WGPURenderBundleEncoder renderBundleEncoder, WGPURenderPipeline pipeline);

    /// <summary>
    /// slot must match the index of a vertex buffer layout in the current pipeline; size limits the
    /// range read from offset.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleEncoderSetVertexBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleEncoderSetVertexBuffer(WGPURenderBundleEncoder renderBundleEncoder, uint slot, WGPUBuffer buffer, ulong offset, ulong size);

    /// <summary>
    /// Drops one reference on a finished bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleRelease(WGPURenderBundle renderBundle);

    /// <summary>
    /// Names the bundle.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderBundleSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderBundleSetLabel(WGPURenderBundle renderBundle, WGPUStringView label);

    // RenderPassEncoder extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderAddRef(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Takes only an index because the query set comes from the pass descriptor. The End call takes
    /// none, so occlusion queries cannot nest.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderBeginOcclusionQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderBeginOcclusionQuery(WGPURenderPassEncoder renderPassEncoder, uint queryIndex);

    /// <summary>
    /// Starts a pipeline-statistics query inside the render pass; close it before beginning
    /// another.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderBeginPipelineStatisticsQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderBeginPipelineStatisticsQuery(WGPURenderPassEncoder renderPassEncoder, WGPUQuerySet querySet, uint queryIndex);

    /// <summary>
    /// Direct draw in the pass with the same parameters as the bundle version: for example 6
    /// vertices and 1 instance draws two triangles.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDraw")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderDraw(WGPURenderPassEncoder renderPassEncoder, uint vertexCount, uint instanceCount, uint firstVertex, uint firstInstance);

    /// <summary>
    /// Indexed draw; the signed baseVertex shifts every fetched index as in the bundle version.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDrawIndexed")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderDrawIndexed(WGPURenderPassEncoder renderPassEncoder, uint indexCount, uint instanceCount, uint firstIndex, int baseVertex, uint firstInstance);

    /// <summary>
    /// Takes its 20-byte indexed draw record from indirectBuffer at a 4-byte-aligned offset.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDrawIndexedIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderDrawIndexedIndirect(WGPURenderPassEncoder renderPassEncoder, WGPUBuffer indirectBuffer, ulong indirectOffset);

    /// <summary>
    /// Takes its 16-byte draw record from indirectBuffer.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderDrawIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderDrawIndirect(WGPURenderPassEncoder renderPassEncoder, WGPUBuffer indirectBuffer, ulong indirectOffset);

    /// <summary>
    /// Closes the render pass and unlocks the parent encoder. Debug groups pushed in the pass must
    /// be popped first.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderEnd")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderEnd(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Closes the occlusion query that was begun most recently.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderEndOcclusionQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderEndOcclusionQuery(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Closes the most recent pipeline-statistics query.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderEndPipelineStatisticsQuery")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderEndPipelineStatisticsQuery(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Replays bundleCount bundles. Afterwards the pass's pipeline, bind groups and buffers must be
    /// set again before any further direct draws.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderExecuteBundles")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderPassEncoderExecuteBundles(WGPURenderPassEncoder renderPassEncoder, nuint bundleCount, WGPURenderBundle* bundles);

    /// <summary>
    /// Places a debug marker in the render pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderInsertDebugMarker")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderInsertDebugMarker(WGPURenderPassEncoder renderPassEncoder, WGPUStringView markerLabel);

    /// <summary>
    /// Runs count indexed draws from consecutive 20-byte records starting at offset; count 3 reads
    /// 60 bytes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderMultiDrawIndexedIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderMultiDrawIndexedIndirect(WGPURenderPassEncoder encoder, WGPUBuffer buffer, ulong offset, uint count);

    /// <summary>
    /// The draw count is read on the GPU from count_buffer at count_buffer_offset and capped by
    /// max_count. A stored 7 with max_count 5 runs 5 draws.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderMultiDrawIndexedIndirectCount")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderMultiDrawIndexedIndirectCount(WGPURenderPassEncoder encoder, WGPUBuffer buffer, ulong offset, WGPUBuffer count_buffer, ulong count_buffer_offset, uint max_count);

    /// <summary>
    /// Non-indexed form: count records of 16 bytes each.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderMultiDrawIndirect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderMultiDrawIndirect(WGPURenderPassEncoder encoder, WGPUBuffer buffer, ulong offset, uint count);

    /// <summary>
    /// Non-indexed form with the GPU-side count capped by max_count.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderMultiDrawIndirectCount")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderMultiDrawIndirectCount(WGPURenderPassEncoder encoder, WGPUBuffer buffer, ulong offset, WGPUBuffer count_buffer, ulong count_buffer_offset, uint max_count);

    /// <summary>
    /// Pops the pass's most recent debug group.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderPopDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderPopDebugGroup(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Opens a debug group inside the render pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderPushDebugGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderPushDebugGroup(WGPURenderPassEncoder renderPassEncoder, WGPUStringView groupLabel);

    /// <summary>
    /// Drops one reference on the pass encoder after End.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderRelease(WGPURenderPassEncoder renderPassEncoder);

    /// <summary>
    /// Binds a group for later draws, with the same dynamic-offset rules as the compute version.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetBindGroup")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderPassEncoderSetBindGroup(WGPURenderPassEncoder renderPassEncoder, uint groupIndex, WGPUBindGroup group, nuint dynamicOffsetCount, uint* dynamicOffsets);

    /// <summary>
    /// Sets the constant that blend factors referring to it use. The color is passed by pointer, so
    /// it must be on the stack or pinned.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetBlendConstant")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderPassEncoderSetBlendConstant(WGPURenderPassEncoder renderPassEncoder, WGPUColor* color);

    /// <summary>
    /// Writes size bytes of immediate data at offset for later draws in this pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetImmediates")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuRenderPassEncoderSetImmediates(WGPURenderPassEncoder renderPassEncoder, uint offset, void* data, nuint size);

    /// <summary>
    /// Binds the index buffer for later indexed draws, with the same format and alignment rules as
    /// the bundle version.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetIndexBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetIndexBuffer(WGPURenderPassEncoder renderPassEncoder, WGPUBuffer buffer, WGPUIndexFormat format, ulong offset, ulong size);

    /// <summary>
    /// Names the render pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetLabel(WGPURenderPassEncoder renderPassEncoder, WGPUStringView label);

    /// <summary>
    /// Selects the render pipeline. Its attachment formats must match this pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetPipeline")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetPipeline(WGPURenderPassEncoder renderPassEncoder, WGPURenderPipeline pipeline);

    /// <summary>
    /// Restricts rendering to a pixel rectangle inside the attachment. On a 1920-wide target, x
    /// plus width must not exceed 1920.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetScissorRect")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetScissorRect(WGPURenderPassEncoder renderPassEncoder, uint x, uint y, uint width, uint height);

    /// <summary>
    /// Sets the value the stencil test compares against.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetStencilReference")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetStencilReference(WGPURenderPassEncoder renderPassEncoder, uint reference);

    /// <summary>
    /// Binds a vertex buffer to a slot that must match a layout index in the pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetVertexBuffer")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetVertexBuffer(WGPURenderPassEncoder renderPassEncoder, uint slot, WGPUBuffer buffer, ulong offset, ulong size);

    /// <summary>
    /// Maps normalized device coordinates onto a pixel rectangle, with minDepth and maxDepth
    /// between 0 and 1. x 0, y 0, width 960 and height 1080 covers the left half of a 1920×1080
    /// target.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderSetViewport")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderSetViewport(WGPURenderPassEncoder renderPassEncoder, float x, float y, float width, float height, float minDepth, float maxDepth);

    /// <summary>
    /// Records a timestamp between draws inside the render pass.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPassEncoderWriteTimestamp")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPassEncoderWriteTimestamp(WGPURenderPassEncoder renderPassEncoder, WGPUQuerySet querySet, uint queryIndex);

    // RenderPipeline extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPipelineAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPipelineAddRef(WGPURenderPipeline renderPipeline);

    /// <summary>
    /// Returns the layout at groupIndex as the render pipeline defines it; needed for bind groups
    /// of pipelines with an automatic layout.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPipelineGetBindGroupLayout")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUBindGroupLayout wgpuRenderPipelineGetBindGroupLayout(WGPURenderPipeline renderPipeline, uint groupIndex);

    /// <summary>
    /// Drops one reference on the render pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPipelineRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPipelineRelease(WGPURenderPipeline renderPipeline);

    /// <summary>
    /// Names the render pipeline.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuRenderPipelineSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuRenderPipelineSetLabel(WGPURenderPipeline renderPipeline, WGPUStringView label);

    // Sampler extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuSamplerAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSamplerAddRef(WGPUSampler sampler);

    /// <summary>
    /// Drops one reference on the sampler.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSamplerRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSamplerRelease(WGPUSampler sampler);

    /// <summary>
    /// Names the sampler.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSamplerSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSamplerSetLabel(WGPUSampler sampler, WGPUStringView label);

    // ShaderModule extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuShaderModuleAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuShaderModuleAddRef(WGPUShaderModule shaderModule);

    /// <summary>
    /// Delivers the module's compilation messages, with their source positions, to the callback;
    /// the future can be waited on.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuShaderModuleGetCompilationInfo")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUFuture wgpuShaderModuleGetCompilationInfo(WGPUShaderModule shaderModule, WGPUCompilationInfoCallbackInfo callbackInfo);

    /// <summary>
    /// Drops one reference on the shader module.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuShaderModuleRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuShaderModuleRelease(WGPUShaderModule shaderModule);

    /// <summary>
    /// Names the shader module.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuShaderModuleSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuShaderModuleSetLabel(WGPUShaderModule shaderModule, WGPUStringView label);

    /// <summary>
    /// Frees the array filled by wgpuAdapterGetFeatures or wgpuDeviceGetFeatures. The struct is
    /// passed by value, so the caller's copy keeps dangling pointers and must not be read
    /// afterwards.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSupportedFeaturesFreeMembers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSupportedFeaturesFreeMembers(WGPUSupportedFeatures supportedFeatures);

    /// <summary>
    /// Frees the list written by wgpuGetInstanceFeatures; the same dangling-copy rule applies.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSupportedInstanceFeaturesFreeMembers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSupportedInstanceFeaturesFreeMembers(WGPUSupportedInstanceFeatures supportedInstanceFeatures);

    /// <summary>
    /// Frees the list written by wgpuInstanceGetWGSLLanguageFeatures.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSupportedWGSLLanguageFeaturesFreeMembers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSupportedWGSLLanguageFeaturesFreeMembers(WGPUSupportedWGSLLanguageFeatures supportedWGSLLanguageFeatures);

    // Surface extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSurfaceAddRef(WGPUSurface surface);

    /// <summary>
    /// Frees the format, present-mode and alpha-mode arrays filled by wgpuSurfaceGetCapabilities.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceCapabilitiesFreeMembers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSurfaceCapabilitiesFreeMembers(WGPUSurfaceCapabilities surfaceCapabilities);

    /// <summary>
    /// Sets the device, format, usage, size and present mode for the surface's textures. Choose the
    /// format from the reported capabilities, and call again whenever the window size changes.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceConfigure")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuSurfaceConfigure(WGPUSurface surface, WGPUSurfaceConfiguration* config);

    /// <summary>
    /// Fills what the surface supports when used with adapter. Check the status, and free the
    /// arrays with wgpuSurfaceCapabilitiesFreeMembers.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceGetCapabilities")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUStatus wgpuSurfaceGetCapabilities(WGPUSurface surface, WGPUAdapter adapter, WGPUSurfaceCapabilities* capabilities);

    /// <summary>
    /// Acquires the next texture into surfaceTexture. Check its status field before creating a
    /// view, and render to it before wgpuSurfacePresent.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceGetCurrentTexture")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial void wgpuSurfaceGetCurrentTexture(WGPUSurface surface, WGPUSurfaceTexture* surfaceTexture);

    /// <summary>
    /// Shows the acquired texture once the work rendering into it has been submitted, and returns a
    /// status.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfacePresent")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUStatus wgpuSurfacePresent(WGPUSurface surface);

    /// <summary>
    /// Drops one reference on the surface.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSurfaceRelease(WGPUSurface surface);

    /// <summary>
    /// Names the surface.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSurfaceSetLabel(WGPUSurface surface, WGPUStringView label);

    /// <summary>
    /// Undoes wgpuSurfaceConfigure; no texture can be acquired until the surface is configured
    /// again.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuSurfaceUnconfigure")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuSurfaceUnconfigure(WGPUSurface surface);

    // Texture extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureAddRef(WGPUTexture texture);

    /// <summary>
    /// Creates a view selecting format, dimension and a range of mip levels and array layers. Bind
    /// groups and pass attachments refer to views, not textures.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureCreateView")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe partial WGPUTextureView wgpuTextureCreateView(WGPUTexture texture, WGPUTextureViewDescriptor* descriptor);

    /// <summary>
    /// Frees the texture's storage; the handle and any views made from it still need their own
    /// Release calls.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureDestroy")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureDestroy(WGPUTexture texture);

    /// <summary>
    /// Returns the layer count for array textures and the depth for 3D ones; a cube texture reports
    /// 6.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetDepthOrArrayLayers")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuTextureGetDepthOrArrayLayers(WGPUTexture texture);

    /// <summary>
    /// Returns the dimension given at creation.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetDimension")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUTextureDimension wgpuTextureGetDimension(WGPUTexture texture);

    /// <summary>
    /// Returns the texel format given at creation.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetFormat")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUTextureFormat wgpuTextureGetFormat(WGPUTexture texture);

    /// <summary>
    /// Returns the height in texels of mip level 0.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetHeight")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuTextureGetHeight(WGPUTexture texture);

    /// <summary>
    /// Returns the mip count given at creation; a full chain for a 1024-texel square texture has 11
    /// levels.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetMipLevelCount")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuTextureGetMipLevelCount(WGPUTexture texture);

    /// <summary>
    /// Returns the samples per texel given at creation; 1 means the texture is not multisampled.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetSampleCount")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuTextureGetSampleCount(WGPUTexture texture);

    /// <summary>
    /// Returns the view dimension used when the texture is bound without an explicit view.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetTextureBindingViewDimension")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUTextureViewDimension wgpuTextureGetTextureBindingViewDimension(WGPUTexture texture);

    /// <summary>
    /// Returns the usage flags fixed at creation.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetUsage")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial WGPUTextureUsage wgpuTextureGetUsage(WGPUTexture texture);

    /// <summary>
    /// Returns the width in texels of mip level 0.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureGetWidth")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial uint wgpuTextureGetWidth(WGPUTexture texture);

    /// <summary>
    /// Drops one reference on the texture; views hold separate references of their own.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureRelease(WGPUTexture texture);

    /// <summary>
    /// Names the texture.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureSetLabel(WGPUTexture texture, WGPUStringView label);

    // TextureView extern functions

    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureViewAddRef")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureViewAddRef(WGPUTextureView textureView);

    /// <summary>
    /// Drops one reference on a view created by wgpuTextureCreateView.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureViewRelease")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureViewRelease(WGPUTextureView textureView);

    /// <summary>
    /// Names the texture view.
    /// </summary>
    [LibraryImport("wgpu_native", EntryPoint = "wgpuTextureViewSetLabel")]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    public static partial void wgpuTextureViewSetLabel(WGPUTextureView textureView, WGPUStringView label);
}
