using System.Diagnostics;
using System.Numerics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// The baked one-bounce global illumination: the card atlas extracted from the level and
/// relit into a per-world-cell irradiance volume, which the standard scene shader samples
/// for every material and model in place of the old flat sky constant.
/// </summary>
/// <remarks>
/// <para>
/// Faithful to the original <c>SDLMain.cpp OnDrawMesh</c>, which added <c>0.05 × cubemap</c>
/// to every drawn mesh; the band-zero ambient engine's sampler retains that behaviour
/// for diagnostics. The card path comes from Lumen Surface Cache. No live GI baker participates.
/// </para>
/// <para>
/// The card path uses screen probes with radiance interpolation, refreshes the volume from
/// the card lighting the player sees, and refines it temporally with hysteresis. It is the sole
/// production one-bounce bake: no live GI lighting participates in presenting the scene.
/// </para>
/// </remarks>
internal sealed class SurfaceCacheResidency : IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// In lockstep mode BeginConvergence runs every bounce pass at once instead of spreading them
    /// over frames.
    /// </summary>
    private readonly bool _lockstep;
    private readonly IGlobalIlluminationHost _host;
    private readonly DistanceFieldResidency _fields;
    private readonly Func<IReadOnlyList<LightFixture>> _fixtures;

    /// <summary>
    /// The surface cache in use. Faithful to Lumen Cards, which the Lumen presentation's Scene Lighting
    /// prefers when both exist: it is the scene itself pre-illuminated,
    /// so the relight is one shading pass per texel with no ray march and no probe volume blurring
    /// it. <c>null</c> until the cards are built and lit.
    /// </summary>
    /// <remarks>
    /// The residency also holds the captured level's lookup (the geometry and texture atlases, the
    /// instance table, the mesh index) so the transparency order-independent-transparency pass can fetch the scene behind what
    /// it draws. It follows the lighting's lifetime, so it is rebuilt exactly when the lighting is.
    /// </remarks>
    public SurfaceCacheLighting? CardLighting { get; private set; }
    /// <summary>
    /// The lookup, captured cards and instances live and die with CardLighting, and
    /// DiscardSurfaceCache clears all four together.
    /// </summary>
    private SurfaceCacheLookup? _cardLookup;
    private SurfaceCacheCapture.Result? _capturedCards;
    private SurfaceCacheInstances? _cardInstances;

    /// <summary>The card density the residency is built and lit at, so a density change rebuilds it.</summary>
    private float _builtCardDensity;

    /// <summary>
    /// The card density the build has already been attempted at. The build, the bake and the relight
    /// brightness may stay pending across frames; the scene must keep presenting through that gap.
    /// </summary>
    private float _attemptedCardDensity = float.NaN;

    /// <summary>
    /// Set once the relit surface has been carried through the bounce passes inside a load step.
    /// This is a one-shot construction fence, not frame-rate fallback or a recurring scene path.
    /// </summary>
    private bool _giConverged;

    /// <summary>The bounce ceiling, raised only as far as presenting frames stay in budget.</summary>
    private const int MaximumConvergencePasses = 3;

    /// <summary>The bounce at which the view last saw a new frame, drawn by the load screen between steps.</summary>
    public int CardBounceFrame { get; set; }

    /// <summary>Edge-detects the moving sun for the far clipmap's refresh cadence.</summary>
    private int _giRefreshSlice;
    /// <summary>
    /// Counts completed sweeps of every slice and wraps at 0x3FFF, so the pass count derived from
    /// it stays bounded.
    /// </summary>
    private int _giRefreshRounds;
    private Vector3f _giRefreshSunDirection;
    private Vector3f _giRefreshSunColour;
    private int _giRefreshLampRevision;
    private int _giRefreshBounceMapVersion;
    /// <summary>
    /// Counts full sweeps during which nothing the bounce depends on changed, and it is reset
    /// whenever the sun, lamps or bounce map change.
    /// </summary>
    private int _giRefreshQuietRounds;
    /// <summary>
    /// Becomes true once the world trace has settled once, and stays true until ResetFarRefresh, so
    /// a trace that later goes back in flight does not stall the refresh.
    /// </summary>
    private bool _giRefreshWorldSettled;
    /// <summary>
    /// The last host frame refreshed, starting at -1 so the first frame always runs.
    /// </summary>
    private int _giRefreshLastFrame;

    /// <summary>How many ring slices the far drift correction takes while the sun holds still.</summary>
    private const int GiSunFollowSlices = 3;
    /// <summary>
    /// Full quiet sweeps needed before the far refresh goes idle.
    /// </summary>
    private const int FarRefreshQuietRounds = 4;

    /// <summary>
    /// Frames spent waiting for the first world-visibility trace to complete before convergence must
    /// abandon the wait and run on whatever the world currently holds. A trace the GPU costs more than
    /// this to answer cannot gate the relight: the work would never run and the level would stay at
    /// its raw stored lighting, which is the failure this bound exists to convert into slower GI.
    /// </summary>
    private const int GiSettleTimeoutFrames = 600;
    /// <summary>
    /// Counts frames spent waiting for a settled trace, and resets on discard and on reset so each
    /// level gets a fresh allowance.
    /// </summary>
    private int _giSettleWaitFrames;
    private SurfaceCacheConvergence? _giConvergence;

    public bool IsCapturePending
    {
        get
        {
            // Pending only while the cache is enabled, a world exists, nothing is captured yet and
            // this density has not been tried; a level that captured nothing therefore stops
            // reporting pending until the density changes.
            return SurfaceCacheCVars.SurfaceCache.Value
                && _host.World is not null
                && _capturedCards is null
                && !SurfaceCacheCVars.SurfaceCacheDensity.Value.Equals(_attemptedCardDensity);
        }
    }

    /// <summary>True while the surface cache exists and its one-bounce relight has not yet been baked.</summary>
    public bool IsConvergencePending(bool ready) => IsConverging || ready && WantsConvergence && !_giConverged;

    /// <summary>
    /// True only while a convergence object exists and has not finished; null counts as not
    /// converging.
    /// </summary>
    public bool IsConverging => _giConvergence is { IsComplete: false };

    /// <summary>
    /// Reports 0 before any convergence, the live fraction during one, and 1 once it has finished
    /// and been retired.
    /// </summary>
    public float ConvergeProgress => _giConvergence?.Progress ?? (_giConverged ? 1f : 0f);

    /// <summary>
    /// Convergence is wanted only when the converge pass count is positive and the probe mode is
    /// off.
    /// </summary>
    private static bool WantsConvergence =>
        SurfaceCacheCVars.GiConverge.Value > 0
        && SurfaceCacheCVars.SurfaceCacheProbe.Value == 0;

    public SurfaceCacheResidency(
        IGraphicsDevice device,
        IFentaTecLogger logger,
        bool lockstep,
        IGlobalIlluminationHost host,
        DistanceFieldResidency fields,
        Func<IReadOnlyList<LightFixture>> fixtures)
    {
        _device = device;
        _logger = logger;
        _lockstep = lockstep;
        _host = host;
        _fields = fields;
        _fixtures = fixtures;

        LampBounceRevision = -1;
        // Starts past the 24-frame threshold that StepRelight checks, so the first refresh takes a
        // single slice per frame rather than the sun-follow rate.
        SunMovedFrames = 25;
        // NaN never equals any density, so the first EnsureSurfaceCache always attempts a capture.
        _attemptedCardDensity = float.NaN;
        // -1 differs from any real revision or version, so the first relight records its inputs as
        // changed.
        _giRefreshLampRevision = -1;
        _giRefreshBounceMapVersion = -1;
        _giRefreshLastFrame = -1;
    }

    /// <summary>
    /// The bounce-lamp revision the carried relight last saw, and so the one it resumes from. Resuming
    /// from the revision rather than simply idling is what keeps lit shelves from skipping brightly
    /// once a second of accumulation has built up against stale illumination. <c>-1</c> until the first
    /// card relight.
    /// </summary>
    public int LampBounceRevision { get; set; }

    /// <summary>
    /// Frames of the lift scale during which the scene pass measures its exposure but holds the result
    /// back. A scene that boots bright would otherwise open dim, because the first compute that sees
    /// the new lighting seeds the measurement from the old exposure's geometry rather than from the
    /// image it is about to produce.
    /// </summary>
    public int ExposureWarmup { get; set; }

    /// <summary>
    /// How long the sun has held still, in frames, capped well past anything that matters. Drives the
    /// terminator blend: the blurrier first sample stays in until the live cone trace has produced a
    /// sample that is itself stable, and only then gives way. Faithful to Lumen's temporal buffer
    /// hiding its own screen-space noise, which a 64x64 cache cannot reproduce from one sample.
    /// </summary>
    public int SunMovedFrames { get; set; }

    /// <summary>
    /// Builds the residency where one does not exist yet, or refreshes it at a density the user has
    /// changed. A level with nothing to light ends with no residency at all, so presentation reads the
    /// raw stored lighting rather than an empty surface cache.
    /// </summary>
    public void EnsureSurfaceCache()
    {
        bool surfaceEnabled = SurfaceCacheCVars.SurfaceCache.Value && _host.World is not null;
        float density = SurfaceCacheCVars.SurfaceCacheDensity.Value;
        if (!surfaceEnabled)
        {
            // Drop a stale residency so the shader holds ambient only, as the command says.
            DiscardSurfaceCache();
            return;
        }

        // A capture made at another density is discarded, and discarding resets the attempted
        // density to NaN, so the build below runs again.
        if (_capturedCards is not null && !density.Equals(_builtCardDensity))
        {
            DiscardSurfaceCache();
        }

        // Comparing against the attempted density, not the built one, stops a level that captured
        // nothing from re-capturing every frame at the same density.
        if (_capturedCards is not null || density.Equals(_attemptedCardDensity))
        {
            return;
        }

        // Both densities are recorded before capturing, so a failed capture is not retried until
        // the density changes.
        _attemptedCardDensity = density;
        _builtCardDensity = density;

        var captureClock = Stopwatch.StartNew();
        (SurfaceCacheCapture.Result result, SurfaceCacheInstances instances)? captured = _host.World!.CaptureSurfaceCache(_host.Scene, density);
        if (captured is null)
        {
            _logger.Warning(
                "GlobalIllumination",
                "This level captured no surfaces, so it keeps the lighting it already has.");
            return;
        }

        // The clock is stopped only on success, so its value covers the capture alone, without the
        // dump or the relight below.
        captureClock.Stop();

        string? dumpDirectory = SurfaceCacheCVars.SurfaceCacheDump.Value;
        if (!string.IsNullOrEmpty(dumpDirectory))
        {
            SurfaceCacheDebugDumps.CardAtlas(_device, captured.Value.result, dumpDirectory, _logger);
        }

        _capturedCards = captured.Value.result;
        _cardInstances = captured.Value.instances;
        _logger.Information(
            "GlobalIllumination",
            $"Captured the level's surfaces at {density} texels per unit for real-time lighting " +
            $"in {captureClock.ElapsedMilliseconds} ms.");
        // The lighting must exist before convergence, because BeginConvergence returns early while
        // CardLighting is null.
        RebuildCardLighting();
        BeginConvergence();
    }

    /// <summary>Schedules the convergence as incremental slices, or bakes it now when lockstep.</summary>
    public void BeginConvergence()
    {
        int wantedPasses = SurfaceCacheCVars.GiConverge.Value;
        // The pass count is read here, but convergence starts at most once per level: it is
        // skipped once converged, while one is in flight, or when convergence is disabled.
        if (_giConverged || _giConvergence is not null || !WantsConvergence)
        {
            return;
        }

        SurfaceCacheLighting? cards = CardLighting;
        GlobalDistanceField? field = _fields.DistanceField;
        if (cards is null || field is null)
        {
            _logger.Information(
                "GlobalIllumination",
                $"Cannot converge yet: the surface cache is {(CardLighting is null ? "not built" : "ready")} " +
                $"and the distance field is {(_fields.DistanceField is null ? "not built" : "ready")}. " +
                "Whichever arrives second will converge.");
            return;
        }

        // Faithful to Lumen's card-relight, which follows the radiosity trace's convergence and then
        // keeps the converged result: bouncing a lit surface before the trace that lit it settles only
        // ever tracks the sun, so the level boots an image-and-a-half away from where it ends up.
        if (!_device.WorldTraceReady)
        {
            return;
        }

        // The wait is bounded: a real-time world that occludes constantly keeps its trace permanently
        // in flight, so an unbounded wait turns convergence into an infinite wait that drops the GI,
        // the far shadows and the distant irradiance entirely. When the trace has not settled, the
        // relight is carried on budget like every other pass instead.
        if (!_device.WorldTraceSettled && _giSettleWaitFrames++ < GiSettleTimeoutFrames)
        {
            return;
        }

        // The bounce carries the level's real sun, which a day/night cycle may have turned below the
        // horizon. The card lighting then holds no direct sun at all, so bouncing would carry
        // sky-fill alone and strip shelf shadows of the direct-sun bounce they keep by day: bring the
        // noon sun back for convergence only, so boot state matches the daytime PIE image.
        DirectionalLightSettings convergenceSun = _host.CycleSun();
        _giRefreshSlice = 0;
        _giRefreshQuietRounds = 0;
        _giRefreshWorldSettled = false;
        // Caps the user's pass count at three, so a setting of 10 runs 3 passes.
        int passes = Math.Min(wantedPasses, MaximumConvergencePasses);
        float boost = SurfaceCacheCVars.GlobalIlluminationBoost.Value;
        _giConvergence = new SurfaceCacheConvergence(
            _device,
            cards,
            field,
            CacheSunDirection(convergenceSun),
            convergenceSun.Colour * (LightingCVars.SunScale.Value * LightingCVars.LightScale.Value),
            SkyLight.Fill(convergenceSun),
            boost,
            passes);
        if (_lockstep)
        {
            // Regenerate-on-load has no signature to carry, but the first pass is still a replacement
            // lift, and the second a carry only when there was an image to continue from.
            _giConvergence.RunAll();
            // FinishConvergence needs _giConvergence still set, so it has to run before anything
            // nulls it.
            FinishConvergence();
        }
    }

    /// <summary>
    /// Carries what an edit changed into the bounce that is already there, when there is an image to
    /// carry. A change that resets the relight is unsafe to run at a level slower than the light can
    /// change, since the converged bounce is retired against an empty relight and the ramp back is
    /// far slower than the fall, so every such resize cost a full second of level progress. With a
    /// residency held, the freshly rebaked cards are carried the same step, so the scene never sits
    /// under the wrong geometry, lagging by a frame.
    /// </summary>
    public void StepConvergence()
    {
        // With no convergence in flight, an unconverged level retries the start, which waits on
        // the cards, field and trace, and a converged one runs the per-tick far refresh instead.
        if (_giConvergence is null || _giConvergence.IsComplete)
        {
            // The guard keeps a card seam's re-pend (which only nudges exposure) from rebuilding the
            // whole relight below.
            if (!_giConverged)
            {
                if (CardLighting is not null && _fields.DistanceField is not null)
                {
                    BeginConvergence();
                }
            }
            else
            {
                StepRelight();
            }

            // Either branch above may have started a convergence, so the state is checked again
            // before stepping.
            if (_giConvergence is null || _giConvergence.IsComplete)
            {
                return;
            }
        }

        SurfaceCacheConvergence convergence = _giConvergence;
        SurfaceCacheLighting? cards = CardLighting;
        GlobalDistanceField? field = _fields.DistanceField;
        // If the cards or the field were torn down mid-convergence, the convergence is dropped; it
        // is not finished, and _giConverged stays false so it starts again later.
        if (cards is null || field is null)
        {
            _giConvergence = null;
            return;
        }

        convergence.Step();
        if (convergence.IsComplete)
        {
            FinishConvergence();
        }
    }

    /// <summary>
    /// Keeps the finished relight alive so the night cycle turns a lit scene rather than the boot
    /// lift. Faithful to Lumen, whose radiosity and card-lighting passes run every frame and whose
    /// screen tracing still moves when the scene's lighting moves.
    /// </summary>
    /// <remarks>
    /// This caused the frame-time swing across the cycle. Tracing every card's bounce every frame
    /// cost more than Lumen pays, so per-frame cost followed how many frames kept a far slice outside
    /// its quality
    /// grade: about 130 at night against 90 by day. The bounce now takes one slice of the clipmap per
    /// frame and the direct lighting only the near nests, which is the same work every frame and
    /// measured at a third against the one-bounce relight this replaced. The five levels that needed
    /// the boot fence were fixed upstream (Level 7's truck map page, DC04's standing-water material),
    /// and the fence stays so a scene that still trips it cannot be lifted by accident.
    /// </remarks>
    private void StepRelight()
    {
        // One refresh per simulated tick, not per presented one. The sun input is quantised to
        // 1/1000, so this is numerically identical, while a low-rate presentation loop no longer
        // keeps the smoothed-sun early-out from firing. Faithful to Lumen, which does not refresh
        // lighting per presented frame.
        if (_host.FrameCount == _giRefreshLastFrame)
        {
            return;
        }

        _giRefreshLastFrame = _host.FrameCount;

        int sliceCount = SurfaceCacheCVars.GiFarRefresh.Value;
        // Refresh is skipped when no slices are configured or when the cards, field or effective
        // sun are missing; a slice count of zero also keeps the modulo below from dividing by
        // zero.
        if (sliceCount <= 0
            || CardLighting is not { } cards
            || _fields.DistanceField is not { } field
            || _host.EffectiveSun is not { } sun)
        {
            return;
        }

        Vector3f colour = sun.Colour * (LightingCVars.SunScale.Value * LightingCVars.LightScale.Value);
        Vector3f direction = CacheSunDirection(sun);

        // The bounce is only as true as what actually lit the level. A peaked-only trace leaves the
        // paved levels with no far walls at all, so the relight runs under whatever the world
        // settles to rather than waiting for it. The trace trails the camera by its own motion, and
        // regenerating the whole far field to chase it put the catching-up visible behind the player.
        bool worldSettled = _device.WorldTraceSettled;
        _giRefreshWorldSettled |= worldSettled;
        // Any changed input restarts the quiet count and records the new inputs; the 1e-4
        // tolerance keeps tiny drift from counting as a change.
        if ((!_giRefreshWorldSettled && !worldSettled)
            || LampBounceRevision != _giRefreshLampRevision
            || _device.LampBounceMapVersion != _giRefreshBounceMapVersion
            || !NearlyEqual(direction, _giRefreshSunDirection)
            || !NearlyEqual(colour, _giRefreshSunColour))
        {
            _giRefreshQuietRounds = 0;
            _giRefreshLampRevision = LampBounceRevision;
            _giRefreshBounceMapVersion = _device.LampBounceMapVersion;
            _giRefreshSunDirection = direction;
            _giRefreshSunColour = colour;
        }
        else if (_giRefreshQuietRounds >= FarRefreshQuietRounds)
        {
            // The level's inputs have been quiet for long enough: every slice has carried the same
            // converged bounce more than once and the result no longer changes. Going idle is what
            // removes this bounce's cost from the frame, as it does for a finished boot convergence.
            return;
        }

        // A moved sun first carries three slices a frame, which lands the step inside two frames (one
        // slice of the terminator noise is already being hidden); once it has been still, back to one
        // slice a frame, which is what holds the per-frame cost still. A period longer than the higher
        // cascade's own refresh re-traced the same surface samples at every face of each slice's
        // period, which is what left the coarse branch of the bounce out of step.
        int slices = SunMovedFrames <= 24 ? Math.Min(GiSunFollowSlices, sliceCount) : 1;
        for (int slice = 0; slice < slices; slice++)
        {
            StepRelightSlice(cards, field, sun, direction, colour, sliceCount);
        }
    }

    private void StepRelightSlice(
        SurfaceCacheLighting cards,
        GlobalDistanceField field,
        DirectionalLightSettings sun,
        Vector3f sunDirection,
        Vector3f sunColour,
        int slices)
    {
        // Taking the modulo again covers a slice count that shrank since the last call; for
        // example, index 7 with 4 slices becomes slice 3.
        int slice = _giRefreshSlice % slices;
        _giRefreshSlice = (slice + 1) % slices;
        // Wrapping back to slice 0 marks one full sweep, which advances the round and quiet
        // counters.
        if (_giRefreshSlice == 0)
        {
            _giRefreshRounds = (_giRefreshRounds + 1) & 0x3FFF;
            _giRefreshQuietRounds++;
        }

        cards.ConvergeLightSlice(
            sunDirection,
            sunColour,
            SkyLight.Fill(sun),
            field,
            slice,
            slices);

        // There is no image to continue here, so the surface carries the direct scene onto itself
        // on top of the cached boot bounce. Each pass reads what the previous one wrote, so the depth
        // is what grows the transfer with the distance it is followed (one interpolated cascade in
        // four, whose factors reach four and a quarter). The longer warm-up lets the previous scene's
        // inward volume drain before each fresh slice contributes.
        int temporalFrames = Math.Max(SurfaceCacheCVars.GiTemporalFrames.Value, 1);
        // Until two quiet sweeps have passed, each slice gets one pass; after that it gets
        // temporal frames + 1 + rounds. For example, with 4 temporal frames in round 5 a slice
        // gets 10 passes.
        int passes = _giRefreshQuietRounds < 2 ? 1 : temporalFrames + 1 + _giRefreshRounds;
        cards.ConvergeBounceSlice(
            field,
            SurfaceCacheCVars.GlobalIlluminationBoost.Value,
            passes,
            slice,
            slices);
    }

    /// <summary>
    /// Uses a per-component absolute tolerance of 1e-4, which absorbs jitter from the quantised sun
    /// input.
    /// </summary>
    private static bool NearlyEqual(Vector3f a, Vector3f b) =>
        MathF.Abs(a.X - b.X) <= 1e-4f
        && MathF.Abs(a.Y - b.Y) <= 1e-4f
        && MathF.Abs(a.Z - b.Z) <= 1e-4f;

    /// <summary>
    /// The sun used to bake the surface cache: the live sun clamped to the horizon. Below it the
    /// direct term is all-zero but the sun colour still feeds the ground bounce at
    /// full strength, lighting the level as if at noon. Clamping the direction gives zero.</summary>
    private static Vector3f CacheSunDirection(DirectionalLightSettings sun)
        => sun.IsBelowHorizon ? default : sun.Direction;

    /// <summary>Takes down the relight the world lighting was answered from.</summary>
    private void FinishConvergence()
    {
        SurfaceCacheConvergence? convergence = _giConvergence;
        if (convergence is null)
        {
            return;
        }

        // Set before the object is retired, so StepConvergence switches to StepRelight from the
        // next call.
        _giConverged = true;
        CardBounceFrame = convergence.Passes;

        // The bounce lift is constant from here on, and exposure barely responds to it by design: an
        // open-sky area's bounce off the ground is modest next to a view dominated by direct sun and
        // deep shade, so a level that boots dark lands dark. The scene pass holds its exposure for a
        // few frames while its measurement has no geometry to read, which left it there. Re-read once
        // the relit lighting has
        // had time to reach the scene pass, since the residency dispose and relight clear keep the
        // measurement off until then too.
        ExposureWarmup = 0;
        // ExposureWarmup is cleared here so the exposure measurement resumes as soon as
        // convergence ends, no longer held by the 150-frame warm-up set at rebuild.
        _logger.Information(
            "GlobalIllumination",
            $"Converged the surface cache through {convergence.Passes} bounce(s) over {convergence.ElapsedMilliseconds} ms of " +
            $"presented frames, so the level opens lit rather than filling in.");
        // Retired rather than swapped: the converged field is what the composite gathers from, and
        // the probe lighting now carries the far GI it can no longer answer. Lifting that field from
        // the relight is the cost this exists to shed, and what leaked is what the probe volume
        // already bakes.
        _giConvergence = null;
    }

    /// <summary>Takes down a built surface cache, so the shader holds ambient only.</summary>
    public void DiscardSurfaceCache()
    {
        _giConverged = false;
        _giSettleWaitFrames = 0;
        _giConvergence = null;
        _attemptedCardDensity = float.NaN;
        _capturedCards = null;
        _cardInstances = null;
        // The far-refresh inputs are cleared along with the cache, so the next residency treats
        // its first refresh as a change.
        ResetFarRefresh();
        CardLighting?.Dispose();
        CardLighting = null;
        _cardLookup?.Dispose();
        _cardLookup = null;
    }

    private void ResetFarRefresh()
    {
        _giRefreshSlice = 0;
        _giRefreshQuietRounds = 0;
        _giRefreshWorldSettled = false;
        _giRefreshLampRevision = -1;
        _giRefreshBounceMapVersion = -1;
        _giRefreshSunDirection = default;
        _giRefreshSunColour = default;
    }

    /// <summary>Rebuilds card lighting from the captured residency against the current sun.</summary>
    private void RebuildCardLighting()
    {
        if (_capturedCards is not { } captured
            || _cardInstances is not { } instances)
        {
            return;
        }

        // The old lighting is disposed before the replacement is created, so both are never held
        // at once.
        CardLighting?.Dispose();
        CardLighting = SurfaceCacheLighting.Create(_device, captured, instances, _logger);
        // A new build starts with no bounce, so the load screen's bounce frame is reset.
        CardBounceFrame = 0;

        // Exposure is measured before this lift exists, so the first frames would meter a scene
        // that is still dark: hold the measurement back while the lift settles.
        ExposureWarmup = 150;
        // Create may return null; the warm-up is still set, but there is no lookup and no light.
        if (CardLighting is null)
        {
            return;
        }

        // Local lights move under gameplay, so they are uploaded with the lighting rather than baked
        // into it. Set before the first light so the light writes the environment alone.
        CardLighting.SetLocalLights(_fixtures());
        _cardLookup?.Dispose();
        // The value is re-read from the field after Create; for this call it is the same capture
        // matched above.
        captured = _capturedCards!.Value;
        _cardLookup = SurfaceCacheLookup.Build(_device, captured, _cardInstances!, CardLighting.Origin, _logger);
        CardLighting.SetLookup(_cardLookup);

        // A sun below the horizon passes a zero direction, so only sky fill lights the cards at
        // load.
        CardLighting.Light(
            _host.Sun is { IsBelowHorizon: false } s ? s.Direction : default,
            _host.Sun?.Colour ?? default,
            _host.SkyFillColour());

        string? dumpDirectory = SurfaceCacheCVars.SurfaceCacheDump.Value;
        if (!string.IsNullOrEmpty(dumpDirectory))
        {
            SurfaceCacheDebugDumps.CardLighting(
                _device,
                CardLighting,
                dumpDirectory,
                _logger,
                fileName: "cards-direct-load.png");
        }
    }

    /// <summary>
    /// Drops the converged flag so the newly loaded level is baked once before presentation. Required
    /// on every level transition; the fence is per level, not for the scene's lifetime, so the relit
    /// scene reads the new level's statics before anything draws.
    /// </summary>
    public void ResetConvergence()
    {
        _giConverged = false;
        // The settle wait restarts too, so the next level gets its own full timeout.
        _giSettleWaitFrames = 0;
        // A loader or console path can reset a converge by hand while a boot relight is still
        // in flight. Keeping that half-built relight would carry the next level's state
        // forward and strand the scene pass waiting on bounce passes that never complete.
        _giConvergence = null;
    }

    /// <summary>
    /// Drops the residency when the player was standing where the light varies sharply, and returns
    /// the scene to the dim raw map light rather than a level-wide smear. Convergence re-runs once the
    /// card lighting rebuilds. Walks past the original dropped cards wholesale (walls flat to the
    /// rebuilt floor in dark places), which the residency fixes here.
    /// </summary>
    public void Forget()
    {
        // These are disposed and dropped; the far refresh state, the converged flag and the
        // attempted density are reset so the next build captures and converges again.
        _giConverged = false;
        _giConvergence = null;
        _attemptedCardDensity = float.NaN;
        CardLighting?.Dispose();
        CardLighting = null;
        _cardLookup?.Dispose();
        _cardLookup = null;
        CardBounceFrame = 0;
        _capturedCards = null;
        _cardInstances = null;
        ResetFarRefresh();
    }

    /// <summary>
    /// Only the GPU-backed lighting and lookup are disposed; the captured results are not
    /// disposable here.
    /// </summary>
    public void Dispose()
    {
        CardLighting?.Dispose();
        _cardLookup?.Dispose();
    }
}
