namespace FentaTec.Rendering.Pipeline;

using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Mesh3D;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Sky;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;

public sealed partial class GraphicsDevice : IDisposable
{
    /// <summary>Destroys the staged textures and drops them from the sprite batch.</summary>
    private void ReleaseStaged()
    {
        foreach (var texture in _staged)
        {
            _textures.Destroy(texture);
            _sprites.ForgetTexture(texture.Id);
        }

        // The list is cleared only after every texture has been destroyed and forgotten by the
        // sprite batch.
        _staged.Clear();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>The six-layer cube map the environment's faces write into.</summary>
    private sealed record EnvironmentCube(IRhiTexture Texture, IRhiBindGroup Group, int Edge);

    public TextureHandle CreateCubeTexture(int edge, string name)
    {
        ThrowIfDisposed();
        if (edge <= 0)
        {
            throw new GraphicsDeviceException($"A cube '{name}' has an edge of {edge}, which is not a length.");
        }

        IRhiDevice device = _device;
        IRhiTexture texture = device.CreateTexture(new(
            edge, edge, RhiTextureFormat.Bgra8Unorm, RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination,
            CubeFaces, 1, 1, RhiTextureViewDimension.Cube, name));

        // Every face starts cleared to zero.
        Bgra32[] flat = new Bgra32[edge * edge];
        for (int face = 0; face < CubeFaces; face++)
        {
            WriteCubeFace(texture, face, flat);
        }

        IRhiTextureView view = texture.CreateView(new(
            default, 0, 0, 0, CubeFaces, RhiTextureViewDimension.Cube, name));
        IRhiBindGroup group = _device.CreateBindGroup(new(_cubeLayout,
            [RhiBindGroupEntry.Of(0, view), RhiBindGroupEntry.Of(1, _cubeSampler)], name));

        TextureHandle handle = _textures.Reserve();
        _cubes[handle.Id] = new EnvironmentCube(texture, group, edge);
        return handle;
    }

    public void UpdateCubeFace(TextureHandle cube, int face, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        if (!cube.IsValid || !_cubes.TryGetValue(cube.Id, out EnvironmentCube found))
        {
            throw new GraphicsDeviceException($"{cube} is not a cube map of this device.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(face);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(face, CubeFaces);
        // Longer spans are accepted and trimmed to edge² texels. Only a span that is too short is
        // rejected.
        if (pixels.Length < found.Edge * found.Edge)
        {
            throw new ArgumentException(
                $"A face of a {found.Edge}-texel cube needs {found.Edge * found.Edge} pixels, not {pixels.Length}.",
                nameof(pixels));
        }

        WriteCubeFace(found.Texture, face, pixels[..(found.Edge * found.Edge)]);
    }

    public void SetEnvironmentCube(TextureHandle cube)
    {
        ThrowIfDisposed();
        _environmentCube = cube;
    }

    /// <summary>The cube the forward pipeline is built against this frame, and whether it is the real one.</summary>
    private (bool Differs, IRhiBindGroup Group) EnvironmentFor()
    {
        TextureHandle chosen = _environmentCube;
        return chosen.IsValid && _cubes.TryGetValue(chosen.Id, out EnvironmentCube found)
            ? (true, found.Group)
            : (false, _cubeGroup);
    }

    /// <summary>Writes one cube face's pixels into its layer of the cube.</summary>
    private void WriteCubeFace(IRhiTexture texture, int face, ReadOnlySpan<Bgra32> pixels)
    {
        int edge = texture.Width;
        // A cube face is a *layer* of the one cube, at the base mip, and the copy addresses it so.
        IRhiDevice device = _device;
        RhiTextureRegion region = new(texture, 0, new(0, 0, face));
        // The row pitch is edge × 4 bytes, one Bgra32 texel being 4 bytes. The layer index in the
        // origin picks the face.
        device.WriteTexture(ref region, pixels, edge * 4, new(edge, texture.Height, 1));
    }

    /// <summary>Releases the cube maps and their bind groups.</summary>
    private void DisposeCubes()
    {
        foreach (EnvironmentCube found in _cubes.Values)
        {
            found.Group.Dispose();
            found.Texture.Dispose();
        }

        _cubes.Clear();
        // The handle is reset so EnvironmentFor falls back to the default group rather than
        // looking up a cube that has been disposed.
        _environmentCube = TextureHandle.None;
    }

    /// <summary>
    /// Which of the scene-looking convars this backend does not turn into work.
    /// </summary>
    private static string[] UnimplementedOn(bool temporal, bool gi, bool traced, bool metered)
    {
        List<string> unmet = [];
        unmet.AddRange(temporal ? [] : new[] { "r_taa" });
        unmet.AddRange(gi ? [] : new[] { "r_screen_gi", "r_surface_cache" });
        unmet.AddRange(traced
            ? []
            : new[] { "r_rt_shadows", "r_rt_lights", "r_rt_reflections" });
        unmet.AddRange(metered ? [] : new[] { "r_autoexposure" });

        return unmet.ToArray();
    }

    /// <summary>
    /// The exposure the world is lit by this scene.
    /// </summary>
    public float SceneExposure
    {
        get
        {
            // Outside a capture the meter's value was last taken during the one being
            // discarded, so it must not stand in for this one.
            if (!_capturing)
            {
                return 1f;
            }

            return MathF.Max(
                ExposureCVars.EffectiveExposure * (_autoExposure?.Adapted ?? 1f), 0.001f);
        }
    }

    /// <inheritdoc />
    public void SetTextureQuality(int maxAnisotropy) => _textures.MaxAnisotropy = maxAnisotropy;

    /// <inheritdoc />
    public void SetPointMips(bool point) => _textures.PointMips = point;

    /// <inheritdoc />
    public void SetStageTiming(bool enabled) => _profiler.Enabled = enabled;

    /// <inheritdoc />
    public IReadOnlyList<RenderStageTiming> StageTimings() => _profiler.Ledger.Timings();

    /// <inheritdoc />
    public GpuFrameTiming GpuTiming() => _profiler.Ledger.TotalTiming();

    /// <inheritdoc />
    public IReadOnlyList<RenderPassTiming> PassTimings() => _profiler.Ledger.PassTimings();

    /// <inheritdoc />
    public void SetComputeTimingLabel(string? label) => _computeTimingLabel = label;

    /// <inheritdoc />
    public IReadOnlyList<RenderPassTiming> WorstFramePassTimings(double fraction, out int frames, out double averageMilliseconds)
        => _profiler.Ledger.WorstFramePassTimings(fraction, out frames, out averageMilliseconds);

    /// <inheritdoc />
    public GpuFrameTiming GpuMeasuredTiming() => _profiler.Ledger.MeasuredTiming();

    /// <inheritdoc />
    public IGpuWorkMarker MarkRecordedWork()
    {
        ThrowIfDisposed();
        RecordedWorkMarker marker = new();
        // A marker asked for mid-frame is left unarmed until the frame is submitted, so it waits
        // for work that is still being recorded.
        if (_inFrame)
        {
            _unarmedMarkers.Add(marker);
        }
        else
        {
            // Between frames there is no frame submission to wait behind, so the marker is
            // armed against the work already submitted.
            marker.Arm(_device.MarkSubmittedWork());
        }

        return marker;
    }

    /// <summary>Makes every marker requested mid-frame stand behind what that frame has recorded so far.</summary>
    private void ArmRecordedWorkMarkers()
    {
        if (_unarmedMarkers.Count == 0)
        {
            return;
        }

        // One device marker, shared by every marker waiting on this frame.
        IRhiWorkMarker recorded = _device.MarkSubmittedWork();
        foreach (RecordedWorkMarker marker in _unarmedMarkers)
        {
            marker.Arm(recorded);
        }

        _unarmedMarkers.Clear();
    }

    // The bracketed stage, which brackets its GPU passes as well as its CPU record time.

    /// <inheritdoc />
    public void BeginStageTiming(RenderStage stage) => SetStageBracket(stage);

    /// <inheritdoc />
    public void EndStageTiming() => SetStageBracket(null);

    private void SetStageBracket(RenderStage? stage)
    {
        // Setting the same stage again is ignored, so the timed pass is not closed and split for
        // no change.
        if (_stageBracket == stage)
        {
            return;
        }

        _stageBracket = stage;

        // When profiling is off there is no timed pass to close for the stage.
        if (_profiler.Enabled)
        {
            ClosePass();
        }
    }

    /// <summary>Sets the surface material the next draws use.</summary>
    public void SetMaterialOverride(in SurfaceMaterial material) => _material = material;

    /// <summary>Sets the alpha-hash seed the next alpha-keyed draws are rendered with.</summary>
    public void SetAlphaHash(float seed) => _alphaHashSeed = seed;

    /// <summary>Pairs a detail texture with a diffuse texture, or unpairs it when the detail is not this device's.</summary>
    public void SetTextureDetail(TextureHandle diffuse, TextureHandle detail)
    {
        ThrowIfDisposed();
        if (_textures.Find(diffuse) is null)
        {
            throw new GraphicsDeviceException($"{diffuse} does not belong to this device.");
        }

        if (_textures.Find(detail) is not null)
        {
            PairDetail(diffuse.Id, detail.Id);
        }
        else
        {
            UnpairDetail(diffuse.Id);
        }
    }

    /// <summary>Sets the device-wide detail amplitude.</summary>
    public void SetMaterialDetail(float strength)
    {
        ThrowIfDisposed();
        // Negative strengths are clamped to zero. The new value reaches the GPU on the next
        // WriteSurfaceBlock.
        _materialDetail = MathF.Max(strength, 0f);
    }

    /// <summary>Sets the ambient occlusion pass's settings.</summary>
    public void SetAmbientOcclusion(in AmbientOcclusionSettings settings) => _occlusionSettings = settings;

    /// <summary>Whether a scene capture is in progress.</summary>
    private bool Capturing => _capturing;

    public bool BeginSceneCapture(in SceneTargetDescription description)
    {
        ThrowIfDisposed();
        if (_capturing)
        {
            throw new GraphicsDeviceException("A scene capture is already in progress.");
        }

        // When false is returned, no capture state changes and _capturing stays false, so
        // EndSceneCapture will do nothing for this frame.
        if (!Capabilities.SupportsSceneCapture || !description.Deferred || CapturingCards)
        {
            // Without a deferred capture the scene is drawn forward.
            return false;
        }

        // Any pass still open from before the capture is closed first, so the G-buffer pass can
        // begin on a fresh encoder state.
        ClosePass();

        // Zero or negative widths and heights are raised to 1 so the targets are never sized to
        // nothing. Present sizes pass through, and 0 means the scene size is used.
        EnsureDeferred(
            Math.Max(1, description.Width),
            Math.Max(1, description.Height),
            description.PresentWidth,
            description.PresentHeight);
        // This runs after EnsureDeferred because the surface uniform may only come into being on
        // that call.
        WriteSurfaceBlock();

        _sunTraced = false;
        // Until something says otherwise the screen may hold other rendering, so once-a-world
        // work repeats rather than trusting a surface that may be gone.
        _worldSettled = false;
        // The history is reset before _capturing is set, so nothing in this frame blends against
        // accumulation kept from an earlier frame.
        ConsumeHistoryReset();
        // Until a renderer says otherwise the whole target is one view.
        _sceneViewport = new Viewport(0, 0, _scene.Width, _scene.Height);
        _foreground = false;
        _frameHasPaintedSky = false;
        // Until a shading pass runs, the lit buffer is whatever the previous frame left in it.
        _shaded = false;
        ResetGlazingFrame();
        // _capturing is set last, so SceneExposure and TakeSceneViewport only see a capture once
        // all the per-frame state above has been reset.
        _capturing = true;
        _frameDrawn = true;
        return true;
    }

    public void SetPaintedSky(bool painted)
    {
        ThrowIfDisposed();
        _paintedSky = painted;
        // The frame flag only ever gains true through this method; BeginSceneCapture resets it for
        // each capture.
        _frameHasPaintedSky |= painted;
    }

    /// <summary>The weight of the painted sky broadcast, and whether broadcast is faded into the fog.</summary>
    public void SetPaintedSkyWeight(float weight, bool fogged = true)
    {
        ThrowIfDisposed();
        _paintedSkyWeight = Math.Clamp(weight, 0f, 1f);
        _paintedSkyFogged = fogged;
    }

    /// <summary>Sets whether the lightmap modulates the ground detail.</summary>
    public void SetLightmapModulates(bool modulate)
    {
        ThrowIfDisposed();
        _groundDetail = modulate;
    }

    /// <summary>Sets the specular intensity a floor surface is given.</summary>
    public void SetFloorGloss(float gloss)
    {
        ThrowIfDisposed();
        _floorGloss = Math.Clamp(gloss, 0f, 2f);
    }

    public void BeginPass(ScenePass pass)
    {
        ThrowIfDisposed();
        // CurrentPass is set even when no capture is running, so forward drawing can still tell
        // which pass the caller is in.
        CurrentPass = pass;
        // Whatever scene pass was open ends here, and the work recorded so far is sealed.
        CloseScenePass();
        // The encoder is sealed before the capture check, so a call outside a capture still splits
        // the recorded work.
        SealEncoder("frame.scene");
        if (!_capturing || _scene is not { } scene)
        {
            return;
        }

        // Each scene pass owns its render pass, in the order the frame records them.
        switch (pass)
        {
            case ScenePass.Geometry:
            {
                BeginGeometryPass(scene);
                return;
            }
            case ScenePass.GlassLayer:

                BeginGlassLayerPass(scene);
                return;

            case ScenePass.Forward:

                // Shading has to be recorded and sealed before the forward pass opens, because the
                // forward pass loads the lit target that shading writes.
                RecordShading();
                PrepareGlazing();
                SealEncoder("frame.shading");
                BeginForwardPass(scene);
                return;
        }
    }

    /// <summary>Opens the G-buffer pass the deferred geometry rasterizes into.</summary>
    private void BeginGeometryPass(SceneTargetSet scene, bool resume = false)
    {
        ClosePass();
        // A resumed pass keeps what the attachments already hold rather than starting from clear.
        RhiLoadOp load = resume ? RhiLoadOp.Load : RhiLoadOp.Clear;
        RhiColorAttachment[] attachments = new RhiColorAttachment[GBufferTargets.Length];
        for (int index = 0; index < GBufferTargets.Length; index++)
        {
            attachments[index] = new RhiColorAttachment(
                scene.View(GBufferTargets[index]), load,
                RhiStoreOp.Store, RhiClearColor.Transparent);
        }

        _scenePass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            attachments,
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), load, RhiStoreOp.Store),
            _profiler.Time(RenderStage.Geometry, "geometry"), _occlusion.CurrentSet, "geometry"));
        ApplySceneViewport(_scenePass);
    }

    /// <summary>Opens the forward pass that draws over the lit target, keeping its colour and depth.</summary>
    private void BeginForwardPass(SceneTargetSet scene)
    {
        ClosePass();
        _scenePass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            [new RhiColorAttachment(scene.View(SceneTargetId.Lit), RhiLoadOp.Load, RhiStoreOp.Store, RhiClearColor.Transparent)],
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), RhiLoadOp.Load, RhiStoreOp.Store),
            _profiler.Time(RenderStage.Forward, "forward"), null, "forward"));
        ApplySceneViewport(_scenePass);
    }

    /// <summary>Sets the viewport and scissor of a scene pass from the current scene view.</summary>
    private void ApplySceneViewport(IRhiRenderPassEncoder pass)
    {
        if (_scene is not { } scene)
        {
            return;
        }

        // The foreground layer covers the whole target in the nearest slice of depth.
        if (_foreground)
        {
            // The foreground layer maps into depth 0.9 to 1, keeping it in a depth slice separate
            // from the scene's view.
            pass.SetViewport(0f, 0f, scene.Width, scene.Height, 0.9f, 1f);
            SetClippedScissor(pass, 0, 0, scene.Width, scene.Height);
            return;
        }

        Viewport viewport = _sceneViewport;
        // A viewport width or height of zero or less means the full target size.
        int width = viewport.Width > 0 ? viewport.Width : scene.Width;
        int height = viewport.Height > 0 ? viewport.Height : scene.Height;
        pass.SetViewport(viewport.X, viewport.Y, width, height, viewport.MinDepth,
            viewport.MaxDepth == 0f && viewport.MinDepth == 0f ? 1f : viewport.MaxDepth);
        // The scissor origin is clamped to zero, but the size is passed unclamped to
        // SetClippedScissor.
        SetClippedScissor(pass, Math.Max(0, viewport.X), Math.Max(0, viewport.Y), width, height);
    }

    /// <summary>Takes the viewport for the scene while a capture is in progress.</summary>
    private bool TakeSceneViewport(in Viewport viewport)
    {
        if (!_capturing)
        {
            return false;
        }

        _sceneViewport = viewport;
        if (_scenePass is { } pass)
        {
            ApplySceneViewport(pass);
        }

        return true;
    }

    /// <summary>Switches the scene pass between the foreground layer and the scene view.</summary>
    private void SetForegroundLayer(bool foreground)
    {
        _foreground = foreground;
        if (_scenePass is { } pass)
        {
            ApplySceneViewport(pass);
        }
    }

    public void SetDebugView(DebugView view)
    {
        ThrowIfDisposed();
        _debugView = view;
    }

    public void EndPass()
    {
        ThrowIfDisposed();
        CurrentPass = ScenePass.None;
        CloseScenePass();
    }

    public void EndSceneCapture()
    {
        ThrowIfDisposed();
        if (!_capturing)
        {
            return;
        }

        // The order matters here. Geometry closes first, then shading, then the reflections and
        // temporal resolve that read the shaded result, with a seal after each stage.
        CloseScenePass();
        SealEncoder("frame.scene");
        RecordShading();
        SealEncoder("frame.shading");
        RecordSceneReflection();
        RecordGlazingReflection();
        RecordTemporal();
        SealEncoder("frame.temporal");
        ReportTracedWorld();
        // These per-frame lights and shadows are cleared only once the capture has been recorded,
        // so the next frame has to supply them again.
        _localLightCount = 0;
        _flashlight = FlashlightLight.Off;
        _shadowsDrawn = false;
        _capturing = false;
    }

    /// <summary>Records one geometry draw into the current pass from the state the next commit reads.</summary>
    private void DrawGeometryRanges(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend)
    {
        // Without an open scene pass and the G-buffer pipelines there is nothing to draw into.
        if (_scenePass is not { } pass || _geometryPipelines is not { } pipelines)
        {
            return;
        }

        // All ranges share one pipeline and one uploaded configuration.
        Span<float> configuration = stackalloc float[32];
        GBufferDrawState state = GeometryState(in modelView);
        GBufferPushBlock.Write(configuration, in state, in modelView, blend);
        _meshes.DrawRanges(
            pass, pipelines.ForState(_depthState, _cullMode, blend, _alphaReference),
            Call(mesh, 0, 0, diffuse, lightmap, blend), ranges,
            MemoryMarshal.AsBytes(configuration), _frameCounter, _surfaceGroup);
    }

    /// <returns>The geometry state as the engine's decisions stand now.</returns>
    private GBufferDrawState GeometryState(in Matrix4f modelView) => new(
        _projection, _viewToWorld, _material, _lightmapScale, _poseBlend, _alphaHashSeed,
        _detailFade, GBufferPushBlock.TerrainCameraOffset(in modelView, in _viewToWorld),
        _groundDetail, _paintedSky, _sceneExposure);

    /// <summary>Records one G-buffer draw into the current pass with the push block its deferred state demands.</summary>
    private bool DrawGeometry(
        in Mesh3D.MeshDrawCall call,
        in Matrix4f modelView,
        BlendMode blend)
    {
        if (_scenePass is not { } pass || _geometryPipelines is not { } pipelines)
        {
            return false;
        }

        Span<float> configuration = stackalloc float[32];
        GBufferDrawState state = GeometryState(in modelView);
        GBufferPushBlock.Write(configuration, in state, in modelView, blend);
        return _meshes.Draw(pass, pipelines.ForState(_depthState, _cullMode, blend, _alphaReference),
            in call, MemoryMarshal.AsBytes(configuration), _frameCounter, _surfaceGroup);
    }

    /// <summary>Records the model into the forward scene target.</summary>
    private void DrawForward(in Mesh3D.MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, BlendMode blend, bool hasLightmap)
    {
        // Without an open scene pass and the forward pipelines there is nothing to draw into.
        if (_scenePass is not { } pass || _forwardPipelines is not { } pipelines)
        {
            return;
        }

        NoteViewModelLens();

        // Transparent, rain and glass draws read the scene colour, which is taken before they draw.
        if (_scene is { } scene)
        {
            // The copy is asked for on every forward draw. Whether a copy is made depends on
            // whether this draw is transparent, rain or glass.
            TakeColourBeforeTransparency(scene, blend != BlendMode.Opaque || _material.Rain || _material.Glass);
            // Taking the colour may close the pass, so the draws that follow use the current one.
            pass = _scenePass ?? pass;
        }

        // Rain surfaces draw through their own path.
        if (_material.Rain)
        {
            DrawRain(in call, ranges, in modelView);
            return;
        }

        // Glass surfaces draw through their own path.
        if (_material.Glass)
        {
            DrawGlass(pass, in call, ranges, in modelView);
            return;
        }

        Span<float> block = stackalloc float[32];
        WriteForward(block, in modelView, blend, hasLightmap, _sceneExposure, true);
        (bool traced, IRhiBindGroup environment) = EnvironmentFor();
        IRhiRenderPipeline pipeline =
            pipelines.ForState(_depthState, _cullMode, blend, _alphaReference, traced);
        NoteRigGuideDraw(in call, ranges, block, environment);

        // An empty range list draws the whole call once rather than drawing nothing.
        if (ranges.IsEmpty)
        {
            _meshes.Draw(pass, pipeline, in call, MemoryMarshal.AsBytes(block), _frameCounter, environment);
            return;
        }

        // Each authored material window is its own draw with its own textures.
        _meshes.DrawRanges(
            pass, pipeline, in call, ranges, MemoryMarshal.AsBytes(block), _frameCounter, environment);
    }

    /// <summary>Closes the currently open scene pass, if any, so a new one can begin.</summary>
    private void CloseScenePass()
    {
        if (_scenePass is not { } pass)
        {
            return;
        }

        pass.EndPass();
        pass.Dispose();
        _scenePass = null;
    }

    /// <summary>
    /// Sizes the whole deferred frame: the scene targets and what is built over them. Callable
    /// per resolution change - every dependency is resized or rebuilt against the new views.
    /// </summary>
    private void EnsureDeferred(int width, int height, int outputWidth = 0, int outputHeight = 0)
    {
        // The history scale comes from the scene width against the output width. With no output
        // width given, the scene width is compared with itself.
        int scale = TemporalResolveSettings.HistoryScaleFor(width, outputWidth > 0 ? outputWidth : width);
        // A target set already matching size, output size and history scale is kept as it is, so
        // calling this every capture costs nothing at a steady resolution.
        if (_scene is { } scene && scene.Matches(width, height, outputWidth, outputHeight, scale))
        {
            return;
        }

        if (_scene is { } existing)
        {
            // An existing set is resized in place and the method returns early. The layouts,
            // pipelines, sky and bloom built below are made only once, when the first set is
            // created.
            existing.Resize(width, height, outputWidth, outputHeight, scale);
            // The views the accumulation reads changed identity, so the history is rebuilt.
            ResetHistory(HistoryResetReason.Resize);
            return;
        }

        // Everything from here on runs only on first creation. The pipelines take the target
        // formats rather than the views, so a later resize does not need them rebuilt.
        _scene = new SceneTargetSet(_device, width, height, outputWidth, outputHeight, _retired, scale);
        _surfaceLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            [new RhiBindGroupLayoutEntry(0,
                RhiBindingType.UniformBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment)], "surface"));
        _surfaceUniform = _device.CreateBuffer(new RhiBufferDescriptor(
            SurfaceBlockBytes, RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination, "surface"));
        // NaN never equals any float, so resetting the written copies to NaN makes the next
        // WriteSurfaceBlock upload the block even if the gloss and detail are unchanged.
        _writtenFloorGloss = float.NaN;
        _writtenMaterialDetail = float.NaN;
        // The surface uniform has to be filled before the bind group and pipelines that read it
        // are used by the first draw.
        WriteSurfaceBlock();
        _surfaceGroup = _device.CreateBindGroup(new RhiBindGroupDescriptor(
            _surfaceLayout,
            [RhiBindGroupEntry.Of(0, _surfaceUniform)], "surface"));
        _geometryPipelines = new(_device, _materialLayout,
            _surfaceLayout, [.. GBufferTargets.Select(id => SceneTargetSet.FormatOf(id))],
            SceneTargetSet.FormatOf(SceneTargetId.Depth));
        // The shading pipeline is told whether a traced world exists when it is built. A traced
        // world that appears later is not picked up by a resize alone.
        _shading = new(_device, FramesInFlight, SceneTargetSet.FormatOf(SceneTargetId.Lit),
            TracedWorld is not null);
        _forwardPipelines = new(_device, _materialLayout, _cubeLayout, SceneTargetSet.FormatOf(SceneTargetId.Lit),
            SceneTargetSet.FormatOf(SceneTargetId.Depth), _retired);
        _forwardPipelines.SetFog(_fog.Colour, _fog.DensityPerMetre);
        _forwardPipelines.SetSun(_sceneSunAmbient, _sceneSunColour);
        EnsureTemporal();
        EnsureGlazing();
        EnsureRain();
        _bloom = new(_device, FramesInFlight, _retired);

        // The rebuilt lighting is bound to the shadow map and the sky tables.
        if (_shadowArray is { } shadows)
        {
            // The shadow array is bound only if it already exists when the shading pipeline is
            // built.
            _shading.BindShadowMap(shadows);
        }

        _sky = new(_device, FramesInFlight);
        _shading.BindSky(_sky.SkyViewTable, _sky.TransmittanceTable,
            _sky.IrradianceTable, _sky.Sampler);

        _sceneResolve = new(_device, PresentFormat);
    }

    /// <summary>Writes the per-world values into the shared surface block.</summary>
    private void WriteSurfaceBlock()
    {
        if (_surfaceUniform is not { } buffer)
        {
            return;
        }

        // float.Equals treats NaN as equal to NaN, so this check skips the upload only when both
        // values match what was last written to the buffer.
        if (_floorGloss.Equals(_writtenFloorGloss) && _materialDetail.Equals(_writtenMaterialDetail))
        {
            return; // unchanged - the block already holds these values
        }

        // The detail amount at float 0 and the floor gloss at float 1.
        Span<float> values = stackalloc float[SurfaceBlockFloats];
        values[0] = _materialDetail;
        values[1] = _floorGloss;
        RhiDeviceWrites.WriteBuffer(_device, buffer, 0, values);
        _writtenFloorGloss = _floorGloss;
        _writtenMaterialDetail = _materialDetail;
    }
}
