using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Lighting;

/// <summary>The direct and indirect light on the cache's page pictures, and the work that puts them there.</summary>
///
/// <remarks>
/// <para>
/// Captured albedo (what the shared cache path reads now) is only
/// colour; what a surface outside is lit by is that colour times what
/// falls on it, which is a Lambert integral over the sky, so where the
/// path earns a lighting cell it adds <em>light</em>, its own
/// contribution summed and attenuated onto what was already there, and
/// the light is held beside the colour with that attenuation. ReSTIR
/// wants exactly this: the direct term is next event estimation, and
/// the indirect term is a path from each texel onward, which at the
/// texel is the variance-reduced radiance cache's own task and so
/// resolves from that cache's settled level, falling to the
/// attenuation-weighted sky wherever there is none (at first the sky
/// term alone, which nothing read before; the cell's cache-colour
/// reading is still the colour times the attenuation until the light
/// is read).
/// </para>
/// <para>
/// The light belongs on the <em>page</em>, not on the geometry: a
/// mover's pictures are re-lighted as part of being re-captured (their
/// lighting cells return to NotReady until then), the re-render measure
/// includes the maintenance the cache does, and the ordering is carried
/// by the render graph's conflict between the lighting wrappers and
/// that maintenance. The wrappers keep to the group's body texels (the
/// one-texel margin around them is captured colour, which geometry
/// reads directly), exactly as the maintenance's own margin filling
/// does. A frame that moved nothing relights nothing.
/// </para>
/// <para>
/// Known refinements: the skylight is a closed-form directional lobe at
/// the page's normal rather than an integral over the hemisphere's
/// visibility, and the trace budget is spent evenly over the pages that
/// miss, where lighting resolution nearest the camera would do better.
/// </para>
/// </remarks>
public sealed class SurfaceCacheLighting : IDisposable
{
    /// <summary>
    /// The probe grid's spacing: one gather per 4x4 block of card
    /// pixels.
    /// </summary>
    private const int ProbeSpacing = 4;

    /// <summary>
    /// The component's log category: which pages fit, at what
    /// resolution, and the walls they land under.
    /// </summary>
    private const string LogCategory = "SurfaceCache";

    private readonly IGraphicsDevice _device;
    private readonly SurfaceCacheBindings _bindings;
    private readonly SurfaceCacheMovers _movers;
    private readonly SurfaceCacheLocalLights _localLights;
    private readonly SurfaceCacheRelight _relight;
    private readonly ScreenProbeGather _screen;
    private readonly SurfaceCacheRadianceVolume _radiance;
    private readonly StorageBufferHandle _pages;
    private readonly StorageBufferHandle _tiles;
    private readonly StorageBufferHandle _probePositions;
    private readonly StorageBufferHandle _activeTiles;
    private readonly Vector3d _origin;
    private bool _disposed;

    /// <summary>
    /// The upper bound on a lamp fixture's candela intensity: the
    /// lamp splatted into the shared volume is radiance per steradian,
    /// so the candela is divided by the lamp's own solid angle.
    /// </summary>
    public const float MaximumLampIntensity = 1.5f;

    /// <summary>
    /// The boost a Light made without one runs with: the value the
    /// card lighting carried before it was switchable, and what the
    /// regression baseline records.
    /// </summary>
    public const float DefaultBoost = 0.8f;

    /// <summary>
    /// Frames a newly moved placement's pages keep tracing: some
    /// frames, because a shadow that turns on by convergence pops,
    /// and with this the picture is already right when it returns.
    /// </summary>
    public int TemporalFrames
    {
        // This forwards to the relight, which owns the value; this class keeps no copy.
        get => _relight.TemporalFrames;
        set => _relight.TemporalFrames = value;
    }

    /// <summary>
    /// How many frames the card bounce is spread over. The bounce is
    /// a movers filter over previous frames' indirect, which cannot
    /// see the frame's own seed; in its own dispatch it spent most of
    /// a frame's card time, and with position-aware denoising the
    /// build is one per frame anyway, so spreading it (staggered, so
    /// the last frame's bounce lands with the last frame's seed) is
    /// the difference between the budget and not. 1 computes it every
    /// frame.
    /// </summary>
    public int BounceFrameSpread
    {
        get => _relight.BounceFrameSpread;
        set => _relight.BounceFrameSpread = value;
    }

