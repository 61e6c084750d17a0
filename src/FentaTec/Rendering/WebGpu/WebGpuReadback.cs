using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A buffer readback: a map request whose completion is polled for.</summary>
/// <remarks>
/// A map completion is delivered when the device polls, which <see cref="Wait"/> does.
/// The data is only valid between mapping and unmapping.
/// </remarks>
public sealed class WebGpuReadback : IRhiReadback
{
    private readonly WebGpuContext _context;
    private readonly WGPUBuffer _buffer;
    private readonly nuint _offset;
    private readonly State _state;
    private GCHandle _handle;
    private bool _mapped;
    private bool _disposed;
    private unsafe void* _range;

    /// <summary>
    /// Asks for <paramref name="sizeInBytes"/> bytes of <paramref name="buffer"/> from
    /// <paramref name="offset"/> to be mapped for reading; the buffer must allow map reads.
    /// </summary>
    public unsafe WebGpuReadback(WebGpuContext context, WebGpuBuffer buffer, ulong offset, ulong sizeInBytes)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(buffer);

        _context = context;
        _buffer = buffer.Handle;
        _offset = (nuint)offset;
        SizeInBytes = sizeInBytes;
        _state = new State();
        // The callback finds the state through this handle, and frees it itself when the readback
        // was disposed before the map completed.
        _handle = GCHandle.Alloc(_state);
        _state.Handle = _handle;

        var callback = new WGPUBufferMapCallbackInfo
        {
            mode = WGPUCallbackMode.AllowProcessEvents,
            callback = &OnMapped,
            userdata1 = (void*)GCHandle.ToIntPtr(_handle),
        };
        Native.WebGpu.wgpuBufferMapAsync(_buffer, WGPUMapMode.Read, _offset, (nuint)sizeInBytes, callback);
    }

    public bool IsComplete => _state.Completed;
    public ulong SizeInBytes { get; }
    public string Message => _state.Message;

    public bool Wait(TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // An infinite timeout has no deadline; it is flagged rather than added to the present time.
        var deadline = Environment.TickCount64 + (long)Math.Max(0, timeout.TotalMilliseconds);
        var infinite = timeout == Timeout.InfiniteTimeSpan;

        while (!_state.Completed)
        {
            _context.Poll(false);
            _context.ProcessEvents();
            if (_state.Completed)
            {
                break;
            }

            // A browser's main thread cannot block, and the map callback is delivered through its
            // event loop, so waiting here can never see the completion it is waiting for. Reporting
            // "not complete" lets the caller yield to the loop and come back.
            if (OperatingSystem.IsBrowser())
            {
                return false;
            }

            if (!infinite && Environment.TickCount64 >= deadline)
            {
                return false;
            }

            // Yields rather than sleeping, so completion is noticed quickly at the cost of a busy
            // wait.
            Thread.Sleep(0);
        }

        // A failed map counts as complete, but it returns false and leaves the buffer unmapped.
        _mapped = _state.Status == WGPUMapAsyncStatus.Success;
        return _mapped;
    }

    public unsafe ReadOnlySpan<byte> GetData()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_state.Completed)
        {
            throw new InvalidOperationException("The readback has not completed.");
        }

        if (_state.Status != WGPUMapAsyncStatus.Success)
        {
            throw new InvalidOperationException($"The readback failed: {_state.Status}. {_state.Message}".TrimEnd());
        }

        // The range is fetched once and reused, and it stays valid until Dispose unmaps it.
        if (_range is null)
        {
            _range = Native.WebGpu.wgpuBufferGetConstMappedRange(_buffer, _offset, (nuint)SizeInBytes);
            if (_range is null)
            {
                throw new InvalidOperationException("The readback completed but the range could not be mapped.");
            }
        }

        _mapped = true;
        // The cast limits a readback to int.MaxValue bytes.
        return new ReadOnlySpan<byte>(_range, (int)SizeInBytes);
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Unmapping also cancels a map that is still pending. Its callback runs later all the same
        // and needs the GC handle to find the state, so when completion has not been seen yet the
        // handle is left for the callback to free.
        bool abandon = !_state.Completed;
        if (_mapped || abandon || _state.Status == WGPUMapAsyncStatus.Success)
        {
            Native.WebGpu.wgpuBufferUnmap(_buffer);
            _mapped = false;
            _range = null;
        }

        // Completed is checked again because the callback may have run during the unmap.
        if (abandon && !_state.Completed)
        {
            _state.Abandoned = true;
            return;
        }

        if (_handle.IsAllocated)
        {
            _handle.Free();
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnMapped(WGPUMapAsyncStatus status, WGPUStringView message, void* userdata1, void* userdata2)
    {
        // A freed or missing handle means there is no state to update, so the callback does
        // nothing.
        if (userdata1 is null || GCHandle.FromIntPtr((nint)userdata1).Target is not State state)
        {
            return;
        }

        state.Status = status;
        state.Message = WebGpuString.Read(message);
        // Completed is set last so that a poller never sees it before Status and Message are
        // filled in.
        state.Completed = true;

        if (state.Abandoned && state.Handle.IsAllocated)
        {
            // The caller stopped waiting, so this callback is the only thing left holding the GC
            // handle, and it is freed here.
            state.Handle.Free();
        }
    }

    private sealed class State
    {
        public WGPUMapAsyncStatus Status { get; set; }

        public bool Completed { get; set; }

        public bool Abandoned { get; set; }

        public GCHandle Handle { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
