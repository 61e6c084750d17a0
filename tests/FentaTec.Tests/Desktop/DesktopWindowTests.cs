/*
 * Opens real GLFW windows through the desktop platform host and checks what callers get back:
 * sizes and mode changes, native X11 handles, input state, and either an OpenGL context or a
 * Vulkan surface. Resizes, mode changes and X input all arrive asynchronously, so each test shows
 * its window and then calls PumpUntil, which pumps events until the expected state appears.
 * Pointer and key events are injected with xdotool through the shared XDisplay fixture, and the
 * collection makes these tests run one at a time. The Vulkan test builds a bare instance through
 * its own libvulkan imports, creates the surface, and then destroys both.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Platform.Desktop;

namespace FentaTec.Tests.Desktop;

/// <summary>
/// Real windows through GLFW on an X display (Xvfb when none is set), with input driven by xdotool.
/// </summary>
[Collection(XDisplayCollection.Name)]
public sealed unsafe partial class DesktopWindowTests(XDisplay display)
{
    /// <summary>
    /// Windowed with vsync off; the size goes in unchecked, so the negative-size test can pass -1
    /// straight through.
    /// </summary>
    private static WindowSettings Windowed(int width, int height) =>
        new("FentaTec test", width, height, WindowMode.Windowed, CursorVisible: true, VSync: false);

    /// <summary>Pumps the window until the condition holds, failing after a few seconds.</summary>
    private static void PumpUntil(IGameWindow window, Func<bool> condition, string what)
    {
        // The five-second limit runs from the first pump, covering the whole wait rather than each
        // iteration.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Events reach the window only when it is pumped, so the condition is checked after
            // every pump, never before the first.
            window.PumpEvents();
            if (condition())
            {
                return;
            }

            // The timeout is checked after the condition, so a condition that comes true on the
            // last pump still passes.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), $"Timed out waiting for {what}.");
            // The short sleep gives the X server time to deliver before the next pump.
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void PlatformHostOpensAWindowThatFollowsItsSizeAndMode()
    {
        IPlatformHost host = new DesktopPlatformHost();
        // The cast reaches Display, NativeHandles, GLContext and BackendState, which the test
        // reads from the concrete window.
        using var window = (SilkGameWindow)host.CreateWindow(Windowed(320, 240));
        var resizes = new List<(int, int)>();
        // The handler is attached before Show, so no resize event from mapping the window is
        // missed.
        window.Resized += (_, e) => resizes.Add((e.Width, e.Height));
        window.Show();
        window.PumpEvents();

        Assert.Equal((320, 240), (window.Width, window.Height));
        Assert.Equal((320, 240), window.FramebufferSize);
        var screen = display.ScreenSize;
        Assert.Equal(screen, (window.Display.DesktopSize.X, window.Display.DesktopSize.Y));
        // The desktop resolution reported by X must appear among the window's display modes.
        Assert.Contains(window.GetDisplayModes(), mode => (mode.width, mode.height) == screen);
        Assert.True(window.NativeHandles is { System: DesktopWindowSystem.X11, Display: not 0, Window: not 0 });
        // A window opened through the host this way has no GL context, unlike the one built with
        // WindowGraphics.OpenGL below.
        Assert.Null(window.GLContext);

        window.Resize(400, 300);
        // The resize is only requested here; it shows up as an event on a later pump.
        PumpUntil(window, () => resizes.Contains((400, 300)), "the windowed resize");

        // Borderless covers the desktop whatever size was asked for.
        window.Mode = WindowMode.BorderlessFullscreen;
        PumpUntil(window, () => resizes.Contains(screen), "the borderless size");
        Assert.True(((IGameWindow)window).IsFullscreen);

        // Exclusive fullscreen puts the window on the monitor at the resolved mode.
        window.Mode = WindowMode.ExclusiveFullscreen;
        // Borderless has already made the window screen-sized, so no new resize is awaited; the
        // backend state signals the switch instead.
        PumpUntil(window, () => window.BackendState == Silk.NET.Windowing.WindowState.Fullscreen, "exclusive fullscreen");
        Assert.Equal(screen, (window.Width, window.Height));

        // Back in a window, the last windowed size returns.
        window.Mode = WindowMode.Windowed;
        // The window returns to 400x300, the last windowed size, not the 320x240 it was created
        // at.
        PumpUntil(window, () => (window.Width, window.Height) == (400, 300), "the windowed size to return");

        Assert.False(window.IsClosing);
        window.Close();
        // Close sets IsClosing at once, without any pump.
        Assert.True(window.IsClosing);
    }

    [Fact]
    public void NegativeSizeIsRefusedBeforeAnyWindowOpens()
    {
        // The message names the refused size as "-1x240".
        var error = Assert.Throws<PlatformException>(() => new DesktopPlatformHost().CreateWindow(Windowed(-1, 240)));
        Assert.Contains("-1x240", error.Message);
    }

    [Fact]
    public void KeyboardAndMouseReachTheInputState()
    {
        using var window = new DesktopPlatformHost().CreateWindow(Windowed(320, 240));
        window.Show();
        // Input is sent only once the window has mapped at its width, since xdotool targets it by
        // window id.
        PumpUntil(window, () => window.Width == 320, "the window to map");
        var id = ((SilkGameWindow)window).NativeHandles!.Value.Window;
        var input = window.Input;

        // --sync makes xdotool wait until the pointer has arrived; the coordinates are relative to
        // the window.
        display.XDoTool($"mousemove --sync --window {id} 50 60");
        PumpUntil(window, () => (input.Mouse.X, input.Mouse.Y) == (50f, 60f), "the pointer position");
        display.XDoTool($"mousemove --sync --window {id} 70 65");
        PumpUntil(window, () => input.Mouse.X == 70f, "the pointer to move");
        // The delta is the difference between the last two positions: 70-50 = 20 and 65-60 = 5.
        Assert.Equal((20f, 5f), (input.Mouse.DeltaX, input.Mouse.DeltaY));

        // Button 1 is the left button; with no window given, it acts at the pointer, which rests
        // over the window.
        display.XDoTool("mousedown 1");
        PumpUntil(window, () => input.Mouse.IsDown(MouseButton.Left), "the left button");
        Assert.True(input.Mouse.WasPressed(MouseButton.Left));
        display.XDoTool("mouseup 1");
        PumpUntil(window, () => input.Mouse.WasReleased(MouseButton.Left), "the left button's release");

        // Button 4 is one wheel step away from the user, which the mouse reads as a positive
        // WheelDelta.
        display.XDoTool("click 4");
        PumpUntil(window, () => input.Mouse.WheelDelta > 0, "the wheel away from the user");

        // The pointer rests over the window, so without a window manager the keyboard follows it there.
        display.XDoTool("keydown a");
        PumpUntil(window, () => input.Keyboard.IsDown(KeyCode.A), "the A key");
        // One key-down feeds both the press queue and the character queue.
        Assert.True(input.Keyboard.TryDequeuePress(out var pressed));
        Assert.Equal(KeyCode.A, pressed);
        Assert.True(input.Keyboard.TryDequeueCharacter(out var typed));
        Assert.Equal('a', typed);
        display.XDoTool("keyup a");
        PumpUntil(window, () => input.Keyboard.WasReleased(KeyCode.A), "the A key's release");

        display.XDoTool("key Escape");
        // The condition dequeues on every pump until Escape comes out.
        PumpUntil(window, () => input.Keyboard.TryDequeuePress(out var key) && key == KeyCode.Escape, "Escape");
    }

    [Fact]
    public void ATapWithinOnePollIsPressedThenReleased()
    {
        using var window = new DesktopPlatformHost().CreateWindow(Windowed(320, 240));
        window.Show();
        PumpUntil(window, () => window.Width == 320, "the window to map");
        var id = ((SilkGameWindow)window).NativeHandles!.Value.Window;
        var input = window.Input;
        display.XDoTool($"mousemove --sync --window {id} 50 60");
        PumpUntil(window, () => input.Mouse.X == 50f, "the pointer position");

        // Both halves of each tap are queued before the window polls once.
        display.XDoTool("click 1 key F8");
        // The sleep lets both the press and the release arrive before the single pump.
        Thread.Sleep(100);
        window.PumpEvents();
        // The first pump reports the press even though the release is already queued.
        Assert.True(input.Mouse.WasPressed(MouseButton.Left));
        Assert.True(input.Keyboard.WasPressed(KeyCode.F8));
        // The release appears only on the next pump, so a tap never vanishes within one poll.
        window.PumpEvents();
        Assert.True(input.Mouse.WasReleased(MouseButton.Left));
        Assert.True(input.Keyboard.WasReleased(KeyCode.F8));
    }

    [Fact]
    public void OpenGLWindowCarriesACoreContext()
    {
        // Asking for OpenGL gives the window a context and no Vulkan surface.
        using var window = new SilkGameWindow(Windowed(64, 64), WindowGraphics.OpenGL);
        var context = window.GLContext;
        Assert.NotNull(context);
        Assert.Null(window.VkSurface);

        // The context must be current before GL calls are made on this thread.
        context.MakeCurrent();
        Assert.True(context.IsCurrent);
        // glGetIntegerv is looked up by name and called through an unmanaged pointer taking an
        // enum and an int pointer.
        Assert.True(context.TryGetProcAddress("glGetIntegerv", out var getIntegerv));
        int major, minor;
        ((delegate* unmanaged<int, int*, void>)getIntegerv)(0x821B, &major);   // GL_MAJOR_VERSION
        ((delegate* unmanaged<int, int*, void>)getIntegerv)(0x821C, &minor);   // GL_MINOR_VERSION
        // The version is compared as major*10+minor: 4.6 gives 46 and passes, 3.3 gives 33 and
        // fails.
        Assert.True(major * 10 + minor >= 43, $"Asked for OpenGL 4.3, got {major}.{minor}.");

        context.SwapBuffers();
        context.Clear();
        // After Clear the context is no longer current on this thread.
        Assert.False(context.IsCurrent);
    }

    [Fact]
    public void WindowWithoutContextMakesAVulkanSurface()
    {
        // Without OpenGL the window offers a Vulkan surface instead.
        using var window = new SilkGameWindow(Windowed(64, 64));
        var surface = window.VkSurface;
        Assert.NotNull(surface);

        // GLFW supplies the instance extensions the surface needs, as a pointer array with its
        // count.
        var extensions = surface.GetRequiredExtensions(out var count);
        var names = Enumerable.Range(0, (int)count).Select(i => Marshal.PtrToStringUTF8((nint)extensions[i])).ToList();
        Assert.Contains("VK_KHR_surface", names);

        // The instance enables only those extensions, with no layers and no application info.
        var info = new InstanceCreateInfo { SType = 1, EnabledExtensionCount = count, EnabledExtensionNames = extensions };
        nint instance;
        Assert.Equal(0, vkCreateInstance(&info, 0, &instance));
        try
        {
            // The surface is created with no custom allocator.
            var made = surface.Create<byte>(new Silk.NET.Core.Native.VkHandle(instance), null);
            Assert.NotEqual(0UL, made.Handle);
            // vkDestroySurfaceKHR comes from an extension, so it is fetched from the instance
            // rather than imported.
            var destroy = (delegate* unmanaged<nint, ulong, nint, void>)vkGetInstanceProcAddr(instance, "vkDestroySurfaceKHR");
            destroy(instance, made.Handle, 0);
        }
        finally
        {
            // The finally block releases the instance even when an assertion above fails.
            vkDestroyInstance(instance, 0);
        }
    }

    /// <summary>VkInstanceCreateInfo, with no application info or layers.</summary>
    private struct InstanceCreateInfo
    {
        /// <summary>
        /// The struct is passed by pointer, so its field order and types must follow
        /// VkInstanceCreateInfo's layout.
        /// </summary>
        public int SType;
        public nint Next;
        public uint Flags;
        public nint ApplicationInfo;
        public uint EnabledLayerCount;
        public nint EnabledLayerNames;
        public uint EnabledExtensionCount;
        public byte** EnabledExtensionNames;
    }

    /// <summary>
    /// libvulkan.so.1 is the Vulkan loader on Linux.
    /// </summary>
    [LibraryImport("libvulkan.so.1")]
    private static partial int vkCreateInstance(InstanceCreateInfo* info, nint allocator, nint* instance);

    [LibraryImport("libvulkan.so.1")]
    private static partial void vkDestroyInstance(nint instance, nint allocator);

    [LibraryImport("libvulkan.so.1", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint vkGetInstanceProcAddr(nint instance, string name);
}
