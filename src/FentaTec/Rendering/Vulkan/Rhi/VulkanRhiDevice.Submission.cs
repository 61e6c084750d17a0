using FentaTec.Rendering.Vulkan.Interop;
using FentaTec.Rendering.Vulkan.Memory;
using FentaTec.Rendering.Rhi;
using Silk.NET.Vulkan;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace FentaTec.Rendering.Vulkan.Rhi;

/// <summary>
/// Queue submission: loose submissions outside a frame, the frame's own at its end, and the
/// flush that settles the GPU in between.
/// </summary>
internal sealed partial class VulkanRhiDevice
{
    /// <summary>
    /// Submits everything held for the frame and waits for the GPU to finish it, along with
    /// every earlier submission; afterwards what was submitted can be read back.
    /// </summary>
    public void Flush()
    {
        ThrowIfDisposed();
        if (_inFrame)
        {
            SubmitHeld();
        }
        else
        {
            FlushUploads();
        }

        ReleaseFinishedLoose(wait: true);
    }

    /// <summary>
    /// Submits the frame's held command buffers, transitions a swapchain image for
    /// presentation and presents it. False when the swapchain turned out to be out of date, so
    /// nothing was shown and the surface needs <see cref="ConfigureSurface"/>.
    /// </summary>
    public unsafe bool EndFrame(in RhiFrame frame)
    {
        ThrowIfDisposed();
        if (!_inFrame)
        {
            throw new GraphicsDeviceException("No frame is begun, so there is none to end.");
        }

        // With offscreen targets attached the swapchain is never presented.
        var swapchain = _offscreen.Length == 0 ? _swapchain : null;
        var target = swapchain is null ? null : _frameTextures[_frameSlot];

        // Uploads queued since the last submission go after the frame's work, in the order they
        // were asked for.
        var upload = TakeUpload(_pendingStaging, _pendingDeferred);
        if (upload.Handle != 0)
        {
            _pending.Add(upload);
        }

        if (target is not null)
        {
            // The transition to the present layout is the last thing the frame records, so no pass
            // can leave the image in another layout.
            var present = _commands.AllocatePrimary(1)[0];
            var begin = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
            };
            VkCheck.Ok(_vk.BeginCommandBuffer(present, &begin), "vkBeginCommandBuffer");
            _device.Checkpoint(present, VulkanCheckpointMarkers.Label("present"));
            _streamlineAdapter?.RestoreForPresent(present, target);
            Transition(present, target, ImageLayout.PresentSrcKhr);
            VkCheck.Ok(_vk.EndCommandBuffer(present), "vkEndCommandBuffer");
            _pending.Add(present);
        }

        var commands = _pending.ToArray();
        _pending.Clear();
        var slot = _frameSlot;
        // The acquire is waited on once per frame, by the first submission that may write the
        // image; a flush inside the frame may already have taken it.
        var acquire = swapchain is not null && !_acquireWaited ? _acquired[slot] : default;
        var presentable = swapchain is not null ? _presentable[_imageIndex] : default;
        _inFrame = false;
        // The slot owns the buffers, chunks and deferred releases from here, and the slot advances
        // even when the submission fails, so its fence still guards what it holds.
        HoldForSlot(slot, commands);
        _frameSlot = (_frameSlot + 1) % _inFlight.Length;
        QueueSubmit(commands, acquire, presentable, signal: true, _inFlight[slot]);

        if (swapchain is null)
        {
            return true;
        }

        var result = swapchain.Present(_device.Present, presentable, _imageIndex);
        if (result is Result.ErrorOutOfDateKhr or Result.SuboptimalKhr)
        {
            NeedsReconfigure = true;
        }

