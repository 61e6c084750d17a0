/*
 * Keeps a grid of irradiance probes in four half-float volume textures (red, green, blue and
 * distance) and refines them with a compute shader that reads the card textures and page records.
 * ConfigureRadianceCache must succeed first; until it does, UpdateRadianceCache returns without
 * doing anything. Each update traces one slab of Z slices and advances _cacheSlab, so a full sweep
 * takes several calls. _cacheSweeps counts finished sweeps, which switches the shader from
 * overwriting to blending. ReleaseRadianceCache frees the volumes and resets that progress,
 * DropShader discards only the compute shader so the next update rebuilds it, and Destroy frees
 * both.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Shaders;

namespace FentaTec.Presentation.Lighting;

internal sealed class SurfaceCacheRadianceVolume
{
    private const string LogCategory = "SurfaceCache";

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly SurfaceCacheBindings _bindings;
    private readonly Action _ensureTraceMode;
    /// <summary>
    /// World origin that positions are measured from before they are narrowed to floats for the
    /// shader.
    /// </summary>
    private readonly Vector3d _origin;
    /// <summary>
    /// Page records, bound at storage slot 0 for the update shader.
    /// </summary>
    private readonly StorageBufferHandle _pages;
    private readonly TextureHandle _final;
    /// <summary>
    /// The atlas dimensions are sent to the shader as uAtlasSize.
    /// </summary>
    private readonly int _width;
    private readonly int _height;

    /// <summary>
    /// Created on the first update rather than in the constructor; DropShader resets it so the next
    /// update recreates it.
    /// </summary>
    private ComputeShaderHandle _cacheUpdate;
    private TextureHandle _cacheRed;
    private TextureHandle _cacheGreen;
    private TextureHandle _cacheBlue;
    private TextureHandle _cacheDistance;
    private int _cacheCountX;
    private int _cacheCountY;
    private int _cacheCountZ;
    private float _cacheSpacing;
    /// <summary>
    /// The cache origin minus _origin, as sent to the shader. _cacheOriginWorld keeps the double
    /// value that is used to detect an unchanged placement.
    /// </summary>
    private Vector3f _cacheOriginRelative;
    private Vector3d _cacheOriginWorld;
    /// <summary>
    /// First Z slice of the next slab to trace; returns to 0 when a sweep completes.
    /// </summary>
    private int _cacheSlab;
    /// <summary>
    /// Number of completed full sweeps; while it is zero, slabs are written at full weight.
    /// </summary>
    private int _cacheSweeps;
    private bool _cacheConfigured;

    /// <summary>
    /// Target number of slabs per sweep. With countZ 10, slabs are 3 slices deep: 0-3, 3-6, 6-9 and
    /// 9-10.
    /// </summary>
    private const int CacheFrameSpread = 4;

    /// <summary>
    /// Rays per probe per update, passed as uRayCount.
    /// </summary>
    private const int CacheRays = 48;

    internal SurfaceCacheRadianceVolume(
        IGraphicsDevice device,
        IFentaTecLogger logger,
        SurfaceCacheBindings bindings,
        Action ensureTraceMode,
        Vector3d origin,
        StorageBufferHandle pages,
        TextureHandle final,
        int width,
        int height)
    {
        _device = device;
        _logger = logger;
        _bindings = bindings;
        _ensureTraceMode = ensureTraceMode;
        _origin = origin;
        _pages = pages;
        _final = final;
        _width = width;
        _height = height;
    }

    /// <summary>
    /// The texture handles read as default while no volume exists, so check RadianceCacheReady
    /// before using any of these.
    /// </summary>
    internal bool RadianceCacheReady => _cacheConfigured;
    internal TextureHandle RadianceCacheRed => _cacheRed;
    internal TextureHandle RadianceCacheGreen => _cacheGreen;
    internal TextureHandle RadianceCacheBlue => _cacheBlue;
    internal TextureHandle RadianceCacheDistance => _cacheDistance;
    internal Vector3d RadianceCacheOrigin => _cacheOriginWorld;
    internal float RadianceCacheSpacing => _cacheSpacing;
    internal int RadianceCacheCountX => _cacheCountX;
    internal int RadianceCacheCountY => _cacheCountY;
    internal int RadianceCacheCountZ => _cacheCountZ;

    /// <summary>
    /// Refines the irradiance field by tracing one slab of probe slices, so that a full
    /// sweep of the volume is spread over several frames.
    /// </summary>
    /// <param name="skyColour">Sky colour passed to the update shader.</param>
    /// <param name="maxFrames">Frames over which sweeps after the first are averaged.</param>
    /// <param name="scale">Intensity of the deposited radiance; negative values clamp to zero.</param>
    /// <param name="skyReject">
    /// Sky-exclusion threshold, clamped to [0, 1], forwarded to the update shader's uSkyReject gate.
    /// </param>
    internal void UpdateRadianceCache(
        GlobalDistanceField shadows,
        Vector3f skyColour,
        int maxFrames,
        float scale,
        float skyReject)
    {
        // Without a volume, a shadow distance field and the lookup buffers, there is nothing to
        // trace into.
        if (!_cacheConfigured || shadows == null || _bindings.Lookup == null)
        {
            return;
        }

        _ensureTraceMode();

        // The variant, ray query or software tracing, is fixed when the shader is built; a change
        // in TracesRays takes effect only after DropShader.
        if (!_cacheUpdate.IsValid)
        {
            _cacheUpdate = _device.CreateComputeShader(
                ShaderModuleId.CacheGiUpdate,
                new ShaderVariant(_bindings.TracesRays ? "rayquery" : "software"),
                "cache.gi.update");
        }

        // Slices per slab is the ceiling of countZ / CacheFrameSpread, at least 1; the last slab
        // is cut short at countZ.
        int slices = Math.Max(1, (_cacheCountZ + CacheFrameSpread - 1) / CacheFrameSpread);
        int begin = _cacheSlab;
        int end = Math.Min(begin + slices, _cacheCountZ);

        // The first sweep writes at full weight; later sweeps blend in at 1/maxFrames.
        float alpha = _cacheSweeps == 0 ? 1f : 1f / Math.Max(maxFrames, 1);

        // These slots feed the CacheGiUpdate shader: page records, the lookup cells and pages, the
        // four volumes as read-write images, then the card albedo, card depth and _final textures.
        _device.BindStorageBuffer(0, _pages);
        _device.BindStorageBuffer(3, _bindings.Lookup.Cells);
        _device.BindStorageBuffer(4, _bindings.Lookup.Pages);
        _device.BindImage(0, _cacheRed, ImageAccess.ReadWrite);
        _device.BindImage(1, _cacheGreen, ImageAccess.ReadWrite);
        _device.BindImage(2, _cacheBlue, ImageAccess.ReadWrite);
        _device.BindImage(3, _cacheDistance, ImageAccess.ReadWrite);
        _device.SetTexture(1, _device.CardAlbedo);
        _device.SetTexture(4, _device.CardDepth);
        _device.SetTexture(6, _final);
        _device.SetComputeUniform(_cacheUpdate, "uSkyColour", ref skyColour);
        _device.SetComputeUniform(_cacheUpdate, "uBounceScale", SurfaceCacheCVars.GiBounce.Value);
        _bindings.WriteSkyHarmonics(_cacheUpdate);

        var atlasSize = new Vector3f(_width, _height, 0f);
        _device.SetComputeUniform(_cacheUpdate, "uAtlasSize", ref atlasSize);
        _device.SetComputeUniform(_cacheUpdate, "uLookupBuckets", SurfaceCacheLookup.Buckets);
        Vector3f lookupMinimum = _bindings.Lookup.Minimum;
        _device.SetComputeUniform(_cacheUpdate, "uLookupMin", ref lookupMinimum);
        _device.SetComputeUniform(_cacheUpdate, "uLookupCell", SurfaceCacheLookup.CellMetres);

        _device.SetComputeUniform(_cacheUpdate, "uCacheOrigin", ref _cacheOriginRelative);
        _device.SetComputeUniform(_cacheUpdate, "uCacheSpacing", _cacheSpacing);
        var cacheCount = new Vector3f(
            _cacheCountX,
            _cacheCountY,
            _cacheCountZ);
        _device.SetComputeUniform(_cacheUpdate, "uCacheCount", ref cacheCount);
        _device.SetComputeUniform(_cacheUpdate, "uSlabBegin", begin);
        _device.SetComputeUniform(_cacheUpdate, "uSlabEnd", end);
        // A maxFrames of zero or less is treated as 1, so every sweep overwrites; maxFrames 8
        // gives alpha 0.125.
        _device.SetComputeUniform(_cacheUpdate, "uAlpha", alpha);
        _device.SetComputeUniform(_cacheUpdate, "uRayCount", CacheRays);
        _device.SetComputeUniform(_cacheUpdate, "uSweep", _cacheSweeps);

        _device.SetComputeUniform(_cacheUpdate, "uCacheScale", MathF.Max(scale, 0f));
        _device.SetComputeUniform(_cacheUpdate, "uSkyReject", Math.Clamp(skyReject, 0f, 1f));

        _bindings.BindShadows(_cacheUpdate, shadows);
        // Group counts round up to whole groups of four probes, so 30 probes across gives 8
        // groups; the Z count covers only the current slab.
        _device.Dispatch(
            _cacheUpdate,
            (_cacheCountX + 3) / 4,
            (_cacheCountY + 3) / 4,
            (end - begin + 3) / 4);
        // Makes this slab's image writes visible to later texture fetches and image access,
        // including the next slab's update.
        _device.MemoryBarrier(MemoryBarrierScope.TextureFetch | MemoryBarrierScope.Image);

        // When end reaches countZ, the sweep is finished: tracing restarts at slice 0 and the
        // sweep is counted, with the count capped so the int cannot overflow.
        if (end >= _cacheCountZ)
        {
            _cacheSlab = 0;
            _cacheSweeps = Math.Min(_cacheSweeps + 1, 1_000_000);
        }
        else
        {
            _cacheSlab = end;
        }
    }

    /// <summary>
    /// Places the probe volume: <paramref name="countX"/> by <paramref name="countY"/> by
    /// <paramref name="countZ"/> probes <paramref name="spacing"/> metres apart from
    /// <paramref name="worldOrigin"/>. A placement that has not changed keeps what the sweeps have
    /// gathered; a new one releases the old volume and starts afresh.
    /// </summary>
    internal void ConfigureRadianceCache(Vector3d worldOrigin, float spacing, int countX, int countY, int countZ)
    {
        // Counts are clamped to at least 1 and spacing to at least 0.01 before the comparison, so
        // a request that clamps to the current placement keeps the volume; spacing and origin must
        // match exactly.
        int x = Math.Max(countX, 1), y = Math.Max(countY, 1), z = Math.Max(countZ, 1);
        float step = MathF.Max(spacing, 0.01f);
        if (_cacheConfigured && x == _cacheCountX && y == _cacheCountY && z == _cacheCountZ
            && step == _cacheSpacing && worldOrigin == _cacheOriginWorld)
        {
            return;
        }

        // Releasing first also resets slab and sweep progress, so a new volume's first sweep
        // writes at full weight.
        ReleaseRadianceCache();
        try
        {
            // Half floats, as the card light they gather goes well past 1.0.
            _cacheRed = _device.CreateVolumeTexture(x, y, z, VolumeFormat.Rgba16F, "cache.gi.red");
            _cacheGreen = _device.CreateVolumeTexture(x, y, z, VolumeFormat.Rgba16F, "cache.gi.green");
            _cacheBlue = _device.CreateVolumeTexture(x, y, z, VolumeFormat.Rgba16F, "cache.gi.blue");
            _cacheDistance = _device.CreateVolumeTexture(x, y, z, VolumeFormat.Rgba16F, "cache.gi.distance");
        }
        catch (GraphicsDeviceException exception)
        {
            _logger.Error(LogCategory, $"The radiance cache could not be created: {exception.Message}");
            // Frees whichever volumes were created before the failure and leaves the cache
            // unconfigured.
            ReleaseRadianceCache();
            return;
        }

        // The placement is recorded only after all four volumes exist; the relative origin is
        // subtracted in double before it is narrowed to float.
        _cacheCountX = x;
        _cacheCountY = y;
        _cacheCountZ = z;
        _cacheSpacing = step;
        _cacheOriginWorld = worldOrigin;
        // The shaders measure from the cache's own origin, in floats.
        _cacheOriginRelative = new Vector3f(
            (float)(worldOrigin.X - _origin.X), (float)(worldOrigin.Y - _origin.Y), (float)(worldOrigin.Z - _origin.Z));
        _cacheConfigured = true;
        _logger.Information(LogCategory, $"Radiance cache: {x}x{y}x{z} probes, {step:0.##} m apart.");
    }

    /// <summary>
    /// Destroys only valid handles and then resets them to default, so a repeat call destroys
    /// nothing. The count, spacing and origin fields keep their old values.
    /// </summary>
    internal void ReleaseRadianceCache()
    {
        if (_cacheRed.IsValid)
        {
            _device.DestroyTexture(_cacheRed);
        }

        if (_cacheGreen.IsValid)
        {
            _device.DestroyTexture(_cacheGreen);
        }

        if (_cacheBlue.IsValid)
        {
            _device.DestroyTexture(_cacheBlue);
        }

        if (_cacheDistance.IsValid)
        {
            _device.DestroyTexture(_cacheDistance);
        }

        _cacheRed = default;
        _cacheGreen = default;
        _cacheBlue = default;
        _cacheDistance = default;
        _cacheConfigured = false;
        _cacheSlab = 0;
        _cacheSweeps = 0;
    }

    /// <summary>
    /// Leaves the volumes and the light they have gathered in place; only the shader is rebuilt on
    /// the next update.
    /// </summary>
    internal void DropShader()
    {
        if (_cacheUpdate.IsValid)
        {
            _device.DestroyComputeShader(_cacheUpdate);
            _cacheUpdate = ComputeShaderHandle.None;
        }
    }

    /// <summary>
    /// Frees the compute shader if one was built, then frees the volumes through
    /// ReleaseRadianceCache.
    /// </summary>
    internal void Destroy()
    {
        if (_cacheUpdate.IsValid)
        {
            _device.DestroyComputeShader(_cacheUpdate);
        }

        ReleaseRadianceCache();
    }
}
