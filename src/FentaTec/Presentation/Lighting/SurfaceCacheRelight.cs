/*
 * Relights a paged surface-cache atlas on the GPU with compute dispatches, either over every tile
 * at once or spread across several frames. Light runs mode 0 into the direct image. Bounce and the
 * Converge methods run mode 3 (direct into final), then mode 1 on a second program (final into
 * indirect), then mode 2 (direct plus indirect into final). Amortized calls pick the tiles whose
 * pages lie near ActiveCentre, upload that list to the active-tile buffer and walk it in slices,
 * with a separate cursor for Light and for Bounce. Converge slices instead interleave tiles
 * through a temporary tile stride, which is reset to 1 after each call, and both programs are
 * created lazily and can be dropped and rebuilt.
 */
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Presentation.Lighting;

/// <summary>
/// tilePages gives each tile's page index and pageSpheres packs four floats (centre x, y, z,
/// radius) per page; both feed only the CPU-side active-tile selection. The shader parameter is
/// reassigned by EnsureLightShader and DropShader, so it acts as mutable state.
/// </summary>
internal sealed class SurfaceCacheRelight(
    IGraphicsDevice device,
    SurfaceCacheBindings bindings,
    SurfaceCacheLocalLights localLights,
    Action ensureTraceMode,
    ComputeShaderHandle shader,
    StorageBufferHandle pages,
    StorageBufferHandle tiles,
    StorageBufferHandle probePositions,
    StorageBufferHandle activeTiles,
    int[] tilePages,
    float[] pageSpheres,
    int probeWidth,
    int probeHeight,
    int tileCount,
    TextureHandle direct,
    TextureHandle indirect,
    TextureHandle final,
    int width,
    int height)
{
    /// <summary>
    /// How far ActiveCentre may drift before the active list is rebuilt; it is also added to the
    /// selection radius, so tiles just outside ActiveRadius stay covered until that rebuild.
    /// </summary>
    private const float ActiveRebuildMargin = 4f;
    internal const int MinSliceGroups = 1024;
    /// <summary>
    /// Separate cursors let Light and Bounce each cycle through frames 0 to spread-1 on their own
    /// calls.
    /// </summary>
    private int _bounceCursor;
    private int _lightCursor;
    internal int TemporalFrames { get; set; } = 8;
    /// <summary>
    /// Number of calls an amortized pass takes to cover its population once; values below 1 are
    /// treated as 1.
    /// </summary>
    internal int BounceFrameSpread { get; set; } = 12;
    /// <summary>
    /// Applied only when an active list exists; raising the slice can finish the cycle early,
    /// leaving later frames with no work.
    /// </summary>
    internal int MinSliceTiles { get; set; } = MinSliceGroups;
    private readonly int[] _tilePages = tilePages;
    private readonly float[] _pageSpheres = pageSpheres;
    private readonly StorageBufferHandle _activeTiles = activeTiles;
    /// <summary>
    /// Sized for the case where every tile is active.
    /// </summary>
    private readonly int[] _activeScratch = new int[tileCount];
    private readonly bool[] _pageActive = new bool[pageSpheres.Length / 4];
    private bool _activeBuilt;
    private Vector3f _activeBuiltCentre;
    private float _activeBuiltRadius;
    private ComputeShaderHandle _bounceShader;
    /// <summary>
    /// -1 means no active list, so dispatches cover the full tile range; 0 means a list was built
    /// but no tile is near.
    /// </summary>
    private int _activeCount = -1;
    /// <summary>
    /// Gap between consecutive tiles one dispatch handles; the three Converge methods raise it and
    /// reset it to 1 before returning.
    /// </summary>
    private int _tileStride = 1;
    internal Vector3f ActiveCentre { get; set; }
    internal float ActiveRadius { get; set; }
    /// <summary>
    /// Only chooses the timing label in ConvergeLightSlice and ConvergeBounceSlice.
    /// </summary>
    internal bool Converging { get; set; }

    internal void Light(
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        GlobalDistanceField shadows,
        int probe,
        float? localScale,
        bool amortize)
    {
        // Without amortization the whole atlas is lit, with no active list and no radius culling.
        int offset = 0, count = tileCount;
        var active = false;
        if (amortize) {
            EnsureActiveTiles();
            active = _activeCount >= 0;
            var population = active ? _activeCount : tileCount;
            var spread = Math.Max(1, BounceFrameSpread);
            // Worked: population 5000, spread 12 gives slice 417, raised to 1024 by MinSliceTiles;
            // frames 0 to 3 do 1024 tiles each, frame 4 does 904 from offset 4096, and frames 5 to
            // 11 return early.
            var slice = Math.Max(1, (population + spread - 1) / spread);
            if (active) slice = Math.Max(slice, Math.Max(1, MinSliceTiles));
            var frame = _lightCursor % spread;
            // The cursor advances before the early return, so empty frames still count toward the
            // cycle.
            _lightCursor = (frame + 1) % spread;
            offset = frame * slice;
            if (offset >= population) return;
            count = Math.Min(slice, population - offset);
        }
        device.SetComputeTimingLabel("cards.near.relight");
        LightTiles(sunDirection, sunColour, skyColour, shadows, probe, localScale, offset, count, active, amortize);
        device.SetComputeTimingLabel(null);
    }

    internal void ConvergeLightSlice(
        Vector3f sunDirection,
        Vector3f sunColour,
        Vector3f skyColour,
        GlobalDistanceField shadows,
        int slice,
        int sliceCount,
        float? localScale)
    {
        // Interleaved slicing: this call handles tiles offset, offset+sliceCount,
        // offset+2*sliceCount and so on.
        if (!SliceRange(slice, sliceCount, out var offset, out var count)) return;
        _tileStride = Math.Max(1, sliceCount);
        device.SetComputeTimingLabel(Converging ? "cards.converge.relight" : "cards.far.relight");
        LightTiles(sunDirection, sunColour, skyColour, shadows, 0, localScale, offset, count, false, false);
        device.SetComputeTimingLabel(null);
        _tileStride = 1;
    }

    internal void ConvergeSeedSlice(GlobalDistanceField shadows, float boost, int slice, int sliceCount)
    {
        if (shadows == null || bindings.Lookup == null ||
            !SliceRange(slice, sliceCount, out var offset, out var count)) return;
        // Zeroing ActiveRadius turns off radius culling for this dispatch; the finally restores it
        // and the stride even if Dispatch throws.
        var radius = ActiveRadius;
        ActiveRadius = 0;
        _tileStride = Math.Max(1, sliceCount);
        try { Dispatch(3, direct, final, shadows, boost, 0, offset, count); }
        finally { _tileStride = 1; ActiveRadius = radius; }
    }

    internal void ConvergeBounceSlice(GlobalDistanceField shadows, float boost, int pass, int slice, int sliceCount)
    {
        if (shadows == null || bindings.Lookup == null ||
            !SliceRange(slice, sliceCount, out var offset, out var count)) return;
        var radius = ActiveRadius;
        ActiveRadius = 0;
        _tileStride = Math.Max(1, sliceCount);
        try {
            device.SetComputeTimingLabel(Converging ? "cards.converge.bounce" : "cards.far.bounce");
            // A negative pass is clamped to 0 and sent as the temporal index.
            Dispatch(1, final, indirect, shadows, boost, Math.Max(pass, 0), offset, count);
            Dispatch(2, direct, final, shadows, boost, 0, offset, count);
        } finally {
            device.SetComputeTimingLabel(null);
            _tileStride = 1;
            ActiveRadius = radius;
        }
    }

    /// <summary>
    /// Example: tileCount 10, sliceCount 4, slice 1 gives offset 1 and count (10-1+3)/4 = 3, so
    /// tiles 1, 5 and 9. Out-of-range slices are clamped; with 2 tiles, slice 3 gives offset 3 and
    /// count 0, so the caller skips the work.
    /// </summary>
    private bool SliceRange(int slice, int sliceCount, out int offset, out int count)
    {
        var sliceCountClamped = Math.Max(1, sliceCount);
        offset = Math.Clamp(slice, 0, sliceCountClamped - 1);
        count = offset < tileCount
            ? (tileCount - offset + sliceCountClamped - 1) / sliceCountClamped
            : 0;
        return count > 0;
    }

    private void LightTiles(Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour, GlobalDistanceField shadows,
        int probe, float? localScale, int lightOffset, int lightTiles, bool useActiveList, bool cull)
    {
        // The sun values are recorded on the shared bindings on every lighting pass.
        bindings.LastSunDirection = sunDirection;
        bindings.LastSunColour = sunColour;
        EnsureLightShader();
        device.BindStorageBuffer(0, pages);
        device.BindStorageBuffer(1, tiles);
        device.BindStorageBuffer(2, localLights.Buffer);
        localLights.BindLampMaps();
        device.BindImage(0, direct, ImageAccess.Write, 0);
        device.SetTexture(1, device.CardAlbedo);
        device.SetTexture(2, device.CardNormal);
        device.SetTexture(3, device.CardMaterial);
        device.SetTexture(4, device.CardDepth);
        device.SetComputeUniform(shader, "uTileCount", tileCount);
        device.SetComputeUniform(shader, "uUseActiveList", useActiveList ? 1 : 0);
        device.SetComputeUniform(shader, "uActiveCount", useActiveList ? _activeCount : 0);
        device.BindStorageBuffer(6, _activeTiles);
        device.SetComputeUniform(shader, "uActiveCentre", ActiveCentre);
        // Radius culling applies only when cull is set (amortized Light); a radius of 0 turns it
        // off.
        device.SetComputeUniform(shader, "uActiveRadius", cull ? MathF.Max(ActiveRadius, 0) : 0);
        device.SetComputeUniform(shader, "uSunDirection", sunDirection);
        device.SetComputeUniform(shader, "uSunColour", sunColour);
        device.SetComputeUniform(shader, "uSkyColour", skyColour);
        bindings.WriteSkyHarmonics(shader);
        device.SetComputeUniform(shader, "uProbe", probe);
        device.SetComputeUniform(shader, "uMode", 0);
        device.SetComputeUniform(shader, "uAtlasSize", new Vector3f(width, height, 0));
        device.SetComputeUniform(shader, "uLightCount", localLights.Count);
        device.SetComputeUniform(shader, "uLocalScale", localScale ?? SurfaceCacheLighting.DeferredLampScale);
        // Without a lookup, slots 3 and 4 receive pages and tiles so they are still bound, and
        // uLookupBuckets is 0.
        device.BindStorageBuffer(3, bindings.Lookup?.Cells ?? pages);
        device.BindStorageBuffer(4, bindings.Lookup?.Pages ?? tiles);
        device.BindStorageBuffer(5, probePositions);
        device.SetComputeUniform(shader, "uLookupBuckets", bindings.Lookup == null ? 0 : SurfaceCacheLookup.Buckets);
        if (bindings.Lookup is { } lookup) {
            device.SetComputeUniform(shader, "uLookupMin", lookup.Minimum);
            device.SetComputeUniform(shader, "uLookupCell", SurfaceCacheLookup.CellMetres);
        }
        bindings.BindShadows(shader, shadows);
        DispatchTiles(lightOffset, lightTiles);
        // Makes the image and buffer writes of this dispatch visible to the passes that follow.
        device.MemoryBarrier(MemoryBarrierScope.Image | MemoryBarrierScope.StorageBuffer);
    }

    private void DispatchTiles(int offset, int count) => DispatchTiles(shader, offset, count);

    private void DispatchTiles(ComputeShaderHandle program, int offset, int count)
    {
        // Per-dispatch group limit, floored at 1.
        var maxGroups = Math.Max(device.Capabilities.MaxComputeGroupsX, 1);
        var stride = Math.Max(1, _tileStride);
        device.SetComputeUniform(program, "uTileStride", stride);
        // One group per tile, split into chunks. Example: maxGroups 65535, count 100000, stride 1
        // gives 65535 groups at offset, then 34465 at offset+65535; with stride 4 the second chunk
        // starts at offset+262140.
        for (var base_ = 0; base_ < count; base_ += maxGroups) {
            device.SetComputeUniform(program, "uTileOffset", offset + base_ * stride);
            device.Dispatch(program, Math.Min(maxGroups, count - base_), 1, 1);
        }
    }

    internal void Bounce(GlobalDistanceField shadows, float boost, int iterations, int temporalIndex)
    {
        if (shadows == null || bindings.Lookup == null) return;
        // Non-temporal path: the full-atlas chain, with at least one gather-and-combine iteration.
        if (temporalIndex <= 0) {
            Dispatch(3, direct, final, shadows, boost);
            for (var iteration = 0; iteration < Math.Max(iterations, 1); iteration++) {
                Dispatch(1, final, indirect, shadows, boost);
                Dispatch(2, direct, final, shadows, boost);
            }
            return;
        }

        // The amortized path uses the same slicing as Light but with its own cursor.
        EnsureActiveTiles();
        var active = _activeCount >= 0;
        var population = active ? _activeCount : tileCount;
        var spread = Math.Max(1, BounceFrameSpread);
        var slice = Math.Max(1, (population + spread - 1) / spread);
        if (active) slice = Math.Max(slice, Math.Max(1, MinSliceTiles));
        var frame = _bounceCursor % spread;
        _bounceCursor = (frame + 1) % spread;
        // Shifts the slice by half the spread: with spread 12, frame 0 works on slice 6, so when
        // both cursors are aligned Bounce works on a different part of the population than Light
        // in that frame.
        var offset = ((frame + spread / 2) % spread) * slice;
        if (offset >= population) return;
        var count = Math.Min(slice, population - offset);
        device.SetComputeTimingLabel("cards.near.bounce");
        // Only the gather pass receives spread as its jitter stride.
        Dispatch(1, final, indirect, shadows, boost, temporalIndex, offset, count, active, spread);
        Dispatch(2, direct, final, shadows, boost, 0, offset, count, active);
        device.SetComputeTimingLabel(null);
    }

    private void Dispatch(
        int mode,
        TextureHandle previous,
        TextureHandle target,
        GlobalDistanceField shadows,
        float boost,
        int temporalIndex = 0,
        int tileOffset = 0,
        int dispatchTiles = -1,
        bool useActiveList = false,
        int jitterStride = 1)
    {
        EnsureLightShader();
        // Mode 1 runs on the bounce program; every other mode uses the light program.
        var program = mode == 1 ? _bounceShader : shader;
        device.BindStorageBuffer(0, pages);
        device.BindStorageBuffer(1, tiles);
        device.BindStorageBuffer(2, localLights.Buffer);
        localLights.BindLampMaps();
        device.BindStorageBuffer(3, bindings.Lookup?.Cells ?? pages);
        device.BindStorageBuffer(4, bindings.Lookup?.Pages ?? tiles);
        device.BindStorageBuffer(5, probePositions);
        device.BindImage(0, target, ImageAccess.ReadWrite, 0);
        device.SetTexture(1, device.CardAlbedo);
        device.SetTexture(2, device.CardNormal);
        device.SetTexture(3, device.CardMaterial);
        device.SetTexture(4, device.CardDepth);
        device.SetTexture(6, previous);
        // indirect is always sampled at unit 7, so mode 2 can read what mode 1 just gathered.
        device.SetTexture(7, indirect);
        device.SetComputeUniform(program, "uProbeWidth", probeWidth);
        device.SetComputeUniform(program, "uProbeHeight", probeHeight);
        device.SetComputeUniform(program, "uTemporalIndex", temporalIndex);
        device.SetComputeUniform(program, "uMaxFrames", TemporalFrames);
        device.SetComputeUniform(program, "uJitterStride", Math.Max(jitterStride, 1));
        device.SetComputeUniform(program, "uTileCount", tileCount);
        device.SetComputeUniform(program, "uUseActiveList", useActiveList ? 1 : 0);
        device.SetComputeUniform(program, "uActiveCount", useActiveList ? _activeCount : 0);
        device.BindStorageBuffer(6, _activeTiles);
        device.SetComputeUniform(program, "uActiveCentre", ActiveCentre);
        // Culling applies only to explicit tile ranges; full-atlas dispatches (dispatchTiles -1)
        // send 0.
        device.SetComputeUniform(program, "uActiveRadius", dispatchTiles >= 0 ? MathF.Max(ActiveRadius, 0) : 0);
        device.SetComputeUniform(program, "uMode", mode);
        device.SetComputeUniform(program, "uBoost", boost);
        device.SetComputeUniform(program, "uProbe", 0);
        device.SetComputeUniform(program, "uAtlasSize", new Vector3f(width, height, 0));
        device.SetComputeUniform(program, "uLightCount", 0);
        device.SetComputeUniform(program, "uLookupBuckets", bindings.Lookup == null ? 0 : SurfaceCacheLookup.Buckets);
        if (bindings.Lookup is { } lookup) {
            device.SetComputeUniform(program, "uLookupMin", lookup.Minimum);
            device.SetComputeUniform(program, "uLookupCell", SurfaceCacheLookup.CellMetres);
        }
        bindings.BindShadows(program, shadows);
        DispatchTiles(program, tileOffset, dispatchTiles < 0 ? tileCount : Math.Max(dispatchTiles, 0));
        // TextureFetch is included because the next pass samples, through SetTexture, the image
        // this pass wrote.
        device.MemoryBarrier(MemoryBarrierScope.Image
            | MemoryBarrierScope.StorageBuffer | MemoryBarrierScope.TextureFetch);
    }

    private void EnsureActiveTiles()
    {
        // With no radius, no tiles or no pages, the active list is turned off and the next valid
        // call rebuilds it.
        if (ActiveRadius <= 0 || tileCount <= 0 || _pageActive.Length == 0) {
            _activeCount = -1;
            _activeBuilt = false;
            return;
        }
        var centre = ActiveCentre;
        // Example: with the radius unchanged, a centre move of (3, 0, 2) gives 13 ≤ 16, so the
        // existing list is kept.
        if (_activeBuilt && _activeBuiltRadius == ActiveRadius) {
            var dx = centre.X - _activeBuiltCentre.X;
            var dy = centre.Y - _activeBuiltCentre.Y;
            var dz = centre.Z - _activeBuiltCentre.Z;
            if (dx * dx + dy * dy + dz * dz <= ActiveRebuildMargin * ActiveRebuildMargin) return;
        }
        var radius = ActiveRadius + ActiveRebuildMargin;
        // A page is active when its bounding sphere overlaps the sphere of radius ActiveRadius +
        // margin around the centre.
        for (var page = 0; page < _pageActive.Length; page++) {
            var offset = page * 4;
            var dx = _pageSpheres[offset] - centre.X;
            var dy = _pageSpheres[offset + 1] - centre.Y;
            var dz = _pageSpheres[offset + 2] - centre.Z;
            var maximum = radius + _pageSpheres[offset + 3];
            _pageActive[page] = dx * dx + dy * dy + dz * dz <= maximum * maximum;
        }
        var count = 0;
        // Active tiles are listed in ascending tile order.
        for (var tile = 0; tile < tileCount; tile++)
            if (_pageActive[_tilePages[tile]]) _activeScratch[count++] = tile;
        // An empty list leaves the buffer as it was; a count of 0 makes amortized passes return
        // without dispatching, since offset 0 ≥ population 0.
        if (count > 0)
            device.UpdateStorageBuffer(_activeTiles, _activeScratch.AsSpan(0, count));
        _activeCount = count;
        _activeBuilt = true;
        _activeBuiltCentre = centre;
        _activeBuiltRadius = ActiveRadius;
    }

    private void EnsureLightShader()
    {
        ensureTraceMode();
        // bindings.TracesRays chooses the variant only at creation, so a later change takes effect
        // only after DropShader.
        if (!shader.IsValid) shader = device.CreateComputeShader(ShaderModuleId.SurfaceCacheLightGlsl, new ShaderVariant(bindings.TracesRays
            ? "rayquery" : "software"), "cards.light");
        if (!_bounceShader.IsValid) _bounceShader = device.CreateComputeShader(ShaderModuleId.SurfaceCacheLightGlsl, new ShaderVariant(bindings.TracesRays ? "rayquery-split" : "software-split"), "cards.bounce");
    }

    internal void DropShader()
    {
        // Clearing the handles lets the next EnsureLightShader call create both programs again.
        if (shader.IsValid) { device.DestroyComputeShader(shader); shader = ComputeShaderHandle.None; }
        if (_bounceShader.IsValid) { device.DestroyComputeShader(_bounceShader); _bounceShader = ComputeShaderHandle.None; }
    }

    /// <summary>
    /// Destroys only the light program and leaves its handle and the bounce program unchanged.
    /// </summary>
    internal void DestroyShader() => device.DestroyComputeShader(shader);
}
