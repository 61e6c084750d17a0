/*
 * Base for the backend's handle wrappers: it stores a native handle and a label, and Dispose hands
 * the handle to the subclass's Release at most once, then resets the handle to its default value.
 */
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>A native handle held as a resource, released once when it is disposed.</summary>
public abstract class WebGpuResource<THandle> : IRhiResource where THandle : struct
{
    private bool _disposed;

    protected WebGpuResource(THandle handle, string label)
    {
        Handle = handle;
        Label = label;
    }

    public THandle Handle { get; private set; }
    public string Label { get; }

    protected abstract void Release(THandle handle);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Release(Handle);
        Handle = default;
        GC.SuppressFinalize(this);
    }
}
