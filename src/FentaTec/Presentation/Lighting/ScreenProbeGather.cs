/*
 * Records the GPU compute passes that produce indirect diffuse light from the surface cache. There
 * are five: a per-probe gather, a full-resolution per-pixel gather that runs only when the
 * bindings trace rays, a two-pass temporal gather (trace, then pool), a resolve that blends the
 * probe result with history at pixel resolution, and a spatial filter over the probe grid. Each
 * method binds its buffers, images and textures to fixed slots on the shared device, sets
 * uniforms, dispatches with counts rounded up in blocks of eight (four for the trace pass), and
 * ends with a memory barrier so the next pass sees its writes. Compute shaders are compiled on
 * first use and kept in fields. The gather shaders are built after the trace-mode callback runs,
 * so their variant follows the current mode, and DropTracingShaders discards them so the next call
 * rebuilds them.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// The screen-probe stage: the indirect-diffuse gather the lighting resolve consumes when screen probes are in force.
/// The screen probe grid gathers at a configurable probe spacing, optionally over a trace pass and a temporal pool;
/// the per-pixel full-resolution gather spends the same budget every pixel. Both write the indirect image the
/// lighting resolve reads.
/// </summary>
internal sealed class ScreenProbeGather
{
    /// <summary>
    /// Shared device that every method binds to and dispatches on; binding slots are device state,
    /// so each method sets its own before dispatching.
    /// </summary>
    private readonly IGraphicsDevice _device;
    /// <summary>
    /// Supplies the surface-cache lookup, the ray-tracing flag, the ray intensity cap, ground sun,
    /// sky harmonics, terrain heights and shadow bindings that the gathers forward to their
    /// shaders.
    /// </summary>
    private readonly SurfaceCacheBindings _bindings;
    /// <summary>
    /// Callback run at the start of each gather, before TracesRays is read to pick a shader variant
    /// or to decide whether the pixel gather can run.
    /// </summary>
    private readonly Action _ensureTraceMode;
    /// <summary>
    /// Surface-cache page buffer, bound at storage slot 0 by every gather.
    /// </summary>
    private readonly StorageBufferHandle _pages;
    /// <summary>
    /// Texture bound at slot 6 by every gather.
    /// </summary>
    private readonly TextureHandle _final;
    /// <summary>
    /// Together with _height, sent as uAtlasSize (with a zero third component); this is not the
    /// screen size, which each call passes separately.
    /// </summary>
    private readonly int _width;
    private readonly int _height;

    /// <summary>
    /// Each shader handle starts as the default value and is created on the first call that finds
    /// IsValid false, then reused on later calls.
    /// </summary>
    private ComputeShaderHandle _screenGather;
    private ComputeShaderHandle _screenGatherTemporal;
    private ComputeShaderHandle _screenTraceSplit;
    private ComputeShaderHandle _pixelGather;
    private ComputeShaderHandle _screenGatherFilter;
    private ComputeShaderHandle _screenResolve;

    /// <summary>
    /// Only stores its arguments; no GPU objects are made until a method is first called.
    /// </summary>
    internal ScreenProbeGather(IGraphicsDevice device, SurfaceCacheBindings bindings, Action ensureTraceMode, StorageBufferHandle pages, TextureHandle final, int width, int height)
    {
        _device = device;
        _bindings = bindings;
        _ensureTraceMode = ensureTraceMode;
        _pages = pages;
        _final = final;
        _width = width;
        _height = height;
    }

    /// <summary>One indirect-diffuse sample per screen probe: a short depth-buffer trace with the hit's colour, or the surface cache along the normal.</summary>
    internal void GatherScreen(
        GlobalDistanceField shadows,
        TextureHandle sceneDepth,
        TextureHandle sceneNormal,
        in DepthUnprojection unproject,
        Matrix3f viewToWorld,
        Vector3f cameraToCache,
        int screenWidth,
        int screenHeight,
        int probeStep,
        TextureHandle output)
    {
        // Without a distance field, a lookup or a positive screen size there is nothing to gather,
        // so output is left untouched.
        if (shadows is null || _bindings.Lookup == null || screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }

        // A probe step of zero or less is treated as 1, which keeps the divisions that size the
        // probe grid from dividing by zero.
        var step = Math.Max(probeStep, 1);
        // Must run before the IsValid check below, because the variant chosen at creation depends
        // on TracesRays.
        _ensureTraceMode();
        if (!_screenGather.IsValid)
        {
            // The variant is fixed when the shader is first built; a later change in ray mode only
            // takes effect after DropTracingShaders clears this handle.
            _screenGather = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreen, new ShaderVariant(_bindings.TracesRays ? "rayquery" : "software"), "cards.screen");
        }

        // All three gathers use the same slot layout: storage 0, 3 and 4 for pages and lookup,
        // image 0 for output, textures 1, 4, 6, 7, 8 and 11.
        _device.BindStorageBuffer(0, _pages);
        _device.BindStorageBuffer(3, _bindings.Lookup.Cells);
        _device.BindStorageBuffer(4, _bindings.Lookup.Pages);
        _device.BindImage(0, output, ImageAccess.Write, 0);
        _device.SetTexture(1, _device.CardAlbedo);
        _device.SetTexture(4, _device.CardDepth);
        _device.SetTexture(6, _final);
        _device.SetTexture(7, sceneDepth);
        _device.SetTexture(8, sceneNormal);
        // Scene colour here comes from the device rather than from a parameter, unlike the
        // per-pixel and temporal gathers.
        _device.SetTexture(11, _device.SceneColour);
        _device.SetComputeUniform(_screenGather, "uMaxRayIntensity", _bindings.ExposedRayCap());
        // Unlike the other two gathers, this pass zeroes the screen-trace settings and the sky and
        // ground-sun colours and fixes bounce scale at 1, rather than taking them from arguments,
        // bindings and cvars.
        _device.SetComputeUniform(_screenGather, "uScreenTraceSteps", 0);
        _device.SetComputeUniform(_screenGather, "uScreenTraceDistance", 0f);
        _device.SetComputeUniform(_screenGather, "uScreenThickness", 0f);
        _device.SetComputeUniform(_screenGather, "uSkyColour", new Vector3f());
        _device.SetComputeUniform(_screenGather, "uGroundSun", new Vector3f());
        // The screen pass binds no sky harmonics, so sky comes from the uniform colour alone rather than from stale bindings.
        _device.SetComputeUniform(_screenGather, "uSkyShValid", 0);
        _device.SetComputeUniform(_screenGather, "uBounceScale", 1f);
        _device.SetComputeUniform(_screenGather, "uDebugSource", ScreenGatherCVars.GiSource.Value);
        _bindings.BindTerrainHeights(_screenGather);
        // The atlas size comes from the width and height fixed at construction, not from the
        // screen size of this call.
        _device.SetComputeUniform(_screenGather, "uAtlasSize", new Vector3f((float)_width, (float)_height, 0f));
        _device.SetComputeUniform(_screenGather, "uLookupBuckets", SurfaceCacheLookup.Buckets);
        _device.SetComputeUniform(_screenGather, "uLookupMin", _bindings.Lookup.Minimum);
        _device.SetComputeUniform(_screenGather, "uLookupCell", SurfaceCacheLookup.CellMetres);
        // The four unprojection values go into a single uniform in this order; each later pass
        // packs them the same way.
        _device.SetComputeUniform(_screenGather, "uUnproject", unproject.XScale, unproject.YScale, unproject.Near, unproject.Far);
        // The view-to-world matrix is sent as three column uniforms rather than one matrix.
        _device.SetComputeUniform(_screenGather, "uViewToWorld0", viewToWorld.Column1);
        _device.SetComputeUniform(_screenGather, "uViewToWorld1", viewToWorld.Column2);
        _device.SetComputeUniform(_screenGather, "uViewToWorld2", viewToWorld.Column3);
        _device.SetComputeUniform(_screenGather, "uCameraToCache", cameraToCache);
        _device.SetComputeUniform(_screenGather, "uScreenWidth", screenWidth);
        _device.SetComputeUniform(_screenGather, "uScreenHeight", screenHeight);
        _device.SetComputeUniform(_screenGather, "uProbeStep", step);
        _bindings.BindShadows(_screenGather, shadows);

        // Rounds up so partial probes at the edge get a probe: a 1920-wide screen with step 8
        // gives (1920 + 7) / 8 = 240 probes, and 1080 high gives 135.
        var probeWidth = (screenWidth + step - 1) / step;
        var probeHeight = (screenHeight + step - 1) / step;
        // One group per 8x8 block of probes, rounded up: 240 by 135 probes dispatch (247 / 8) = 30
        // by (142 / 8) = 17 groups.
        _device.Dispatch(_screenGather, (probeWidth + 7) / 8, (probeHeight + 7) / 8, 1);
        // Makes the output image writes visible to the passes that read it afterwards.
        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);
    }

    /// <summary>
    /// One indirect-diffuse sample per pixel, gathered at full resolution. Where <see cref="GatherScreen"/> places
    /// one estimate per probe-sized group of pixels, this spends the same near-field budget at every pixel.
    /// Returns whether it dispatched: it relies on hardware ray tracing, so on a device without it the image it would
    /// have written holds whatever was in it and the caller keeps the screen-probe output instead.
    /// </summary>
    internal bool GatherPixels(GlobalDistanceField shadows, TextureHandle sceneDepth, TextureHandle sceneNormal, in DepthUnprojection unproject, Matrix3f viewToWorld, Vector3f cameraToCache, int screenWidth, int screenHeight, Vector3f skyColour, uint frame, TextureHandle output, TextureHandle sceneColour, int screenTraceSteps, float screenTraceDistance, float screenThickness, Matrix3f colourWorldToView, Vector3f colourCameraToCache)
    {
        // Returns false without touching output, so the caller falls back to the screen-probe
        // image.
        if (shadows is null || _bindings.Lookup == null || screenWidth <= 0 || screenHeight <= 0)
        {
            return false;
        }

        // Runs before TracesRays is read, so the early return below reflects the mode just
        // settled.
        _ensureTraceMode();
        if (!_bindings.TracesRays)
        {
            return false;
        }

        if (!_pixelGather.IsValid)
        {
            // Fixed pixel variant with no software alternative; creation is reached only after the
            // ray check above has passed.
            _pixelGather = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreen, new ShaderVariant("pixel"), "cards.pixel");
        }

        _device.BindStorageBuffer(0, _pages);
        _device.BindStorageBuffer(3, _bindings.Lookup.Cells);
        _device.BindStorageBuffer(4, _bindings.Lookup.Pages);
        _device.BindImage(0, output, ImageAccess.Write, 0);
        _device.SetTexture(1, _device.CardAlbedo);
        _device.SetTexture(4, _device.CardDepth);
        _device.SetTexture(6, _final);
        _device.SetTexture(7, sceneDepth);
        _device.SetTexture(8, sceneNormal);
        _device.SetTexture(11, sceneColour);
        _device.SetComputeUniform(_pixelGather, "uMaxRayIntensity", _bindings.ExposedRayCap());
        // Negative trace settings are clamped to zero before upload here and in the temporal
        // gather.
        _device.SetComputeUniform(_pixelGather, "uScreenTraceSteps", Math.Max(screenTraceSteps, 0));
        _device.SetComputeUniform(_pixelGather, "uScreenTraceDistance", MathF.Max(screenTraceDistance, 0f));
        _device.SetComputeUniform(_pixelGather, "uScreenThickness", MathF.Max(screenThickness, 0f));
        _device.SetComputeUniform(_pixelGather, "uColourWorldToView0", colourWorldToView.Column1);
        _device.SetComputeUniform(_pixelGather, "uColourWorldToView1", colourWorldToView.Column2);
        _device.SetComputeUniform(_pixelGather, "uColourWorldToView2", colourWorldToView.Column3);
        _device.SetComputeUniform(_pixelGather, "uColourCameraToCache", colourCameraToCache);
        _device.SetComputeUniform(_pixelGather, "uSkyColour", skyColour);
        _device.SetComputeUniform(_pixelGather, "uGroundSun", _bindings.GroundSun());
        _device.SetComputeUniform(_pixelGather, "uBounceScale", SurfaceCacheCVars.GiBounce.Value);
        _device.SetComputeUniform(_pixelGather, "uDebugSource", ScreenGatherCVars.GiSource.Value);
        // Casts to int and keeps the low 24 bits, so the value is never negative and wraps every
        // 16,777,216 frames; frame 16,777,217 sends 1.
        _device.SetComputeUniform(_pixelGather, "uFrame", (int)frame & 0x00FF_FFFF);
        _bindings.BindTerrainHeights(_pixelGather);
        // Sky harmonics are written here, whereas GatherScreen sets uSkyShValid to 0 instead.
        _bindings.WriteSkyHarmonics(_pixelGather);
        _device.SetComputeUniform(_pixelGather, "uAtlasSize", new Vector3f((float)_width, (float)_height, 0f));
        _device.SetComputeUniform(_pixelGather, "uLookupBuckets", SurfaceCacheLookup.Buckets);
        _device.SetComputeUniform(_pixelGather, "uLookupMin", _bindings.Lookup.Minimum);
        _device.SetComputeUniform(_pixelGather, "uLookupCell", SurfaceCacheLookup.CellMetres);
        _device.SetComputeUniform(_pixelGather, "uUnproject", unproject.XScale, unproject.YScale, unproject.Near, unproject.Far);
        _device.SetComputeUniform(_pixelGather, "uViewToWorld0", viewToWorld.Column1);
        _device.SetComputeUniform(_pixelGather, "uViewToWorld1", viewToWorld.Column2);
        _device.SetComputeUniform(_pixelGather, "uViewToWorld2", viewToWorld.Column3);
        _device.SetComputeUniform(_pixelGather, "uCameraToCache", cameraToCache);
        _device.SetComputeUniform(_pixelGather, "uScreenWidth", screenWidth);
        _device.SetComputeUniform(_pixelGather, "uScreenHeight", screenHeight);
        // A step of 1 makes the shared shader module treat every pixel as its own probe, matching
        // the full-resolution dispatch below.
        _device.SetComputeUniform(_pixelGather, "uProbeStep", 1);
        _bindings.BindShadows(_pixelGather, shadows);

        // The label applies only to this dispatch and is cleared straight after, so later
        // dispatches are not attributed to it.
        _device.SetComputeTimingLabel("cards.pixel");
        // One group per 8x8 pixels, rounded up: 1920 by 1080 gives 240 by 135 groups.
        _device.Dispatch(_pixelGather, (screenWidth + 7) / 8, (screenHeight + 7) / 8, 1);
        _device.SetComputeTimingLabel(null);

        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);
        return true;
    }

    /// <summary>
    /// Temporally accumulated screen gather. A trace pass writes the fresh per-probe estimate into <paramref name="raw"/>,
    /// then a pool pass reprojects the stored estimate and its world position through the previous camera and
    /// accumulates up to <paramref name="maxAccumulated"/> frames into <paramref name="accumulated"/>.
    /// </summary>
    internal void GatherScreenTemporal(
        GlobalDistanceField shadows,
        TextureHandle sceneDepth,
        TextureHandle sceneNormal,
        in DepthUnprojection unproject,
        Matrix3f viewToWorld,
        Vector3f cameraToCache,
        int screenWidth,
        int screenHeight,
        int probeStep,
        TextureHandle accumulated,
        TextureHandle positions,
        TextureHandle history,
        TextureHandle positionHistory,
        Matrix3f prevWorldToView,
        Vector3f prevCameraToCache,
        int frameIndex,
        int maxAccumulated,
        bool hasHistory,
        TextureHandle sceneColour,
        int screenTraceSteps,
        float screenTraceDistance,
        float screenThickness,
        Vector3f skyColour,
        Matrix3f colourWorldToView,
        Vector3f colourCameraToCache,
        TextureHandle raw,
        TextureHandle sceneVelocity = default,
        DepthUnprojection? previousUnproject = null)
    {
        // Same early exit as the other gathers; raw, accumulated and positions keep whatever they
        // held.
        if (shadows is null || _bindings.Lookup == null || screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }

        // Non-positive probe steps become 1, so the grid size divisions below stay valid.
        var step = Math.Max(probeStep, 1);
        _ensureTraceMode();
        if (!_screenGatherTemporal.IsValid)
        {
            // Both temporal shaders are created together under this one check, so the loop below
            // can set uniforms on both; DropTracingShaders clears both, which keeps them in step.
            _screenGatherTemporal = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreenTemporal, new ShaderVariant(_bindings.TracesRays ? "rayquery" : "software"), "cards.screen.temporal");
            _screenTraceSplit = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreenTemporal, new ShaderVariant(_bindings.TracesRays ? "rayquery-split" : "software-split"), "cards.screen.trace");
        }

        _device.BindStorageBuffer(0, _pages);
        _device.BindStorageBuffer(3, _bindings.Lookup.Cells);
        _device.BindStorageBuffer(4, _bindings.Lookup.Pages);
        // Image 0 is bound here and then rebound to raw and back to accumulated around the two
        // dispatches below; image 1 stays bound to positions for both.
        _device.BindImage(0, accumulated, ImageAccess.Write, 0);
        _device.BindImage(1, positions, ImageAccess.Write, 0);
        _device.SetTexture(1, _device.CardAlbedo);
        _device.SetTexture(4, _device.CardDepth);
        _device.SetTexture(6, _final);
        _device.SetTexture(7, sceneDepth);
        _device.SetTexture(8, sceneNormal);
        // Last frame's accumulated estimate and its positions are sampled at slots 9 and 10 for
        // reprojection.
        _device.SetTexture(9, history);
        _device.SetTexture(10, positionHistory);
        _device.SetTexture(11, sceneColour);
        // When no velocity texture is given, scene normals fill slot 13 so it is never empty, and
        // uHasVelocity reports 0 so the shader can tell the substitute apart.
        _device.SetTexture(13, sceneVelocity.IsValid ? sceneVelocity : sceneNormal);
        // Both passes receive an identical uniform set, so a uniform added for one should be added
        // here for both.
        foreach (var shader in new[] { _screenGatherTemporal, _screenTraceSplit })
        {
            _device.SetComputeUniform(shader, "uHasVelocity", sceneVelocity.IsValid ? 1 : 0);
            _device.SetComputeUniform(shader, "uMaxRayIntensity", _bindings.ExposedRayCap());
            _device.SetComputeUniform(shader, "uScreenTraceSteps", Math.Max(screenTraceSteps, 0));
            _device.SetComputeUniform(shader, "uScreenTraceDistance", MathF.Max(screenTraceDistance, 0f));
            _device.SetComputeUniform(shader, "uScreenThickness", MathF.Max(screenThickness, 0f));
            _device.SetComputeUniform(shader, "uSkyColour", skyColour);
            _device.SetComputeUniform(shader, "uGroundSun", _bindings.GroundSun());
            _device.SetComputeUniform(shader, "uBounceScale", SurfaceCacheCVars.GiBounce.Value);
            _device.SetComputeUniform(shader, "uDebugSource", ScreenGatherCVars.GiSource.Value);
            _bindings.BindTerrainHeights(shader);
            _bindings.WriteSkyHarmonics(shader);
            _device.SetComputeUniform(shader, "uAtlasSize", new Vector3f((float)_width, (float)_height, 0f));
            _device.SetComputeUniform(shader, "uLookupBuckets", SurfaceCacheLookup.Buckets);
            _device.SetComputeUniform(shader, "uLookupMin", _bindings.Lookup.Minimum);
            _device.SetComputeUniform(shader, "uLookupCell", SurfaceCacheLookup.CellMetres);
            _device.SetComputeUniform(shader, "uUnproject", unproject.XScale, unproject.YScale, unproject.Near, unproject.Far);
            // When no previous projection is supplied, the current one stands in for it.
            var prevUnproject = previousUnproject ?? unproject;
            _device.SetComputeUniform(shader, "uPrevUnproject", prevUnproject.XScale, prevUnproject.YScale, prevUnproject.Near, prevUnproject.Far);
            _device.SetComputeUniform(shader, "uViewToWorld0", viewToWorld.Column1);
            _device.SetComputeUniform(shader, "uViewToWorld1", viewToWorld.Column2);
            _device.SetComputeUniform(shader, "uViewToWorld2", viewToWorld.Column3);
            _device.SetComputeUniform(shader, "uCameraToCache", cameraToCache);
            _device.SetComputeUniform(shader, "uPrevWorldToView0", prevWorldToView.Column1);
            _device.SetComputeUniform(shader, "uPrevWorldToView1", prevWorldToView.Column2);
            _device.SetComputeUniform(shader, "uPrevWorldToView2", prevWorldToView.Column3);
            _device.SetComputeUniform(shader, "uPrevCameraToCache", prevCameraToCache);
            _device.SetComputeUniform(shader, "uColourWorldToView0", colourWorldToView.Column1);
            _device.SetComputeUniform(shader, "uColourWorldToView1", colourWorldToView.Column2);
            _device.SetComputeUniform(shader, "uColourWorldToView2", colourWorldToView.Column3);
            _device.SetComputeUniform(shader, "uColourCameraToCache", colourCameraToCache);
            _device.SetComputeUniform(shader, "uScreenWidth", screenWidth);
            _device.SetComputeUniform(shader, "uScreenHeight", screenHeight);
            _device.SetComputeUniform(shader, "uProbeStep", step);
            _device.SetComputeUniform(shader, "uFrameIndex", frameIndex);
            _device.SetComputeUniform(shader, "uHasHistory", hasHistory ? 1 : 0);
            // At least one frame is always allowed, so zero or negative limits become 1.
            _device.SetComputeUniform(shader, "uMaxAccumulated", Math.Max(maxAccumulated, 1));
            _bindings.BindShadows(shader, shadows);
        }

        // Same rounding as GatherScreen: step 8 on 1920 by 1080 gives a 240 by 135 probe grid.
        var probeWidth = (screenWidth + step - 1) / step;
        var probeHeight = (screenHeight + step - 1) / step;

        // Dispatch the trace pass first: it writes `raw`, which the pool pass below then reads back.
        _device.BindImage(0, raw, ImageAccess.Write, 0);
        // Timing labels are set and cleared around each dispatch so the trace and pool passes are
        // timed separately.
        _device.SetComputeTimingLabel("cards.screen.trace");
        // The trace pass uses 4x4 probe blocks: 240 by 135 probes give (243 / 4) = 60 by (138 / 4)
        // = 34 groups.
        _device.Dispatch(_screenTraceSplit, (probeWidth + 3) / 4, (probeHeight + 3) / 4, 1);
        _device.SetComputeTimingLabel(null);

        // Required between the passes: without it the pool pass could read raw before the trace
        // pass has finished writing it.
        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);

        // Restores accumulated as the write target after the trace pass had image 0 pointing at
        // raw.
        _device.BindImage(0, accumulated, ImageAccess.Write, 0);
        // The fresh estimate is read through texture slot 12 by the pool pass.
        _device.SetTexture(12, raw);
        // Set only on the pool shader, after the shared uniform loop, and always to 1 in this
        // method.
        _device.SetComputeUniform(_screenGatherTemporal, "uGatherPass", 1);
        _device.SetComputeTimingLabel("cards.screen.pool");
        // The pool pass dispatches over the same probe grid in 8x8 blocks: 30 by 17 groups for the
        // 240 by 135 example.
        _device.Dispatch(_screenGatherTemporal, (probeWidth + 7) / 8, (probeHeight + 7) / 8, 1);
        _device.SetComputeTimingLabel(null);

        // Makes accumulated and positions visible to the resolve or filter that reads them next.
        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);
    }

    /// <summary>
    /// Resolves the screen-probe image back to pixel resolution and blends it with the reprojected history,
    /// so the lighting pass and the next frame's history read smoothed indirect light.
    /// </summary>
    internal void ResolveScreenTemporal(
        TextureHandle probe,
        TextureHandle sceneDepth,
        TextureHandle sceneNormal,
        DepthUnprojection unproject,
        Matrix3f viewToWorld,
        Vector3f cameraToCache,
        Matrix3f prevWorldToView,
        Vector3f prevCameraToCache,
        TextureHandle accum,
        TextureHandle accumPosition,
        TextureHandle history,
        TextureHandle historyPosition,
        int screenWidth,
        int screenHeight,
        bool hasHistory,
        int maxFrames,
        TextureHandle probePosition,
        Matrix3f probeWorldToView,
        Vector3f probeCameraToCache,
        int probeStep,
        TextureHandle sceneVelocity = default,
        DepthUnprojection? previousUnproject = null,
        int probeFrame = 0)
    {
        // Only the screen size is checked; this pass reads textures alone and needs no distance
        // field or lookup.
        if (screenWidth <= 0 || screenHeight <= 0)
        {
            return;
        }

        if (!_screenResolve.IsValid)
        {
            // Uses the default variant, so ray mode does not affect it and DropTracingShaders
            // leaves it in place.
            _screenResolve = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreenResolve, ShaderVariant.Default, "cards.screen.resolve");
        }

        // The resolve writes both the blended colour and its position, which later frames can pass
        // back in as history and historyPosition.
        _device.BindImage(0, accum, ImageAccess.Write, 0);
        _device.BindImage(1, accumPosition, ImageAccess.Write, 0);
        _device.SetTexture(1, probe);
        _device.SetTexture(2, sceneDepth);
        _device.SetTexture(3, sceneNormal);
        _device.SetTexture(4, history);
        _device.SetTexture(5, historyPosition);
        _device.SetTexture(6, probePosition);
        // As in the temporal gather, normals fill the velocity slot when none is given and
        // uHasVelocity tells the two cases apart.
        _device.SetTexture(7, sceneVelocity.IsValid ? sceneVelocity : sceneNormal);
        // These sampler uniforms name the texture units set just above (1 to 7); changing a
        // SetTexture slot means changing its uniform to match.
        _device.SetComputeUniform(_screenResolve, "uProbe", 1);
        _device.SetComputeUniform(_screenResolve, "uSceneDepth", 2);
        _device.SetComputeUniform(_screenResolve, "uSceneNormal", 3);
        _device.SetComputeUniform(_screenResolve, "uHistory", 4);
        _device.SetComputeUniform(_screenResolve, "uHistoryPosition", 5);
        _device.SetComputeUniform(_screenResolve, "uProbePosition", 6);
        _device.SetComputeUniform(_screenResolve, "uVelocity", 7);
        _device.SetComputeUniform(_screenResolve, "uHasVelocity", sceneVelocity.IsValid ? 1 : 0);
        _device.SetComputeUniform(_screenResolve, "uProbeWorldToView0", probeWorldToView.Column1);
        _device.SetComputeUniform(_screenResolve, "uProbeWorldToView1", probeWorldToView.Column2);
        _device.SetComputeUniform(_screenResolve, "uProbeWorldToView2", probeWorldToView.Column3);
        _device.SetComputeUniform(_screenResolve, "uProbeCameraToCache", probeCameraToCache);
        // A probe step below 1 is sent as 1, matching the clamp used when the probe image was
        // gathered.
        _device.SetComputeUniform(_screenResolve, "uProbeStep", Math.Max(probeStep, 1));
        // Defaults to 0 when the caller passes no probe frame.
        _device.SetComputeUniform(_screenResolve, "uProbeFrame", probeFrame);
        _device.SetComputeUniform(_screenResolve, "uUnproject", unproject.XScale, unproject.YScale, unproject.Near, unproject.Far);
        // Falls back to the current projection when no previous one is supplied.
        var prevUnproject = previousUnproject ?? unproject;
        _device.SetComputeUniform(_screenResolve, "uPrevUnproject", prevUnproject.XScale, prevUnproject.YScale, prevUnproject.Near, prevUnproject.Far);
        _device.SetComputeUniform(_screenResolve, "uViewToWorld0", viewToWorld.Column1);
        _device.SetComputeUniform(_screenResolve, "uViewToWorld1", viewToWorld.Column2);
        _device.SetComputeUniform(_screenResolve, "uViewToWorld2", viewToWorld.Column3);
        _device.SetComputeUniform(_screenResolve, "uCameraToCache", cameraToCache);
        _device.SetComputeUniform(_screenResolve, "uPrevWorldToView0", prevWorldToView.Column1);
        _device.SetComputeUniform(_screenResolve, "uPrevWorldToView1", prevWorldToView.Column2);
        _device.SetComputeUniform(_screenResolve, "uPrevWorldToView2", prevWorldToView.Column3);
        _device.SetComputeUniform(_screenResolve, "uPrevCameraToCache", prevCameraToCache);
        _device.SetComputeUniform(_screenResolve, "uScreenWidth", screenWidth);
        _device.SetComputeUniform(_screenResolve, "uScreenHeight", screenHeight);
        _device.SetComputeUniform(_screenResolve, "uHasHistory", hasHistory ? 1 : 0);
        // At least one frame is always allowed, so zero or negative limits become 1.
        _device.SetComputeUniform(_screenResolve, "uMaxFrames", Math.Max(maxFrames, 1));
        // Dispatches over full screen pixels rather than the probe grid: 1920 by 1080 gives 240 by
        // 135 groups.
        _device.Dispatch(_screenResolve, (screenWidth + 7) / 8, (screenHeight + 7) / 8, 1);
        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);
    }

    /// <summary>
    /// Spatially filters a probe-grid image into filtered, reading the accumulated estimate with
    /// its positions and normals over a neighbourhood of the given radius.
    /// </summary>
    internal void FilterScreen(
        TextureHandle accumulated,
        TextureHandle positions,
        TextureHandle normals,
        TextureHandle filtered,
        int gridWidth,
        int gridHeight,
        int radius)
    {
        // A zero radius or empty grid skips the pass entirely, so filtered is left as it was
        // rather than receiving a copy of accumulated.
        if (gridWidth <= 0 || gridHeight <= 0 || radius <= 0)
        {
            return;
        }

        if (!_screenGatherFilter.IsValid)
        {
            // Default variant, independent of ray mode, so DropTracingShaders keeps it.
            _screenGatherFilter = _device.CreateComputeShader(ShaderModuleId.SurfaceCacheScreenFilter, ShaderVariant.Default, "cards.screen.filter");
        }

        _device.BindImage(0, filtered, ImageAccess.Write, 0);
        _device.SetTexture(1, accumulated);
        _device.SetTexture(2, positions);
        _device.SetTexture(3, normals);
        // Sampler uniforms point at texture units 1 to 3, matching the SetTexture calls just
        // above.
        _device.SetComputeUniform(_screenGatherFilter, "uAccum", 1);
        _device.SetComputeUniform(_screenGatherFilter, "uPosition", 2);
        _device.SetComputeUniform(_screenGatherFilter, "uSceneNormal", 3);
        _device.SetComputeUniform(_screenGatherFilter, "uWidth", gridWidth);
        _device.SetComputeUniform(_screenGatherFilter, "uHeight", gridHeight);
        _device.SetComputeUniform(_screenGatherFilter, "uRadius", radius);
        // Dispatches over the probe grid dimensions passed in, not the screen: a 240 by 135 grid
        // gives 30 by 17 groups.
        _device.Dispatch(_screenGatherFilter, (gridWidth + 7) / 8, (gridHeight + 7) / 8, 1);
        _device.MemoryBarrier(MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.Image);
    }

    /// <summary>
    /// Destroys the four shaders whose variant or availability depends on ray mode and resets their
    /// handles to None, so the next gather call rebuilds them for the current mode; the filter and
    /// resolve shaders are kept.
    /// </summary>
    internal void DropTracingShaders()
    {
        if (_screenGather.IsValid)
        {
            _device.DestroyComputeShader(_screenGather);
            _screenGather = ComputeShaderHandle.None;
        }

        if (_screenGatherTemporal.IsValid)
        {
            _device.DestroyComputeShader(_screenGatherTemporal);
            _screenGatherTemporal = ComputeShaderHandle.None;
        }

        if (_screenTraceSplit.IsValid)
        {
            _device.DestroyComputeShader(_screenTraceSplit);
            _screenTraceSplit = ComputeShaderHandle.None;
        }

        if (_pixelGather.IsValid)
        {
            _device.DestroyComputeShader(_pixelGather);
            _pixelGather = ComputeShaderHandle.None;
        }
    }

    /// <summary>
    /// Releases every compute shader this class holds, including the filter and resolve shaders
    /// that DropTracingShaders keeps.
    /// </summary>
    internal void DestroyShaders()
    {
        if (_screenGather.IsValid)
        {
            _device.DestroyComputeShader(_screenGather);
        }

        if (_screenGatherTemporal.IsValid)
        {
            _device.DestroyComputeShader(_screenGatherTemporal);
        }

        if (_screenTraceSplit.IsValid)
        {
            _device.DestroyComputeShader(_screenTraceSplit);
        }

        if (_pixelGather.IsValid)
        {
            _device.DestroyComputeShader(_pixelGather);
        }

        if (_screenGatherFilter.IsValid)
        {
            _device.DestroyComputeShader(_screenGatherFilter);
        }

        if (_screenResolve.IsValid)
        {
            _device.DestroyComputeShader(_screenResolve);
        }
    }
}
