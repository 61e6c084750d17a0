/*
 * Handles the device's colour-grading lookup, per-frame history invalidation, the HUD layer and
 * the lamp bounce and shadow map slots. SetColourLookup repacks three floats per texel into RGBA
 * half floats and uploads them as one 3-D texture, which GradeSize exposes to post-processing.
 * ResetHistory accumulates reasons that ConsumeHistoryReset merges with camera jumps, turns and
 * zooms found by DetectDiscontinuity, then raises a flag that EndHistoryReset clears.
 * BeginHudLayer redirects sprite draws into an output-sized texture, and ComposeHudLayer blurs it
 * into a glow chain and blends it over the frame in one fullscreen pass. The lamp methods store
 * per-slot poses, open shadow layers, and pack matrices built by LampMapMatrix into float buffers.
 */
namespace FentaTec.Rendering.Pipeline;

using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

public sealed partial class GraphicsDevice : IGraphicsDevice
{
    /// <summary>
    /// Sets the 3-D colour grading lookup, uploaded as one texture per change. <c>null</c>
    /// removes it.
    /// </summary>
    public void SetColourLookup(ColourLookupTable? table)
    {
        ThrowIfDisposed();

        // Retired rather than disposed: commands still in flight may sample it.
        if (_colourLut is { } previous)
        {
            _retired.Retire(previous);
            // The LUT fields are cleared even when a new table follows, so a null table leaves
            // GradeSize returning zero.
            _colourLut = null;
            _colourLutSize = 0;
        }

        if (table is null)
        {
            return;
        }

        var size = table.Size;
        // Texel count of a cube of edge size, e.g. size 16 gives 4096 texels and a half array of
        // 16384 entries.
        var texels = size * size * size;
        var source = table.Entries;
        // Source entries hold three floats per texel but the texture is Rgba16Float, so each texel
        // is padded with an alpha of 1.
        var halves = new Half[texels * 4];

        for (var i = 0; i < texels; i++)
        {
            halves[(i * 4) + 0] = (Half)source[(i * 3) + 0];
            halves[(i * 4) + 1] = (Half)source[(i * 3) + 1];
            halves[(i * 4) + 2] = (Half)source[(i * 3) + 2];
            halves[(i * 4) + 3] = (Half)1f;
        }

        _colourLut = _device.CreateTexture(new RhiTextureDescriptor(
            size, size, RhiTextureFormat.Rgba16Float, RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            DepthOrArrayLayers: size, MipLevelCount: 1, SampleCount: 1, Dimension: RhiTextureViewDimension.Texture3D,
            Label: $"grade.{table.Name}"));
        _device.WriteTexture(
            new RhiTextureRegion(_colourLut, 0, default),
            halves,
            bytesPerRow: size * 4 * sizeof(ushort),
            new RhiExtent3D(size, size, size));
        // The size is recorded only after the upload, and GradeSize returns it as the lookup edge
        // length.
        _colourLutSize = size;
    }

    /// <summary>
    /// Returns zero when no LUT is loaded, when a debug mask view is active, or when ColourLookup
    /// is not positive; the negated comparison also treats NaN as off.
    /// </summary>
    private float GradeSize(in PostProcessSettings post) =>
        _colourLut is null || !(post.ColourLookup > 0f) || DebugViews.IsMask(_debugView) ? 0f : _colourLutSize;

    private void DisposeGrade()
    {
        // Disposes the LUT immediately, unlike SetColourLookup, which hands the old texture to the
        // retire list.
        _colourLut?.Dispose();
        _colourLut = null;
    }

    /// <summary>
    /// Marks damped history invalid for the coming frame.
    /// </summary>
    public void ResetHistory(HistoryResetReason reason)
    {
        ThrowIfDisposed();
        // Reasons are OR-ed, so several requests before the next frame all survive until
        // ConsumeHistoryReset clears them.
        _historyResetPending |= reason;
    }

    /// <summary>True while damped history is considered invalid, after an explicit reset or a detected discontinuity.</summary>
    internal bool HistoryResetThisFrame => _historyResetThisFrame;

