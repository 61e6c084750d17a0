using Silk.NET.OpenGL;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A device-owned GL object, with its create on the device thread and its <b>release</b> there too.
/// </summary>
internal abstract class GlObject : IRhiResource
{
    protected GlObject(GlRhiDevice device, string label) { Label = label; Device = device; }

    public string Label { get; }
    protected GlRhiDevice Device { get; }
    public bool IsDisposed => _disposed;
    private bool _disposed;

    /// <remarks>Already on the device thread. Detaches the binding cache before the name becomes reusable, which is the rebind-after-delete discipline.</remarks>
    protected abstract void Release(GL gl);

    public void Dispose()
    {
        // Dispose runs at most once; the flag is set before the release is queued, so a second
        // call never queues another delete.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Release always runs on the device thread; Run is given the release work and the GL
        // context, wherever Dispose is called from.
        Device.Thread.Run(() => Release(Device.Gl));
    }
}
