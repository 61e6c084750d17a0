using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Game.Ai;
using GarnoVik.Host.Menu;
using GarnoVik.Rendering;
using GarnoVik.UI.Rhi;

namespace GarnoVik.Host.Services;

/// <summary>
/// The menu's standing backdrop: the mission the open pause page has selected, drawn as a
/// quiet picture behind the menu.
/// <para>
/// THE PRESET. While the backdrop is shown and no mission is running, the costly parts of the
/// frame are cut back — lighting, shadows, the surface cache, distance fields, the traced
/// shadows and reflections, screen-space reflections and gathers, and the radiance cache.
/// </para>
/// <para>
/// TRACE WORK FREEZES. While the backdrop is lite the world's trace work is paused
/// (<see cref="ITracedWorldDevice.SetTracePaused"/>); a running mission restores the full preset.
/// </para>
/// </summary>
internal sealed class MenuBackdrop : IHostService
{
    private readonly IGraphicsDevice device;
    private readonly IGarnoVikLogger logger;
    private bool _liteApplied;

    /// <summary>
    /// The blur the cached glass backdrop was built from; a different blur or a window resize
    /// rebuilds it.
    /// </summary>
    private BackdropBlur? _blur;
    private RhiBackdrop? _glass;
    private int _glassWidth;
    private int _glassHeight;

    /// <summary>
    /// The soldier proxies armed for the selected mission, or null when none are armed —
    /// disposed with the service or when replaced.
    /// </summary>
    public ISoldierBodies? Soldiers { get; private set; }

    /// <summary>Creates the service over the already-built display device.</summary>
    public MenuBackdrop(IGraphicsDevice device, IGarnoVikLogger logger)
    {
        this.device = device;
        this.logger = logger;
    }

    /// <summary>The mission the open pause page has selected, or null on the main page.</summary>
    public MissionPreview? Preview { get; private set; }

    /// <summary>The backdrop's mission id, or null while no preview is selected.</summary>
    public int? MissionId => Preview?.MissionId;

    public string Name => "Menu backdrop";

    /// <summary>
    /// Selects what the pause page's backdrop depicts.
    /// </summary>
    public void Show(MissionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        Preview = preview;
    }

    /// <summary>
    /// Drops the backdrop. The armed proxies stay armed.
    /// </summary>
    public void Clear() => Preview = null;

    /// <summary>
    /// Arms the proxies built for the selected mission, replacing and disposing any set held before.
    /// </summary>
    public void ArmSoldiers(ISoldierBodies? soldiers)
    {
        // Disposing before assigning means passing the set already held disposes it and then keeps
        // the disposed instance.
        Soldiers?.Dispose();
        Soldiers = soldiers;
    }

    /// <summary>
    /// Hands the armed proxies over to the caller, which then owns them; the backdrop holds none afterwards.
    /// </summary>
    public ISoldierBodies? TakeSoldiers()
    {
        // Ownership moves to the caller, so a later ArmSoldiers or Dispose will not dispose these.
        ISoldierBodies? soldiers = Soldiers;
        Soldiers = null;
        return soldiers;
    }

    /// <summary>Drops and disposes the armed proxies.</summary>
    public void ReleaseSoldiers() => ArmSoldiers(null);

    /// <summary>Whether the lite preset applies this frame — see the type summary for the conditions.</summary>
    public bool IsLite(bool missionActive) =>
        FrameCVars.MenuBackdropLite.Value && !missionActive && Preview is not null;

    /// <summary>
    /// Reconciles the backdrop preset with the frame's state, before conditioning and rendering:
    /// lite while the pause menu is up over the quiet picture, full the moment a level is up.
    /// </summary>
    public void UpdateProfile(bool missionActive)
    {
        bool lite = IsLite(missionActive);
        // Trace pause is pushed every frame, even when the preset did not change, so the device
        // always matches the current lite state.
        device.SetTracePaused(lite);
        // Overrides are applied and cleared only on a transition; repeating them each frame would
        // also repeat the log line below.
        if (lite == _liteApplied)
        {
            return;
        }
        _liteApplied = lite;
        if (lite)
        {
            // Each override here has a matching ClearOverride in the else branch; adding a CVar to
            // one list without the other leaves it stuck after the menu closes.
            LightingCVars.Lighting.Override(LightingModel.Unlit);
            SurfaceCacheCVars.SurfaceCache.Override(false);
            RayTracingCVars.DistanceFields.Override(false);
            ShadowCVars.Shadows.Override(0);
            LocalLightCVars.LocalLightShadows.Override(0);
            RayTracingCVars.TracedSunShadows.Override(false);
            RayTracingCVars.TracedLampShadows.Override(false);
            RayTracingCVars.TracedReflections.Override(false);
            ReflectionCVars.Reflections.Override(0);
            ScreenGatherCVars.ScreenGather.Override(0f);
            ScreenGatherCVars.RadianceCache.Override(0);
        }
        else
        {
            LightingCVars.Lighting.ClearOverride();
            SurfaceCacheCVars.SurfaceCache.ClearOverride();
            RayTracingCVars.DistanceFields.ClearOverride();
            ShadowCVars.Shadows.ClearOverride();
            LocalLightCVars.LocalLightShadows.ClearOverride();
            RayTracingCVars.TracedSunShadows.ClearOverride();
            RayTracingCVars.TracedLampShadows.ClearOverride();
            RayTracingCVars.TracedReflections.ClearOverride();
            ReflectionCVars.Reflections.ClearOverride();
            ScreenGatherCVars.ScreenGather.ClearOverride();
            ScreenGatherCVars.RadianceCache.ClearOverride();
        }
        logger.Information(
            "Preview",
            lite
                ? "The backdrop is drawn lite: no real-time GI, shadows, traces or screen-space gathers."
                : "The full preset is back for the level.");
    }

    /// <summary>
    /// The backdrop the menu viewport's glass panels evaluate, rebuilt when the blur or the
    /// window size changes.
    /// </summary>
    public RhiBackdrop Glass(BackdropBlur? blur, int width, int height)
    {
        // Blur is compared by reference, so an equal but newly built blur still rebuilds the
        // glass.
        if (!ReferenceEquals(blur, _blur) || _glassWidth != width || _glassHeight != height)
        {
            _blur = blur;
            _glassWidth = width;
            _glassHeight = height;
            _glass = RhiBackdrop.From(blur, width, height);
        }
        // Never null here: the first call finds _glassWidth and _glassHeight at zero or the blur
        // differing, unless the first call passes a null blur with a zero size.
        return _glass!;
    }

    /// <summary>
    /// Only the proxies are released; CVar overrides applied by UpdateProfile stay until
    /// UpdateProfile runs with lite false.
    /// </summary>
    public void Dispose() => ReleaseSoldiers();
}
