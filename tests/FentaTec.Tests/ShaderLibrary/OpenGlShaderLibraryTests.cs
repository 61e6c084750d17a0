/*
 * Builds every library shader variant that compiles for GLSL 4.5 on an OpenGL device running over
 * a windowless EGL context. OpenGlVariants turns the catalog manifest into theory rows. Each row
 * creates its own EGL surface and device, attaches an offscreen target, and has LibraryPipeline
 * create the pipeline, then flushes so driver failures surface. SurfacelessEgl supplies the
 * IGlSurface the device needs. It opens Mesa's surfaceless platform display, picks a config that
 * renders OpenGL and creates a 4.5 core-profile context, with buffer swaps and swap interval doing
 * nothing.
 */
using System.Runtime.InteropServices;
using FentaTec.Rendering.OpenGL;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Tests.ShaderLibrary;

/// <summary>
/// Every OpenGL program of the library compiled and linked by the OpenGL backend on the machine's
/// driver (Mesa's llvmpipe through a surfaceless EGL context on CI).
/// </summary>
public class OpenGlShaderLibraryTests
{
    /// <summary>The library's variants built for OpenGL.</summary>
    public static TheoryData<ShaderModuleId, string> OpenGlVariants()
    {
        var variants = new TheoryData<ShaderModuleId, string>();
        foreach (var module in ShaderCatalog.Manifest.Modules)
            foreach (var variant in module.Variants)
                if (module.Id != ShaderModuleId.External && variant.Compiles(ShaderTarget.OpenGlGlsl450))
                    variants.Add(module.Id, variant.Name);
        return variants;
    }

    [Theory]
    [MemberData(nameof(OpenGlVariants))]
    public void Program_compiles_and_links_on_OpenGL(ShaderModuleId id, string variantName)
    {
        using var surface = SurfacelessEgl.Create();
        using GlRhiDevice device = GlRhiDevice.Create(surface, 16, 16, vsync: false);
        // The RGBA8 offscreen target matches the one colour format LibraryPipeline builds render
        // pipelines for.
        device.AttachOffscreen(16, 16, RhiTextureFormat.Rgba8Unorm);
        LibraryPipeline.Create(device, id, new ShaderVariant(variantName));

        // A stage that did not compile or a program that did not link faults the OpenGL thread,
        // which Flush reports.
        device.Flush();
    }
}

/// <summary>
/// An OpenGL 4.5 core context with no window: Mesa's surfaceless EGL platform.
/// </summary>
internal sealed class SurfacelessEgl : IGlSurface, IDisposable
{
    private const string Egl = "libEGL.so.1";
    private const int PlatformSurfacelessMesa = 0x31DD;
    private const int None = 0x3038;
    private const int OpenGlApi = 0x30A2;
    private const int RenderableType = 0x3040;
    private const int OpenGlBit = 0x0008;
    private const int SurfaceType = 0x3033;
    private const int ContextMajorVersion = 0x3098;
    private const int ContextMinorVersion = 0x30FB;
    private const int ContextOpenGlProfileMask = 0x30FD;
    private const int ContextOpenGlCoreProfileBit = 0x0001;

    private readonly nint _display;
    private readonly nint _context;

    private SurfacelessEgl(nint display, nint context)
    {
        _display = display;
        _context = context;
    }

    /// <summary>
    /// Fixed at 16x16, the size the test gives the device and its offscreen target.
    /// </summary>
    public (int Width, int Height) FramebufferSize => (16, 16);

    public static SurfacelessEgl Create()
    {
        // The zeros pass no native display and no attribute list, which the surfaceless platform
        // accepts.
        nint display = eglGetPlatformDisplay(PlatformSurfacelessMesa, 0, 0);
        // The OpenGL API is bound before any context is created, since EGL otherwise creates
        // contexts for OpenGL ES.
        if (display == 0 || !eglInitialize(display, out _, out _) || !eglBindAPI(OpenGlApi))
            throw new InvalidOperationException("No surfaceless EGL display (Debian: libegl1, libegl-mesa0, libgl1-mesa-dri).");
        // SurfaceType 0 asks for configs with no window, pixmap or pbuffer support, since no
        // surface is ever made. None ends the list.
        int[] configAttributes = [RenderableType, OpenGlBit, SurfaceType, 0, None];
        var configs = new nint[1];
        // Only the first matching config is fetched. A count of 0 means none matched.
        if (!eglChooseConfig(display, configAttributes, configs, 1, out int count) || count == 0)
            throw new InvalidOperationException("No EGL configuration renders OpenGL.");
        // Name-value pairs request version 4.5 with the core profile, ended by None.
        int[] contextAttributes = [ContextMajorVersion, 4, ContextMinorVersion, 5, ContextOpenGlProfileMask, ContextOpenGlCoreProfileBit, None];
        nint context = eglCreateContext(display, configs[0], 0, contextAttributes);
        if (context == 0)
            throw new InvalidOperationException("No OpenGL 4.5 core context.");
        return new SurfacelessEgl(display, context);
    }

    public nint GetProcAddress(string name) => eglGetProcAddress(name);

    public void MakeCurrent()
    {
        // No draw or read surface is passed, so the context is made current without one.
        if (!eglMakeCurrent(_display, 0, 0, _context))
            throw new InvalidOperationException("The EGL context could not be made current.");
    }

    /// <summary>
    /// A null context releases whatever is current on this thread. The result is not checked.
    /// </summary>
    public void ReleaseCurrent() => eglMakeCurrent(_display, 0, 0, 0);

    /// <summary>
    /// Nothing is presented, since rendering goes only to offscreen targets, so there is nothing to
    /// swap.
    /// </summary>
    public void SwapBuffers()
    {
    }

    public void SetSwapInterval(int interval)
    {
    }

    public void Dispose()
    {
        eglDestroyContext(_display, _context);
    }

    [DllImport(Egl)] private static extern nint eglGetPlatformDisplay(int platform, nint nativeDisplay, nint attributes);
    [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
    [DllImport(Egl)] private static extern bool eglBindAPI(int api);
    [DllImport(Egl)] private static extern bool eglChooseConfig(nint display, int[] attributes, nint[] configs, int size, out int count);
    [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint share, int[] attributes);
    [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
    [DllImport(Egl)] private static extern bool eglDestroyContext(nint display, nint context);
    /// <summary>
    /// CharSet.Ansi marshals the name as a narrow C string, the form eglGetProcAddress takes.
    /// </summary>
    [DllImport(Egl, CharSet = CharSet.Ansi)] private static extern nint eglGetProcAddress(string name);
}