        return result != Result.ErrorOutOfDateKhr;
    }

    /// <summary>
    /// Submits the open upload ahead of <paramref name="buffers"/> on its own fence, outside any
    /// frame slot. <paramref name="signal"/> takes the next timeline value; a submission made
    /// inside a frame does not, because the tickets named so far belong to the frame's own.
    /// </summary>
    private void SubmitLoose(CommandBuffer[] buffers, bool signal)
    {
        var staging = new List<VulkanBuffer>();
        var deferred = new List<IDisposable>();
        var commands = new List<CommandBuffer>(buffers.Length + 1);
        var upload = TakeUpload(staging, deferred);
        if (upload.Handle != 0)
        {
            commands.Add(upload);
        }

        commands.AddRange(buffers);
        if (commands.Count == 0)
        {
            return;
        }

        SubmitOnFence(commands, staging, deferred, default, signal);
    }

    /// <summary>
    /// Submits the frame's held command buffers now, rather than at the end of the frame, so a
    /// flush inside a frame settles them.
    /// </summary>
    private void SubmitHeld()
    {
        var upload = TakeUpload(_pendingStaging, _pendingDeferred);
        if (upload.Handle != 0)
        {
            _pending.Add(upload);
        }

        if (_pending.Count == 0)
        {
            return;
        }

        var commands = new List<CommandBuffer>(_pending);
        var staging = new List<VulkanBuffer>(_pendingStaging);
        var deferred = new List<IDisposable>(_pendingDeferred);
        _pending.Clear();
        _pendingStaging.Clear();
        _pendingDeferred.Clear();
        // Held work may draw into the acquired image, so it waits for the acquire, and the end of
        // the frame then does not wait again.
        var acquire = default(Semaphore);
        if (_offscreen.Length == 0 && _swapchain is not null && !_acquireWaited)
        {
            acquire = _acquired[_frameSlot];
            _acquireWaited = true;
        }

        SubmitOnFence(commands, staging, deferred, acquire, signal: true);
    }

    private unsafe void SubmitOnFence(List<CommandBuffer> commands, List<VulkanBuffer> staging, List<IDisposable> deferred,
        Semaphore wait, bool signal)
    {
        var create = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
        VkCheck.Ok(_vk.CreateFence(_device.Device, &create, null, out var fence), "vkCreateFence");
        try
        {
            QueueSubmit(commands.ToArray(), wait, default, signal, fence);
        }
        catch
        {
            // A fence no submission took is destroyed here; the buffers go back unsubmitted.
            _vk.DestroyFence(_device.Device, fence, null);
            _commands.Free(commands);
            Recycle(staging);
            throw;
        }

        _loose.Add(new LooseSubmission(fence, commands, staging, deferred));
        // Earlier submissions that have finished are reclaimed while the list is at hand.
        ReleaseFinishedLoose();
    }

    /// <summary>
    /// One queue submission: waits for <paramref name="wait"/> (a binary semaphore) and any
    /// pending cross-device wait, signals <paramref name="signalBinary"/>, the next timeline
    /// value when <paramref name="signal"/> is set, and <paramref name="fence"/>.
    /// </summary>
    private unsafe void QueueSubmit(CommandBuffer[] commands, Semaphore wait, Semaphore signalBinary, bool signal, Fence fence)
    {
        var waits = stackalloc Semaphore[2];
        var waitValues = stackalloc ulong[2];
        var waitStages = stackalloc PipelineStageFlags[2];
        var signals = stackalloc Semaphore[2];
        var signalValues = stackalloc ulong[2];
        uint waitCount = 0;
        uint signalCount = 0;

        if (wait.Handle != 0)
        {
            waits[waitCount] = wait;
            waitValues[waitCount] = 0;
            waitStages[waitCount++] = PipelineStageFlags.AllCommandsBit;
        }

        if (TakeFrameWait(out var frameWait, out var frameWaitValue))
        {
            waits[waitCount] = frameWait;
            waitValues[waitCount] = frameWaitValue;
            waitStages[waitCount++] = PipelineStageFlags.AllCommandsBit;
        }

        if (signalBinary.Handle != 0)
        {
            signals[signalCount] = signalBinary;
            signalValues[signalCount++] = 0;
        }

        if (signal)
        {
            // The ticket is taken whether or not the device has a timeline, so tickets named
            // before the submission stay in step with it.
            var value = NextSignal();
            if (HasTimeline)
            {
                signals[signalCount] = _timeline;
                signalValues[signalCount++] = value;
            }
        }

        // Values for the binary semaphores among them are ignored.
        var timeline = new TimelineSemaphoreSubmitInfo
        {
            SType = StructureType.TimelineSemaphoreSubmitInfo,
            WaitSemaphoreValueCount = waitCount,
            PWaitSemaphoreValues = waitValues,
            SignalSemaphoreValueCount = signalCount,
            PSignalSemaphoreValues = signalValues,
        };
        fixed (CommandBuffer* commandsPtr = commands)
        {
            var submit = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                PNext = HasTimeline ? &timeline : null,
                WaitSemaphoreCount = waitCount,
                PWaitSemaphores = waits,
                PWaitDstStageMask = waitStages,
                CommandBufferCount = (uint)commands.Length,
                PCommandBuffers = commandsPtr,
                SignalSemaphoreCount = signalCount,
                PSignalSemaphores = signals,
            };
            Checked(_vk.QueueSubmit(_device.Graphics, 1, &submit, fence), "vkQueueSubmit");
        }
    }
}