    /// <summary>
    /// Folds detected discontinuities into the requested reason and, when any is pending,
    /// invalidates this frame's history.
    /// </summary>
    private void ConsumeHistoryReset()
    {
        _historyResetPending |= DetectDiscontinuity();

        if (_historyResetPending != HistoryResetReason.None)
        {
            var logger = _logger;
            if (logger is not null && logger.IsEnabled(LogLevel.Debug, "Renderer"))
            {
                logger.Debug("Renderer", $"History reset: {_historyResetPending}.");
            }

            _historyResetPending = HistoryResetReason.None;
            _historyResetThisFrame = true;
            // Clearing _hasPreviousFrame makes DetectDiscontinuity report nothing until it is set
            // again, so there is no comparison against the stale previous camera.
            _hasPreviousFrame = false;

            // Every pass re-seeds instead of fading from stale state.
            _tracedSun?.Invalidate();
            // Passes that were never created are null and simply skipped.
            _tracedLamps?.Invalidate();
            _volumetricFog?.Invalidate();
        }
    }

    private HistoryResetReason DetectDiscontinuity()
    {
        // With no previous frame there is nothing to compare, so no reason is reported.
        if (!_hasPreviousFrame)
        {
            return HistoryResetReason.None;
        }

        var result = HistoryResetReason.None;
        var dx = _cameraPositionPrecise.X - _previousCameraPosition.X;
        var dy = _cameraPositionPrecise.Y - _previousCameraPosition.Y;
        var dz = _cameraPositionPrecise.Z - _previousCameraPosition.Z;

        // Squared distances avoid a square root; with a 10 m threshold, a move of (6, 8, 0) gives
        // 100, which is not above 100, so it does not reset.
        if ((dx * dx) + (dy * dy) + (dz * dz) > DiscontinuityMetres * DiscontinuityMetres)
        {
            result |= HistoryResetReason.Discontinuity;
        }

        // Dot of the current and previous forward vectors, read off the rotations.
        var c = (_viewToWorld.M13 * _previousViewToWorld.M13)
            + (_viewToWorld.M23 * _previousViewToWorld.M23)
            + (_viewToWorld.M33 * _previousViewToWorld.M33);

        // For unit forward vectors c is the cosine of the turn angle, e.g. a 90° turn gives 0,
        // which trips any positive threshold cosine.
        if (c < DiscontinuityTurnCosine)
        {
            result |= HistoryResetReason.Discontinuity;
        }

        // The 1e-06 floor keeps a zero previous scale from dividing by zero. The ratio above
        // DiscontinuityZoom or below its reciprocal flags only cloud history, not surfaces.
        var ratio = _unprojection.YScale / MathF.Max(_previousUnprojection.YScale, 1e-06f);

        // Zoom in either direction counts, e.g. YScale going from 1.0 to 2.5 with a zoom limit of
        // 2 gives a ratio of 2.5 and flags ProjectionChanged.
        if (ratio > DiscontinuityZoom || ratio < 1f / DiscontinuityZoom)
        {
            result |= HistoryResetReason.ProjectionChanged;
        }

        return result;
    }

    private void EndHistoryReset()
    {
        // Only this method clears the flag raised in ConsumeHistoryReset, so HistoryResetThisFrame
        // stays true until it runs.
        _historyResetThisFrame = false;
    }

    /// <summary>
    /// Opens the HUD layer; while it is open 2-D draws land in it.
    /// </summary>
    /// <remarks>
    /// Returns false outside a frame, when a layer is already open, or when the output is too small.
    /// </remarks>
    public bool BeginHudLayer()
    {
        ThrowIfDisposed();

        var width = CurrentMode.Width;
        var height = CurrentMode.Height;

        // An output one pixel wide or tall or smaller gets no layer, and neither does a second
        // open while one is active.
        if (!_inFrame || _hudActive || width <= 1 || height <= 1)
        {
            return false;
        }

        // Exactly the output's extent, recreated when it changes.
        if (_hudLayer is null || _hudLayer.Width != width || _hudLayer.Height != height)
        {
            if (_hudLayer is not null)
            {
                // The old layer is retired rather than disposed, as in SetColourLookup, because
                // queued commands may still reference it.
                _retired.Retire(_hudLayer);
            }

            _hudLayer = _device.CreateTexture(new RhiTextureDescriptor(
                width, height, PresentFormat,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
                Label: "frame.hud"));
        }

        // Ends whatever pass is open so later 2-D draws start a new pass.
        ClosePass();
        _hudActive = true;
        // Stays true until a draw into the layer performs its opening clear; ComposeHudLayer reads
        // it to learn whether anything was drawn.
        _hudClearPending = true;

        _sprites.DrawsIntoLayer = true;

        return true;
    }

