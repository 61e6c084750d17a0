/*
 * Handles several per-frame features of the graphics device. It uploads a colour-grading table as
 * a 3D half-float texture, and turns explicit requests and detected camera jumps into a one-frame
 * history reset. It captures 2D draws into an offscreen HUD layer, then composites that layer over
 * the frame with a glow chain and an optional frosted backdrop. It also tracks lamp bounce and
 * lamp shadow map slots: the Begin methods record each slot's position, rotation and projection
 * and mark it drawn, and the Write methods later turn those records into origin-relative matrix
 * rows. BeginHudLayer must succeed within a frame before ComposeHudLayer does anything, and
 * replaced textures are passed to _retired.Retire rather than disposed in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice,
    ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>Uploads the colour-grading table as a 3D texture the grade pass samples.
    /// <c>null</c> removes it.</summary>
    public void SetColourLookup(ColourLookupTable? table)
    {
        // Any previous table goes first, so a null argument leaves no lookup, and a size of 0
        // makes GradeSize report no grade.
        ThrowIfDisposed();
        if (_colourLut is not null)
        {
            _retired.Retire(_colourLut);
            _colourLut = null;
            _colourLutSize = 0;
        }
        if (table is null)
        {
            return;
        }

        // Entries holds packed RGB, three floats per texel, over an n×n×n cube; for Size 33 that
        // is 35937 texels and 143748 Half values after widening to RGBA.
        int n = table.Size;
        int texels = n * n * n;
        ReadOnlySpan<float> entries = table.Entries;
        Half[] rgba = new Half[texels * 4];
        for (int i = 0; i < texels; i++)
        {
            rgba[i * 4] = (Half)entries[i * 3];
            rgba[i * 4 + 1] = (Half)entries[i * 3 + 1];
            rgba[i * 4 + 2] = (Half)entries[i * 3 + 2];
            rgba[i * 4 + 3] = (Half)1f; // a grade never scales alpha, so neither does the lut.
        }

        // The texture has n layers of depth and a 3D view dimension, so it is sampled as a cube of
        // n×n×n texels.
        _colourLut = _device.CreateTexture(new RhiTextureDescriptor(
            Width: n, Height: n, Format: RhiTextureFormat.Rgba16Float,
            Usage: RhiTextureUsage.CopyDst | RhiTextureUsage.Sampled, MipLevelCount: 1,
            DepthOrArrayLayers: n, SampleCount: 1, Dimension: RhiTextureViewDimension.View3D,
            Label: $"grade.{table.Name}"));
        // Each row is n texels of four 2-byte halves; for n = 33 that is 264 bytes per row.
        _device.WriteTexture(
            new RhiTextureRegion(_colourLut),
            (ReadOnlySpan<Half>)rgba,
            bytesPerRow: n * 4 * sizeof(ushort),
            new RhiExtent3D(n, n, n));
        // Recorded only after the upload, so GradeSize never reports a size for a missing texture.
        _colourLutSize = n;
    }

    /// <summary>The effective colour-lookup size: positive only while a table is uploaded and drawn.</summary>
    private float GradeSize(in PostProcessSettings post) =>
        _colourLut is not null && post.ColourLookup > 0f && !DebugViews.IsMask(_debugView)
            ? _colourLutSize : 0f;

    private void DisposeGrade()
    {
        _colourLut?.Dispose();
        _colourLut = null;
    }

    /// <summary>Requests a one-frame history reset; reasons accumulate until the next scene frame.</summary>
    public void ResetHistory(HistoryResetReason reason)
    {
        ThrowIfDisposed();
        // Reasons are OR-ed flags, so several requests in one frame merge and are all logged
        // together.
        _historyResetPending |= reason;
    }

    internal bool HistoryResetThisFrame => _historyResetThisFrame;

    /// <summary>Turns any pending request and any inferred discontinuity into this frame's history state.</summary>
    private void ConsumeHistoryReset()
    {
        // Camera-inferred reasons join any explicit request before the pending set is tested.
        _historyResetPending |= DetectDiscontinuity();
        // With nothing pending, _historyResetThisFrame is left as is; EndHistoryReset is what
        // clears it.
        if (_historyResetPending == HistoryResetReason.None)
        {
            return;
        }

        IGarnoVikLogger? logger = _logger;
        if (logger is not null && logger.IsEnabled(LogLevel.Debug, "Renderer"))
        {
            logger.Debug("Renderer", $"History reset: {_historyResetPending}.");
        }

        // Clearing _hasPreviousFrame also makes DetectDiscontinuity return None until a previous
        // frame is recorded again.
        _historyResetPending = HistoryResetReason.None;
        _historyResetThisFrame = true;
        _hasPreviousFrame = false;
        // The traced sun and lamp shadows keep history too, so they reset with it.
        _tracedSun?.Invalidate();
        _tracedLamps?.Invalidate();
        _volumetricFog?.Invalidate();
    }

    /// <summary>Detects teleports, near-U-turns, and sudden zoom changes.</summary>
    private HistoryResetReason DetectDiscontinuity()
    {
        // Without a previous frame there is nothing to compare against.
        if (!_hasPreviousFrame)
        {
            return HistoryResetReason.None;
        }

        HistoryResetReason reasons = HistoryResetReason.None;
        double dx = _cameraPositionPrecise.X - _previousCameraPosition.X;
        double dy = _cameraPositionPrecise.Y - _previousCameraPosition.Y;
        double dz = _cameraPositionPrecise.Z - _previousCameraPosition.Z;
        // 625 is 25 squared, so a move longer than 25 units between frames counts as a jump; dx =
        // 20, dy = 15, dz = 0 gives exactly 625 and does not trigger.
        if (dx * dx + dy * dy + dz * dz > 625d)
        {
            reasons |= HistoryResetReason.Discontinuity;
        }

        // Dot product of the third columns of the current and previous view-to-world matrices; for
        // unit columns this is the cosine of the turn between frames.
        if (_viewToWorld.M13 * _previousViewToWorld.M13
            + _viewToWorld.M23 * _previousViewToWorld.M23
            + _viewToWorld.M33 * _previousViewToWorld.M33 < DiscontinuityTurnCosine)
        {
            reasons |= HistoryResetReason.Discontinuity;
        }

        // The previous scale is floored at 1e-6 to avoid dividing by zero; the test is symmetric,
        // so zooming in or out by more than DiscontinuityZoom both count.
        float zoomRatio = _unprojection.YScale / MathF.Max(_previousUnprojection.YScale, 1e-6f);
        if (zoomRatio > DiscontinuityZoom || zoomRatio < 1f / DiscontinuityZoom)
        {
            reasons |= HistoryResetReason.ZoomChange;
        }

        return reasons;
    }

    private void EndHistoryReset() => _historyResetThisFrame = false;

    /// <summary>Starts indexed HUD capture while ordinary 2D draws enter the layer.</summary>
    public bool BeginHudLayer()
    {
        ThrowIfDisposed();
        int width = CurrentMode.Width;
        int height = CurrentMode.Height;
        // Refused outside a frame, while a layer is already open, or for a display one pixel or
        // less wide or high.
        if (!_inFrame || _hudActive || width <= 1 || height <= 1)
        {
            return false;
        }

        // The layer texture is reused while the display size is unchanged; on a resize the old one
        // is retired and a new one made in the present format.
        if (_hudLayer is null || _hudLayer.Width != width || _hudLayer.Height != height)
        {
            if (_hudLayer is not null)
            {
                _retired.Retire(_hudLayer);
            }

            _hudLayer = _device.CreateTexture(new RhiTextureDescriptor(
                width,
                height,
                PresentFormat,
                RhiTextureUsage.RenderAttachment | RhiTextureUsage.Sampled,
                Label: "frame.hud"));
        }

        // Closing the current pass ensures the next 2D draw opens a fresh pass aimed at the layer
        // rather than continuing into the frame target.
        ClosePass();
        _hudActive = true;
        // While this stays set, ComposeHudLayer treats the layer as empty and skips all
        // compositing.
        _hudClearPending = true;
        _sprites.DrawsIntoLayer = true;
        return true;
    }

    /// <summary>Resolves the completed indexed layer with its complete effect chain onto the display.</summary>
    public void ComposeHudLayer(in HudFxSettings fx)
    {
        ThrowIfDisposed();
        // Does nothing unless BeginHudLayer succeeded and the layer texture exists.
        if (!_hudActive || _hudLayer is not { } layer)
        {
            return;
        }

        // Read before EndHudLayer, which resets the flag.
        bool empty = _hudClearPending;
        ClosePass();
        // Restores sprite routing to the ordinary _layered setting.
        EndHudLayer();
        if (empty)
        {
            return;
        }

        int width = CurrentMode.Width;
        int height = CurrentMode.Height;
        BuildHudFx();
        // The glow pass is created once and blurs the HUD layer itself into a chain of levels.
        _hudGlow ??= new BackdropBlurPass(_device, 2, _retired);
        IRhiCommandEncoder glow = Encoder();
        using (IRhiComputePassEncoder computePass = glow.BeginComputePass(new RhiComputePassDescriptor(Label: "hud.glow")))
        {
            _hudGlow.Record(computePass, layer.View, width, height, FrameSlot);
        }

        // Levels beyond the chain's length are clamped to its last entry; with a one-level chain,
        // uGlow0, uGlow1 and uGlow2 all bind level 0.
        IReadOnlyList<IRhiTexture> levels = _hudGlow.Chain;
        _hudFxBindings.Bind("uHud", layer.View);
        _hudFxBindings.Bind("uHudSampler", _hudFxSampler);
        _hudFxBindings.Bind("uGlow0", levels[0].View);
        _hudFxBindings.Bind("uGlow1", levels[Math.Min(1, levels.Count - 1)].View);
        _hudFxBindings.Bind("uGlow2", levels[Math.Min(2, levels.Count - 1)].View);
        // The frosted backdrop is used only when a fresh backdrop source exists and its blur chain
        // is non-empty.
        bool frostedBackdrop = _backdropFresh && _backdropSource is not null
            && _backdropBlur?.Chain is { Count: > 0 };
        IReadOnlyList<IRhiTexture>? backdrop = frostedBackdrop ? _backdropBlur!.Chain : null;
        // Without a backdrop, uScene falls back to the HUD layer and uSceneBlur to the first glow
        // level, so every binding stays filled.
        _hudFxBindings.Bind("uScene", frostedBackdrop ? _backdropSource!.View : layer.View);
        _hudFxBindings.Bind("uSceneBlur", backdrop is not null
            ? backdrop[Math.Min(2, backdrop.Count - 1)].View : levels[0].View);

        var push = HudFxPush.From(in fx, width, height, frostedBackdrop, PresentFormat.IsSrgb());
        // A pending layer clear is done by this pass's load op; otherwise the existing target is
        // loaded and the HUD is blended over it.
        bool clearLayer = DrawsIntoLayer && _layerClearPending;
        IRhiCommandEncoder encoder = Encoder();
        var firstAttachment = new RhiColorAttachment(
            FrameDrawTarget, clearLayer ? RhiLoadOp.Clear : RhiLoadOp.Load, RhiStoreOp.Store);
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            new[] { firstAttachment }, Timestamp: _profiler.Time(RenderStage.HudFx, "hud.fx"), Label: "hud.fx")))
        {
            pass.SetViewport(0, 0, width, height);
            pass.SetScissor(0, 0, width, height);
            // The push block is passed as raw bytes of the single HudFxPush value.
            _hudFx.Draw(pass, _hudFxBindings.GroupFor(0), MemoryMarshal.AsBytes(new ReadOnlySpan<HudFxPush>(in push)));
            pass.EndPass();
        }
        // The clear is consumed only once the pass that performed it has ended.
        if (clearLayer)
        {
            _layerClearPending = false;
        }
    }

    private void EndHudLayer()
    {
        _hudActive = false;
        _hudClearPending = false;
        _sprites.DrawsIntoLayer = _layered;
    }

    private void BuildHudFx()
    {
        // Built lazily once; later calls reuse the pipeline, bindings and sampler.
        if (_hudFx is not null)
        {
            return;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.HudFx);
        _hudFxLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment), "hud.fx"));
        var srcAlpha = RhiBlendFactor.SrcAlpha;
        var invSrcAlpha = RhiBlendFactor.OneMinusSrcAlpha;
        var add = RhiBlendOperation.Add;
        // Standard source-over blending, applied to both colour and alpha.
        var alpha = new RhiBlendComponent(srcAlpha, invSrcAlpha, add);
        _hudFx = new FullscreenPipeline(
            _device,
            ShaderModuleId.HudFx,
            _hudFxLayout,
            PresentFormat,
            new RhiBlendState(alpha, alpha));
        _hudFxBindings = new ShaderBindings(
            _device,
            reflection,
            new[] { _hudFxLayout },
            RhiShaderStages.Fragment,
            "hud.fx");
        // Linear filtering with clamped edges keeps blurred samples from wrapping across screen
        // borders.
        _hudFxSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            Label: "hud.fx"));
    }

    private void DisposeHudLayer()
    {
        _hudFxBindings?.Dispose();
        _hudFx?.Dispose();
        _hudFxLayout?.Dispose();
        _hudFxSampler?.Dispose();
        _hudGlow?.Dispose();
        _hudLayer?.Dispose();
    }
    /// <summary>Every shadow-map slot the bounce trace can address this frame (0 without one).</summary>
    public int LampBounceMapSlots => WillMarchLamps() ? LampBounceLayers : 0;

    /// <summary>The array capacity actually allocated, after the driver's layer limit is applied.</summary>
    private int LampBounceLayers =>
        Math.Min(LampBounceMapSlotCount, _device.Limits.MaxTextureArrayLayers / CubeFaces * CubeFaces);

    /// <summary>The lamp-bounce array, allocated on first use.</summary>
    public TextureHandle LampBounceMapArray => Alias(ref _lampBounceMapHandle, () =>
    {
        // The bounce array is allocated the first time its handle is resolved.
        EnsureLampBounceMaps();
        return _lampBounceMapArray!;
    });

    /// <summary>Bumped whenever a bounce map is drawn or the bounce maps are released.</summary>
    public int LampBounceMapVersion => _lampBounceMapVersion;

    /// <summary>Starts a six-frame lamp level change window.</summary>
    public void NoteLampLevelsChanged() => _lampLevelChangeFrames = 6;

    /// <summary>
    /// Starts an <c>R16Float</c> shadow-depth pass into <paramref name="slot"/> of the bounce array.
    /// </summary>
    public bool BeginLampBounceMap(int slot, Vector3d position, Matrix3f rotation,
        in Matrix4f projection)
    {
        ThrowIfDisposed();
        // Slots past the allocated layer count are rejected before anything is allocated or
        // closed.
        if (slot < 0 || slot >= LampBounceLayers)
        {
            return false;
        }

        EnsureLampBounceMaps();
        _shadowPipelines ??= new ShadowPipelineCache(_device, _materialLayout, RhiTextureFormat.R16Float);
        // Any open 2D, scene or shadow pass is closed before the shadow layer is opened.
        ClosePass();
        CloseScenePass();
        CloseShadowPass();
        // The recorded pose and projection are what WriteLampCoarseMaps and WriteLampBounceMaps
        // later turn into matrices.
        _lampBouncePositions[slot] = position;
        _lampBounceRotations[slot] = rotation;
        _lampBounceProjections[slot] = projection;
        _lampBounceDrawn[slot] = true;
        // Bumping the version lets consumers notice that bounce map contents changed.
        _lampBounceMapVersion++;
        OpenShadowLayer(_lampBounceMapLayers[slot], LampBounceMapSize, $"lampbounce{slot}", rotation, false);
        return true;
    }

    /// <summary>This frame's lamp coarse-map rows, written into the shared block.</summary>
    private float[] WriteLampCoarseBlock()
    {
        // The same shared array is returned on every call and overwritten each time.
        WriteLampCoarseMaps(_lampCoarseBlock);
        return _lampCoarseBlock;
    }

    private static int[] CreateNone(int count)
    {
        int[] none = new int[count];
        // -1 marks "no slot" throughout these tables.
        Array.Fill(none, -1);
        return none;
    }

    /// <summary>Installs one frame's lamp → first-coarse-face table.</summary>
    public void SetLampCoarseMapSlots(ReadOnlySpan<int> firstSlotPerLight)
    {
        ThrowIfDisposed();
        // Lights past the span's length keep -1.
        Array.Fill(_lampCoarseOf, -1);
        for (int i = 0, n = Math.Min(firstSlotPerLight.Length, _lampCoarseOf.Length); i < n; i++)
        {
            int slot = firstSlotPerLight[i];
            // A coarse cube needs CubeFaces consecutive layers; if CubeFaces were 6 with 12
            // layers, a first slot of 6 fits (6 + 6 ≤ 12) and 7 is dropped.
            _lampCoarseOf[i] = slot >= 0 && slot + CubeFaces <= LampBounceLayers ? slot : -1;
        }
    }

    /// <summary>
    /// Writes one camera-relative row per drawn face of each lamp's coarse cube: the matrix's first,
    /// second and fourth rows, the projection's depth terms, and the slot.
    /// </summary>
    private void WriteLampCoarseMaps(Span<float> destination)
    {
        // Cleared first, so lights without a table entry and faces not drawn read as zero rows.
        destination.Clear();
        if (_lampBounceMaps is null)
        {
            return;
        }

        var camera = new Vector3d(_cameraPosition.X, _cameraPosition.Y, _cameraPosition.Z);
        // At most 160 lights are written, whatever _localLightCount holds.
        int lightCount = Math.Min(_localLightCount, 160);
        for (int light = 0; light < lightCount; light++)
        {
            int first = _lampCoarseOf[light];
            if (first < 0)
            {
                continue;
            }

            for (int face = 0; face < CubeFaces; face++)
            {
                int slot = first + face;
                if (!_lampBounceDrawn[slot])
                {
                    continue;
                }

                // Rows are 16 floats at a fixed place per light and face; light 2, face 3 with six
                // faces starts at (12 + 3) × 16 = 240.
                Span<float> row = destination.Slice((light * CubeFaces + face) * 16, 16);
                Matrix4f m = LampMapMatrix(_lampBouncePositions[slot], _lampBounceRotations[slot],
                    in _lampBounceProjections[slot], camera);
                // Only the matrix's first, second and fourth rows are stored; the third is
                // replaced by the projection's depth terms below.
                row[0] = m.M11; row[1] = m.M12; row[2] = m.M13; row[3] = m.M14;
                row[4] = m.M21; row[5] = m.M22; row[6] = m.M23; row[7] = m.M24;
                row[8] = m.M41; row[9] = m.M42; row[10] = m.M43; row[11] = m.M44;
                row[12] = _lampBounceProjections[slot].M33;
                row[13] = _lampBounceProjections[slot].M34;
                // A written row carries 1 here, unlike the 0 left in cleared rows.
                row[14] = 1f;
                // The layer index is stored as a float in the last entry.
                row[15] = slot;
            }
        }
    }

    /// <summary>Writes each drawn bounce slot's world-to-clip matrix relative to <paramref name="origin"/>,
    /// followed by its projection depth terms.</summary>
    public void WriteLampBounceMaps(Vector3d origin, Span<float> destination)
    {
        ThrowIfDisposed();
        destination.Clear();
        // Each slot takes 20 floats, so only as many slots as fit are written; a 100-float
        // destination covers slots 0 to 4.
        int layers = Math.Min(LampBounceLayers, destination.Length / 20);
        for (int slot = 0; slot < layers; slot++)
        {
            if (!_lampBounceDrawn[slot])
            {
                continue;
            }

            Span<float> row = destination.Slice(slot * 20, 20);
            Matrix4f m = LampMapMatrix(_lampBouncePositions[slot], _lampBounceRotations[slot],
                in _lampBounceProjections[slot], origin);
            row[0] = m.M11; row[1] = m.M12; row[2] = m.M13; row[3] = m.M14;
            row[4] = m.M21; row[5] = m.M22; row[6] = m.M23; row[7] = m.M24;
            // Unlike the coarse rows, the full 4×4 matrix is stored, followed by the depth terms,
            // with entry 19 left zero.
            row[8] = m.M31; row[9] = m.M32; row[10] = m.M33; row[11] = m.M34;
            row[12] = m.M41; row[13] = m.M42; row[14] = m.M43; row[15] = m.M44;
            row[16] = _lampBounceProjections[slot].M33;
            row[17] = _lampBounceProjections[slot].M34;
            row[18] = 1f;
        }
    }

    /// <summary>Allocates the lamp-bounce depth array and its per-slot and array views.</summary>
    private void EnsureLampBounceMaps()
    {
        // Allocated once; DisposeLampBounceMaps resets these fields so a later call reallocates.
        if (_lampBounceMaps is not null)
        {
            return;
        }

        _lampBounceMaps = _device.CreateTexture(new RhiTextureDescriptor(
            LampBounceMapSize,
            LampBounceMapSize,
            RhiTextureFormat.R16Float,
            RhiTextureUsage.RenderAttachment | RhiTextureUsage.Sampled,
            LampBounceLayers,
            Label: "lamp-bounce-maps"));
        // One view spans every layer for sampling, while the per-layer views serve as render
        // targets for BeginLampBounceMap.
        _lampBounceMapArray = _lampBounceMaps.CreateView(new RhiTextureViewDescriptor(
            ArrayLayerCount: LampBounceLayers,
            Dimension: RhiTextureViewDimension.ViewArray,
            Label: "lamp-bounce-maps.array"));
        _lampBounceMapLayers = new IRhiTextureView[LampBounceLayers];
        for (int i = 0; i < _lampBounceMapLayers.Length; i++)
        {
            _lampBounceMapLayers[i] = _lampBounceMaps.CreateView(new RhiTextureViewDescriptor(
                BaseArrayLayer: i,
                ArrayLayerCount: 1,
                Label: $"lamp-bounce-maps.{i}"));
        }
    }

    private void DisposeLampBounceMaps()
    {
        // Two extra entries hold the array view and the texture, which are disposed after the
        // per-layer views.
        IDisposable?[] disposables = new IDisposable?[_lampBounceMapLayers.Length + 2];
        int disposableCount = 0;
        foreach (IRhiTextureView layer in _lampBounceMapLayers)
        {
            disposables[disposableCount++] = layer;
        }

        disposables[disposableCount++] = _lampBounceMapArray;
        disposables[disposableCount++] = _lampBounceMaps;
        foreach (IDisposable? disposable in disposables)
        {
            disposable?.Dispose();
        }

        // Resetting to an empty array and nulls lets EnsureLampBounceMaps reallocate; drawn flags
        // are cleared and the version bumped so consumers see the maps are gone.
        _lampBounceMapLayers = Array.Empty<IRhiTextureView>();
        _lampBounceMapArray = null;
        _lampBounceMaps = null;
        Array.Clear(_lampBounceDrawn);
        _lampBounceMapVersion++;
    }

    /// <summary>Composes one slot's world-to-clip matrix relative to a rebased origin.</summary>
    private static Matrix4f LampMapMatrix(Vector3d position, Matrix3f rotation, in Matrix4f projection, Vector3d origin)
    {
        // The origin is subtracted in double precision before narrowing to float, so large world
        // coordinates keep precision near the origin.
        var t = new Vector3f(
            (float)(position.X - origin.X),
            (float)(position.Y - origin.Y),
            (float)(position.Z - origin.Z));
        // The translation term is the rebased offset rotated by the transposed rotation and
        // negated.
        Vector3f reference = -rotation.Transposed().Transform(t);
        return projection * Matrix4f.CreateRigid(rotation, reference);
    }

    /// <summary>Whether lamp shadow maps are wanted this frame.</summary>
    public bool WantsLampShadowMaps => WillMarchLamps();

    /// <summary>How many light slots the lamp shadow maps cover.</summary>
    public int LampShadowMapSlots => LampMapSlotCount;

    /// <summary>Installs one frame's slot table (a single slot, or a six-slot wide entry).</summary>
    public void SetLampShadowMapSlots(ReadOnlySpan<int> slotPerLight)
    {
        ThrowIfDisposed();
        Array.Fill(_lampMapSlotOf, -1);
        for (int i = 0, n = Math.Min(slotPerLight.Length, _lampMapSlotOf.Length); i < n; i++)
        {
            int slot = slotPerLight[i];
            // The low eight bits give the first slot, and bit 256 marks an entry spanning
            // CubeFaces slots; 266 with six faces means slots 10 to 15, kept only if 16 ≤
            // LampMapSlotCount.
            int first = slot & 255;
            int size = (slot & 256) == 0 ? 1 : CubeFaces;
            // Negative values are rejected before the range test, and a valid entry is stored
            // still packed.
            _lampMapSlotOf[i] = slot >= 0 && first + size <= LampMapSlotCount ? slot : -1;
        }
    }

    /// <summary>
    /// Starts an <c>R16Float</c> shadow-depth pass into <paramref name="slot"/>'s lamp map face.
    /// </summary>
    public bool BeginLampShadowMap(int slot, Vector3d position, Matrix3f rotation,
        in Matrix4f projection)
    {
        ThrowIfDisposed();
        // Only the single slot index is range-checked here.
        if (slot < 0 || slot >= LampMapSlotCount)
        {
            return false;
        }

        EnsureLampMaps();
        _shadowPipelines ??= new ShadowPipelineCache(_device, _materialLayout, RhiTextureFormat.R16Float);
        ClosePass();
        CloseScenePass();
        CloseShadowPass();
        _lampMapPositions[slot] = position;
        _lampMapRotations[slot] = rotation;
        _lampMapProjections[slot] = projection;
        // Marks the slot so its recorded pose and projection count as drawn.
        _lampMapDrawn[slot] = true;
        OpenShadowLayer(_lampMapLayers[slot], 256, $"lampmap{slot}", rotation, false);
        return true;
    }
}
