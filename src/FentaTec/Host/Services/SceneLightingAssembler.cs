/*
 * Builds the indirect lighting for each frame from a global distance field and a card-based
 * surface cache. PrepareSceneLighting updates the distance field around the eye and tracks sun and
 * field changes to decide whether the card lighting still needs direct and bounce passes. It also
 * binds or clears a radiance-cache probe volume. LightScene binds the surface cache and distance
 * field to the device and pushes moved placements into the cards. When screen gather is active, it
 * runs either a full-resolution pixel gather or a tiled temporal gather plus a full-resolution
 * resolve, then hands the result to the device. Screen history lives in the
 * FrameLoopState.ScreenGi passed in, while the sun and settle counters live on this instance.
 */
using System;
using System.Diagnostics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host.Services;

/// <summary>
/// Holds only service references plus the sun and static-frame counters; every texture and history
/// flag used by the screen gather belongs to the FrameLoopState passed to each call.
/// </summary>
internal sealed class SceneLightingAssembler
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly IGlobalIlluminationHost _host;
    private readonly DistanceFieldResidency _fields;
    private readonly SurfaceCacheResidency _cards;

    public SceneLightingAssembler(IGraphicsDevice device, IFentaTecLogger logger, IGlobalIlluminationHost host, DistanceFieldResidency fields, SurfaceCacheResidency cards)
    {
        _device = device;
        _logger = logger;
        _host = host;
        _fields = fields;
        _cards = cards;
    }

    /// <summary>Eye movement per frame beyond which the screen gather drops its history.</summary>
    private const double GiCutDistance = 2.0;

    /// <summary>
    /// Serves two roles: it is the near plane passed to every DepthUnprojection.From, and it is the
    /// relative projection-scale tolerance for continuity, so a previous XScale of 1.0 keeps
    /// history only for a new scale strictly between 0.9 and 1.1.
    /// </summary>
    private const float GiCutZoom = 0.1f;

    /// <summary>The far plane the host's projection is built with, for unprojecting the scene depth.</summary>
    private const float FarPlane = 100_000f;

    /// <summary>Consecutive frames seen without a GI change.</summary>
    private int _giStaticFrames;

    /// <summary>Temporal window cap while the sun is moving.</summary>
    private const int GiSunFollowTemporalFrames = 4;

    /// <summary>Whether the sun direction and colour last lit with are known.</summary>
    private bool _giSunValid;

    /// <summary>
    /// Updated only when some component differs by more than 0.0001, so slow drift below that step
    /// is measured against the last stored value rather than the previous frame.
    /// </summary>
    private Vector3f _lastGiSunDirection;
    private Vector3f _lastGiSunColour;

    /// <summary>Bounce frame spread cap while the sun is moving.</summary>
    private const int GiSunFollowSpread = 4;

    /// <summary>Minimum consecutive static frames before the card lighting stops updating;
    /// a change resets the count.</summary>
    private const int GiSettleFrames = 64;

    /// <summary>
    /// Binds the cache and field for shading, then produces screen indirect light through one of
    /// two paths; any frame on which the tiled path does not finish clears both gather and resolve
    /// history at the end.
    /// </summary>
    public void LightScene(FrameLoopState state, Camera3D eye, bool captured, SceneTargetDescription sceneTarget, Matrix4f unjitteredProjection)
    {
        _host.UpdateTerrainRaster();
        // The eye is made relative to the cache origin in double precision before narrowing to
        // float, so large world coordinates do not lose precision before the subtraction; with no
        // card lighting or with the probe view on, the binding is None.
        FentaTec.Rendering.SurfaceCacheBinding mesh = _cards.CardLighting == null || SurfaceCacheCVars.SurfaceCacheProbe.Value != 0
            ? SurfaceCacheBinding.None
            : _cards.CardLighting.Describe(new Vector3f((float)(eye.Position.X - _cards.CardLighting.Origin.X), (float)(eye.Position.Y - _cards.CardLighting.Origin.Y), (float)(eye.Position.Z - _cards.CardLighting.Origin.Z)), SurfaceCacheCVars.GiBounce.Value);
        _device.SetSurfaceCache(in mesh);
        FentaTec.Rendering.DistanceFieldBinding field = _host.DescribeDistanceField(eye.Position);
        _device.SetDistanceField(in field);
        float screenGather = ScreenGatherCVars.ScreenGather.Value;
        // Screen gather needs a captured frame, a positive strength, both the distance field and
        // the card lighting, and the probe view off.
        bool screenGatherLive = captured && screenGather > 0f
            && _fields.DistanceField != null && _cards.CardLighting != null
            && SurfaceCacheCVars.SurfaceCacheProbe.Value == 0;
        SurfaceCacheLighting? refresh = _cards.CardLighting;
        // Only placements whose pose delegate returns true are moved, and the moves are committed
        // once after the loop.
        if (refresh != null && _host.World is { } liveWorld && liveWorld.Movers.Count > 0)
        {
            PlacementPose pose = liveWorld.DrawPoses;
            foreach (WorldPlacement placement in liveWorld.Movers)
            {
                if (pose(placement, out Vector3d cursor, out Matrix3f orientation)) { refresh.MovePlacement(placement, cursor, orientation); }
            }
            refresh.CommitMoves();
        }
        bool rawGiLive = false;
        if (screenGatherLive && _device.RawLighting)
        {
            GlobalDistanceField? rawField = _fields.DistanceField;
            SurfaceCacheLighting? rawCards = _cards.CardLighting;
            if (rawField != null && rawCards != null)
            {
                // The current stage timing is closed so that the gather work is attributed to the
                // GlobalIllumination stage until the matching EndStageTiming.
                _device.EndStageTiming();
                _device.BeginStageTiming(FentaTec.Rendering.RenderStage.GlobalIllumination);
                // The full-resolution pixel texture is recreated only when the scene size changes;
                // the old handle is destroyed only if it is valid.
                if (state.ScreenGi.PixelsWidth != sceneTarget.Width || state.ScreenGi.PixelsHeight != sceneTarget.Height)
                {
                    if (state.ScreenGi.Pixels.IsValid) { _device.DestroyTexture(state.ScreenGi.Pixels); }
                    state.ScreenGi.Pixels = _device.CreateStorageTexture(sceneTarget.Width, sceneTarget.Height, VolumeFormat.Rgba16F, "cards.pixel");
                    state.ScreenGi.PixelsWidth = sceneTarget.Width;
                    state.ScreenGi.PixelsHeight = sceneTarget.Height;
                }
                Vector3f rawCentre = new Vector3f((float)(eye.Position.X - rawCards.Origin.X), (float)(eye.Position.Y - rawCards.Origin.Y), (float)(eye.Position.Z - rawCards.Origin.Z));
                // PixelFrame is post-incremented, so the gather receives the current index and the
                // counter advances for the next call; trace uses 32 when the trace CVar is on,
                // otherwise 0.
                rawGiLive = rawCards.GatherPixels(rawField, _device.SceneDepth, _device.SceneNormal, DepthUnprojection.From(in unjitteredProjection, GiCutZoom, FarPlane), eye.Orientation.Transposed(), rawCentre, sceneTarget.Width, sceneTarget.Height, _host.SkyFillColour(), state.ScreenGi.PixelFrame++, state.ScreenGi.Pixels, _device.SceneColour, ScreenGatherCVars.ScreenGatherTrace.Value ? 32 : 0, 24f, 0.5f, state.ScreenGi.ResolvePrevWorldToView, state.ScreenGi.ResolvePrevCameraToCache);
                // On success, ContinuityValid is cleared so that the tiled path drops its history
                // if it runs later, and the resolve reference pose is updated because the raw
                // gather reads it as the previous frame.
                if (rawGiLive)
                {
                    _device.SetScreenIndirect(state.ScreenGi.Pixels, screenGather);
                    state.ScreenGi.ContinuityValid = false;
                    state.ScreenGi.ResolvePrevWorldToView = eye.Orientation;
                    state.ScreenGi.ResolvePrevCameraToCache = rawCentre;
                }
                _device.EndStageTiming();
            }
        }
        // The tiled path runs when screen gather is live but the raw path was unavailable or
        // returned false.
        if (!rawGiLive && screenGatherLive)
        {
            GlobalDistanceField? screenField = _fields.DistanceField;
            SurfaceCacheLighting? screenCards = _cards.CardLighting;
            if (screenField != null && screenCards != null)
            {
                _device.EndStageTiming();
                _device.BeginStageTiming(FentaTec.Rendering.RenderStage.GlobalIllumination);
                int width = sceneTarget.Width;
                int height = sceneTarget.Height;
                // Ceiling division into 8-pixel cells: 1920×1080 gives 240×135, and 1921 wide
                // gives 241.
                int cellWidth = (width + 8 - 1) / 8;
                int cellHeight = (height + 8 - 1) / 8;
                // Reinit stays below: parity pairs, filtered, raw.
                if (state.ScreenGi.IndirectWidth != cellWidth || state.ScreenGi.IndirectHeight != cellHeight)
                {
                    // Two parity pairs of accumulation and position textures, so one frame reads
                    // the pair the previous recompute wrote.
                    for (int i = 0; i < 2; i++)
                    {
                        if (state.ScreenGi.Accum[i].IsValid) { _device.DestroyTexture(state.ScreenGi.Accum[i]); }
                        if (state.ScreenGi.Position[i].IsValid) { _device.DestroyTexture(state.ScreenGi.Position[i]); }
                        state.ScreenGi.Accum[i] = _device.CreateStorageTexture(cellWidth, cellHeight, VolumeFormat.Rgba16F, "cards.screen.accum");
                        state.ScreenGi.Position[i] = _device.CreateStorageTexture(cellWidth, cellHeight, VolumeFormat.Rgba16F, "cards.screen.accum.pos");
                    }
                    if (state.ScreenGi.Filtered.IsValid) { _device.DestroyTexture(state.ScreenGi.Filtered); }
                    state.ScreenGi.Filtered = _device.CreateStorageTexture(cellWidth, cellHeight, VolumeFormat.Rgba16F, "cards.screen.filtered");
                    if (state.ScreenGi.Raw.IsValid) { _device.DestroyTexture(state.ScreenGi.Raw); }
                    state.ScreenGi.Raw = _device.CreateStorageTexture(cellWidth, cellHeight, VolumeFormat.Rgba16F, "cards.screen.raw");
                    state.ScreenGi.IndirectWidth = cellWidth;
                    state.ScreenGi.IndirectHeight = cellHeight;
                    // Fresh textures hold no valid data, so the next gather must not treat the
                    // prior pair as history.
                    state.ScreenGi.HasHistory = false;
                }
                // Continuity: same cards + compatible projection + bounded movement.
                DepthUnprojection unprojection = DepthUnprojection.From(in unjitteredProjection, GiCutZoom, FarPlane);
                // Movement is compared squared against GiCutDistance squared: moving 1.5 units
                // keeps history, while moving exactly 2 drops it because the test is strict.
                bool continuity = state.ScreenGi.ContinuityValid && ReferenceEquals(state.ScreenGi.LastCards, screenCards)
                    && MathF.Abs(unprojection.XScale - state.ScreenGi.LastUnprojection.XScale) < GiCutZoom * state.ScreenGi.LastUnprojection.XScale
                    && MathF.Abs(unprojection.YScale - state.ScreenGi.LastUnprojection.YScale) < GiCutZoom * state.ScreenGi.LastUnprojection.YScale
                    && (eye.Position - state.ScreenGi.LastEye).LengthSquared < GiCutDistance * GiCutDistance;
                // A break in continuity invalidates both the cell history and the full-resolution
                // resolve history.
                if (!continuity) { state.ScreenGi.HasHistory = false; state.ScreenGi.ResolveHasHistory = false; }
                // Set true here and cleared only by a successful raw gather, so continuity can
                // break after a frame spent on the raw path.
                state.ScreenGi.ContinuityValid = true;
                state.ScreenGi.LastEye = eye.Position;
                state.ScreenGi.LastUnprojection = unprojection;
                state.ScreenGi.LastCards = screenCards;
                Vector3f cacheCentre = new Vector3f((float)(eye.Position.X - screenCards.Origin.X), (float)(eye.Position.Y - screenCards.Origin.Y), (float)(eye.Position.Z - screenCards.Origin.Z));
                int filter = ScreenGatherCVars.ScreenGatherFilter.Value;
                // The cadence is clamped to at least 1. With cadence 3, a recompute happens when
                // the cursor is 0, 3, 6 and so on, and the frames between reuse the last written
                // textures; a missing history always forces a recompute.
                int cadence = Math.Max(ScreenGatherCVars.ScreenGatherCadence.Value, 1);
                bool recompute = !state.ScreenGi.HasHistory || state.ScreenGi.CadenceCursor % cadence == 0;
                state.ScreenGi.CadenceCursor++;
                // Parity comes from Frame, which advances only on a recompute, so skipped frames
                // do not flip the pair and LastWrite stays pointing at valid data.
                int write = state.ScreenGi.Frame & 1;
                int prior = 1 - write;
                if (recompute)
                {
                    // Reads the prior pair as history and writes the current pair and Raw, using
                    // the world-to-view pose, cache centre and unprojection saved at the last
                    // recompute as the previous-frame reference.
                    screenCards.GatherScreenTemporal(screenField, _device.SceneDepth, _device.SceneNormal, DepthUnprojection.From(in unjitteredProjection, GiCutZoom, FarPlane), eye.Orientation.Transposed(), cacheCentre, width, sceneTarget.Height, 8, state.ScreenGi.Accum[write], state.ScreenGi.Position[write], state.ScreenGi.Accum[prior], state.ScreenGi.Position[prior], state.ScreenGi.PrevWorldToView, state.ScreenGi.PrevCameraToCache, state.ScreenGi.Frame, 10, state.ScreenGi.HasHistory, _device.SceneColour, ScreenGatherCVars.ScreenGatherTrace.Value ? 32 : 0, 24f, 0.5f, _host.SkyFillColour(), state.ScreenGi.ResolvePrevWorldToView, state.ScreenGi.ResolvePrevCameraToCache, state.ScreenGi.Raw, _device.SceneVelocity, state.ScreenGi.PrevUnprojection);
                    // The filtered copy is rebuilt only on recompute frames, from the pair just
                    // written.
                    if (filter > 0) { screenCards.FilterScreen(state.ScreenGi.Accum[write], state.ScreenGi.Position[write], _device.SceneNormal, state.ScreenGi.Filtered, state.ScreenGi.IndirectWidth, state.ScreenGi.IndirectHeight, filter); }
                    state.ScreenGi.LastWrite = write;
                    state.ScreenGi.PrevWorldToView = eye.Orientation;
                    state.ScreenGi.PrevCameraToCache = cacheCentre;
                    // The motion reference is paired with these parity textures.
                    state.ScreenGi.PrevUnprojection = unprojection;
                    state.ScreenGi.HasHistory = true;
                    state.ScreenGi.Frame++;
                }
                // The image fed to the resolve is the filtered texture when filtering is on,
                // otherwise the accumulation texture of the last recompute.
                TextureHandle displayed = filter > 0 ? state.ScreenGi.Filtered : state.ScreenGi.Accum[state.ScreenGi.LastWrite];
                // The resolve keeps its own parity, driven by ResolveFrame, which advances every
                // frame that reaches this point, not only on recomputes.
                int resWrite = state.ScreenGi.ResolveFrame & 1;
                int resPrior = 1 - resWrite;
                int resWidth = width;
                int resHeight = height;
                // The resolve textures are full scene resolution and are recreated only when that
                // size changes, which also drops resolve history.
                if (state.ScreenGi.ResolveWidth != resWidth || state.ScreenGi.ResolveHeight != resHeight)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (state.ScreenGi.Resolve[i].IsValid) { _device.DestroyTexture(state.ScreenGi.Resolve[i]); }
                        if (state.ScreenGi.ResolvePosition[i].IsValid) { _device.DestroyTexture(state.ScreenGi.ResolvePosition[i]); }
                        state.ScreenGi.Resolve[i] = _device.CreateStorageTexture(resWidth, resHeight, VolumeFormat.Rgba16F, "gi.resolve");
                        state.ScreenGi.ResolvePosition[i] = _device.CreateStorageTexture(resWidth, resHeight, VolumeFormat.Rgba16F, "gi.resolve.pos");
                    }
                    state.ScreenGi.ResolveWidth = resWidth;
                    state.ScreenGi.ResolveHeight = resHeight;
                    state.ScreenGi.ResolveHasHistory = false;
                }
                // Frame - 1 is the index used by the most recent gather, because Frame was
                // incremented after it; the positions of LastWrite pair with that gather.
                screenCards.ResolveScreenTemporal(
                    displayed,
                    _device.SceneDepth,
                    _device.SceneNormal,
                    DepthUnprojection.From(in unjitteredProjection, GiCutZoom, FarPlane),
                    eye.Orientation.Transposed(),
                    cacheCentre,
                    state.ScreenGi.ResolvePrevWorldToView,
                    state.ScreenGi.ResolvePrevCameraToCache,
                    state.ScreenGi.Resolve[resWrite],
                    state.ScreenGi.ResolvePosition[resWrite],
                    state.ScreenGi.Resolve[resPrior],
                    state.ScreenGi.ResolvePosition[resPrior],
                    resWidth,
                    resHeight,
                    state.ScreenGi.ResolveHasHistory,
                    16,
                    state.ScreenGi.Position[state.ScreenGi.LastWrite],
                    state.ScreenGi.PrevWorldToView,
                    state.ScreenGi.PrevCameraToCache,
                    8,
                    _device.SceneVelocity,
                    state.ScreenGi.ResolvePrevUnprojection,
                    state.ScreenGi.Frame - 1);
                // History becomes valid only after a resolve has written the current parity, and
                // that output is what the device shades with.
                state.ScreenGi.ResolveHasHistory = true;
                _device.SetScreenIndirect(state.ScreenGi.Resolve[resWrite], screenGather);
                state.ScreenGi.ResolvePrevWorldToView = eye.Orientation;
                state.ScreenGi.ResolvePrevCameraToCache = cacheCentre;
                state.ScreenGi.ResolvePrevUnprojection = unprojection;
                state.ScreenGi.ResolveFrame++;
                _device.EndStageTiming();
                // Returning here skips the history reset below, which is reached only when the
                // tiled path did not complete.
                return;
            }
        }
        state.ScreenGi.HasHistory = false;
        state.ScreenGi.ResolveHasHistory = false;
    }

    /// <summary>
    /// All GI work depends on a distance field existing; the debug view is set on every call
    /// regardless.
    /// </summary>
    public void PrepareSceneLighting(FrameLoopState state, Camera3D eye, FentaTec.Game.World.DirectionalLightSettings light)
    {
        GlobalDistanceField? field = _fields.DistanceField;
        if (field != null)
        {
            _device.BeginStageTiming(FentaTec.Rendering.RenderStage.GlobalIllumination);
            // The returned count of changed leaves marks the GI as dirty whenever it is nonzero.
            int changedLeaves = field.Update(eye.Position);
            SceneDistanceField? reference = _fields.DistanceFieldScene;
            // The flag is set before comparing, so validation of every level runs at most once,
            // whatever the comparisons report.
            if (!_fields.FieldValidated && RayTracingCVars.DistanceFieldValidate.Value && reference != null)
            {
                _fields.FieldValidated = true;
                for (int level = 0; level < field.Settings.Levels; level++) { DistanceFieldValidation.Compare(_device, field, reference, level, _logger); }
            }
            // A dump frame requires a dump path, no earlier dump, and at least 8 bounce frames
            // already run.
            bool firstFrame = !state.CardLightingDumped
                && SurfaceCacheCVars.SurfaceCacheDump.Value is { Length: > 0 }
                && _cards.CardBounceFrame >= 8;
            bool gatherFallback = firstFrame;
            // The first call always counts as a sun change because no previous value is known.
            bool sunMoved = !_giSunValid
                || MathF.Abs(light.Direction.X - _lastGiSunDirection.X) > 0.0001f
                || MathF.Abs(light.Direction.Y - _lastGiSunDirection.Y) > 0.0001f
                || MathF.Abs(light.Direction.Z - _lastGiSunDirection.Z) > 0.0001f
                || MathF.Abs(light.Colour.X - _lastGiSunColour.X) > 0.0001f
                || MathF.Abs(light.Colour.Y - _lastGiSunColour.Y) > 0.0001f
                || MathF.Abs(light.Colour.Z - _lastGiSunColour.Z) > 0.0001f;
            if (sunMoved)
            {
                _lastGiSunDirection = light.Direction;
                _lastGiSunColour = light.Colour;
            }
            _giSunValid = true;
            bool dirtyGi = gatherFallback || changedLeaves > 0 || sunMoved;
            // Settling lasts at least 64 frames, or longer when amortisation and temporal frames
            // need it: with GiAmortize 4 and GiTemporalFrames 8 this gives 2×4×9 = 72.
            int settleFrames = Math.Max(GiSettleFrames, 2 * Math.Max(SurfaceCacheCVars.GiAmortize.Value, 1) * (1 + Math.Max(SurfaceCacheCVars.GiTemporalFrames.Value, 1)));
            // The counter is capped at settleFrames + 1, which is just enough for giReady to
            // become true and prevents unbounded growth.
            _giStaticFrames = dirtyGi ? 0 : Math.Min(_giStaticFrames + 1, settleFrames + 1);
            // The cap of 25 sits one above the follow threshold of 4 × 6 = 24, so the caps apply
            // for the change frame and the 24 frames after it.
            _cards.SunMovedFrames = sunMoved ? 0 : Math.Min(_cards.SunMovedFrames + 1, 25);
            bool sunFollowing = _cards.SunMovedFrames <= GiSunFollowTemporalFrames * 6;
            bool giReady = _giStaticFrames > settleFrames;
            SurfaceCacheLighting? lighting = _cards.CardLighting;
            if (lighting != null)
            {
                // While the sun is following, spread and temporal frames are limited to 4 so the
                // cards catch up faster, and otherwise the CVar values are used directly.
                lighting.BounceFrameSpread = sunFollowing ? Math.Min(SurfaceCacheCVars.GiAmortize.Value, GiSunFollowSpread) : SurfaceCacheCVars.GiAmortize.Value;
                lighting.MinSliceTiles = SurfaceCacheCVars.GiMinSlice.Value;
                lighting.TemporalFrames = sunFollowing ? Math.Min(SurfaceCacheCVars.GiTemporalFrames.Value, GiSunFollowTemporalFrames) : SurfaceCacheCVars.GiTemporalFrames.Value;
                lighting.ActiveCentre = new Vector3f((float)(eye.Position.X - lighting.Origin.X), (float)(eye.Position.Y - lighting.Origin.Y), (float)(eye.Position.Z - lighting.Origin.Z));
                lighting.ActiveRadius = SurfaceCacheCVars.GiCacheRadius.Value;
                // Direct card lighting stops once the scene has settled; a sun below the horizon
                // contributes a zero direction, and its colour is scaled by both the sun and light
                // scales.
                if (!giReady)
                {
                    lighting.Light(light.IsBelowHorizon ? Vector3f.Zero : light.Direction, light.Colour * (LightingCVars.SunScale.Value * LightingCVars.LightScale.Value), _host.SkyFillColour(), field, SurfaceCacheCVars.SurfaceCacheProbe.Value, null, !gatherFallback);
                }
            }
            if (lighting is { } sampledLighting && SurfaceCacheCVars.SurfaceCacheProbe.Value == 0 && !giReady)
            {
                // On a dump frame, bounce index 0 is passed instead of the running counter, which
                // advances after every bounce pass.
                sampledLighting.Bounce(field, SurfaceCacheCVars.GlobalIlluminationBoost.Value, 2, gatherFallback ? 0 : _cards.CardBounceFrame);
                _cards.CardBounceFrame++;
                // The dump is written once, and the flag stops firstFrame from becoming true
                // again.
                if (gatherFallback && SurfaceCacheCVars.SurfaceCacheDump.Value is { Length: > 0 } dumpRoot)
                {
                    state.CardLightingDumped = true;
                    SurfaceCacheDebugDumps.CardLighting(_device, sampledLighting, dumpRoot, _logger, SurfaceCacheCVars.SurfaceCacheProbe.Value, "cards-direct.png");
                }
            }
            // The probe volume is bound only when the radiance cache CVar, card lighting and a
            // probe field all exist; otherwise it is cleared so that no stale volume is used.
            if (ScreenGatherCVars.RadianceCache.Value != 0 && lighting is { } cachedLighting && _host.ProbeField is { } probeField)
            {
                cachedLighting.ConfigureRadianceCache(new Vector3d(probeField.Origin.X, probeField.Origin.Y, probeField.Origin.Z), probeField.Spacing, probeField.CountX, probeField.CountY, probeField.CountZ);
                // The count argument is 6 while ExposureWarmup is positive and 32 otherwise.
                cachedLighting.UpdateRadianceCache(field, _host.SkyFillColour(), _cards.ExposureWarmup > 0 ? 6 : 32, ScreenGatherCVars.RadianceCacheScale.Value, ScreenGatherCVars.GlobalIlluminationLeakReject.Value);
                _device.SetRealtimeProbeVolume(cachedLighting.RadianceCacheRed, cachedLighting.RadianceCacheGreen, cachedLighting.RadianceCacheBlue, cachedLighting.RadianceCacheDistance, probeField.Origin, probeField.Spacing, probeField.CountX, probeField.CountY, probeField.CountZ);
            }
            else { _device.ClearRealtimeProbeVolume(); }
            _device.EndStageTiming();
        }
        _device.SetDebugView(FrameCVars.Debug.Value);
    }
}
