using FentaTec.Platform.Desktop;
using FentaTec.Rendering.OpenGL;
using Silk.NET.Core.Contexts;

namespace FentaTec.Desktop;

/// <summary>
/// Lets the OpenGL backend act on a window without referencing the windowing library.
/// </summary>
/// <param name="window">The window whose OpenGL context to act on.</param>
internal sealed class SilkGlSurface(SilkGameWindow window) : IGlSurface
{
    private SilkGameWindow _window = window;
    /// <summary>
    /// Fails at construction rather than at first draw when the window has no OpenGL context.
    /// </summary>
    private readonly IGLContext _context = window.GLContext
        ?? throw new InvalidOperationException("The window was made without an OpenGL context.");

    public (int Width, int Height) FramebufferSize => _window.FramebufferSize;

    public nint GetProcAddress(string name)
    {
        // An unresolved entry point yields zero, never an exception, so the backend can probe for
        // optional functions.
        return _context.TryGetProcAddress(name, out var address) ? address : 0;
    }

    public void MakeCurrent() => _context.MakeCurrent();

    public void ReleaseCurrent() => _context.Clear();

    public void SwapBuffers() => _context.SwapBuffers();

    public void SetSwapInterval(int interval) => _context.SwapInterval(interval);
}
