using FentaTec.Core.Diagnostics;
using FentaTec.Game.Ai;
using FentaTec.Host.Menu;
using FentaTec.Rendering;
using FentaTec.UI.Rhi;

namespace FentaTec.Host.Services;

/// <summary>
/// The staged scene the main menu is advertising.
/// </summary>
/// <remarks>
/// The backdrop holds the staged preview and the soldiers standing about it.
/// <para>
/// When <see cref="FrameCVars.MenuBackdropLite"/> holds, the backdrop is pinned to
/// the lite profile: every per-frame GPU feature is forced off — lighting
/// model, surface cache, distance fields, sun shadows, local-light shadows,
/// traced sun/lamp shadows + reflections, screen reflections, screen-space
/// gather, and the radiance cache — while the backdrop is up, and the overrides
/// are cleared when it leaves, so the console's own values come back.
/// </para>
/// </remarks>
internal sealed class MenuBackdrop : IHostService
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Whether the lite overrides are in force now; UpdateProfile changes the console values only
    /// when this differs from what is wanted.
    /// </summary>
    private bool _liteApplied;

    // Cached 'glass' RhiBackdrop — rebuilt only when the blur instance or the
    // target size changes.
    private BackdropBlur? _blur;
    /// <summary>
    /// Valid only while _blur, _glassWidth and _glassHeight match the last request.
    /// </summary>
    private RhiBackdrop _glass;
    private int _glassWidth;
    private int _glassHeight;

    public MenuBackdrop(IGraphicsDevice device, IFentaTecLogger logger)
    {
        _device = device;
        _logger = logger;
    }

    /// <summary>The staged scene, or nothing when no menu flow has built one.</summary>
    public MissionPreview? Preview { get; private set; }

    /// <summary>The staged mission, for the flow's own change test.</summary>
    public int? MissionId => Preview?.MissionId;

    /// <summary>The figures standing about the staged scene.</summary>
    public ISoldierBodies? Soldiers { get; private set; }

    /// <inheritdoc />
    public string Name => "Menu backdrop";

    /// <summary>Puts a scene up behind the menus, replacing the last one.</summary>
    /// <remarks>
    /// Nothing is released here: the previous scene is simply replaced.
    /// </remarks>
    public void Show(MissionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // The previous preview is dropped without being released; whoever built it keeps
        // ownership.
        Preview = preview;
    }

    /// <summary>Takes the scene down.</summary>
    public void Clear() => Preview = null;

    /// <summary>Arms the backdrop's soldiers, retiring ones it superseded.</summary>
    /// <remarks>
    /// <paramref name="soldiers"/> is <see langword="null"/> to retire the current
    /// soldiers without replacing them.
    /// </remarks>
    public void ArmSoldiers(ISoldierBodies? soldiers)
    {
        (Soldiers as IDisposable)?.Dispose();
        // The old soldiers are disposed before the new ones take their place; passing the same
        // instance again would dispose the one being kept.
        Soldiers = soldiers;
    }

    /// <summary>Hands the figures over, without retiring them.</summary>
    public ISoldierBodies? TakeSoldiers()
    {
        // Ownership passes to the caller: Soldiers is cleared, so ReleaseSoldiers and Dispose no
        // longer dispose these figures.
        ISoldierBodies? soldiers = Soldiers;
        Soldiers = null;
        return soldiers;
    }

    /// <summary>
    /// Retires the backdrop's soldiers, so their memory goes with them the moment
    /// they leave the picture. Idempotent.
    /// </summary>
    public void ReleaseSoldiers() => ArmSoldiers(null);

    /// <summary>
    /// Whether the backdrop is drawn under the lite profile right now — the lite flag
    /// on, no mission active, and a backdrop to draw.
    /// </summary>
    public bool IsLite(bool missionActive)
        => FrameCVars.MenuBackdropLite.Value && !missionActive && Preview is not null;

    /// <summary>
    /// Pins the backdrop to the lite profile when
    /// <see cref="FrameCVars.MenuBackdropLite"/> holds, restoring the live
    /// console values when the flag drops or the backdrop hands back to a
    /// real level. Only acts on transition (apply vs release) and is itself
    /// driven from the per-frame loop.
    /// </summary>
    public void UpdateProfile(bool missionActive)
    {
        // A running mission always wins, so the overrides are released the moment a real level
        // takes over, even with the lite flag still on.
        bool wantLite = IsLite(missionActive);
        // Lite has no change over time, so every frame's re-trace is dead weight.
        // The trace resumes on the same edge the profile is released on.
        _device.SetTracePaused(wantLite);
        // Overrides are applied and cleared only on the edge; reapplying every frame would be
        // wasted work.
        if (wantLite == _liteApplied)
        {
            return;
        }

        _liteApplied = wantLite;
        if (wantLite)
        {
            // Every setting overridden here has its override cleared in the else branch; a setting
            // added to one list must be added to the other, or its override outlives the backdrop.
            LightingCVars.Lighting.Override(LightingModel.Baked);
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

        _logger.Information("Preview", wantLite
            ? "The backdrop is drawn lite: no real-time GI, shadows, traces or screen-space gathers."
            : "The full preset is back for the level.");
    }

    /// <summary>
    /// The 'glass' backdrop built from <paramref name="blur"/> at the given size.
    /// The result is cached and rebuilt only when the blur or the size changes,
    /// rather than recreated every frame.
    /// </summary>
    public RhiBackdrop Glass(BackdropBlur blur, int width, int height)
    {
        // Identity, not value, comparison: a new blur instance rebuilds the glass even if it is
        // equal in content.
        if (!ReferenceEquals(blur, _blur) || _glassWidth != width || _glassHeight != height)
        {
            _blur = blur;
            _glassWidth = width;
            _glassHeight = height;
            _glass = RhiBackdrop.From(blur, width, height);
        }

        return _glass;
    }

    /// <inheritdoc />
    public void Dispose() => ReleaseSoldiers();
}
