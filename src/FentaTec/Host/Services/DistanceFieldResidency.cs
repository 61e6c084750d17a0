namespace FentaTec.Host.Services;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;
using FentaTec.Game.World;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

/// <summary>
/// The distance-field half of the global illumination: the display's built field, the in-flight
/// signed-distance bake, and the scene the field was built from. A finished bake is adopted and
/// saved to the level's field cache.
/// </summary>
internal sealed class DistanceFieldResidency : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly IWorkScheduler? _work;
    private readonly IGlobalIlluminationHost _host;
    private readonly Action _adopted;
    private readonly Action _discarding;
    private int _builtFieldResolution;
    private int _attemptedFieldResolution;

    public DistanceFieldResidency(IGraphicsDevice device, IFentaTecLogger logger, IWorkScheduler? work, IGlobalIlluminationHost host, Action adopted, Action discarding)
    {
        _device = device;
        _logger = logger;
        _work = work;
        _host = host;
        _adopted = adopted;
        _discarding = discarding;
    }

    /// The in-flight signed-distance bake; <see langword="null"/> once it has been consumed.
    public DistanceFieldBake? FieldBake { get; private set; }

    /// The scene the display shadows and the bounce casts against.
    public SceneDistanceField? DistanceFieldScene { get; private set; }

    /// The display shadow and bounce casts against.
    public GlobalDistanceField? DistanceField { get; private set; }

    /// Whether the validation launch has replaced the display's triangle shadow for this build yet.
    public bool FieldValidated { get; set; }

    /// Whether a distance-field bake is still set in train: the setting is on, there is no field
    /// to show yet, and a bake is in flight or will start.
    public bool IsPending =>
        RayTracingCVars.DistanceFields.Value
        && DistanceField == null
        && (FieldBake != null || _attemptedFieldResolution != RayTracingCVars.DistanceFieldResolution.Value);

    /// <summary>
    /// Builds the level's distance fields as the settings ask: from the field cache when it holds
    /// them, otherwise by starting a bake. Discards them when the setting is off or the device has
    /// no compute, and rebuilds them when the resolution changes.
    /// </summary>
    public void EnsureDistanceFields()
    {
        int resolution = RayTracingCVars.DistanceFieldResolution.Value;
        // Without the setting or compute support there is nothing to show, so any built field and
        // any in-flight bake are dropped every call until both hold again.
        if (!RayTracingCVars.DistanceFields.Value || !_device.Capabilities.SupportsCompute)
        {
            DiscardDistanceFields();
            return;
        }

        // A field built at another resolution is discarded first, which also clears the attempted
        // resolution, so the steps below start a fresh build at the new value.
        if (DistanceField != null && resolution != _builtFieldResolution)
        {
            DiscardDistanceFields();
        }

        // A field on show or a bake in flight means the work is already done or under way; a
        // second bake would only be cancelled later.
        if (DistanceField != null || FieldBake != null)
        {
            return;
        }

        // A resolution already attempted is not retried, so a bake that finished without a result
        // does not restart every frame. A discard resets the attempt to 0, which allows a retry.
        if (resolution == _attemptedFieldResolution)
        {
            return;
        }

        // Both resolutions are recorded before the cache read or the bake, so a later adopt saves
        // under the resolution the work was started for.
        _attemptedFieldResolution = resolution;
        _builtFieldResolution = resolution;
        int? missionId = _host.CurrentMissionId;
        if (missionId is int mission)
        {
            SceneDistanceField? cached = _host.FieldCache.TryLoad(mission, resolution);
            if (cached != null)
            {
                AdoptDistanceField(cached, DistanceFieldAtlas.Build(cached.Fields), true);
                return;
            }
        }

        // Reaching this line needs a scene; callers go through EnsureStructures, which returns
        // early while the scene is null.
        FieldBake = DistanceFieldBake.Start(_host.Scene!.Placements, _work, resolution, _logger);
        _logger.Information("GlobalIllumination", $"Baking the level's distance fields at {resolution} voxels; the level will light from the " +
            "artists' lightmaps until it lands, then cross over. The result is cached, so this happens once per mission.");
    }

    /// <summary>
    /// The level's distance fields' display settings and scale.
    /// </summary>
    private GlobalDistanceFieldSettings DistanceFieldSettings()
    {
        // The coarser display setting applies when either the device lacks ray queries or the
        // hardware ray-tracing setting is off.
        if (!_device.Capabilities.SupportsRayQuery || !RayTracingCVars.HardwareRayTracing.Value)
        {
            // Without the ray-query path the field is shown at a coarser resolution.
            return GlobalDistanceFieldSettings.Default with { Resolution = 128 };
        }

        return GlobalDistanceFieldSettings.Default;
    }

    /// <summary>
    /// Hands the display the distance fields.
    /// </summary>
    public void AdoptDistanceField(SceneDistanceField scene, DistanceFieldAtlas atlas, bool fromCache)
    {
        DistanceFieldScene = scene;
        // A new field has not been validated, so the display goes back to its triangle shadow
        // until the validation launch runs again.
        FieldValidated = false;
        // The previous display field is disposed before it is replaced, so its GPU resources are
        // not left behind.
        DistanceField?.Dispose();
        DistanceField = GlobalDistanceField.Create(_device, scene, atlas, DistanceFieldSettings(), _logger);
        // The adopted callback starts the surface cache's convergence against the new field.
        _adopted();
        // Only a freshly baked field is saved. A field read from the cache is not written back,
        // and a field with no current mission is never cached.
        if (!fromCache && _host.CurrentMissionId is int mission)
        {
            _host.FieldCache.Save(mission, _builtFieldResolution, scene);
        }
    }

    /// <summary>
    /// Sets the distance fields aside, taking the surface cache with them so the two stay
    /// in step.
    /// </summary>
    public void DiscardDistanceFields()
    {
        // The discarding callback resets the surface cache's convergence before the field it
        // converged against goes away.
        _discarding();
        _attemptedFieldResolution = 0;
        FieldBake?.Cancel();
        FieldBake = null;
        DistanceField?.Dispose();
        DistanceField = null;
        DistanceFieldScene = null;
        FieldValidated = false;
    }

    /// <summary>
    /// Collects a finished distance-field bake into <paramref name="baked"/>; <see langword="false"/>
    /// while it is still running. The blocking path is <see cref="WaitForFieldBake"/>.
    /// </summary>
    public bool TryCollectFieldBake(out DistanceFieldBake.Result baked)
    {
        DistanceFieldBake? bake = FieldBake;
        // The field is cleared only when the bake yields a result. A running bake stays in place
        // so the next call can try again.
        if (bake != null && bake.TryCollect(out baked))
        {
            FieldBake = null;
            return true;
        }

        baked = default;
        return false;
    }

    /// <summary>
    /// Waits for the in-flight distance-field bake and adopts the result, if one is running.
    /// </summary>
    public void WaitForFieldBake()
    {
        // With no bake in flight there is nothing to wait for, so this returns at once.
        if (FieldBake is not { } bake)
        {
            return;
        }

        // A bake that ends without a result is left in place, and nothing is adopted.
        if (bake.WaitForResult() is { } baked)
        {
            FieldBake = null;
            AdoptDistanceField(baked.Scene, baked.Atlas, false);
        }
    }

    /// <summary>
    /// Hands a distance field that <see cref="Host.BackdropLightBuilder"/> raced ahead to bake -
    /// read from the cache, or left to finish - to this residency, once, before the first
    /// <see cref="EnsureDistanceFields"/>.
    /// </summary>
    public void AdoptBackdropField(int resolution, SceneDistanceField? read, DistanceFieldBake? baking)
    {
        // When the fields are off, or the device has no compute, the handed-over bake is cancelled
        // so it does not run on unowned.
        if (!RayTracingCVars.DistanceFields.Value || !_device.Capabilities.SupportsCompute)
        {
            baking?.Cancel();
            return;
        }

        // Setting both resolutions keeps the next EnsureDistanceFields from starting a second bake
        // or a cache read at the same resolution.
        _attemptedFieldResolution = resolution;
        _builtFieldResolution = resolution;
        if (read != null)
        {
            AdoptDistanceField(read, DistanceFieldAtlas.Build(read.Fields), true);
        }
        else if (baking != null)
        {
            FieldBake = baking;
        }
    }

    /// <summary>
    /// Forgets the level's distance fields: the level's scene, the display's build of it.
    /// </summary>
    public void Forget()
    {
        // Unlike DiscardDistanceFields, this cancels nothing and disposes nothing; the references
        // are only dropped.
        FieldBake = null;
        DistanceFieldScene = null;
        DistanceField = null;
        FieldValidated = false;
        _attemptedFieldResolution = 0;
    }

    /// <summary>
    /// The display's GPU resources.
    /// </summary>
    public void Dispose() => DistanceField?.Dispose();
}