    /// <summary>
    /// Closes the HUD layer and blends what it drew over the frame, through the effects the
    /// settings ask for.
    /// </summary>
    public void ComposeHudLayer(in HudFxSettings fx)
    {
        ThrowIfDisposed();

        // Without an open layer there is nothing to compose, and the call is a no-op.
        if (!_hudActive || _hudLayer is not { } layer)
        {
            return;
        }

        // A layer whose opening clear never landed drew nothing, and the frame stays untouched.
        var drew = !_hudClearPending;

        // The pass still targeting the layer is closed before the layer is ended and sampled
        // below.
        ClosePass();

        // Runs even when nothing was drawn, so sprite output is always restored to its layered or
        // unlayered state.
        EndHudLayer();

        if (!drew)
        {
            return;
        }

        var width = CurrentMode.Width;
        var height = CurrentMode.Height;

        // Builds the effect pipeline lazily on the first composed layer.
        BuildHudFx();

        _hudGlow ??= new Draw2D.BackdropBlurPass(_device, FramesInFlight, _retired);

        var encoder = Encoder();

        using (var glowPass = encoder.BeginComputePass(new RhiComputePassDescriptor(null, "hud.glow")))
        {
            // Records the blur of the HUD layer into the glow chain that the three glow bindings
            // read below.
            _hudGlow.Record(glowPass, layer.View, width, height, FrameSlot);
        }

        var chain = _hudGlow.Chain;

        _hudFxBindings.Bind("uHud", layer.View);
        _hudFxBindings.Bind("uHudSampler", _hudFxSampler);
        _hudFxBindings.Bind("uGlow0", chain[0].View);
        // Indices are clamped to the chain's last level, e.g. a one-level chain binds chain[0] to
        // all three glow slots.
        _hudFxBindings.Bind("uGlow1", chain[Math.Min(1, chain.Count - 1)].View);
        _hudFxBindings.Bind("uGlow2", chain[Math.Min(2, chain.Count - 1)].View);

        // The blurred backdrop is used only when it is fresh, has a source and has at least one
        // level; otherwise uScene falls back to the layer and uSceneBlur to the first glow level,
        // so every binding is always filled.
        var blurred = _backdropFresh && _backdropSource is not null
            && (_backdropBlur?.Chain?.Count ?? 0) > 0;
        var blurChain = blurred ? _backdropBlur!.Chain : null;

        _hudFxBindings.Bind("uScene", blurred ? _backdropSource!.View : layer.View);
        _hudFxBindings.Bind(
            "uSceneBlur",
            blurChain is not null ? blurChain[Math.Min(2, blurChain.Count - 1)].View : chain[0].View);

        var push = HudFxPush.From(in fx, width, height, blurred, PresentFormat.IsSrgb());
        // When sprites draw into a layer whose clear is still pending, this pass clears the frame
        // target instead of loading it, and the pending flag is dropped after the pass.
        var loadDip = DrawsIntoLayer && _layerClearPending;
        var frame = Encoder();

        var attachments = new[]
        {
            new RhiColorAttachment(
                FrameDrawTarget,
                Load: loadDip ? RhiLoadOp.Clear : RhiLoadOp.Load,
                Store: RhiStoreOp.Store,
                ClearValue: RhiClearColor.Transparent),
        };

        using (var pass = frame.BeginRenderPass(new RhiRenderPassDescriptor(
            attachments, DepthAttachment: null, Timestamps: _profiler.Time(RenderStage.UserInterface, "hud.fx"),
            Label: "hud.fx")))
        {
            pass.SetViewport(0f, 0f, width, height);
            pass.SetScissor(0, 0, width, height);
            // The single push-constant struct is passed as its raw bytes.
            _hudFx.Draw(pass, _hudFxBindings.GroupFor(0), MemoryMarshal.AsBytes(new ReadOnlySpan<HudFxPush>(in push)));
            pass.EndPass();
        }

        if (loadDip)
        {
            _layerClearPending = false;
        }
    }

    private void EndHudLayer()
    {
        _hudActive = false;
        _hudClearPending = false;
        // Sprites go back to whatever target _layered selects.
        _sprites.DrawsIntoLayer = _layered;
    }

