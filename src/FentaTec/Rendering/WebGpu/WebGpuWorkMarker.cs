/*
 * Tracks whether the GPU queue has finished the work submitted before the marker was made. The
 * constructor registers a native callback that sets a shared State flag through a GCHandle. Each
 * IsComplete read that still sees false polls the context and processes events once, letting the
 * callback run.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

public sealed class WebGpuWorkMarker : IRhiWorkMarker
{
    private readonly WebGpuContext _context;
    /// <summary>
    /// Kept apart from the marker so the callback can reach it through the handle alone.
    /// </summary>
    private readonly State _state;

    /// <summary>
    /// Asks the queue to report when the work submitted so far is done.
    /// </summary>
    public unsafe WebGpuWorkMarker(WebGpuContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _state = new State();

        // Freed by the callback, which the queue calls once.
        var handle = GCHandle.Alloc(_state);
        var callback = new WGPUQueueWorkDoneCallbackInfo
        {
            mode = WGPUCallbackMode.AllowProcessEvents,
            callback = &OnWorkDone,
            userdata1 = (void*)GCHandle.ToIntPtr(handle),
        };
        Native.WebGpu.wgpuQueueOnSubmittedWorkDone(context.Queue, callback);
    }

    public bool IsComplete
    {
        get
        {
            if (!_state.Completed)
            {
                // Native calls happen only while incomplete, so later reads are cheap.
                _context.Poll(false);
                _context.ProcessEvents();
            }
            return _state.Completed;
        }
    }

    /// <summary>
    /// Native code calls this through the function pointer taken in the constructor, using the
    /// cdecl convention.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnWorkDone(WGPUQueueWorkDoneStatus status, WGPUStringView message, void* userdata1, void* userdata2)
    {
        if (userdata1 == default) return;
        var handle = GCHandle.FromIntPtr((IntPtr)userdata1);
        var state = handle.Target as State;
        if (state != null)
        {
            state.Completed = true;
        }
        // Releases the handle's root; the marker's _state field still keeps State alive for
        // IsComplete.
        handle.Free();
    }

    private sealed class State
    {
        public bool Completed { get; set; }
    }
}
