using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// The lightmap and radiance-probe bakes, owned over the window's life.
/// </summary>
/// <remarks>
/// Both bakes are cached by mission and sun, so a mission seen before loads its
/// lighting without baking. A newly baked probe field is not shown at once: the
/// displayed field is blended toward it over a few seconds.
/// </remarks>
internal sealed class BakedLighting(
    IGraphicsDevice device,
    IFentaTecLogger logger,
    IWorkScheduler work,
    bool lockstep,
    GiBakeCache probeCache,
    LightmapBakeCache lightmapCache) : IHostService
{
    /// <summary>Per second: the rate at which the displayed field approaches the baked one.</summary>
    private const float ProbeChaseRate = 2f;

    /// <summary>
    /// Blend remainder below which the displayed field is replaced by the target.
    /// </summary>
    private const float ProbeChaseSettle = 0.001f;

    /// <summary>The albedo the probe bake assumes for every surface.</summary>
    private static readonly Vector3f ProbeBakeAlbedo = new(0.42f, 0.40f, 0.37f);

    /// <summary>
    /// The running probe bake; null when none is running or once its final field has been
    /// collected.
    /// </summary>
    private IrradianceProbeBake? _probeBake;

    /// <summary>The newest baked field, waiting for (or still folding into) the slot.</summary>
    private IrradianceVolume? _probeTarget;

    /// <summary>
    /// The cache key of the running probe bake, kept so that the field collected later in Step or
    /// Rebake is saved under the key it was baked for.
    /// </summary>
    private int _probeBakeMission;
    private float _probeBakeSpacing;
    private Vector3f _probeBakeSun;

    /// <summary>
    /// The mission's geometry, kept so F11 can start a bake outside <see cref="Start"/>.
    /// </summary>
    private WorldRayCast? _bakeCast;

    /// <summary>The running lightmap bake, or <c>null</c> when none is running.</summary>
    private LightmapBake? _lightmapBake;

    /// <summary>
    /// The (mission, sun, sky) the live lightmap bake is baking, for the save on arrival.
    /// </summary>
    private int _lightmapBakeMission;
    private Vector3f _lightmapBakeSun;
    private Vector3f _lightmapBakeSunColour;
    private Vector3f _lightmapBakeSky;

    /// <summary>When the displayed field was last stepped.</summary>
    private int _lastChaseMilliseconds;

    /// <summary>
    /// Counts chase frames; the blend steps every fourth.
    /// </summary>
    private int _chaseFrame;

    /// <summary>When the first probe field was shown (milliseconds), or -1.</summary>
    public long ProbeArrivedAt { get; private set; } = -1;

    /// <summary>The field the slot is displaying.</summary>
    public IrradianceVolume? ProbeField { get; private set; }

    /// <summary>The probe bake cache.</summary>
    public GiBakeCache ProbeCache { get; } = probeCache;

    /// <summary>Whether F11 can bake — only after <see cref="Start" /> captured the scene's geometry.</summary>
    public bool CanRebake => this._bakeCast is not null;

    public string Name => "Baked lighting";

    /// <summary>Drops the displayed field and the running bakes, so a previous world's lighting does not carry over.</summary>
    public void Forget()
    {
        this.ProbeField = null;
        this._probeBake = null;
        // Cancel runs before the reference is dropped, so a worker that is still baking cannot
        // deliver into the next world.
        this._lightmapBake?.Cancel();
        this._lightmapBake = null;
        this.ProbeArrivedAt = -1;
    }

    /// <summary>Starts the per-frame chase clock — see <see cref="Step" />.</summary>
    public void StartChaseClock(int now)
    {
        this._lastChaseMilliseconds = now;
        this._chaseFrame = 0;
    }

    /// <summary>Attaches a preview field to the slot.</summary>
    public void AdoptPreviewField(IrradianceVolume field)
    {
        this.ProbeField = field;
        device.SetIrradianceVolume(this.ProbeField);
    }

    /// <summary>
    /// Starts (or loads from the cache) the lightmaps of a mission's world — and,
    /// when GI is on, its radiance probes.
    /// </summary>
    public void Start(int missionId, WorldScene scene, IWorldPresenter? world,
        ResourceRegistry resources, DirectionalLightSettings? sun, WorldRayCast bakeCast)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(bakeCast);

        // A sun at or below the horizon bakes with a zero direction, and that zero direction also
        // becomes part of both cache keys.
        var sunDirection = sun is { IsBelowHorizon: false } s ? s.Direction : default;

        // Baked lightmaps: loaded from the cache, or baked on a worker (or, in
        // lockstep, waited for and cached).
        var bakeSun = sun is { } s2 ? s2.Colour : new Vector3f(1f, 1f, 1f);
        var bakeSunAmbient = sun is { } s3 ? s3.Ambient : new Vector3f(0.27f, 0.29f, 0.33f);
        var bakeSky = bakeSunAmbient * SkyCVars.SkyLight.Value;
        // A setting of 1 bakes lightmaps without marking them as baked GI; only 2 or more sets
        // bakedGi.
        var lightmapsWanted = GlobalIlluminationCVars.BakedLightmaps.Value >= 2;
        if (GlobalIlluminationCVars.BakedLightmaps.Value > 0 && world is not null)
        {
            // The key for this (mission, sun, sky), shared by the cache load and
            // the save that closes an async arrival.
            this._lightmapBakeMission = missionId;
            this._lightmapBakeSun = sunDirection;
            this._lightmapBakeSunColour = bakeSun;
            this._lightmapBakeSky = bakeSky;
            var cached = lightmapCache.TryLoad(
                missionId, sunDirection, bakeSun, bakeSky);
            if (cached is not null)
            {
                world.SetBakedLightmaps(cached, discardRetail: lightmapsWanted);
            }
            else
            {
                // The world is cleared before the bake starts, so the previous mission's lightmaps
                // are never shown while this one bakes.
                world.SetBakedLightmaps(null, discardRetail: lightmapsWanted);
                var targets = LightmapBaker.EnumerateTargets(scene);
                var triangles = LightmapBaker.BuildTriangles(scene, targets, resources);
                var lightmapBvh = LightmapBvh.Build(triangles);
                // Any earlier lightmap bake is cancelled first, so only one bake can arrive and be
                // saved under the stored key.
                this._lightmapBake?.Cancel();
                this._lightmapBake = LightmapBake.Start(
                    scene, targets, triangles, lightmapBvh, bakeCast, sunDirection, bakeSun, bakeSky, work, 4, 128, logger);
                if (lockstep)
                {
                    var finished = this._lightmapBake.WaitForResult();
                    if (finished is not null)
                    {
                        world.SetBakedLightmaps(finished, discardRetail: lightmapsWanted);
                        lightmapCache.Save(missionId, sunDirection, bakeSun, bakeSky, finished);
                        // A lockstep bake that returned null stays in the field, and Step collects
                        // it later.
                        this._lightmapBake = null;
                    }
                }
            }
        }
        else
        {
            // Lightmaps off: remove the previous mission's.
            world?.SetBakedLightmaps(null, discardRetail: false);
        }

        if (!GlobalIlluminationCVars.GlobalIllumination.Value)
        {
            return;
        }

        var spacing = GlobalIlluminationCVars.GlobalIlluminationSpacing.Value;
        // The bake geometry is kept only when GI is on, so CanRebake stays false when GI is off.
        this._bakeCast = bakeCast;

        this._probeBakeMission = missionId;
        this._probeBakeSpacing = spacing;
        this._probeBakeSun = sunDirection;
        this._probeTarget = null;

        var cachedField = this.ProbeCache.TryLoad(missionId, spacing, sunDirection);
        if (cachedField is not null)
        {
            this.ProbeField = cachedField;
            // The early return skips the bake; the field is only bound to the device once Show is
            // called.
            return; // A cache value is shown already on target; nothing to re-step.
        }

        // Async: the per-frame poll picks the field up. Lockstep: wait for it here.
        this._probeBake = IrradianceProbeBake.Start(
            scene, bakeCast, sunDirection, spacing, ProbeBakeAlbedo, work, logger);
        if (lockstep)
        {
            this.ProbeField = this._probeBake.WaitForResult();
            this._probeBake = null;
            if (this.ProbeField is not null)
            {
                this.ProbeCache.Save(missionId, spacing, sunDirection, this.ProbeField);
            }
        }
        else
        {
            // Async path: the field stays empty until Step receives the first preview.
            this.ProbeField = null;
        }
    }

    /// <summary>Binds the slot's field to whatever <see cref="ProbeField"/> now is.</summary>
    public void Show() => device.SetIrradianceVolume(this.ProbeField);

    /// <summary>Drains the bakes and steps the chase (per frame).</summary>
    public void Step(IWorldPresenter? world, int now)
    {
        var bake = this._probeBake;

        if (bake is not null)
        {
            // The first field to arrive is shown at once; later ones become the chase target.
            if (bake.TryCollectLatest(out var preview) && preview is not null)
            {
                if (this.ProbeField is null)
                {
                    this.ProbeField = preview;
                    this._probeTarget = preview;
                    device.SetIrradianceVolume(this.ProbeField);
                    this.ProbeArrivedAt = now;
                }
                else
                {
                    this._probeTarget = preview;
                }
            }

            // Previews are drained before Poll, so the last partial result is seen before the
            // final field replaces it as the target.
            if (bake.Poll())
            {
                if (bake.TryCollect(out var field) && field is not null)
                {
                    this._probeTarget = field;
                    // Only the finished field is cached; previews are never saved.
                    this.ProbeCache.Save(this._probeBakeMission, this._probeBakeSpacing, this._probeBakeSun, field);
                }

                this._probeBake = null;
            }
        }

        var lightmapBake = this._lightmapBake;
        // A null result means the bake produced no lightmaps, so nothing is shown or saved, but
        // the bake is still dropped.
        if (lightmapBake is not null && lightmapBake.TryCollect(out var lightmaps))
        {
            this._lightmapBake = null;
            if (lightmaps is not null)
            {
                // bakedGi is read from the CVar as it is now, not as it was when the bake started.
                world?.SetBakedLightmaps(lightmaps, discardRetail: GlobalIlluminationCVars.BakedLightmaps.Value >= 2);
                lightmapCache.Save(this._lightmapBakeMission, this._lightmapBakeSun, this._lightmapBakeSunColour, this._lightmapBakeSky, lightmaps);
            }
        }

        if (this._probeTarget is not null && this.ProbeField is not null
            && !ReferenceEquals(this.ProbeField, this._probeTarget))
        {
            this._chaseFrame++;
            // The blend runs on every fourth frame over the time measured since the last step, so
            // its speed does not depend on frame rate.
            if ((this._chaseFrame & 3) == 0)
            {
                // Math.Max stops a clock that has gone backwards from giving a negative step.
                var elapsed = Math.Max(0f, (now - this._lastChaseMilliseconds) / 1000f);
                this._lastChaseMilliseconds = now;

                // The exponential fraction makes repeated steps compound correctly. For example,
                // 0.5 s at rate 2 gives 1 - e^-1 ≈ 0.63 of the remaining gap.
                var fraction = 1f - System.MathF.Exp(-ProbeChaseRate * elapsed);
                var remaining = this.ProbeField.BlendToward(this._probeTarget, fraction);
                device.SetIrradianceVolume(this.ProbeField);

                if (remaining < ProbeChaseSettle)
                {
                    // Once the remainder falls below the settle threshold the target reference is
                    // taken over, which makes the fields identical and ends the chase.
                    this.ProbeField = this._probeTarget;
                }

                return;
            }
        }

        // While nothing is being blended the clock keeps moving, so the first blend step does not
        // include the idle time.
        this._lastChaseMilliseconds = now;
    }

    /// <summary>Starts a fresh GI bake and empties the cache (F11 on the display world).</summary>
    /// <param name="scene">The display world.</param>
    /// <param name="now">The loop's tick clock, for the chase's restart.</param>
    public void Rebake(WorldScene scene, int now)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (this._bakeCast is null)
        {
            return; // No scene started with GI on — there is no bake to redo.
        }

        // The old bake is cancelled before the cache is emptied, so it cannot save a field after
        // the deletion.
        this._probeBake?.Cancel();
        var removed = this.ProbeCache.DeleteAll();
        this.ProbeField = null;
        this._probeTarget = null;
        device.SetIrradianceVolume(null);
        this.ProbeArrivedAt = -1;
        this._lastChaseMilliseconds = now; // The chase restarts against the incoming field.

        this._probeBake = IrradianceProbeBake.Start(
            scene, this._bakeCast, this._probeBakeSun, this._probeBakeSpacing, ProbeBakeAlbedo, work, logger);

        logger.Information("GI", $"Re-baking the lighting from scratch (F11); cleared {removed} cached field(s).");
    }

    /// <summary>Drops every partial picture without publishing anything.</summary>
    public void Abandon()
    {
        this.Cancel();
        // The references are dropped after the cancel, so Step cannot collect or publish anything
        // from the abandoned bakes.
        this._probeBake = null;
        this._lightmapBake = null;
    }

    /// <summary>Cancels an unfinished bake; its partial picture is never shown or cached.</summary>
    public void Cancel()
    {
        this._probeBake?.Cancel();
        this._lightmapBake?.Cancel();
    }

    public void Dispose() => this.Cancel();
}