    private void BuildHudFx()
    {
        // Everything below is created once and reused by every later composition.
        if (_hudFx is not null)
        {
            return;
        }

        var reflection = ShaderCatalog.GetReflection(ShaderModuleId.UiRasterLayerFx);

        _hudFxLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment), "hud.fx"));

        // Premultiplied-alpha over.
        var blend = new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.OneMinusSourceAlpha, RhiBlendOperation.Add));

        _hudFx = new FullscreenPipeline(
            _device, ShaderModuleId.UiRasterLayerFx, _hudFxLayout, PresentFormat, blend);
        _hudFxBindings = new ShaderBindings(
            _device,
            reflection,
            [_hudFxLayout],
            RhiShaderStages.Fragment,
            "hud.fx");
        // A linear clamp-to-edge sampler, so samples near the screen border do not wrap to the
        // opposite side.
        _hudFxSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            MaxAnisotropy: 1, Label: "hud.fx"));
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

    /// <summary>
    /// Reports zero slots when lamps will not be marched, so callers draw no bounce maps.
    /// </summary>
    public int LampBounceMapSlots => WillMarchLamps() ? LampBounceLayers : 0;

    // What is actually allocated rather than what was asked for, capped by the device's array layer limit.
    private int LampBounceLayers =>
        Math.Min(LampBounceMapSlotCount, _device.Limits.MaxTextureArrayLayers / CubeFaces * CubeFaces);

    public TextureHandle LampBounceMapArray => Alias(ref _lampBounceMapHandle, () =>
    {
        // The array is created on first access, so the returned view exists.
        EnsureLampBounceMaps();
        return _lampBounceMapArray!;
    });

    public int LampBounceMapVersion => _lampBounceMapVersion;

    /// <summary>
    /// Restarts the hold countdown at its full length on each call.
    /// </summary>
    public void NoteLampLevelsChanged() => _lampLevelChangeFrames = LampLevelChangeHoldFrames;

    public bool BeginLampBounceMap(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection)
    {
        ThrowIfDisposed();

        // Slots are checked against the layers actually allocated, not the configured count.
        if (slot < 0 || slot >= LampBounceLayers)
        {
            return false;
        }

        EnsureLampBounceMaps();
        _shadowPipelines ??= new ShadowPipelineCache(
            _device,
            _materialLayout,
            ShadowFormat);

        // Any open 2-D, scene or shadow pass is closed before a new shadow layer is opened.
        ClosePass();
        CloseScenePass();
        CloseShadowPass();

        _lampBouncePositions[slot] = position;
        _lampBounceRotations[slot] = rotation;
        _lampBounceProjections[slot] = projection;
        _lampBounceDrawn[slot] = true;
        // Bumped on every begin and on release, so a changed value tells readers that slot
        // contents changed.
        _lampBounceMapVersion++;

        OpenShadowLayer(_lampBounceMapLayers[slot], LampBounceMapSize, $"lampbounce{slot}", rotation, false);
        return true;
    }

    private float[] WriteLampCoarseBlock()
    {
        // Refills the same buffer every call and returns it.
        WriteLampCoarseMaps(_lampCoarseBlock);
        return _lampCoarseBlock;
    }

    private static int[] CreateNone(int count)
    {
        var a = new int[count];
        Array.Fill(a, -1);
        return a;
    }

    /// <summary>First coarse slot per rendered light, -1 where none.</summary>
    public void SetLampCoarseMapSlots(ReadOnlySpan<int> firstSlotPerLight)
    {
        ThrowIfDisposed();
        // Resets every entry first, so lights past the input length stay -1.
        Array.Fill(_lampCoarseOf, -1);
        var n = Math.Min(firstSlotPerLight.Length, _lampCoarseOf.Length);
        for (var i = 0; i < n; i++)
        {
            var s = firstSlotPerLight[i];
            // A slot is kept only if all CubeFaces consecutive layers fit, e.g. with 252 layers
            // and 6 faces, slot 246 fits and slot 247 does not.
            _lampCoarseOf[i] = s >= 0 && s + CubeFaces <= LampBounceLayers ? s : -1;
        }
    }

    private void WriteLampCoarseMaps(Span<float> destination)
    {
        // Cleared up front, so lights without a slot and undrawn faces read as zeros, as does
        // everything when no maps exist.
        destination.Clear();
        if (_lampBounceMaps is null)
        {
            return;
        }

        var eye = new Vector3d(
            _cameraPosition.X,
            _cameraPosition.Y,
            _cameraPosition.Z);
        // At most 160 lights are written, each taking CubeFaces blocks of 16 floats.
        var n = Math.Min(_localLightCount, 160);
        Span<float> m = stackalloc float[12];
        for (var i = 0; i < n; i++)
        {
            var slot = _lampCoarseOf[i];
            if (slot < 0)
            {
                continue;
            }

            for (var axis = 0; axis < CubeFaces; axis++)
            {
                var map = slot + axis;
                if (!_lampBounceDrawn[map])
                {
                    continue;
                }

                // Light i, face axis lands at ((i × CubeFaces) + axis) × 16, e.g. light 2, face 3
                // with 6 faces starts at float 240.
                var span = destination.Slice(((i * CubeFaces) + axis) * 16, 16);
                var vp = LampMapMatrix(
                    _lampBouncePositions[map],
                    _lampBounceRotations[map],
                    in _lampBounceProjections[map],
                    eye);
                // Only rows 1, 2 and 4 of the matrix are packed; depth comes instead from the
                // projection's M33 and M34 in floats 12 and 13.
                m[0] = vp.M11; m[1] = vp.M12; m[2] = vp.M13; m[3] = vp.M14;
                m[4] = vp.M21; m[5] = vp.M22; m[6] = vp.M23; m[7] = vp.M24;
                m[8] = vp.M41; m[9] = vp.M42; m[10] = vp.M43; m[11] = vp.M44;
                m.CopyTo(span);
                span[12] = _lampBounceProjections[map].M33;
                span[13] = _lampBounceProjections[map].M34;
                span[14] = 1f;
                // The layer index is stored as a float in the last entry of the block.
                span[15] = map;
            }
        }
    }

    public void WriteLampBounceMaps(Vector3d origin, Span<float> destination)
    {
        ThrowIfDisposed();

        destination.Clear();
        // Each slot takes 20 floats, so the destination length also limits the count, e.g. 100
        // floats cover 5 slots.
        var n = Math.Min(LampBounceLayers, destination.Length / 20);
        Span<float> m = stackalloc float[16];
        for (var i = 0; i < n; i++)
        {
            if (!_lampBounceDrawn[i])
            {
                continue;
            }

            // Layout per slot is the full 16-float matrix, the projection's M33 and M34, a 1, and
            // a final float left at zero.
            var span = destination.Slice(i * 20, 20);
            var vp = LampMapMatrix(
                _lampBouncePositions[i],
                _lampBounceRotations[i],
                in _lampBounceProjections[i],
                origin);
            m[0] = vp.M11; m[1] = vp.M12; m[2] = vp.M13; m[3] = vp.M14;
            m[4] = vp.M21; m[5] = vp.M22; m[6] = vp.M23; m[7] = vp.M24;
            m[8] = vp.M31; m[9] = vp.M32; m[10] = vp.M33; m[11] = vp.M34;
            m[12] = vp.M41; m[13] = vp.M42; m[14] = vp.M43; m[15] = vp.M44;
            m.CopyTo(span);
            span[16] = _lampBounceProjections[i].M33;
            span[17] = _lampBounceProjections[i].M34;
            span[18] = 1f;
        }
    }

    private void EnsureLampBounceMaps()
    {
        if (_lampBounceMaps is not null)
        {
            return;
        }

        // One array texture holds every bounce layer, and per-layer views are made from it below.
        _lampBounceMaps = _device.CreateTexture(new RhiTextureDescriptor(
            LampBounceMapSize,
            LampBounceMapSize,
            ShadowFormat,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            LampBounceLayers,
            Label: "lamp-bounce-maps"));
        // Whole-array view used for sampling; the single-layer views below are the render targets
        // that BeginLampBounceMap opens.
        _lampBounceMapArray = _lampBounceMaps.CreateView(new RhiTextureViewDescriptor(
            RhiTextureFormat.Undefined,
            BaseMipLevel: 0,
            MipLevelCount: 0,
            BaseArrayLayer: 0,
            ArrayLayerCount: LampBounceLayers,
            Dimension: RhiTextureViewDimension.Texture2DArray,
            Label: "lamp-bounce-maps.array"));

        _lampBounceMapLayers = new IRhiTextureView[LampBounceLayers];
        for (var i = 0; i < _lampBounceMapLayers.Length; i++)
        {
            _lampBounceMapLayers[i] = _lampBounceMaps.CreateView(new RhiTextureViewDescriptor(
                RhiTextureFormat.Undefined,
                BaseMipLevel: 0,
                MipLevelCount: 0,
                BaseArrayLayer: i,
                ArrayLayerCount: 1,
                Dimension: RhiTextureViewDimension.Texture2D,
                Label: $"lamp-bounce-maps.{i}"));
        }
    }

    private void DisposeLampBounceMaps()
    {
        IRhiTextureView[] layers = _lampBounceMapLayers;
        // Views are gathered ahead of the texture, so they are disposed before the texture they
        // were made from.
        IDisposable[] toDispose = new IDisposable[layers.Length + 2];
        var i = 0;
        foreach (var layer in layers)
        {
            toDispose[i++] = layer;
        }
        toDispose[i++] = _lampBounceMapArray!;
        toDispose[i++] = _lampBounceMaps!;

        foreach (var resource in toDispose)
        {
            resource?.Dispose();
        }

        // Resetting the fields lets EnsureLampBounceMaps recreate everything, and clearing the
        // drawn flags stops the write methods from emitting stale slots.
        _lampBounceMapLayers = [];
        _lampBounceMapArray = null;
        _lampBounceMaps = null;
        Array.Clear(_lampBounceDrawn);
        _lampBounceMapVersion++;
    }

    /// <summary>
    /// The one derivation of a lamp map's view-projection matrix, with the lamp's position taken
    /// relative to <paramref name="origin"/>.
    /// </summary>
    private static Matrix4f LampMapMatrix(
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection,
        Vector3d origin)
    {
        // Subtracting in double before converting keeps small offsets precise even when both
        // points are far from the world origin.
        var local = new Vector3f(
            (float)(position.X - origin.X),
            (float)(position.Y - origin.Y),
            (float)(position.Z - origin.Z));
        // The eye translation of the rigid world-to-view transform is minus the transposed
        // rotation applied to the lamp's relative position.
        var eye = -rotation.Transposed().Transform(local);
        return projection * Matrix4f.CreateRigid(rotation, eye);
    }

    /// <summary>Whether lamp shadow maps will be drawn this frame.</summary>
    public bool WantsLampShadowMaps => WillMarchLamps();

    /// <summary>The number of lamp shadow map slots.</summary>
    public int LampShadowMapSlots => LampMapSlotCount;

    /// <summary>Slot word per light, -1 where the light casts no shadow or the slot is out of range.</summary>
    public void SetLampShadowMapSlots(ReadOnlySpan<int> slotPerLight)
    {
        ThrowIfDisposed();

        // Resets every entry first, so lights past the input length or rejected below read -1.
        Array.Fill(_lampMapSlotOf, -1);

        var n = Math.Min(slotPerLight.Length, _lampMapSlotOf.Length);
        for (var i = 0; i < n; i++)
        {
            var word = slotPerLight[i];
            var slot = word & 255;
            var size = (word & LampMapCubeBit) != 0 ? CubeFaces : 1;
            // The low 8 bits give the first slot and the cube bit claims CubeFaces slots, e.g.
            // slot 10 with the cube bit and 6 faces needs 16 ≤ LampMapSlotCount; the whole word,
            // flags included, is stored, and negative words are rejected.
            _lampMapSlotOf[i] = word >= 0 && slot + size <= LampMapSlotCount ? word : -1;
        }
    }

    public bool BeginLampShadowMap(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection)
    {
        ThrowIfDisposed();

        // Unlike the bounce maps, the bound here is the configured slot count.
        if (slot < 0 || slot >= LampMapSlotCount)
        {
            return false;
        }

        EnsureLampMaps();
        _shadowPipelines ??= new ShadowPipelineCache(
            _device,
            _materialLayout,
            ShadowFormat);

        ClosePass();
        CloseScenePass();
        CloseShadowPass();

        _lampMapPositions[slot] = position;
        _lampMapRotations[slot] = rotation;
        _lampMapProjections[slot] = projection;
        _lampMapDrawn[slot] = true;

        // The per-slot pose is stored before the layer is opened.
        OpenShadowLayer(_lampMapLayers[slot], LampMapSize, $"lampmap{slot}", rotation, false);
        return true;
    }

    public bool CachesLampShadowMaps => true;
}