    /// <summary>
    /// The surface cache's own half of the interactive promise: the
    /// page tiles whose axis-aligned square overlaps this sphere
    /// converge at full speed, the rest accumulate ten frames while
    /// converging. The host sets it to the player's position and
    /// their shadow light's range, so the ground the avatar can
    /// affect updates as fast as the screen does and the indirect
    /// settles behind it; the far city keeps converging for the ten
    /// frames its cost is spent over. A radius of zero setting keeps
    /// the previous, all-tiles-converge, behaviour.
    /// </summary>
    public Vector3f ActiveCentre
    {
        get => _relight.ActiveCentre;
        set => _relight.ActiveCentre = value;
    }

    /// <summary>The radius of <see cref="ActiveCentre"/>'s active set; zero means every tile converges every frame.</summary>
    public float ActiveRadius
    {
        get => _relight.ActiveRadius;
        set => _relight.ActiveRadius = value;
    }

    /// <summary>
    /// Whether the pages accumulate while the scene is still, rather
    /// than being traced again every frame. The accumulation resets
    /// while anything moves (a light's desired level fading places
    /// previous work the page could not reuse, and the wash would
    /// ghost for as long as it took to settle), so the active set is
    /// re-traced for then: until the scene is still again the active
    /// set's every frame is authored.
    /// </summary>
    public bool Converging
    {
        get => _relight.Converging;
        set => _relight.Converging = value;
    }

    /// <summary>
    /// The smallest slice the host is willing to run when the
    /// convergence is stepped in chunks.
    /// </summary>
    public int MinSliceTiles
    {
        get => _relight.MinSliceTiles;
        set => _relight.MinSliceTiles = value;
    }

    /// <summary>Wraps the device's three page textures and their buffers; see Create.</summary>
    private SurfaceCacheLighting(IGraphicsDevice device, IFentaTecLogger logger,
        TextureHandle direct, TextureHandle indirect, TextureHandle final, ComputeShaderHandle shader,
        StorageBufferHandle pages, StorageBufferHandle tiles, StorageBufferHandle probePositions,
        StorageBufferHandle activeTiles,
        int[] tilePages, float[] pageSpheres,
        int probeWidth, int probeHeight, int tileCount, int width, int height, Vector3d origin,
        float[] pageRecords, MeshCard[] cards, SurfaceCacheInstances instances)
    {
        _device = device;
        _pages = pages;
        _tiles = tiles;
        _probePositions = probePositions;
        _activeTiles = activeTiles;
        _origin = origin;
        DirectLighting = direct;
        IndirectLighting = indirect;
        FinalLighting = final;
        Width = width;
        Height = height;
        // Hardware tracing needs both device ray-query support and the CVar. The bindings record
        // which mode was chosen so EnsureTraceMode can detect a later change.
        _bindings = new SurfaceCacheBindings(device, origin,
            device.Capabilities.SupportsRayQuery && RayTracingCVars.HardwareRayTracing.Value);
        // The movers get the same page buffer and origin as the relight, so patched model matrices
        // land in the records the lighting reads.
        _movers = new SurfaceCacheMovers(device, pages, origin, pageRecords, cards, instances);
        _localLights = new SurfaceCacheLocalLights(device, logger, origin);
        // The relight, screen gather and radiance volume each get EnsureTraceMode as a callback. A
        // CVar change seen by any one of them drops all three components' tracing shaders
        // together.
        _relight = new SurfaceCacheRelight(device, _bindings, _localLights, new Action(EnsureTraceMode), shader, pages, tiles, probePositions, activeTiles,
            tilePages, pageSpheres, probeWidth, probeHeight, tileCount, direct, indirect, final, width, height);
        _screen = new ScreenProbeGather(device, _bindings, new Action(EnsureTraceMode), pages, final, width, height);
        _radiance = new SurfaceCacheRadianceVolume(device, logger, _bindings, new Action(EnsureTraceMode), origin,
            pages, final, width, height);
    }

    /// <summary>The pages' direct light picture; see the file comment.</summary>
    public TextureHandle DirectLighting { get; }

