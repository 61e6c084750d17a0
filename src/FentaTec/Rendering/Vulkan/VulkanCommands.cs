using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Rendering.Vulkan.Interop;
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan;

internal sealed unsafe class VulkanCommands : IDisposable
{
    // Command pool for one-off submissions (host transfers/blits).
    private readonly Vk _vk;
    private readonly VulkanDevice _device;
    private readonly CommandPool _pool;
    private readonly CommandPool _singleTimePool; // one-off and batched uploads

    public VulkanCommands(Vk vk, VulkanDevice device)
    {
        ArgumentNullException.ThrowIfNull(vk);
        ArgumentNullException.ThrowIfNull(device);
        _vk = vk;
        _device = device;
        var info = new CommandPoolCreateInfo
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = device.Selection.Queues.Graphics.Family,
            Flags = CommandPoolCreateFlags.ResetCommandBufferBit,
        };
        VkCheck.Ok(_vk.CreateCommandPool(device.Device, in info, null, out _pool), "vkCreateCommandPool");

        // Separate pool for the batching window — a short-lived, frequently recycled command
        // buffer is exactly what the transient pool is for. Reusing _pool would churn handles.
        var batchInfo = new CommandPoolCreateInfo
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = device.Selection.Queues.Graphics.Family,
            Flags = CommandPoolCreateFlags.TransientBit,
        };
        VkCheck.Ok(_vk.CreateCommandPool(device.Device, in batchInfo, null, out _singleTimePool), "vkCreateCommandPool");
    }

    /// <summary>
    /// Fires at the top of every SubmitOneOff, so the caller can settle its staged writes first.
    /// </summary>
    public Action? BeforeOneOffSubmit { get; set; }

    /// <summary>
    /// Allocates <paramref name="count"/> primary command buffers from the resettable pool, for
    /// recording the caller submits itself; they go back through <see cref="Free"/>.
    /// </summary>
    public unsafe CommandBuffer[] AllocatePrimary(int count)
    {
        var buffers = new CommandBuffer[count];
        var alloc = new CommandBufferAllocateInfo
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = _pool,
            Level = CommandBufferLevel.Primary,
            CommandBufferCount = (uint)count,
        };
        fixed (CommandBuffer* buffersPtr = buffers)
        {
            VkCheck.Ok(_vk.AllocateCommandBuffers(_device.Device, &alloc, buffersPtr), "vkAllocateCommandBuffers");
        }
        return buffers;
    }

    /// <summary>Frees a batch of command buffers back to the pool in one driver call.</summary>
    public void Free(IReadOnlyList<CommandBuffer> buffers)
    {
        ArgumentNullException.ThrowIfNull(buffers);
        // An empty list returns before any driver call is made.
        if (buffers.Count == 0)
        {
            return;
        }
        // Copying to an array gives a contiguous block that can be pinned for the native call,
        // whatever list type is passed in.
        var arr = buffers.ToArray();
        unsafe
        {
            fixed (CommandBuffer* p = arr)
            {
                _vk.FreeCommandBuffers(_device.Device, _pool, (uint)arr.Length, p);
            }
        }
    }

    /// <summary>
    /// Begin a command buffer, run <paramref name="record"/>, then submit and block until done.
    /// Used for buffer/image initialization copies.
    /// </summary>
    public void SingleTime(Action<CommandBuffer> record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var cb = BeginOneOff();
        record(cb);
        SubmitOneOff(cb);
    }

    /// <summary>
    /// Records on the pending batch buffer instead of a dedicated submit, and submits at most once
    /// every <see cref="MaxBatchedItems"/> records (or <see cref="MaxBatchedBytes"/> of staging)
    /// rather than once each. Only for one-way host-to-device uploads; <paramref name="keepAlive"/>
    /// is disposed once the batch is retired. A caller making a real round trip must use
    /// <see cref="SingleTime"/>.
    /// </summary>
    public void SingleTimeBatched(Action<CommandBuffer> record, IDisposable? keepAlive = null,
        ulong stagingBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A zero handle means no batch is open; the first batched record opens one lazily.
        if (_batch.Handle == 0)
        {
            // Allocation goes through the Core variant because BeginOneOff would call FlushBatched
            // and recurse into batching.
            _batch = BeginOneOffCore();
        }
        record(_batch);
        _batchItems++;
        _batchBytes += stagingBytes;
        if (keepAlive is not null)
        {
            _batchHeld.Add(keepAlive);
        }
        // Whichever limit comes first triggers the flush. For example, 192 records of 1 MiB each
        // flush on the count, but two 48 MiB uploads reach 96 MiB and flush on the bytes.
        if (_batchItems >= MaxBatchedItems || _batchBytes >= MaxBatchedBytes)
        {
            FlushBatched();
        }
    }

    /// <summary>
    /// Submits whatever has been recorded since the last flush. Called before every SubmitOneOff,
    /// which is the natural "sync point" already used throughout the backend, and on Dispose.
    /// </summary>
    public void FlushBatched()
    {
        // Reap finished ones first, every time a new one is about to be submitted.
        ReleaseFinishedBatches(wait: false);
        if (_batch.Handle == 0)
        {
            return;
        }
        // The open batch is detached before SubmitCore, so a failing submit leaves no
        // half-submitted buffer in _batch to be recorded into again.
        var buffer = _batch;
        _batch = default;
        _batchItems = 0;
        _batchBytes = 0;
        var held = _batchHeld.ToArray();
        _batchHeld.Clear();
        var fence = SubmitCore(buffer);
        // SubmitCore throws on failure, so only buffers that really reached the queue are tracked
        // for later release.
        _inFlight.Add(new InFlightBatch(fence, buffer, held));
    }

    /// <summary>
    /// Releases resources of batches whose fence has signalled, or of all of them when
    /// <paramref name="wait"/> is true.
    /// </summary>
    private unsafe void ReleaseFinishedBatches(bool wait)
    {
        for (var i = _inFlight.Count - 1; i >= 0; i--)
        {
            var batch = _inFlight[i];
            var fence = batch.Fence;
            if (wait)
            {
                // On device loss the wait returns at once; the fault is reported and the batch is
                // still released, so Dispose cannot hang.
                var waitStatus = _vk.WaitForFences(_device.Device, 1, &fence, true, ulong.MaxValue);
                if (waitStatus == Result.ErrorDeviceLost)
                {
                    _device.ReportDeviceFault();
                }
            }
            else if (_vk.GetFenceStatus(_device.Device, fence) != Result.Success)
            {
                continue;
            }
            // The fence is destroyed only after its wait returned or its status showed Success, so
            // the GPU is done with it and with the buffer.
            _vk.DestroyFence(_device.Device, fence, null);
            // This walks its own list, not _pool, and _batchHeld is untouched — that list only
            // tracks borrows still being recorded for the open batch.
            var buffer = batch.Buffer;
            // Batch buffers are allocated from _singleTimePool, so they must be freed there;
            // freeing them through Free would target _pool instead.
            _vk.FreeCommandBuffers(_device.Device, _singleTimePool, 1, &buffer);
            foreach (var held in batch.Held)
            {
                // Keep-alive resources are disposed only here, after the GPU has finished reading
                // them, never when the batch is submitted.
                held.Dispose();
            }
            // The loop walks backwards so that RemoveAt(i) never shifts an entry that has not been
            // visited yet.
            _inFlight.RemoveAt(i);
        }
    }

    /// <summary>Allocate and begin a one-off command buffer the caller records into.</summary>
    public CommandBuffer BeginOneOff()
    {
        // A dedicated submit is a sync point — submit whatever was batched before it, in order.
        FlushBatched();
        return BeginOneOffCore();
    }

    private unsafe CommandBuffer BeginOneOffCore()
    {
        var alloc = new CommandBufferAllocateInfo
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = _singleTimePool,
            Level = CommandBufferLevel.Primary,
            CommandBufferCount = 1,
        };
        VkCheck.Ok(_vk.AllocateCommandBuffers(_device.Device, in alloc, out var cb), "vkAllocateCommandBuffers");

        var begin = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
        };
        VkCheck.Ok(_vk.BeginCommandBuffer(cb, in begin), "vkBeginCommandBuffer");
        _device.Checkpoint(cb, VulkanCheckpointMarkers.OneOffBatch);
        return cb;
    }

    /// <summary>Submits <paramref name="commandBuffer"/> to the graphics queue and waits for it.</summary>
    public void SubmitOneOff(CommandBuffer commandBuffer)
    {
        // This runs before the flush, so writes the caller settles here are already in place when
        // the batched uploads are submitted.
        BeforeOneOffSubmit?.Invoke();
        // Batched uploads must reach the queue ahead of this buffer, so that any reads it makes
        // observe them in submission order.
        FlushBatched();
        SubmitOneOffCore(commandBuffer);
    }

    private unsafe Fence SubmitCore(CommandBuffer commandBuffer)
    {
        VkCheck.Ok(_vk.EndCommandBuffer(commandBuffer), "vkEndCommandBuffer");

        var submit = new SubmitInfo
        {
            SType = StructureType.SubmitInfo,
            CommandBufferCount = 1,
            PCommandBuffers = &commandBuffer,
        };
        // Not signaled: submitted now, reaped once found signalled (see ReleaseFinishedBatches).
        var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
        VkCheck.Ok(_vk.CreateFence(_device.Device, in fenceInfo, null, out var fence), "vkCreateFence");

        var submitResult = _vk.QueueSubmit(_device.Graphics, 1, in submit, fence);
        if (submitResult != Result.Success)
        {
            // A device loss here is an expected disconnect, not a code fault — name it so the
            // recovery trigger can tell it apart from a genuine submit error.
            if (submitResult == Result.ErrorDeviceLost)
            {
                _device.ReportDeviceFault();
            }
            // The fence was never handed to a successful submit, so it is destroyed here before
            // VkCheck throws; otherwise it would leak.
            _vk.DestroyFence(_device.Device, fence, null);
            VkCheck.Ok(submitResult, "vkQueueSubmit");
        }
        return fence;
    }

    private unsafe void SubmitOneOffCore(CommandBuffer commandBuffer)
    {
        VkCheck.Ok(_vk.EndCommandBuffer(commandBuffer), "vkEndCommandBuffer");

        var submit = new SubmitInfo
        {
            SType = StructureType.SubmitInfo,
            CommandBufferCount = 1,
            PCommandBuffers = &commandBuffer,
        };
        var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
        VkCheck.Ok(_vk.CreateFence(_device.Device, in fenceInfo, null, out var fence), "vkCreateFence");
        try
        {
            var submitResult = _vk.QueueSubmit(_device.Graphics, 1, in submit, fence);
            if (submitResult == Result.ErrorDeviceLost)
            {
                _device.ReportDeviceFault();
            }
            VkCheck.Ok(submitResult, "vkQueueSubmit");
            // This is an unbounded wait; the call blocks until the GPU finishes or the device is
            // lost.
            var waitStatus = _vk.WaitForFences(_device.Device, 1, in fence, true, ulong.MaxValue);
            if (waitStatus == Result.ErrorDeviceLost)
            {
                _device.ReportDeviceFault();
            }
            VkCheck.Ok(waitStatus, "vkWaitForFences");
        }
        finally
        {
            // This runs on every path, including a failed submit or wait, so the fence and buffer
            // are never leaked.
            _vk.DestroyFence(_device.Device, fence, null);
            _vk.FreeCommandBuffers(_device.Device, _singleTimePool, 1, in commandBuffer);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Submit anything still batched before the device is torn down; nothing else flushes on
        // dispose, and a destroyed device with a recorded-but-unsubmitted buffer is a leak.
        FlushBatched();
        // The wait is forced here because the pools are destroyed right after, and freeing buffers
        // after their pool is gone is invalid.
        ReleaseFinishedBatches(wait: true);
        _vk.DestroyCommandPool(_device.Device, _singleTimePool, null);
        _vk.DestroyCommandPool(_device.Device, _pool, null);
    }

    // Batching.
    private CommandBuffer _batch;
    private int _batchItems;
    private ulong _batchBytes;
    private bool _disposed;
    private readonly List<IDisposable> _batchHeld = new();

    // Submitted batches not yet retired; their keep-alive resources stay live until the fence
    // is found signalled rather than waiting the instant one is made.
    private readonly List<InFlightBatch> _inFlight = new();
    private readonly record struct InFlightBatch(Fence Fence, CommandBuffer Buffer, IDisposable[] Held);

    private const int MaxBatchedItems = 192;
    private const ulong MaxBatchedBytes = 96UL * 1024 * 1024;
}
