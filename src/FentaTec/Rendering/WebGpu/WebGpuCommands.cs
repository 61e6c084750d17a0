using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;

namespace FentaTec.Rendering.WebGpu;

/// <summary>WebGPU command buffer (finished).</summary>
public sealed class WebGpuCommandBuffer : WebGpuResource<WGPUCommandBuffer>, IRhiCommandBuffer
{
    /// <summary>Wraps <paramref name="handle"/> (already finished).</summary>
    public WebGpuCommandBuffer(WGPUCommandBuffer handle, string label) : base(handle, label)
    {
    }

    /// <inheritdoc />
    protected override void Release(WGPUCommandBuffer handle) => Native.WebGpu.wgpuCommandBufferRelease(handle);
}

/// <summary>
/// A command buffer whose WebGPU handle is produced asynchronously. The
/// handle is resolved once, on first use, and wrapped in a
/// <see cref="WebGpuCommandBuffer"/>.
/// </summary>
public sealed class WebGpuFinishingCommandBuffer : IRhiCommandBuffer
{
    /// <summary>
    /// This task is awaited synchronously on both paths, in Finished and in Dispose, so the
    /// caller's thread blocks until the handle resolves.
    /// </summary>
    private readonly Task<WGPUCommandBuffer> _finishing;
    private WebGpuCommandBuffer? _finished;
    private bool _disposed;

    /// <summary>Wraps the in-flight finish resolution.</summary>
    public WebGpuFinishingCommandBuffer(Task<WGPUCommandBuffer> finishing, string label)
    {
        ArgumentNullException.ThrowIfNull(finishing);
        _finishing = finishing;
        Label = label;
    }

    /// <inheritdoc />
    public string Label { get; }

    /// <summary>
    /// The finished command buffer, blocking until the in-flight resolution
    /// completes.
    /// </summary>
    public WebGpuCommandBuffer Finished()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished is null)
        {
            // A faulted task rethrows its exception here, and _finished stays null, so a later
            // call waits on the same task and throws again.
            var handle = _finishing.GetAwaiter().GetResult();
            // An invalid handle means the encoder produced nothing, which is an error here but is
            // skipped without error in Dispose.
            if (!handle.IsValid)
                throw new InvalidOperationException($"The encoder '{Label}' produced no commands.");
            // The wrapper is cached, so each later call returns the same instance, and only that
            // wrapper releases the handle.
            _finished = new WebGpuCommandBuffer(handle, Label);
        }
        return _finished;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls do nothing, so the handle is never released twice.
        if (_disposed) return;
        _disposed = true;

        // If Finished() was never called, the resolved handle is released directly.
        if (_finished is not null)
            _finished.Dispose();
        else
        {
            // Dispose can block or throw if the finishing task has not completed or has faulted.
            var handle = _finishing.GetAwaiter().GetResult();
            if (handle.IsValid) Native.WebGpu.wgpuCommandBufferRelease(handle);
        }
    }
}
