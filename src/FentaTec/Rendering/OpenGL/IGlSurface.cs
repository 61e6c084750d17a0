using Silk.NET.OpenGL;

namespace FentaTec.Rendering.OpenGL;

// What the driver needs from the window system comes through this interface.
public interface IGlSurface
{
    /// <summary>
    /// Resolves an OpenGL entry point by name for the loader.
    /// </summary>
    nint GetProcAddress(string name);

    void MakeCurrent();

    void ReleaseCurrent();

    void SwapBuffers();

    /// <summary>
    /// Sets the swap interval applied when buffers are swapped.
    /// </summary>
    void SetSwapInterval(int interval);

    (int Width, int Height) FramebufferSize { get; }
}
