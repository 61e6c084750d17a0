using System.Numerics;
using System.Runtime.InteropServices;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Text;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Occlusion;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Mesh3D;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.ScreenUi;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Nanite;
using GarnoVik.Rendering.Pipeline.Shadows;
using GarnoVik.Rendering.Pipeline.Sky;
using GarnoVik.Rendering.Pipeline.Smaa;
using GarnoVik.Rendering.Pipeline.SystemUi;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Terrain;
using GarnoVik.Rendering.Pipeline.Temporal;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Uploads a cube map: <paramref name="edge"/> is the length of every side, in texels. Every face starts cleared
    /// to zero.
    /// </summary>
    public TextureHandle CreateCubeTexture(int edge, string name)
    {
        ThrowIfDisposed();

        if (edge <= 0)
        {
            throw new GraphicsDeviceException($"A cube '{name}' has an edge of {edge}, which is not a length.");
        }

        var texture = _device.CreateTexture(new RhiTextureDescriptor(
            edge,
            edge,
            RhiTextureFormat.Bgra8UnormSrgb,
            RhiTextureUsage.TextureBinding | RhiTextureUsage.CopyDst,
            6,
            1,
            1,
            RhiTextureViewDimension.Cube,
            name));

        // These are default-initialised pixels, one per texel of a face. The same array is
        // uploaded to all six faces.
        var white = new Bgra32[edge * edge];

        for (var face = 0; face < 6; face++)
        {
            WriteCubeFace(texture, face, white);
        }

        var view = texture.CreateView(new RhiTextureViewDescriptor(
            ArrayLayerCount: 6,
            Dimension: RhiTextureViewDimension.Cube,
            Label: name));

        var group = _device.CreateBindGroup(new RhiBindGroupDescriptor(
            _cubeLayout,
            new[]
            {
                RhiBindGroupEntry.Of(0, view),
                RhiBindGroupEntry.Of(1, _cubeSampler)
            },
            name));

        var handle = _textures.Reserve();
        _cubes[handle.Id] = new EnvironmentCube(texture, group, edge);

        return handle;
    }

    /// <summary>
    /// Rewrites one face of a cube map: <paramref name="pixels"/> is the top row first. The whole face is rewritten.
    /// </summary>
    public void UpdateCubeFace(TextureHandle cube, int face, System.ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();

        if (!cube.IsValid || !_cubes.TryGetValue(cube.Id, out var environment))
        {
            throw new GraphicsDeviceException($"{cube} is not a cube map of this device.");
        }
        // Faces are numbered 0 to 5.
        ArgumentOutOfRangeException.ThrowIfNegative(face);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(face, 6);

        // A longer span is accepted and cut to edge × edge pixels. A 16-texel cube reads the first
        // 256 and ignores the rest.
        if (pixels.Length < environment.Edge * environment.Edge)
        {
            throw new ArgumentException(
                $"A face of a {environment.Edge}-texel cube needs {environment.Edge * environment.Edge} pixels, not {pixels.Length}.",
                nameof(pixels));
        }

        WriteCubeFace(environment.Texture, face, pixels[..(environment.Edge * environment.Edge)]);
    }

    /// <summary>
    /// The cube a mesh draws by; <see cref="TextureHandle.None"/> selects the shared default cube.
    /// </summary>
    public void SetEnvironmentCube(TextureHandle cube)
    {
        ThrowIfDisposed();

        _environmentCube = cube;
    }

    /// <summary>
    /// The cube a pass binds, and whether it is a named <see cref="EnvironmentCube"/> rather than the shared default
    /// bind group.
    /// </summary>
    private (bool Named, IRhiBindGroup Group) EnvironmentFor()
    {
        // A handle that is invalid, or whose id is not among this device's cubes, falls back to
        // the shared default cube.
        return _environmentCube.IsValid && _cubes.TryGetValue(_environmentCube.Id, out var environment)
            ? (true, environment.Group)
            : (false, _cubeGroup);
    }

    private void WriteCubeFace(IRhiTexture texture, int face, System.ReadOnlySpan<Bgra32> pixels)
    {
        // Each row is Width × 4 bytes, one Bgra32 texel each: a 64-texel edge gives 256 bytes per
        // row. The origin's third coordinate selects the face's array layer.
        _device.WriteTexture(
            new RhiTextureRegion(texture, 0, new RhiOrigin3D(0, 0, face)),
            pixels,
            texture.Width * 4,
            new RhiExtent3D(texture.Width, texture.Height, 1));
    }

    private void DisposeCubes()
    {
        // Each bind group refers to its texture's view, so it is released before the texture.
        foreach (var environment in _cubes.Values)
        {
            environment.Group.Dispose();
            environment.Texture.Dispose();
        }

        _cubes.Clear();
        // With the handle cleared, later passes bind the shared default cube.
        _environmentCube = TextureHandle.None;
    }

    /// <summary>
    /// The effects an adapter names as missing. Empty when nothing is missing.
    /// </summary>
    private static string[] UnimplementedOn(bool temporal, bool gi, bool traced, bool metered)
    {
        var names = new List<string>();
        // Each effect whose flag is false adds its names. With only temporal false, the result is
        // just "r_taa"; with every flag true, it is empty.
        names.AddRange(temporal ? System.Array.Empty<string>() : new[] { "r_taa" });
        names.AddRange(gi ? System.Array.Empty<string>() : new[] { "r_screen_gi", "r_surface_cache" });
        names.AddRange(traced ? System.Array.Empty<string>() : new[] { "r_rt_shadows", "r_rt_lights", "r_rt_reflections" });
        names.AddRange(metered ? System.Array.Empty<string>() : new[] { "r_autoexposure" });
        return names.ToArray();
    }

    /// <summary>
    /// The factor the scene shading passes scale their colour by: the designer's exposure, times the adapted level
    /// when automatic exposure runs. Outside a scene capture it is 1.
    /// </summary>
    public float SceneExposure =>
        _capturing ? MathF.Max(ExposureCVars.EffectiveExposure * (_autoExposure?.Adapted ?? 1f), 0.001f) : 1f;

    /// <summary>
    /// Sets the maximum anisotropy named textures are sampled with.
    /// </summary>
    public void SetTextureQuality(int maxAnisotropy)
    {
        _textures.MaxAnisotropy = maxAnisotropy;
    }

    /// <summary>
    /// Sets whether named textures use point-filtered mips.
    /// </summary>
    public void SetPointMips(bool point)
    {
        _textures.PointMips = point;
    }

    /// <summary>
    /// Times the stages of the frames recorded while it is enabled.
    /// </summary>
    public void SetStageTiming(bool enabled)
    {
        _profiler.Enabled = enabled;
    }

    /// <summary>
    /// The frame's stage timings.
    /// </summary>
    public IReadOnlyList<RenderStageTiming> StageTimings()
    {
        return _profiler.Ledger.Timings();
    }

    /// <summary>
    /// The frame's total GPU timing, as the ledger reports it.
    /// </summary>
    public GpuFrameTiming GpuTiming()
    {
        return _profiler.Ledger.TotalTiming();
    }

    /// <summary>
    /// Per-pass GPU timings for the render passes (not stage brackets). Sibling read of <see cref="StageTimings"/>.
    /// </summary>
    public IReadOnlyList<RenderPassTiming> PassTimings()
    {
        return _profiler.Ledger.PassTimings();
    }

    /// <summary>Names the current compute marker.</summary>
    public void SetComputeTimingLabel(string label)
    {
        _computeTimingLabel = label;
    }

    /// <summary>
    /// The per-pass timings of the worst <paramref name="fraction"/> of the measured frames, with that frame count and
    /// their average frame milliseconds. Sibling read of <see cref="PassTimings"/>.
    /// </summary>
    public IReadOnlyList<RenderPassTiming> WorstFramePassTimings(double fraction, out int frames, out double averageMilliseconds)
    {
        return _profiler.Ledger.WorstFramePassTimings(fraction, out frames, out averageMilliseconds);
    }

    /// <summary>Measured GPU busy only, no submission remainder.</summary>
    public GpuFrameTiming GpuMeasuredTiming()
    {
        return _profiler.Ledger.MeasuredTiming();
    }

    /// <summary>
    /// A marker over what has been recorded into this device's queues so far. Taken during a frame, it is armed once
    /// the frame's work has been submitted; taken between frames, it is armed at once
    /// (see <see cref="IRhiDevice.MarkSubmittedWork"/>).
    /// </summary>
    public IGpuWorkMarker MarkRecordedWork()
    {
        ThrowIfDisposed();

        var marker = new RecordedWorkMarker();

        // A marker taken between frames has nothing new behind it, so it is armed straight away.
        if (_inFrame)
        {
            _unarmedMarkers.Add(marker);
        }
        else
        {
            marker.Arm(_device.MarkSubmittedWork());
        }

        return marker;
    }

    /// <summary>
    /// Arms the markers taken during the frame with the device's current submitted-work marker.
    /// </summary>
    private void ArmRecordedWorkMarkers()
    {
        // With no markers waiting, the device is not asked for a marker at all.
        if (_unarmedMarkers.Count == 0)
        {
            return;
        }

        // One device marker arms every waiting marker, so they all complete together.
        var marker = _device.MarkSubmittedWork();

        foreach (var unarmed in _unarmedMarkers)
        {
            unarmed.Arm(marker);
        }

        _unarmedMarkers.Clear();
    }

    /// <summary>
    /// Opens a timing stage; the passes recorded after it are attributed to <paramref name="stage"/>.
    /// </summary>
    public void BeginStageTiming(RenderStage stage)
    {
        SetStageBracket(stage);
    }

    /// <summary>Closes the current timing stage.</summary>
    public void EndStageTiming()
    {
        SetStageBracket(null);
    }

    /// <summary>Sets the bracket; while timing is enabled, a change closes the pass already open, if any.</summary>
    private void SetStageBracket(RenderStage? stage)
    {
        // Setting the stage that is already open does nothing, so a repeated begin does not split
        // the pass being timed.
        if (_stageBracket == stage)
        {
            return;
        }

        _stageBracket = stage;

        if (_profiler.Enabled)
        {
            // The open pass is closed so the passes opened after it are attributed to the new
            // bracket.
            ClosePass();
        }
    }

    /// <summary>
    /// Replaces the surface material the next draws carry.
    /// </summary>
    public void SetMaterialOverride(in SurfaceMaterial material)
    {
        _material = material;
    }

    /// <summary>
    /// The seed of the alpha-hash dither the next draws carry.
    /// </summary>
    public void SetAlphaHash(float seed)
    {
        _alphaHashSeed = seed;
    }

    /// <summary>
    /// Pairs a diffuse texture with a detail texture. Both must belong to this device; a <paramref name="detail"/> that
    /// does not, such as <see cref="TextureHandle.None"/>, unpairs them.
    /// </summary>
    public void SetTextureDetail(TextureHandle diffuse, TextureHandle detail)
    {
        ThrowIfDisposed();

        if (_textures.Find(diffuse) is null)
        {
            throw new GraphicsDeviceException($"{diffuse} does not belong to this device.");
        }

        // A detail that is not found here, None included, removes any pairing instead of throwing.
        if (_textures.Find(detail) is not null)
        {
            PairDetail(diffuse.Id, detail.Id);
        }
        else
        {
            UnpairDetail(diffuse.Id);
        }
    }

    /// <summary>
    /// The strength of the material detail, clamped to be non-negative.
    /// </summary>
    public void SetMaterialDetail(float strength)
    {
        ThrowIfDisposed();

        _materialDetail = MathF.Max(strength, 0f);
    }

    public void SetAmbientOcclusion(in AmbientOcclusionSettings settings)
    {
        _occlusionSettings = settings;
    }

    /// <summary>
    /// Starts the frame's image: the GBuffer and the passes over it.
    /// </summary>
    public bool BeginSceneCapture(in SceneTargetDescription description)
    {
        ThrowIfDisposed();

        if (_capturing)
        {
            throw new GraphicsDeviceException("A scene capture is already in progress.");
        }

        // A capture that cannot run returns false before any state changes, so the caller can draw
        // the frame another way.
        if (!Capabilities.SupportsSceneCapture || !description.Deferred || CapturingCards)
        {
            return false;
        }

        // Any open pass is closed before the targets can be created or resized below.
        ClosePass();

        // The GBuffer is at the scene's resolution, the resolved image at the presentation's.
        EnsureDeferred(
            Math.Max(1, description.Width),
            Math.Max(1, description.Height),
            description.PresentWidth,
            description.PresentHeight);
        // This comes after EnsureDeferred, because the surface uniform only exists once the first
        // capture has created it.
        WriteSurfaceBlock();

        _sunTraced = false;
        _worldSettled = false;
        ConsumeHistoryReset();
        // The scene is non-null here, since EnsureDeferred has just created it. Each capture
        // starts with the viewport over the whole scene.
        _sceneViewport = new Viewport(0, 0, _scene!.Width, _scene.Height);
        _foreground = false;
        _frameHasPaintedSky = false;
        _shaded = false;
        ResetGlazingFrame();

        // The flag is raised only after every per-frame setting has been reset.
        _capturing = true;
        _frameDrawn = true;

        return true;
    }

    /// <summary>
    /// Carried by the next draws, which re-assert the state every call.
    /// </summary>
    public void SetPaintedSky(bool painted)
    {
        ThrowIfDisposed();

        _paintedSky = painted;
        _frameHasPaintedSky |= painted;
    }

    /// <summary>Carried by the next draws, which re-assert the state every call.</summary>
    public void SetLightmapModulates(bool modulate)
    {
        ThrowIfDisposed();

        _groundDetail = modulate;
    }

    /// <summary>The gloss a floor surface shows, 0 being none; clamped to 0..2.</summary>
    public void SetFloorGloss(float gloss)
    {
        ThrowIfDisposed();

        _floorGloss = System.Math.Clamp(gloss, 0f, 2f);
    }

    /// <summary>
    /// Closes the current pass and starts the named one, between <see cref="BeginSceneCapture"/> and
    /// <see cref="EndSceneCapture"/>.
    /// </summary>
    public void BeginPass(ScenePass pass)
    {
        ThrowIfDisposed();

        // The current pass is recorded and the scene encoder sealed even outside a capture. Only
        // the pass setup below needs one.
        CurrentPass = pass;

        CloseScenePass();

        SealEncoder("frame.scene");

        if (!_capturing || _scene is null)
        {
            return;
        }

        switch (pass)
        {
            case ScenePass.Geometry:
                BeginGeometryPass(_scene);
                break;

            case ScenePass.DeferredLighting:
                BeginGlassLayerPass(_scene);
                break;

            case ScenePass.Forward:
                // Forward draws go over the lit buffer, so the shading that fills it is recorded
                // and sealed before the forward pass opens.
                RecordShading();
                PrepareGlazing();

                SealEncoder("frame.shading");

                BeginForwardPass(_scene);
                break;
        }
    }

    /// <summary>
    /// The GBuffer pass: its colour buffers and the depth, cleared unless <paramref name="resume"/> continues them.
    /// </summary>
    private void BeginGeometryPass(SceneTargetSet scene, bool resume = false)
    {
        ClosePass();

        // Resuming loads the existing colour and depth. A new pass clears colours to transparent
        // and depth to 0.
        var load = resume ? RhiLoadOp.Load : RhiLoadOp.Clear;
        var attachments = new RhiColorAttachment[GBufferTargets.Length];
        for (var index = 0; index < GBufferTargets.Length; index++)
        {
            attachments[index] = new RhiColorAttachment(
                scene.View(GBufferTargets[index]),
                load,
                RhiStoreOp.Store,
                RhiClearColor.Transparent);
        }

        _scenePass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            attachments,
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), load, RhiStoreOp.Store, 0f),
            _profiler.Time(RenderStage.Geometry, "geometry"),
            _occlusion.CurrentSet,
            "geometry"));
        ApplySceneViewport(_scenePass);
    }

    /// <summary>
    /// The forward pass: draws over the lit colour buffer, tested against the GBuffer's depth.
    /// </summary>
    private void BeginForwardPass(SceneTargetSet scene)
    {
        ClosePass();

        // Both colour and depth are loaded, so forward draws land on the shaded image and are
        // tested against the GBuffer depth. No occlusion set is passed here.
        _scenePass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            new[]
            {
                new RhiColorAttachment(
                    scene.View(SceneTargetId.Lit),
                    RhiLoadOp.Load,
                    RhiStoreOp.Store,
                    RhiClearColor.Transparent)
            },
            new RhiDepthAttachment(scene.View(SceneTargetId.Depth), RhiLoadOp.Load, RhiStoreOp.Store, 0f),
            _profiler.Time(RenderStage.Forward, "forward"),
            null,
            "forward"));
        ApplySceneViewport(_scenePass);
    }

    /// <summary>
    /// Scissors a pass over its target to the commanded window.
    /// </summary>
    private void ApplySceneViewport(IRhiRenderPassEncoder pass)
    {
        var scene = _scene;

        if (scene is null)
        {
            return;
        }

        // The foreground layer covers the whole target and is squeezed into depth 0.9..1. The
        // commanded viewport is ignored until the layer is turned off again.
        if (_foreground)
        {
            pass.SetViewport(0, 0, scene.Width, scene.Height, 0.9f, 1f);
            SetClippedScissor(pass, 0, 0, scene.Width, scene.Height);
            return;
        }

        var viewport = _sceneViewport;
        // A zero or negative width or height means the whole scene target, in that dimension.
        var width = viewport.Width > 0 ? viewport.Width : scene.Width;
        var height = viewport.Height > 0 ? viewport.Height : scene.Height;

        // A viewport whose minimum and maximum depth are both zero gets a maximum of 1, so it
        // keeps the full depth range instead of collapsing to a single plane.
        pass.SetViewport(viewport.X, viewport.Y, width, height, viewport.MinDepth, viewport.MaxDepth == 0f && viewport.MinDepth == 0f ? 1f : viewport.MaxDepth);
        // The scissor origin is clamped at zero. A viewport at X = -10 still sets its viewport at
        // -10, but the scissor starts at 0.
        SetClippedScissor(pass, Math.Max(0, viewport.X), Math.Max(0, viewport.Y), width, height);
    }

    /// <summary>
    /// Takes the commanded viewport for the scene while a capture is in progress and applies it to the open pass.
    /// True when it was taken.
    /// </summary>
    private bool TakeSceneViewport(in Viewport viewport)
    {
        // Outside a capture the viewport is not taken, and false tells the caller so.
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

    /// <summary>Draws the next geometry over the whole target at the near end of the depth range, or back in the commanded viewport.</summary>
    private void SetForegroundLayer(bool foreground)
    {
        _foreground = foreground;

        if (_scenePass is { } pass)
        {
            ApplySceneViewport(pass);
        }
    }

    /// <summary>
    /// Selects what the next resolve shows: the lit image, or an intermediate one stretched over the screen
    /// (<see cref="DebugView"/>).
    /// </summary>
    public void SetDebugView(DebugView view)
    {
        ThrowIfDisposed();

        _debugView = view;
    }

    /// <summary>
    /// Ends the current pass, so nothing more is recorded into it.
    /// </summary>
    public void EndPass()
    {
        ThrowIfDisposed();

        CurrentPass = ScenePass.None;
        CloseScenePass();
    }

    /// <summary>
    /// Ends the image: the shading, reflections and temporal passes are recorded.
    /// </summary>
    public void EndSceneCapture()
    {
        ThrowIfDisposed();

        // A second call, or a call without a capture, does nothing.
        if (!_capturing)
        {
            return;
        }

        // The order matters: the scene pass is closed and sealed, then shading, then the two
        // reflections, then the temporal pass, each reading what came before.
        CloseScenePass();
        SealEncoder("frame.scene");

        RecordShading();
        SealEncoder("frame.shading");

        RecordSceneReflection();

        RecordGlazingReflection();

        RecordTemporal();

        SealEncoder("frame.temporal");

        ReportTracedWorld();

        // The lights, flashlight and shadow flag are per-frame, so the next capture starts without
        // them.
        _localLightCount = 0;
        _flashlight = FlashlightLight.Off;
        _shadowsDrawn = false;
        _capturing = false;
    }

    /// <summary>
    /// Whether a frame has been started with <see cref="BeginSceneCapture"/> and not ended.
    /// </summary>
    private bool Capturing => _capturing;

    private void DrawGeometryRanges(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
    {
        // Nothing is drawn before the first capture has built the pipelines, or while no scene
        // pass is open.
        if (_scenePass is null || _geometryPipelines is null)
        {
            return;
        }

        // The push block is 32 floats, 128 bytes, laid out by GBufferPushBlock.Write.
        Span<float> scratch = stackalloc float[32];
        var state = GeometryState(in modelView);
        GBufferPushBlock.Write(scratch, in state, in modelView, blend);

        _meshes.DrawRanges(
            _scenePass,
            _geometryPipelines.ForState(_depthState, _cullMode, blend, _alphaReference),
            Call(mesh, 0, 0, diffuse, lightmap, blend),
            ranges,
            MemoryMarshal.AsBytes(scratch),
            _frameCounter,
            _surfaceGroup);
    }

    /// <summary>
    /// The states a surface carries, in the push block's layout, with the terrain camera offset read off the
    /// model-view.
    /// </summary>
    private GBufferDrawState GeometryState(in Matrix4f modelView)
    {
        return new GBufferDrawState(
            _projection,
            _viewToWorld,
            _material,
            _lightmapScale,
            _poseBlend,
            _alphaHashSeed,
            _detailFade,
            GBufferPushBlock.TerrainCameraOffset(in modelView, in _viewToWorld),
            _groundDetail,
            _paintedSky,
            _sceneExposure);
    }

    private bool DrawGeometry(in MeshDrawCall call, in Matrix4f modelView, BlendMode blend)
    {
        if (_scenePass is null || _geometryPipelines is null)
        {
            return false;
        }

        Span<float> scratch = stackalloc float[32];
        var state = GeometryState(in modelView);
        GBufferPushBlock.Write(scratch, in state, in modelView, blend);

        return _meshes.Draw(
            _scenePass,
            _geometryPipelines.ForState(_depthState, _cullMode, blend, _alphaReference),
            call,
            MemoryMarshal.AsBytes(scratch),
            _frameCounter,
            _surfaceGroup);
    }

    private void DrawForward(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, BlendMode blend, bool hasLightmap)
    {
        var pass = _scenePass;
        var pipelines = _forwardPipelines;

        if (pass is null || pipelines is null)
        {
            return;
        }

        NoteViewModelLens();

        // The translucency reads the colour and depth as they stand before it draws.
        if (_scene is { } scene)
        {
            TakeColourBeforeTransparency(scene, blend != BlendMode.None || _material.Rain || _material.Glass);
            // Taking the colour can replace the open scene pass, so the pass is read again before
            // drawing.
            pass = _scenePass ?? pass;
        }

        // Rain and glass draw by their own paths and skip the regular forward pipeline entirely.
        if (_material.Rain)
        {
            DrawRain(in call, ranges, in modelView);
            return;
        }

        if (_material.Glass)
        {
            DrawGlass(pass, in call, ranges, in modelView);
            return;
        }

        Span<float> scratch = stackalloc float[32];
        WriteForward(scratch, in modelView, blend, hasLightmap, _sceneExposure, true);

        // The pipeline variant follows whether a named cube is bound or the shared default is
        // used.
        var (namedCube, environment) = EnvironmentFor();
        var pipeline = pipelines.ForState(_depthState, _cullMode, blend, _alphaReference, namedCube);
        NoteRigGuideDraw(in call, ranges, scratch, environment);

        // With no ranges the whole mesh is drawn. Otherwise only the given ranges are drawn.
        if (ranges.IsEmpty)
        {
            _meshes.Draw(pass, pipeline, call, MemoryMarshal.AsBytes(scratch), _frameCounter, environment);
        }
        else
        {
            _meshes.DrawRanges(pass, pipeline, call, ranges, MemoryMarshal.AsBytes(scratch), _frameCounter, environment);
        }
    }

    private void CloseScenePass()
    {
        if (_scenePass is not { } pass)
        {
            return;
        }

        // The pass is cleared after disposal, so calling this again does nothing.
        pass.EndPass();
        pass.Dispose();
        _scenePass = null;
    }

    /// <summary>
    /// Creates the scene's targets and passes on the first capture, and resizes the targets on a later change.
    /// <paramref name="width"/> × <paramref name="height"/> is the scene's, <paramref name="outputWidth"/> ×
    /// <paramref name="outputHeight"/> the image it is resolved to.
    /// </summary>
    private void EnsureDeferred(int width, int height, int outputWidth, int outputHeight)
    {
        // If the output width is zero or negative, the scene width stands in, so the history scale
        // compares the scene with itself.
        var wanted = TemporalResolveSettings.HistoryScaleFor(width, outputWidth > 0 ? outputWidth : width);

        if (_scene is not null && _scene.Matches(width, height, outputWidth, outputHeight, wanted))
        {
            return;
        }

        // A size change only resizes the targets. Pipelines, bind groups and passes are built
        // once, on the first capture, and kept.
        if (_scene is not null)
        {
            _scene.Resize(width, height, outputWidth, outputHeight, wanted);

            // The accumulation ran at the old size, so the history is reset.
            ResetHistory(HistoryResetReason.Resized);
            return;
        }

        // Creation happens only on the first capture. The surface layout, uniform and group are
        // made before the pipeline caches that take the surface layout.
        _scene = new SceneTargetSet(_device, width, height, outputWidth, outputHeight, _retired, wanted);

        // The surface block, alone.
        _surfaceLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            new[]
            {
                new RhiBindGroupLayoutEntry(0, RhiBindingType.UniformBuffer, RhiShaderStages.Vertex | RhiShaderStages.Fragment)
            },
            "surface"));

        _surfaceUniform = _device.CreateBuffer(new RhiBufferDescriptor(
            SurfaceBlockBytes,
            RhiBufferUsage.Uniform | RhiBufferUsage.CopyDst,
            "surface"));
        // NaN here forces the WriteSurfaceBlock below to upload, whatever the current gloss and
        // detail are.
        _writtenFloorGloss = float.NaN;
        _writtenMaterialDetail = float.NaN;
        WriteSurfaceBlock();

        _surfaceGroup = _device.CreateBindGroup(new RhiBindGroupDescriptor(
            _surfaceLayout,
            new[]
            {
                RhiBindGroupEntry.Of(0, _surfaceUniform, 0, 0)
            },
            "surface"));

        _geometryPipelines = new GBufferPipelineCache(
            _device,
            _materialLayout,
            _surfaceLayout,
            [.. GBufferTargets.Select(id => SceneTargetSet.FormatOf(id))],
            SceneTargetSet.FormatOf(SceneTargetId.Depth));
        _shading = new DeferredLighting(
            _device,
            2,
            SceneTargetSet.FormatOf(SceneTargetId.Lit),
            TracedWorld is not null);
        _forwardPipelines = new Mesh3DPipelineCache(_device, _materialLayout, _cubeLayout, SceneTargetSet.FormatOf(SceneTargetId.Lit), SceneTargetSet.FormatOf(SceneTargetId.Depth), _retired);

        _forwardPipelines.SetFog(_fog.Colour, _fog.DensityPerMetre);
        _forwardPipelines.SetSun(_sceneSunAmbient, _sceneSunColour);

        EnsureTemporal();
        EnsureGlazing();
        EnsureRain();

        _bloom = new BloomPass(_device, 2, _retired);

        // The shadow map, when one exists, and the atmosphere lookups.
        if (_shadowArray is { } shadow)
        {
            _shading.BindShadowMap(shadow);
        }

        _sky = new SkyAtmosphere(_device, 2);
        _shading.BindSky(_sky.SkyViewTable, _sky.TransmittanceTable, _sky.IrradianceTable, _sky.Sampler);

        _sceneResolve = new DeferredResolve(_device, PresentFormat);
    }

    private void WriteSurfaceBlock()
    {
        if (_surfaceUniform is not { } block)
        {
            return;
        }

        // The written copies start as NaN after the uniform is created, and a finite setting never
        // equals NaN, so the first call always uploads. After that the block is uploaded only when
        // the gloss or detail has changed.
        if (_floorGloss.Equals(_writtenFloorGloss) && _materialDetail.Equals(_writtenMaterialDetail))
        {
            return;
        }

        // The block is four floats (16 bytes). Detail goes in slot 0 and gloss in slot 1. The
        // other two slots are not assigned here.
        Span<float> floats = stackalloc float[4];
        floats[0] = _materialDetail;
        floats[1] = _floorGloss;

        _device.WriteBuffer(block, 0, floats);
        _writtenFloorGloss = _floorGloss;
        _writtenMaterialDetail = _materialDetail;
    }
}
