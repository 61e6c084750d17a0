using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Streamline;

/// <summary>
/// The bound surface of <c>sl.interposer</c> — the entire interface between us and the SDK.
/// </summary>
/// <remarks>
/// Functions are bound as unmanaged function pointers resolved by
/// <see cref="NativeLibrary.TryGetExport(IntPtr,string,out IntPtr)"/> rather than by P/Invoke
/// declarations: late binding lets the provider report exactly which entry point an SDK build
/// lacks instead of failing obscurely at the first call that needs it.
/// </remarks>
internal sealed unsafe class SlApi
{
    /// <summary>
    /// Every export is resolved eagerly in the constructor, so a bound SlApi never holds a null
    /// function pointer.
    /// </summary>
    private SlApi(nint library)
    {
        // Each pointer type must match the C signature and cdecl convention of the exported
        // function; a mismatch corrupts the stack or arguments without any error at bind time.
        Init = (delegate* unmanaged[Cdecl]<SlPreferences*, ulong, SlResult>)Export(library, "slInit");
        Shutdown = (delegate* unmanaged[Cdecl]<SlResult>)Export(library, "slShutdown");
        IsFeatureSupported = (delegate* unmanaged[Cdecl]<uint, SlAdapterInfo*, SlResult>)Export(library, "slIsFeatureSupported");
        IsFeatureLoaded = (delegate* unmanaged[Cdecl]<uint, byte*, SlResult>)Export(library, "slIsFeatureLoaded");
        SetFeatureLoaded = (delegate* unmanaged[Cdecl]<uint, byte, SlResult>)Export(library, "slSetFeatureLoaded");
        GetFeatureRequirements = (delegate* unmanaged[Cdecl]<uint, SlFeatureRequirements*, SlResult>)Export(library, "slGetFeatureRequirements");
        GetFeatureVersion = (delegate* unmanaged[Cdecl]<uint, SlFeatureVersion*, SlResult>)Export(library, "slGetFeatureVersion");
        GetFeatureFunction = (delegate* unmanaged[Cdecl]<uint, byte*, IntPtr*, SlResult>)Export(library, "slGetFeatureFunction");
        GetNewFrameToken = (delegate* unmanaged[Cdecl]<IntPtr*, uint*, SlResult>)Export(library, "slGetNewFrameToken");
        SetConstants = (delegate* unmanaged[Cdecl]<SlConstants*, IntPtr, SlViewportHandle*, SlResult>)Export(library, "slSetConstants");
        SetTagForFrame = (delegate* unmanaged[Cdecl]<IntPtr, SlViewportHandle*, SlResourceTag*, uint, IntPtr, SlResult>)Export(library, "slSetTagForFrame");
        EvaluateFeature = (delegate* unmanaged[Cdecl]<uint, IntPtr, IntPtr*, uint, IntPtr, SlResult>)Export(library, "slEvaluateFeature");
        AllocateResources = (delegate* unmanaged[Cdecl]<IntPtr, uint, SlViewportHandle*, SlResult>)Export(library, "slAllocateResources");
        FreeResources = (delegate* unmanaged[Cdecl]<uint, SlViewportHandle*, SlResult>)Export(library, "slFreeResources");
        SetD3DDevice = (delegate* unmanaged[Cdecl]<IntPtr, SlResult>)Export(library, "slSetD3DDevice");
        UpgradeInterface = (delegate* unmanaged[Cdecl]<IntPtr*, SlResult>)Export(library, "slUpgradeInterface");
    }

    public delegate* unmanaged[Cdecl]<SlPreferences*, ulong, SlResult> Init { get; }
    public delegate* unmanaged[Cdecl]<SlResult> Shutdown { get; }
    public delegate* unmanaged[Cdecl]<uint, SlAdapterInfo*, SlResult> IsFeatureSupported { get; }
    public delegate* unmanaged[Cdecl]<uint, byte*, SlResult> IsFeatureLoaded { get; }
    public delegate* unmanaged[Cdecl]<uint, byte, SlResult> SetFeatureLoaded { get; }
    public delegate* unmanaged[Cdecl]<uint, SlFeatureRequirements*, SlResult> GetFeatureRequirements { get; }
    public delegate* unmanaged[Cdecl]<uint, SlFeatureVersion*, SlResult> GetFeatureVersion { get; }
    public delegate* unmanaged[Cdecl]<uint, byte*, IntPtr*, SlResult> GetFeatureFunction { get; }
    public delegate* unmanaged[Cdecl]<IntPtr*, uint*, SlResult> GetNewFrameToken { get; }
    public delegate* unmanaged[Cdecl]<SlConstants*, IntPtr, SlViewportHandle*, SlResult> SetConstants { get; }
    public delegate* unmanaged[Cdecl]<IntPtr, SlViewportHandle*, SlResourceTag*, uint, IntPtr, SlResult> SetTagForFrame { get; }
    public delegate* unmanaged[Cdecl]<uint, IntPtr, IntPtr*, uint, IntPtr, SlResult> EvaluateFeature { get; }
    public delegate* unmanaged[Cdecl]<IntPtr, uint, SlViewportHandle*, SlResult> AllocateResources { get; }
    public delegate* unmanaged[Cdecl]<uint, SlViewportHandle*, SlResult> FreeResources { get; }
    public delegate* unmanaged[Cdecl]<IntPtr, SlResult> SetD3DDevice { get; }
    public delegate* unmanaged[Cdecl]<IntPtr*, SlResult> UpgradeInterface { get; }

    /// <summary>
    /// Binds the interposer, reporting the first missing export as a value rather than as an
    /// exception; the missing name lets the provider say which SDK build is at fault.
    /// </summary>
    public static bool TryBind(nint library, out SlApi? api, out string? missing)
    {
        // Only EntryPointNotFoundException is caught; any other failure propagates to the caller.
        try
        {
            api = new SlApi(library);
            missing = null;
            return true;
        }
        catch (EntryPointNotFoundException ex)
        {
            api = null;
            // The exception message is just the export name, because Export passes only the name
            // to the exception.
            missing = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Throws rather than returning zero so the constructor stops at the first missing export and
    /// TryBind can report its name.
    /// </summary>
    private static nint Export(nint library, string name)
    {
        if (!NativeLibrary.TryGetExport(library, name, out nint export))
            throw new EntryPointNotFoundException(name);
        return export;
    }
}
