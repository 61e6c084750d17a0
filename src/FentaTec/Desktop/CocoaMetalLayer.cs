using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using FentaTec.Platform;

namespace FentaTec.Desktop;

/// <summary>The Core Animation layer through which Metal presents on macOS.</summary>
[SupportedOSPlatform("macos")]
internal static partial class CocoaMetalLayer
{
    private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";
    private const string QuartzCore = "/System/Library/Frameworks/QuartzCore.framework/QuartzCore";

    /// <summary>The window's content view with a Metal layer attached, ready for wgpu to present into.</summary>
    public static nint Attach(nint window)
    {
        if (window == 0) throw new PlatformException("The window has no NSWindow to attach a Metal layer to.");

        // Loading QuartzCore first makes the CAMetalLayer class available to the lookup that
        // follows.
        if (!NativeLibrary.TryLoad(QuartzCore, out _)) throw new PlatformException("QuartzCore could not be loaded, so there is no Metal layer for WebGPU to present to.");

        nint layerClass = GetClass("CAMetalLayer");
        nint view = Send(window, Selector("contentView"));
        // A zero class or view means messaging it would do nothing useful, so attaching stops
        // here.
        if (layerClass == 0 || view == 0) throw new PlatformException("The window has no view a Metal layer can be attached to.");

        // `layer` on the class creates a new layer rather than asking after an existing one.
        nint layer = Send(layerClass, Selector("layer"));
        // The view must be layer-backed before its layer is replaced, otherwise setLayer is not
        // used for drawing.
        SendBool(view, Selector("setWantsLayer:"), 1);
        SendPointer(view, Selector("setLayer:"), layer);

        // A CAMetalLayer defaults to a content scale of 1.0; matching the window's backing scale keeps a
        // HiDPI display from being upscaled.
        SendDouble(layer, Selector("setContentsScale:"), SendReturningDouble(window, Selector("backingScaleFactor")));

        // The returned layer is the surface handle WebGPU presents into, not the view.
        return layer;
    }

#pragma warning disable SYSLIB1054
    /// <summary>
    /// Each signature is a typed alias of objc_msgSend; argument and return types must match the
    /// selector exactly, since the runtime does not check them.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend", ExactSpelling = true)] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend", ExactSpelling = true)] private static extern void SendPointer(nint receiver, nint selector, nint argument);
    /// <summary>
    /// BOOL is passed as one byte, with 1 for YES.
    /// </summary>
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend", ExactSpelling = true)] private static extern void SendBool(nint receiver, nint selector, byte argument);
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend", ExactSpelling = true)] private static extern void SendDouble(nint receiver, nint selector, double argument);
    [DllImport(ObjectiveC, EntryPoint = "objc_msgSend", ExactSpelling = true)] private static extern double SendReturningDouble(nint receiver, nint selector);

    /// <summary>Registers a selector by name.</summary>
    private static nint Selector(string name) => RegisterSelector(name);
#pragma warning restore SYSLIB1054

    /// <summary>An Objective-C class by name, or zero when none is loaded by that name.</summary>
    [LibraryImport(ObjectiveC, EntryPoint = "objc_getClass", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint GetClass(string name);

    /// <summary>The runtime's selector for a method name.</summary>
    [LibraryImport(ObjectiveC, EntryPoint = "sel_registerName", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint RegisterSelector(string name);
}
