/*
 * Holds the entry points of the DLSS, DLSS-D, DLSS-G, Reflex and PCL features as Cdecl function
 * pointers. Each one is typed to take pointers to the matching options, optimal-settings or state
 * block from the feature structs. Every property is init-only, so the set is fixed once an object
 * initializer has built the instance. Any property the initializer leaves out stays null and must
 * not be called.
 */
namespace FentaTec.Rendering.Streamline;

/// <summary>
/// The bound surface of the feature APIs: DLSS, DLSS-D, DLSS-G, Reflex and PCL.
/// </summary>
/// <remarks>
/// Held as unmanaged function pointers rather than by P/Invoke declarations, like
/// <see cref="SlApi"/>'s.
/// </remarks>
internal sealed unsafe class SlFeatureApi
{
    /// <summary>
    /// DLSS and DLSS-D share one shape: optimal settings are worked out from an options block
    /// without a viewport, while setting options and reading state are tied to a viewport handle.
    /// </summary>
    public delegate* unmanaged[Cdecl]<SlDlssOptions*, SlDlssOptimalSettings*, SlResult> DlssGetOptimalSettings { get; init; }
    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssOptions*, SlResult> DlssSetOptions { get; init; }
    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssState*, SlResult> DlssGetState { get; init; }

    public delegate* unmanaged[Cdecl]<SlDlssDOptions*, SlDlssDOptimalSettings*, SlResult> DlssdGetOptimalSettings { get; init; }
    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssDOptions*, SlResult> DlssdSetOptions { get; init; }
    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssDState*, SlResult> DlssdGetState { get; init; }

    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssGOptions*, SlResult> DlssgSetOptions { get; init; }
    /// <summary>
    /// Unlike the other state getters, this one also takes an options block as its third argument,
    /// after the viewport and state pointers.
    /// </summary>
    public delegate* unmanaged[Cdecl]<SlViewportHandle*, SlDlssGState*, SlDlssGOptions*, SlResult> DlssgGetState { get; init; }

    public delegate* unmanaged[Cdecl]<SlReflexOptions*, SlResult> ReflexSetOptions { get; init; }
    public delegate* unmanaged[Cdecl]<SlReflexState*, SlResult> ReflexGetState { get; init; }
    public delegate* unmanaged[Cdecl]<nint, SlResult> ReflexSleep { get; init; }

    public delegate* unmanaged[Cdecl]<SlPclMarker, nint, SlResult> PclSetMarker { get; init; }
    public delegate* unmanaged[Cdecl]<SlPclOptions*, SlResult> PclSetOptions { get; init; }
    public delegate* unmanaged[Cdecl]<SlPclState*, SlResult> PclGetState { get; init; }
}
