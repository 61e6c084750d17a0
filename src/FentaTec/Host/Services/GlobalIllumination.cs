namespace FentaTec.Host.Services;

using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Game.World;
using FentaTec.Host;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

/// <summary>
/// The lighting's global-illumination part: the level's distance fields, its surface cache, the
/// scene lighting handed to the renderer, and the level's lamps.
/// </summary>
internal sealed class GlobalIllumination : IHostService, IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IGlobalIlluminationHost _host;
    private readonly DistanceFieldResidency _fields;
    private readonly SurfaceCacheResidency _cards;
    private readonly SceneLightingAssembler _sceneLighting;

    /// How long the cards keep steering lamp exposure after the sun moves (supersampled frames).
    public const int GiSunFollowFrames = 24;

    /// How long the cards steer lamp exposure after a level is handed up (supersampled frames).
    public const int GiExposureWarmupFrames = 150;

    public string Name => "Global illumination";

    /// <summary>
    /// The lighting as it works out this frame: any choice other than the direct path needs the
    /// level's structures, so until they are built the frame shows the direct path, without
    /// touching the setting.
    /// </summary>
    public LightingModel EffectiveLighting
    {
        get
        {
            LightingModel choice = LightingCVars.Lighting.Value;
            // Any choice other than Direct falls back to Direct until Ready, which needs both the
            // card lighting and the field. The setting itself is never changed here.
            return choice != LightingModel.Baked && !Ready ? LightingModel.Baked : choice;
        }
    }

    /// <inheritdoc />
    public bool Ready => CardLighting != null && DistanceField != null && _device.Capabilities.SupportsCompute;

    /// <inheritdoc />
    public bool Wanted => LightingCVars.Lighting.Value == LightingModel.Dynamic && _device.Capabilities.SupportsCompute;

    /// <inheritdoc />
    public bool Pending =>
        Wanted &&
        _host.Scene != null &&
        (_fields.IsPending | _cards.IsCapturePending | _cards.IsConvergencePending(Ready));

    /// <summary>
    /// Whether the relight is converging right now, for the status line.
    /// </summary>
    public bool IsConverging => _cards.IsConverging;

    /// <summary>
    /// How far along the convergence is, 0 to 1, for the status line.
    /// </summary>
    public float ConvergeProgress => _cards.ConvergeProgress;

    /// <summary>
    /// The detector's lamps, with their emissive scaled by the lamp emissive setting.
    /// </summary>
    public LampDetector.Lamps Lamps { get; private set; } = LampDetector.Lamps.None;

    /// <summary>
    /// The lamps the level's proposal holds. Kept so a reload of the model can rebuild the lamps
    /// the renderer draws.
    /// </summary>
    public IReadOnlyList<LightFixture> LightFixtures { get; private set; } = [];

    /// <summary>
    /// The mission the lamps were proposed for, or <c>-1</c> before any have been.
    /// </summary>
    public int LampsMissionId { get; private set; } = -1;

    /// <summary>
    /// The level's lamps, each with its own footing in the lighting - lit, off, or broken. The
    /// console switches lamps through it by index.
    /// </summary>
    public LampSwitchboard? LampSwitchboard { get; private set; }

    public GlobalIllumination(IGraphicsDevice device, IFentaTecLogger logger, IWorkScheduler? work, bool lockstep, IGlobalIlluminationHost host)
    {
        _device = device;
        _host = host;
        // These lambdas read _cards when they are invoked, not when they are created. That is why
        // the field residency can be built before the surface cache is assigned.
        _fields = new DistanceFieldResidency(device, logger, work, host, () => _cards.BeginConvergence(), () => _cards.ResetConvergence());
        // The surface cache reads the fixtures through a delegate, so a later ApplyLamps is seen
        // without rebuilding it.
        _cards = new SurfaceCacheResidency(device, logger, lockstep, host, _fields, () => LightFixtures);
        _sceneLighting = new SceneLightingAssembler(device, logger, host, _fields, _cards);
    }

    /// <summary>
    /// The level's card lighting, or <see langword="null"/> with nothing to relight.
    /// </summary>
    public SurfaceCacheLighting? CardLighting => _cards.CardLighting;

    /// <summary>
    /// The in-flight signed-distance bake; <see langword="null"/> once it has been consumed.
    /// </summary>
    public DistanceFieldBake? FieldBake => _fields.FieldBake;

    /// <summary>
    /// The signed-distance field the display and the bounce cast against, scene-side.
    /// </summary>
    public SceneDistanceField? DistanceFieldScene => _fields.DistanceFieldScene;

    /// <summary>
    /// The display's distance field.
    /// </summary>
    public GlobalDistanceField? DistanceField => _fields.DistanceField;

    /// <summary>
    /// Whether the validation launch has replaced the display's triangle shadow for this build yet.
    /// </summary>
    public bool FieldValidated
    {
        get => _fields.FieldValidated;
        set => _fields.FieldValidated = value;
    }

    /// <summary>
    /// The last lamp-bounce input revision the host saw: only a real revision change shifts the
    /// bounce's revision.
    /// </summary>
    public int LampBounceRevision
    {
        get => _cards.LampBounceRevision;
        set => _cards.LampBounceRevision = value;
    }

    /// <summary>
    /// The card-bounce exposure warm-up: supersampled frames left during which the cards let the
    /// eye settle before they steer a lamp's exposure again.
    /// </summary>
    public int ExposureWarmup
    {
        get => _cards.ExposureWarmup;
        set => _cards.ExposureWarmup = value;
    }

    /// <summary>
    /// The frame the cards last followed the sun.
    /// </summary>
    public int CardBounceFrame
    {
        get => _cards.CardBounceFrame;
        set => _cards.CardBounceFrame = value;
    }

    /// <summary>
    /// The supersampled frames left to steer lamp exposure after the sun moves; <c>0</c>
    /// while the sun is still.
    /// </summary>
    public int SunMovedFrames
    {
        get => _cards.SunMovedFrames;
        set => _cards.SunMovedFrames = value;
    }

    /// <summary>
    /// Hands the scene its structures before a frame draws it: the backdrop's profile, and with a
    /// level in place the distance fields and surface cache. Idempotent every frame, and not gated
    /// on lighting being <see cref="Wanted"/>.
    /// </summary>
    public void EnsureStructures()
    {
        _host.UpdateBackdropProfile();
        // The backdrop profile is updated even without a level; the field and cache builds need
        // both a scene and a level.
        if (_host.Scene == null || !_host.HasLevel)
        {
            return;
        }

        // The fields are ensured before the surface cache, since the surface cache is built
        // against the fields.
        EnsureDistanceFields();
        EnsureSurfaceCache();
    }

    /// <summary>
    /// Builds, loads, or bakes the level's distance fields as the settings ask.
    /// </summary>
    public void EnsureDistanceFields() => _fields.EnsureDistanceFields();

    /// <summary>
    /// Hands the display a distance field.
    /// </summary>
    public void AdoptDistanceField(SceneDistanceField scene, DistanceFieldAtlas atlas, bool fromCache)
        => _fields.AdoptDistanceField(scene, atlas, fromCache);

    /// <summary>
    /// Builds the level's surface cache as the settings ask.
    /// </summary>
    public void EnsureSurfaceCache() => _cards.EnsureSurfaceCache();

    /// <summary>
    /// Steps the surface cache's convergence.
    /// </summary>
    public void StepConvergence() => _cards.StepConvergence();

    /// <summary>
    /// Sets the distance fields aside, taking the surface cache with them so the two stay
    /// in step.
    /// </summary>
    public void DiscardDistanceFields() => _fields.DiscardDistanceFields();

    /// <summary>
    /// Sets the surface cache aside.
    /// </summary>
    public void DiscardSurfaceCache() => _cards.DiscardSurfaceCache();

    /// <summary>
    /// Hands the lighting the proposed lamps: their fixtures, a switchboard for the console to
    /// switch them through, and the detector's lamps with their emissive scaled by the setting.
    /// The world and the card lighting get them too.
    /// </summary>
    public void ApplyLamps(Lighting.EmissiveLightProposer.Proposal lamps, int missionId)
    {
        LampsMissionId = missionId;
        LightFixtures = lamps.Fixtures;
        LampSwitchboard = new LampSwitchboard(lamps.Fixtures, missionId);
        // The bounce revision is seeded from the new switchboard, so the first lamp update does
        // not count as a change.
        LampBounceRevision = LampSwitchboard.Revision;
        float emissiveScale = LocalLightCVars.LampEmissiveScale.Value;
        // With a scale of exactly 1 the proposal's lamps are kept as they are. Otherwise every
        // sub-mesh emissive is multiplied into a new dictionary with case-insensitive keys; for
        // example, 2.0 at a scale of 0.5 becomes 1.0.
        Lamps = emissiveScale != 1f
            ? lamps.Lamps with
            {
                SubMeshes = lamps.Lamps.SubMeshes.ToDictionary(
                    static entry => entry.Key,
                    entry => entry.Value * emissiveScale,
                    StringComparer.OrdinalIgnoreCase),
            }
            : lamps.Lamps;
        if (_host.World != null)
        {
            _host.World.Lamps = Lamps;
            _host.World.Switchboard = LampSwitchboard;
        }

        // The card lighting exists only once the surface cache has been built; until then it gets
        // no fixtures here.
        CardLighting?.SetLocalLights(LightFixtures);
    }

    /// <summary>
    /// Forgets the level's surface cache and distance fields.
    /// </summary>
    public void Forget()
    {
        // The surface cache is forgotten before the fields it was built against.
        _cards.Forget();
        _fields.Forget();
    }

    /// <summary>
    /// Collects a finished distance-field bake into <paramref name="baked"/>; <see langword="false"/>
    /// while it is still running.
    /// </summary>
    public bool TryCollectFieldBake(out DistanceFieldBake.Result baked) => _fields.TryCollectFieldBake(out baked);

    /// <summary>
    /// Waits for the in-flight distance-field bake and adopts the result, if one is running.
    /// </summary>
    public void WaitForFieldBake() => _fields.WaitForFieldBake();

    /// <summary>
    /// Hands a distance field that <see cref="BackdropLightBuilder"/> raced ahead to bake -
    /// read from the cache, or left to finish - to this residency, once, before the first
    /// <see cref="EnsureDistanceFields"/>.
    /// </summary>
    public void AdoptBackdropField(int resolution, SceneDistanceField? read, DistanceFieldBake? baking) => _fields.AdoptBackdropField(resolution, read, baking);

    /// <summary>
    /// Releases the surface cache's and the distance fields' GPU resources.
    /// </summary>
    public void Dispose()
    {
        // The surface cache is released before the fields it depends on.
        _cards.Dispose();
        _fields.Dispose();
    }

    /// <summary>
    /// Lights the scene for this frame's view.
    /// </summary>
    public void LightScene(FrameLoopState state, Camera3D eye, bool captured, SceneTargetDescription sceneTarget, Matrix4f unjitteredProjection)
        => _sceneLighting.LightScene(state, eye, captured, sceneTarget, unjitteredProjection);

    /// <summary>
    /// Prepares the scene's lighting for a render from <paramref name="eye"/> under
    /// <paramref name="light"/>.
    /// </summary>
    public void PrepareSceneLighting(FrameLoopState state, Camera3D eye, DirectionalLightSettings light) => _sceneLighting.PrepareSceneLighting(state, eye, light);
}