    /// <summary>The indirect scratch picture; see IndirectLighting in Create.</summary>
    public TextureHandle IndirectLighting { get; }

    /// <summary>The composed radiance going out; see FinalLighting in Create.</summary>
    public TextureHandle FinalLighting { get; }

    /// <summary>The atlas's width; matches the three pictures the views read.</summary>
    public int Width { get; }

    /// <summary>The atlas's height; see Width.</summary>
    public int Height { get; }

    /// <summary>The absolute frame every reading of the cache is relative to, as the record's own.</summary>
    public Vector3d Origin => _origin;

    /// <summary>
    /// How one supplier reads the cache for an object being drawn.
    /// Lighting inside needs the whole package: the probe list the
    /// spare tiles are nearest to (two positions beat one at a
    /// half-range radius), and a second page tile and its radiance to
    /// stand on, the responses' own blend across a corner. The cache's
    /// colour stays the first sampler's to bind, so several passes'
    /// descriptors can each hold their own binding over the shared
    /// colour; the third sampler holds the wrapper's blended
    /// direct-RGB picture, which the responses read only where the
    /// card supplies a cell, falling to their own colour picture
    /// everywhere else.
    /// </summary>
    /// <remarks>
    /// None before a lookup: a caller that reads depth but not
    /// lighting keeps the unlit supplier.
    /// </remarks>
    public SurfaceCacheBinding Describe(Vector3f cameraToCache, float bounceScale)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The lookup is read once into a local, so the null check and the use see the same
        // instance.
        SurfaceCacheLookup? lookup = _bindings.Lookup;
        // With no lookup installed, None is returned, and the caller keeps its unlit path. The
        // constants passed here are fixed, and are not derived from the layout.
        return lookup == null ? SurfaceCacheBinding.None : new SurfaceCacheBinding(
            _pages, lookup.Cells, lookup.Pages, _device.CardAlbedo, _device.CardDepth,
            FinalLighting, Width, Height, SurfaceCacheLookup.Buckets, lookup.Minimum,
            SurfaceCacheLookup.CellMetres, cameraToCache, bounceScale);
    }

    /// <summary>
    /// Creates an instance from the given inputs; null when the device
    /// has no compute, when there are no pages to light, or when the
    /// device fails to build the lighting's resources.
    /// </summary>
    public static SurfaceCacheLighting? Create(IGraphicsDevice device, SurfaceCacheCapture.Result capture,
        SurfaceCacheInstances instances, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(instances);
        logger ??= NullLogger.Instance;

        GraphicsCapabilities caps = device.Capabilities;
        // This check comes before any allocation, so a device without compute leaves no textures
        // or buffers behind.
        if (!caps.SupportsCompute)
        {
            logger.Information(LogCategory, "No compute on this context; the card pages will not be lit.");
            return null;
        }

        SurfaceCacheLayout layout = instances.Layout;
        // An empty layout returns null before any device resource is made, so nothing needs to be
        // destroyed on this path.
        if (layout.Pages.Length == 0)
        {
            return null;
        }

        // The centre becomes the origin that every page record, mover and lighting pass measures
        // from. It must be computed before Describe, because Describe writes the records relative
        // to it.
        Vector3d centre = SurfaceCachePageRecords.CentreOf(instances);

        try
        {
            // Half-float storage for the light: bright lamps and
            // explosions go well past 1.0.
            TextureHandle direct = device.CreateStorageTexture(layout.Width, layout.Height,
                VolumeFormat.Rgba16F, "cards.direct");
            // Scratch between the bounce's two filter passes.
            TextureHandle indirect = device.CreateStorageTexture(layout.Width, layout.Height,
                VolumeFormat.Rgba16F, "cards.indirect");
            TextureHandle final = device.CreateStorageTexture(layout.Width, layout.Height,
                VolumeFormat.Rgba16F, "cards.final");
            // The variant is chosen from the same test EnsureTraceMode uses, so the shader built
            // here agrees with the bindings' initial TracesRays value.
            ComputeShaderHandle shader = device.CreateComputeShader(
                Shaders.ShaderModuleId.SurfaceCacheRelightComposition,
                new Shaders.ShaderVariant(device.Capabilities.SupportsRayQuery && RayTracingCVars.HardwareRayTracing.Value ? "rayquery" : "software"),
                "cards.light");

            (float[] pageRecords, int[] tileRecords) =
                SurfaceCachePageRecords.Describe(capture, instances, centre);
            // The byte size is four per element because both the float and the int records are
            // four-byte words.
            StorageBufferHandle pages = device.CreateStorageBuffer(pageRecords.Length * 4, "cards.pages");
            device.UpdateStorageBuffer(pages, pageRecords);
            StorageBufferHandle tiles = device.CreateStorageBuffer(tileRecords.Length * 4, "cards.tiles");
            device.UpdateStorageBuffer(tiles, tileRecords);
            // Each tile record is four ints, so the tile count is the int count divided by four; a
            // trailing partial record is dropped by the integer division.
            int tileCount = tileRecords.Length / 4;
            // The backing page's index is the first word of each record.
            int[] tilePages = new int[tileCount];
            for (int tile = 0; tile < tileCount; tile++)
            {
                tilePages[tile] = tileRecords[tile * 4];
            }

            // Each page's bounding sphere, four floats to the page, taken
            // from floats 36..39 of the page's 40-float record.
            int pageCount = pageRecords.Length / 40;
            float[] pageSpheres = new float[pageCount * 4];
            for (int page = 0; page < pageCount; page++)
            {
                // The sphere starts at float 36 of this page's record, so page 2 reads floats 116,
                // 117, 118 and 119.
                int o = page * 40 + 36;
                int write = page * 4;
                pageSpheres[write] = pageRecords[o];
                pageSpheres[write + 1] = pageRecords[o + 1];
                pageSpheres[write + 2] = pageRecords[o + 2];
                pageSpheres[write + 3] = pageRecords[o + 3];
            }

            // One word per tile for the active set.
            StorageBufferHandle activeTiles = device.CreateStorageBuffer(Math.Max(tileCount, 1) * 4,
                "cards.active");

            // This is ceiling division, so a partial block at the atlas edge still gets a probe. A
            // 1026-texel-wide atlas gives (1026 + 3) / 4 = 257 probes, not 256.
            int probeWidth = (layout.Width + ProbeSpacing - 1) / ProbeSpacing;
            int probeHeight = (layout.Height + ProbeSpacing - 1) / ProbeSpacing;
            // Each probe holds four floats of four bytes, so a 257x200 grid needs 257 * 200 * 16 =
            // 822,400 bytes.
            StorageBufferHandle probePositions = device.CreateStorageBuffer(probeWidth * probeHeight * 4 * 4,
                "cards.probes");
            // The probe positions start zeroed because the buffer's first contents are otherwise
            // not set by this code.
            device.UpdateStorageBuffer(probePositions, new float[probeWidth * probeHeight * 4]);

            logger.Information(LogCategory,
                $"Card lighting atlases: direct {direct}, indirect {indirect}, final {final}. " +
                $"Card lighting: {layout.Pages.Length} page(s) over {tileCount} tile(s) of " +
                $"{8} square, into a {layout.Width}x{layout.Height} atlas.");

            // How far the placements sit from their own centre, and
            // how far the cards reach from their models' origins.
            float placementSpread = 0f;
            // Placement spread is the largest per-axis (Chebyshev) distance from the centre over
            // all placements. It is only logged. With no placements it stays 0.
            foreach (var placed in instances.Instances)
            {
                placementSpread = Math.Max(placementSpread,
                    (float)Math.Max(Math.Abs(placed.Position.X - centre.X),
                    Math.Max(Math.Abs(placed.Position.Y - centre.Y), Math.Abs(placed.Position.Z - centre.Z))));
            }

            float cardReach = 0f;
            // Card reach is the largest per-axis extent of any card from its model's origin,
            // counting centre offset plus half-size (depth on Z). It is only logged.
            foreach (MeshCard card in capture.Cards)
            {
                cardReach = Math.Max(cardReach,
                    Math.Max(Math.Abs(card.Centre.X) + card.HalfWidth,
                    Math.Max(Math.Abs(card.Centre.Y) + card.HalfHeight,
                    Math.Abs(card.Centre.Z) + card.Depth)));
            }

            logger.Information(LogCategory,
                $"Card lighting reach: placements {placementSpread:0.#} unit(s) from their centre, " +
                $"cards {cardReach:0.#} unit(s) from their model's origin.");

            return new SurfaceCacheLighting(device, logger, direct, indirect, final, shader, pages, tiles, probePositions, activeTiles,
                tilePages, pageSpheres,
                probeWidth, probeHeight, tileCount, layout.Width, layout.Height, centre,
                pageRecords, capture.Cards, instances);
        }
        catch (GraphicsDeviceException ex)
        {
            logger.Error(LogCategory, $"The card lighting could not be built: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Moves a placement's pages to a new pose, patching their page
    /// records' model matrices: the host's mover does this for the
    /// placement it is animating, so the cache's page frames follow.
    /// Staged; CommitMoves uploads the patch to the device. The call
    /// touches only this placement's own records, so other placements'
    /// accumulated work survives it.
    /// </summary>
    public void MovePlacement(WorldPlacement placement, Vector3d position, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ObjectDisposedException.ThrowIf(_disposed, this);

        _movers.MovePlacement(placement, position, orientation);
    }

    /// <summary>
    /// Uploads whatever <see cref="MovePlacement"/> staged this frame
    /// and re-anchors its temporal keys; the re-lit pages then
    /// re-converge over the frames, with the too-fresh gate holding
    /// their filtered radiance back so neither the settled nor the
    /// unresolved ground shows in between.
    /// </summary>
    public void CommitMoves()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The current lookup is passed in, and it may be null if SetLookup was never called.
        _movers.CommitMoves(_bindings.Lookup);
    }

    /// <summary>
    /// Lights every page this frame: the sun by the dispatch's one
    /// trace, the sky and every bounce read the cache's previous
    /// frame by vertex reach, each into its own picture, the
    /// response's shading term being what a cache reading was not
    /// (see the file comment). The wrappers' source is whatever the
    /// device's capture offers (uncaptured or stale where a mover is
    /// settling; the cell's good sample masks the page itself, and
    /// the wrapper's own gate keeps the indirect term to frames after
    /// the current capture).
    /// </summary>
    /// <remarks>
    /// <paramref name="shadows"/> is the frame's global distance field
    /// (null before a world is loaded or when this device's volume
    /// does not support it, which leaves the pages where they were).
    /// </remarks>
    public void Light(Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour,
        GlobalDistanceField? shadows = null, int probe = 0, float? localScale = null, bool amortize = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _relight.Light(sunDirection, sunColour, skyColour, shadows, probe, localScale, amortize);
    }

    /// <summary>
    /// One convergence frame's slice of the frame's sun/shadow/local
    /// work, for the chunked stepping mode: the same tiles as the
    /// unchunked dispatch would have traced, toggled by the active
    /// test and split by a stride, with the despawn gate suppressed
    /// (chunks are not the whole frame, and dropping a page on a
    /// partial set of texels is the failure the gate exists to
    /// prevent). One in slice zero clears the page counters the way
    /// Light's first pass does, so the frame's stats are the sum of
    /// its chunks.
    /// </summary>
    public void ConvergeLightSlice(Vector3f sunDirection, Vector3f sunColour, Vector3f skyColour,
        GlobalDistanceField? shadows, int slice, int sliceCount, float? localScale = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _relight.ConvergeLightSlice(sunDirection, sunColour, skyColour, shadows, slice, sliceCount, localScale);
    }

    /// <summary>
    /// One convergence frame of the radiance cache's seed pass,
    /// strided the same way (the gate begins in slice zero); the
    /// bounce, like the whole-frame dispatch, stays with it.
    /// </summary>
    public void ConvergeSeedSlice(GlobalDistanceField? shadows, float boost, int slice, int sliceCount)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _relight.ConvergeSeedSlice(shadows, boost, slice, sliceCount);
    }

    /// <summary>
    /// One convergence frame of the bounce, for the chunked mode's
    /// last frame: the same selection and division Bounce uses, per
    /// pass.
    /// </summary>
    public void ConvergeBounceSlice(GlobalDistanceField? shadows, float boost, int pass, int slice, int sliceCount)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _relight.ConvergeBounceSlice(shadows, boost, pass, slice, sliceCount);
    }

    /// <summary>
    /// The cache's current deferred lamp scale, from the rendering
    /// CVar; the chunked mode passes this to its sub-dispatches so
    /// each chunk ships the CVar value current that frame (the first
    /// chunk would otherwise pin the frame's whole set to the
    /// previous frame's reading of it).
    /// </summary>
    public static float DeferredLampScale => MathF.PI * LocalLightCVars.LocalLightScale.Value;

    /// <summary>The bounce's relight; see the file comment.</summary>
    public void Bounce(GlobalDistanceField? shadows, float boost = DefaultBoost, int iterations = 2,
        int temporalIndex = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _relight.Bounce(shadows, boost, iterations, temporalIndex);
    }

    /// <summary>
    /// Installs the given look-up and tells the movers it was
    /// replaced.
    /// </summary>
    public void SetLookup(SurfaceCacheLookup lookup)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The lookup is installed before the movers are told, so their reaction sees the new
        // lookup through the shared bindings.
        _bindings.Lookup = lookup;
        _movers.LookupReplaced();
    }

    /// <summary>
    /// Sets which lights are backed by pages this frame, before
    /// Describe.
    /// </summary>
    public void SetLocalLights(System.Collections.Generic.IReadOnlyList<LightFixture> fixtures)
    {
        ArgumentNullException.ThrowIfNull(fixtures);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _localLights.SetLocalLights(fixtures);
    }

    /// <summary>
    /// The lamp map's per-fixture entries for this build, uploaded
    /// with the rest of the set the build is about to switch to.
    /// </summary>
    public void SetLampMapEntries(ReadOnlySpan<int> entryPerFixture)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _localLights.SetLampMapEntries(entryPerFixture);
    }

    /// <summary>
    /// Hands the capture's terrain heightmap, record and scale.
    /// The cache's picture <em>fallbacks</em> read it by depth where no captured page holds
    /// the surface.
    /// </summary>
    public void SetTerrainHeights(TextureHandle heights, ShelterHeightField field, float scale)
    {
        // Unlike most setters here, this one does not check disposal, so it can run after Dispose.
        _bindings.SetTerrainHeights(heights, field, scale);
    }

    /// <summary>
    /// The surface cache's own roof handles and their transform, read
    /// by the picture fallbacks.
    /// </summary>
    public void SetRoofs(TextureHandle roofs, ShelterMapTransform transform)
    {
        // This one also skips the disposal check, like SetTerrainHeights.
        _bindings.SetRoofs(roofs, transform);
    }

    /// <summary>
    /// Applies the switchboard's per-light levels this frame, before
    /// Light.
    /// </summary>
    public void SetLocalLightLevels(LampSwitchboard board)
    {
        ArgumentNullException.ThrowIfNull(board);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _localLights.SetLocalLightLevels(board);
    }

    /// <summary>Selects the lowered ray-tracing module that matches the device and the RT capability.</summary>
    private void EnsureTraceMode()
    {
        bool hardware = _device.Capabilities.SupportsRayQuery && RayTracingCVars.HardwareRayTracing.Value;
        // When the mode already matches, nothing is dropped. This keeps the callback cheap to run
        // from every dispatch.
        if (hardware == _bindings.TracesRays)
        {
            return;
        }

        // TracesRays is updated before the shaders are dropped, so the next dispatch rebuilds them
        // in the new mode rather than re-entering here.
        _bindings.TracesRays = hardware;
        _relight.DropShader();
        _screen.DropTracingShaders();
        _radiance.DropShader();
    }

    /// <summary>
    /// Gathers every lighting cell the screen sees this frame into
    /// <paramref name="output"/>: one probe per screen tile (tile-relative
    /// uv), the responses' bilinear interpolation the spatial smoothing the
    /// probe's per-tile budget supplies, validity per tile.
    /// </summary>
    /// <remarks>
    /// The gather itself: the probe's position off <paramref name="sceneDepth"/>
    /// and the cache positions' card search: the ray marches the camera frame
    /// in reach increments with each march point's card pixel read
    /// straight off the matrices, geometry where its tile's depth sits behind.
    /// The hits sample the cache's own light picture; CVar-capped bounce,
    /// cosine weight, the Lambert albedo term.
    /// </remarks>
    public void GatherScreen(GlobalDistanceField? shadows, TextureHandle sceneDepth, TextureHandle sceneNormal,
        in DepthUnprojection unproject, Matrix3f viewToWorld, Vector3f cameraToCache, int screenWidth, int screenHeight,
        int probeStep, TextureHandle output)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _screen.GatherScreen(shadows, sceneDepth, sceneNormal, in unproject, viewToWorld, cameraToCache,
            screenWidth, screenHeight, probeStep, output);
    }

    /// <summary>
    /// The per-pixel gather: one probe per screen pixel, the pixel's own
    /// world position and normal off the scene buffers, the pixel's own sky
    /// fallback, and the colour trace's spill: on miss the offscreen ray's
    /// world direction is transformed into the previous frame's camera
    /// (<paramref name="colourWorldToView"/>, the frame of
    /// <paramref name="sceneColour"/>) and the colour buffer's projection of
    /// it is sampled. Returns whether the spill read happened this frame.
    /// </summary>
    public bool GatherPixels(GlobalDistanceField? shadows, TextureHandle sceneDepth, TextureHandle sceneNormal,
        in DepthUnprojection unproject, Matrix3f viewToWorld, Vector3f cameraToCache, int screenWidth,
        int screenHeight, Vector3f skyColour, uint frame, TextureHandle output, TextureHandle sceneColour,
        int screenTraceSteps, float screenTraceDistance, float screenThickness, Matrix3f colourWorldToView,
        Vector3f colourCameraToCache)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _screen.GatherPixels(shadows, sceneDepth, sceneNormal, in unproject, viewToWorld, cameraToCache,
            screenWidth, screenHeight, skyColour, frame, output, sceneColour, screenTraceSteps, screenTraceDistance,
            screenThickness, colourWorldToView, colourCameraToCache);
    }

    /// <summary>
    /// The near-field trace's temporal accumulation and its spatial
    /// filter.
    /// </summary>
    public void GatherScreenTemporal(GlobalDistanceField? shadows, TextureHandle sceneDepth, TextureHandle sceneNormal,
        in DepthUnprojection unproject, Matrix3f viewToWorld, Vector3f cameraToCache, int screenWidth,
        int screenHeight, int probeStep, TextureHandle accumulated, TextureHandle positions, TextureHandle history,
        TextureHandle positionHistory, Matrix3f prevWorldToView, Vector3f prevCameraToCache, int frameIndex,
        int maxAccumulated, bool hasHistory, TextureHandle sceneColour, int screenTraceSteps,
        float screenTraceDistance, float screenThickness, Vector3f skyColour, Matrix3f colourWorldToView,
        Vector3f colourCameraToCache, TextureHandle raw, TextureHandle sceneVelocity = default,
        DepthUnprojection? previousUnproject = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _screen.GatherScreenTemporal(shadows, sceneDepth, sceneNormal, in unproject, viewToWorld, cameraToCache,
            screenWidth, screenHeight, probeStep, accumulated, positions, history, positionHistory, prevWorldToView,
            prevCameraToCache, frameIndex, maxAccumulated, hasHistory, sceneColour, screenTraceSteps,
            screenTraceDistance, screenThickness, skyColour, colourWorldToView, colourCameraToCache, raw, sceneVelocity,
            previousUnproject);
    }

    /// <summary>
    /// The probe (fallback) plane's temporal resolve.
    /// </summary>
    public void ResolveScreenTemporal(TextureHandle probe, TextureHandle sceneDepth, TextureHandle sceneNormal,
        DepthUnprojection unproject, Matrix3f viewToWorld, Vector3f cameraToCache, Matrix3f prevWorldToView,
        Vector3f prevCameraToCache, TextureHandle accum, TextureHandle accumPosition, TextureHandle history,
        TextureHandle historyPosition, int screenWidth, int screenHeight, bool hasHistory, int maxFrames,
        TextureHandle probePosition, Matrix3f probeWorldToView, Vector3f probeCameraToCache, int probeStep,
        TextureHandle sceneVelocity = default, DepthUnprojection? previousUnproject = null, int probeFrame = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _screen.ResolveScreenTemporal(probe, sceneDepth, sceneNormal, unproject, viewToWorld, cameraToCache, prevWorldToView,
            prevCameraToCache, accum, accumPosition, history, historyPosition, screenWidth, screenHeight, hasHistory,
            maxFrames, probePosition, probeWorldToView, probeCameraToCache, probeStep, sceneVelocity, previousUnproject, probeFrame);
    }

    /// <summary>
    /// The filter's spatial half, reading the resolve's output
    /// (<paramref name="accumulated"/>).
    /// </summary>
    public void FilterScreen(TextureHandle accumulated, TextureHandle positions, TextureHandle normals,
        TextureHandle filtered, int gridWidth, int gridHeight, int radius)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _screen.FilterScreen(accumulated, positions, normals, filtered, gridWidth, gridHeight, radius);
    }

    /// <summary>
    /// Whether the radiance volume is configured and its textures
    /// can be read.
    /// </summary>
    public bool RadianceCacheReady => _radiance.RadianceCacheReady;

    /// <summary>The red level of the radiance volume.</summary>
    public TextureHandle RadianceCacheRed => _radiance.RadianceCacheRed;

    /// <summary>The green level; see RadianceCacheRed.</summary>
    public TextureHandle RadianceCacheGreen => _radiance.RadianceCacheGreen;

    /// <summary>The blue level; see RadianceCacheRed.</summary>
    public TextureHandle RadianceCacheBlue => _radiance.RadianceCacheBlue;

    /// <summary>The distance level; see RadianceCacheRed.</summary>
    public TextureHandle RadianceCacheDistance => _radiance.RadianceCacheDistance;

    /// <summary>The frame every field and ray-trace coordinate is reported in.</summary>
    public Vector3d RadianceCacheOrigin => _radiance.RadianceCacheOrigin;

    /// <summary>The probe spacing the current configuration uses.</summary>
    public float RadianceCacheSpacing => _radiance.RadianceCacheSpacing;

    /// <summary>The probe count along X.</summary>
    public int RadianceCacheCountX => _radiance.RadianceCacheCountX;

    /// <summary>The probe count along Y.</summary>
    public int RadianceCacheCountY => _radiance.RadianceCacheCountY;

    /// <summary>The probe count along Z.</summary>
    public int RadianceCacheCountZ => _radiance.RadianceCacheCountZ;

    /// <summary>
    /// Configures the radiance volume with the given origin, spacing
    /// and probe counts.
    /// </summary>
    public void ConfigureRadianceCache(Vector3d worldOrigin, float spacing, int countX, int countY, int countZ)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _radiance.ConfigureRadianceCache(worldOrigin, spacing, countX, countY, countZ);
    }

    /// <summary>
    /// One frame's update of the radiance probes.
    /// </summary>
    public void UpdateRadianceCache(GlobalDistanceField? shadows, Vector3f skyColour, int maxFrames, float scale,
        float skyReject)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _radiance.UpdateRadianceCache(shadows, skyColour, maxFrames, scale, skyReject);
    }

    /// <summary>
    /// Releases the radiance volume's resources.
    /// </summary>
    public void ReleaseRadianceCache()
    {
        // There is no disposal check here, so it can run after Dispose, and Dispose itself also
        // destroys the radiance volume.
        _radiance.ReleaseRadianceCache();
    }

    public void Dispose()
    {
        // Dispose is idempotent. A second call returns before any resource is destroyed twice.
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so the public methods' ThrowIf checks reject calls from this
        // point on.
        _disposed = true;
        // Buffers are destroyed here, but shaders and textures owned by the components are
        // released through the components' own Destroy methods.
        _device.DestroyStorageBuffer(_tiles);
        _localLights.Destroy();
        _device.DestroyStorageBuffer(_pages);
        _device.DestroyStorageBuffer(_probePositions);
        _device.DestroyStorageBuffer(_activeTiles);
        _relight.DestroyShader();
        _screen.DestroyShaders();
        _radiance.Destroy();
        // The three page textures were created in Create and are owned by this instance, so they
        // are destroyed last, after every component that reads them has released its shaders.
        _device.DestroyTexture(DirectLighting);
        _device.DestroyTexture(IndirectLighting);
        _device.DestroyTexture(FinalLighting);
    }
}
