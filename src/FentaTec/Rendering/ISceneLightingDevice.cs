using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Low-frequency ambient illumination supplied to an SDSM world resolve. Optional by device type:
/// non-raytraced and fixed-function devices retain their existing direct-light terms.
/// </summary>
public interface ISceneLightingDevice
{
    /// <summary>
    /// Passed by in; SurfaceCacheBinding only holds handles and counts that are owned by the
    /// backend.
    /// </summary>
    void SetSurfaceCache(in SurfaceCacheBinding binding);

    /// <summary>Reads the current ten-coefficient SDSM sky irradiance without allocation. The accumulator persists in the device,
    /// is resolved after the first frame, preserves the original's deferred weighting and tail pushes, and
    /// interpolates spatially; returns false when no accumulator is published.</summary>
    bool TryGetSkyIrradiance(Span<float> coefficients);

    /// <summary>Launches yesterday's ray into the render image immediately after the rectangle SDSM resolve and SSAO, supplying the temporal
    /// one-bounce indirect term as an inseparable linear HDR modulation factor.</summary>
    void SetScreenIndirect(TextureHandle indirect, float strength, bool fullResolution = false);

    /// <summary>
    /// The span is only valid for the call, so an implementation must copy whatever it keeps.
    /// </summary>
    void SetLocalLights(ReadOnlySpan<DeferredLocalLight> lights);

    /// <summary>
    /// Replaces the volume used by the following resolves.
    /// </summary>
    void SetIrradianceVolume(IrradianceVolume volume);

    /// <summary>Cached ray-tracing/RTXGI/Unreal-style probe resources for one terrain block.
    /// Textures are view space `validity * RGB distance`, hardware RGB irradiance, then moments;
    /// the origin is view space, so endpoints cannot move with an atlas origin.</summary>
    void SetRealtimeProbeVolume(
        TextureHandle red,
        TextureHandle green,
        TextureHandle blue,
        TextureHandle distance,
        Vector3f origin,
        float spacing,
        int countX,
        int countY,
        int countZ);

    /// <summary>
    /// Undoes SetRealtimeProbeVolume.
    /// </summary>
    void ClearRealtimeProbeVolume();

    /// <summary>
    /// IrradianceVolumeSettings.Off disables the volume.
    /// </summary>
    void SetIrradianceVolumeSettings(in IrradianceVolumeSettings settings);

    /// <summary>Approximate ray-traced ambient occlusion, resolved immediately after the SDSM
    /// backdrop and before its sky/indirect passes.</summary>
    void SetAmbientOcclusion(in AmbientOcclusionSettings settings);

    /// <summary>The coherent square light group, composed into the SDSM indirect estimator before
    /// that estimator's ray/compositing pass; distinct locals remain in the traced Cook-Torrance pass.</summary>
    void SetLighting(in SceneLighting lighting);

    /// <summary>The level's signed distance field, traced by the world resolve's four indirect rays
    /// so an emitter near a wall caps where the volume sees it (FIDELITY.md §5.9). Devices without
    /// ray tracing ignore it; a null field disables the cap on the next resolve.</summary>
    void SetDistanceField(in DistanceFieldBinding binding) { }

    /// <summary>The directional lamp's own shadow map — the original's lightMapShadowFlag applied
    /// to the real directional light rather than to an omni lamp (FIDELITY.md §F5.2). The
    /// presentation pass samples it capped to the lamp's own angular walls, which vanishes where
    /// the shadow cascades see nothing and resolves at the map's own resolution up close.</summary>
    void SetLampOcclusionField(LampOcclusionField? field) { }

    /// <summary>The player's torch, composed into the direct light at its own cone and profile
    /// (FIDELITY.md §F5.7) — replacing the legacy eye-fill stand-in. The addressable-brick refit
    /// moves its per-eye enumeration into the clusters; until then the batched pass feeds it like any
    /// other local light.</summary>
    void SetFlashlight(in FlashlightLight light) { }
}
