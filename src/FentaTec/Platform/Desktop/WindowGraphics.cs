namespace FentaTec.Platform.Desktop;

/// <summary>
/// What a desktop window is made with for the renderer that will draw over it.
/// </summary>
/// <remarks>
/// Only OpenGL needs the window to carry a context; Vulkan, WebGPU and Direct3D 12 make their own
/// surface from a window that has none.
/// </remarks>
public enum WindowGraphics
{
    /// <summary>No client API; the window can hand out a Vulkan surface and native handles.</summary>
    None,

    /// <summary>An OpenGL 4.3 core context.</summary>
    OpenGL,

    /// <summary>An OpenGL 4.3 core context created with the debug flag, for validation output.</summary>
    OpenGLDebug,
}
