/*
 * Records the GPU work that turns the scene targets into a lit, reflected frame. It runs a
 * reflection compute sweep (hardware-traced or software-marched), the fullscreen deferred shading
 * pass, and the sky's compute evaluation with its irradiance readback. Shading runs once per
 * frame, and before drawing it records every input it reads: sky, occlusion, shadows, lamp grid
 * and fog. Shadow cascades share one open `_shadowPass`, which OpenShadowLayer sets and
 * CloseShadowPass ends. DrawShadow draws only while that pass is open. Scope glints are drawn
 * additively onto the frame target, and silhouette draws are validated and queued in
 * `_silhouetteDraws` for a later pass.
 */
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Sky;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Sky;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

// Scene reflections, scope glints, deferred shading, the sky, shadow cascades and silhouettes.
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Dispatches one compute sweep over the full scene size to write the reflection target, then
    /// composites it. It returns early when the scene or sky is missing or when a debug view other
    /// than None or Ssr is active. The sweep's variant, its bindings and its packed parameter block
    /// all depend on whether the traced world could be bound.
    /// </summary>
    private void RecordSceneReflection()
    {
        // True only under the Ssr debug view; it is passed to every composite and also suppresses
        // the second, pre-transparency composite.
        bool DrawMode = _debugView == DebugView.Ssr;

        if (_scene is not { } reflectScene || _sky is not { } reflectSky || (_debugView is not (DebugView.None or DebugView.Ssr)))
        {
            return;
        }
        EnsureGlazingReflection();
        _sceneReflectBlock ??= new ComputeParameters(_device, ReflectFloats * sizeof(float), FramesInFlight, "reflect");

        // Two sweeps: a ray-query one when the traced world is available, and a software march otherwise.
        bool traced = WillTraceReflections();
        ComputePass sweep = traced
            ? _sceneReflectTraced ??= new ComputePass(_device, ShaderModuleId.SceneReflection, "reflect", new ShaderVariant("rayquery"))
            : _sceneReflectMarched ??= new ComputePass(_device, ShaderModuleId.SceneReflection, "reflect", new ShaderVariant("software"));
        // `tracing` reports whether the reflection world could be bound. It gates both flags
        // below: requested and bound gives traced, bound but not requested gives marches, and
        // unbound gives neither.
        bool tracing = BindReflectionWorld(sweep);
        traced &= tracing;
        bool marches = !traced & tracing;

        if (_reflectionSettings.Enabled)
        {
            ReportReflectionTrace(tracing);
        }
        // With the settings' Marches flag on, the sweep still runs when neither mode applies. In
        // that case it has no distance field and a zero hit-record handle.
        if (!_reflectionSettings.Enabled || !_reflectionSettings.Marches && !traced && !marches)
        {
            return;
        }

        if (traced)
        {
            sweep.Bind("uScene", TracedWorld.TraceableScene);
            sweep.Bind(CutoutMasksTexture, TracedWorld.CutoutMasks, _reflectSampler);
            sweep.Bind("uHitDistance", reflectScene.View(SceneTargetId.SpecularHitDistance));
        }

        // Records whether the specular hit-distance target is written this frame; it is written
        // only on the traced path, which binds `uHitDistance` above.
        _specularHitDistanceWritten = traced;

        bool hasShelterMap = HasShelterMap();
        Span<float> reflection = stackalloc float[ReflectFloats];

        int width = reflectScene.Width, height = reflectScene.Height;
        Matrix3f viewToWorld = _viewToWorld;
        DepthUnprojection unprojection = _unprojection;
        ReflectionSettings settings = _reflectionSettings;
        WetnessSettings wetness = _wetness;
        ShelterMapTransform shelter = hasShelterMap ? _shelterTransform : ShelterMapTransform.None;
        Vector3f cameraPosition = _cameraPosition;
        float viewHeight = SkyConditions.ViewHeightFor(2f);
        // Raw lighting keeps the low 24 bits of the frame counter; otherwise the counter cycles
        // through 0..63, so frame 100 gives 36.
        int frameCounter = RawLighting ? (int)(_frameCounter & 0xFFFFFFul) : (int)(_frameCounter % 64ul);
        float marchDistance = ReflectionReachMetres;
        bool traceLit = traced;
        float traceDistance = TracedReflectionReachMetres;
        float traceClamp = ReflectionCVars.TracedReflectionClamp.Value;
        float traceCeiling = ReflectionCVars.TracedReflectionMaxRoughness.Value;
        // The surface-cache lookup is only taken when the world was bound; otherwise the frame
        // carries its default.
        ReflectionCacheLookup cacheLookup = tracing
            ? ReflectionCacheLookup.Of(ref _surfaceCacheBinding) : default;
        // The distance field is passed only when marching and the hit-record handle only when
        // tracing, so each variant sees the other's resources as absent.
        ReflectionFrame frame = new(width, height, viewToWorld, unprojection, settings, wetness, shelter, cameraPosition,
            viewHeight, frameCounter, marchDistance, traceLit, traceDistance, traceClamp, traceCeiling, cacheLookup,
            _viewModelLensX, _viewModelLensY,
            marches ? _distanceFieldBinding : DistanceFieldBinding.None,
            traced ? TracedWorld.HitRecordHandle : 0UL, RawLighting);
        ReflectionParameters.Write(reflection, ref frame);

        sweep.Bind("uLit", reflectScene.View(SceneTargetId.Lit), _reflectSampler);
        sweep.Bind("uSceneDepth", reflectScene.View(SceneTargetId.Depth), _reflectSampler);
        sweep.Bind("uNormal", reflectScene.View(SceneTargetId.Normal), _reflectSampler);
        sweep.Bind("uMaterial", reflectScene.View(SceneTargetId.Material), _reflectSampler);
        sweep.Bind("uBaseColour", reflectScene.View(SceneTargetId.BaseColour), _reflectSampler);
        sweep.Bind("uSkyView", reflectSky.SkyViewTable, _reflectSampler);
        sweep.Bind("uReflection", reflectScene.View(SceneTargetId.Reflection));
        // The block holds one slot per frame in flight. Writing this frame's slot leaves the
        // parameters of frames still on the GPU in place.
        sweep.Bind("p", _sceneReflectBlock.Write(FrameSlot, reflection), 0, 0);

        IRhiCommandEncoder encoder = Encoder();
        using (IRhiComputePassEncoder pass = encoder.BeginComputePass(
            new RhiComputePassDescriptor(_profiler.Time(RenderStage.Reflections, "scene-reflection"), "reflect")))
        {
            sweep.Dispatch(pass, reflectScene.Width, reflectScene.Height);
        }

        RecordReflectionComposite(reflectScene, DrawMode, null);

        // The transparency-free capture gets its own composite when it was taken this frame.
        if (RawLighting && ColourBeforeTransparencyTaken && DrawMode is false)
        {
            IRhiTexture? colourBefore = _colourBeforeTransparency;
            if (colourBefore is not null)
            {
                RecordReflectionComposite(reflectScene, DrawMode, colourBefore.View);
            }
        }
    }

    // The lighting state with the reflection roughness ceiling set while reflections can be read this frame.
    private DeferredLightingState WithReflectionCoverage(in DeferredLightingState state)
    {
        // Every condition must hold for a nonzero ceiling: reflections enabled, debug view None or
        // Ssr, a surface cache present, and either tracing or a distance field.
        bool reshaping = _reflectionSettings.Enabled
            && _debugView is DebugView.None or DebugView.Ssr
            && _surfaceCacheBinding.IsPresent
            && (WillTraceReflections() || _distanceFieldBinding.IsPresent);

        DeferredLightingState withCoverage = state;
        // The cvar is clamped into 0..1, so a value of 1.4 becomes 1 and a negative value becomes
        // 0.
        withCoverage = withCoverage with { ReflectionCeiling = reshaping
            ? Math.Clamp(ReflectionCVars.TracedReflectionMaxRoughness.Value, 0f, 1f)
            : 0f };
        return withCoverage;
    }

    private void DisposeSceneReflection()
    {
        _sceneReflectBlock?.Dispose();
        _sceneReflectTraced?.Dispose();
        _sceneReflectMarched?.Dispose();
    }

    /// <summary>
    /// Draws all glints in one render pass on the frame target, in batches of up to GlintsPerDraw
    /// per push block. It does nothing outside a frame, with no glints, or when the mode is one
    /// pixel wide or tall.
    /// </summary>
    public void DrawScopeGlints(ReadOnlySpan<ScopeGlint> glints, float seconds)
    {
        ThrowIfDisposed();
        int width = CurrentMode.Width, height = CurrentMode.Height;
        if (!_inFrame || glints.IsEmpty || width <= 1 || height <= 1)
        {
            return;
        }

        BuildGlint();
        ClosePass();
        // When drawing into a layer whose clear is still pending, this pass clears the target to
        // transparent. It then drops the pending flag so later passes load instead.
        bool first = DrawsIntoLayer && _layerClearPending;
        IRhiCommandEncoder encoder = Encoder();
        var colour = new[] { new RhiColorAttachment(FrameDrawTarget, first ? RhiLoadOp.Clear : RhiLoadOp.Load, RhiStoreOp.Store, RhiClearColor.Transparent) };
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
                   colour, Label: "scope.glint", Timestamps: _profiler.Time(RenderStage.UserInterface, "scope.glint"))))
        {
            pass.SetViewport(0, 0, width, height);
            pass.SetScissor(0, 0, width, height);
            // Each iteration packs one slice into a single push block. With 10 glints and a batch
            // size of 4, the slices are 4 (at 0), 4 (at 4) and 2 (at 8, since min(10,12)−8 = 2).
            for (int at = 0; at < glints.Length; at += GlintsPerDraw)
            {
                GlintPush instance = GlintPush.From(glints.Slice(at, Math.Min(glints.Length, at + GlintsPerDraw) - at), width, height, seconds);
                _glint.Draw(pass, _glintBindings.GroupFor(0), MemoryMarshal.AsBytes(new ReadOnlySpan<GlintPush>(in instance)));
            }
            pass.EndPass();
        }

        if (first)
        {
            _layerClearPending = false;
        }
    }

    /// <summary>
    /// Lazily creates the glint layout, pipeline and bindings together; `_glint` alone gates all
    /// three.
    /// </summary>
    private void BuildGlint()
    {
        if (_glint is not null)
        {
            return;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.Fullscreen);
        _glintLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment, 0), "scope.glint"));
        // Additive, independent of destination alpha: the glint adds light to a frame whose opacity it must
        // not disturb.
        var additive = new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add);
        // Source times zero plus destination times one leaves destination alpha exactly as it was.
        var untouched = new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add);
        _glint = new FullscreenPipeline(_device, ShaderModuleId.Fullscreen, _glintLayout, PresentFormat,
            blend: new RhiBlendState(additive, untouched));
        _glintBindings = new ShaderBindings(_device, reflection, [_glintLayout], RhiShaderStages.Fragment, "scope.glint");
    }

    private void DisposeGlint()
    {
        _glintBindings?.Dispose();
        _glint?.Dispose();
        _glintLayout?.Dispose();
    }


    /// <summary>
    /// Records the deferred shading pass at most once per frame, guarded by `_shaded`. It closes
    /// any open passes, records all shading inputs, builds three parameter blocks and draws once
    /// into the Lit target, cleared to transparent.
    /// </summary>
    private void RecordShading()
    {
        if (_scene is not { } scene || _shading is not { } shading || _shaded)
        {
            return;
        }

        _shaded = true;
        ClosePass();
        CloseScenePass();

        // Everything the shading reads is recorded first.
        SettleTracedWorld();
        RecordSky();

        RecordVelocityBeforeShading(scene);

        RecordOcclusion(scene);
        RecordSunShadow(scene);
        RecordLampGrid(scene);
        RecordLampShadow(scene);
        RecordFlashlightShadow(scene);
        RecordFog(scene);

        // Fixed-size stack buffers filled by WriteGi, DeferredLampBlock.Write and WriteLight
        // respectively, then handed to the shader.
        Span<float> lighting = stackalloc float[164];
        Span<float> lamps = stackalloc float[2568];
        Span<float> light = stackalloc float[24];
        // Applied innermost first: the LightingState baseline passes through WithShadows and then
        // each outer With* in turn, so each step sees the fields set before it.
        DeferredLightingState state = WithFlashlight(WithFog(WithWetness(WithGlobalIllumination(WithTracedSun(WithShadows(LightingState()))))));
        // Only the GI and lighting block uses the reflection ceiling; lamp and light data come
        // from separate state.
        DeferredLightingState reflectionState = WithReflectionCoverage(state);
        DeferredLightingParameters.WriteGi(lighting, in reflectionState, CascadeSplits, CascadeMatrices);
        DeferredLampState lampState = LampState();
        DeferredLampBlock.Write(lamps, in lampState, LocalLights);
        Vector3f sunDirection = _lighting.SunDirection;
        Vector3f sunColour = _lighting.SunColour;
        Vector3f ambientColour = _lighting.AmbientColour;
        NightSky night = _lighting.Night;
        // The painted-sky weight is zero without a painted sky this frame and the baked share is
        // zero outside the Baked model. Exposure is inverted with a 0.001 floor, so an exposure of
        // 0 gives 1000.
        DeferredLightingParameters.WriteLight(light, in sunDirection, (int)_lighting.Model, in sunColour, _lighting.Scale, in ambientColour,
            (int)_debugView, _frameHasPaintedSky ? _paintedSkyWeight : 0f, _lighting.CompleteBake, in night,
            _lighting.Model == LightingModel.Baked ? _lighting.BakedShare : 0f, 1f / MathF.Max(_sceneExposure, 0.001f), _paintedSkyFogged);

        shading.BindFrame(scene, FrameSlot, lighting, lamps);
        BindGlobalIllumination();
        BindFog();
        BindSunShadow();
        BindLampShadow();
        shading.BindLampGrid(LampGridBuffer);
        BindFlashlightShadow();
        BindShelterMap();

        IRhiCommandEncoder encoder = Encoder();
        var lit = new[] { new RhiColorAttachment(scene.View(SceneTargetId.Lit), RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent) };
        using IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            lit, Label: "shading", Timestamps: _profiler.Time(RenderStage.Lighting, "lighting")));
        pass.SetViewport(0, 0, scene.Width, scene.Height);
        pass.SetScissor(0, 0, scene.Width, scene.Height);
        shading.Draw(pass, MemoryMarshal.AsBytes<float>(light));
        pass.EndPass();
    }


    // Records the sky's per-frame evaluation and its next irradiance readback.
    private void RecordSky()
    {
        if (_sky is null)
        {
            return;
        }

        IRhiCommandEncoder encoder = Encoder();
        using (IRhiComputePassEncoder pass = encoder.BeginComputePass(
                   new RhiComputePassDescriptor(_profiler.Time(RenderStage.Setup, "setup"), "sky")))
        {
            // Evaluates the sky for this frame slot from the current lighting and camera
            // orientation.
            _sky.Record(pass, FrameSlot,
                SkyConditions.ForScene(in _lighting, in _viewToWorld, 2f));
        }

        // Remembers the slot of the readback just queued.
        _skyRecordedSlot = _sky.RecordNextReadback(encoder);
    }

    // Takes the newest finished readback's coefficients when one completed, and copies the last known ones
    // out. False until a readback has finished or when the span is too short.
    public bool TryGetSkyIrradiance(Span<float> coefficients)
    {
        ThrowIfDisposed();
        // Passing the last build seen means only a newer finished readback replaces the stored
        // coefficients and build number.
        if (_sky is not null && _sky.TryReadNewest(_skyIrradianceBuild, _skyIrradiance, out int skyBuild))
        {
            _skyIrradianceKnown = true;
            _skyIrradianceBuild = skyBuild;
        }
        // Once known, coefficients persist across calls. A span shorter than the stored set
        // returns false and copies nothing.
        if (!_skyIrradianceKnown || coefficients.Length < _skyIrradiance.Length)
        {
            return false;
        }
        _skyIrradiance.CopyTo(coefficients);
        return true;
    }

    /// <summary>
    /// Baseline state with camera, unprojection, lighting scale, occlusion result and view height;
    /// the With* steps fill the remaining fields.
    /// </summary>
    private DeferredLightingState LightingState() => new DeferredLightingState(
        _unprojection, default, false, default, 0f, 0f, _lighting.Scale, false, default, 0f, _cameraPosition, 0f, false,
        _occlusionRan, SkyConditions.ViewHeightFor(2f), _viewToWorld, 0, false, 0f, 0f, 0f, 1f, 0f, default, false, default, default, default, default, 0L, 0f);

    // Opens the render of one shadow cascade into its map layer. Returns false when the cascade is out of
    // range or the map or the shadow pipelines are absent.
    public bool BeginShadowCascade(int cascade)
    {
        ThrowIfDisposed();
        if (cascade < 0 || cascade >= _cascadeCount || _shadowMap is not { } map || cascade >= _shadowLayers.Length || _shadowPipelines is null)
        {
            return false;
        }

        // Ends every other open pass first so the cascade pass is the only one open on the
        // encoder.
        ClosePass();
        CloseScenePass();
        CloseShadowPass();

        OpenShadowCascade(cascade, map, false);
        // Feeds ShadowsReady in WithShadows; shading treats shadows as ready only after a cascade
        // has begun this frame.
        _shadowsDrawn = true;
        return true;
    }

    // Opens cascade `cascade`'s render into its layer from its own light view. `resume` continues from the
    // cascade's stored depth instead of clearing it.
    private void OpenShadowCascade(int cascade, IRhiTexture map, bool resume)
    {
        _shadowCascade = cascade;
        // The map is square, so its width is used as the viewport size.
        OpenShadowLayer(_shadowLayers[cascade], map.Width, $"cascade{cascade}", _cascadeLightRotations[cascade], resume);
    }

    // Opens a render into one depth layer of the shadow map and returns. The caller draws into it
    // and then ends it, through EndShadowCascade or CloseShadowPass.
    private void OpenShadowLayer(IRhiTextureView layer, int size, string label, Matrix3f rotation, bool resume)
    {
        // Depth is cleared to 1 unless resuming, in which case the stored depth is loaded.
        RhiRenderPassDescriptor descriptor = new([], new RhiDepthAttachment(
                layer, resume ? RhiLoadOp.Load : RhiLoadOp.Clear, RhiStoreOp.Store, 1f), _profiler.Time(RenderStage.Shadows, "shadow-maps"),
            Label: label);
        _shadowPass = Encoder().BeginRenderPass(descriptor);
        _shadowPass.SetViewport(0, 0, size, size);
        _shadowPass.SetScissor(0, 0, size, size);
        // The layer, size, label and rotation are kept so the open pass can be identified.
        // WriteShadowPush reads the rotation.
        _shadowLayer = layer;
        _shadowLayerSize = size;
        _shadowLayerLabel = label;
        _shadowRotation = rotation;
    }

    // Ends the open cascade render and seals the frame's encoder.
    public void EndShadowCascade()
    {
        ThrowIfDisposed();
        CloseShadowPass();
        SealEncoder("frame.cascade");
    }

    // Closes the open light-view (or point-shadow) pass without advancing the encoder.
    public void EndLampShadowMapLayer()
    {
        ThrowIfDisposed();
        CloseShadowPass();
    }

    private bool DrawingShadow => _shadowPass is not null;

    /// <summary>
    /// Draws a mesh call into the open shadow pass, using the pipeline chosen for the current alpha
    /// reference. An empty range list draws the whole call; otherwise only the listed ranges are
    /// drawn.
    /// </summary>
    private void DrawShadow(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, BlendMode blend)
    {
        // Only opaque draws cast shadows.
        if (blend is not BlendMode.Opaque || !DrawingShadow || _shadowPipelines is null)
        {
            return;
        }

        Span<float> push = stackalloc float[24];
        WriteShadowPush(push, in modelView);

        IRhiRenderPipeline pipeline = _shadowPipelines.ForAlphaReference(_alphaReference);
        if (ranges.IsEmpty)
        {
            _meshes.Draw(_shadowPass!, pipeline, in call, MemoryMarshal.AsBytes(push), _frameCounter);
        }
        else
        {
            _meshes.DrawRanges(_shadowPass!, pipeline, in call, ranges, MemoryMarshal.AsBytes(push), _frameCounter);
        }
    }

    /// <summary>
    /// Fills the 24-float shadow push block: slots 0–15 hold projection × modelView in column-major
    /// order, 16–22 hold the detail-fade terms and camera offset, and 23 holds the pose blend.
    /// </summary>
    private void WriteShadowPush(Span<float> push, in Matrix4f modelView)
    {
        // Clearing first leaves slots 16–22 zero whenever detail fade is inactive.
        push.Clear();
        (_projection * modelView).CopyColumnMajorTo(push.Slice(0, 16));
        if (_detailFade.Active)
        {
            // The stored light rotation is transposed before the terrain camera offset is
            // computed.
            Matrix3f sunRotation = _shadowRotation.Transposed();
            Vector3f cameraOffset = FentaTec.Rendering.Mesh3D.GBufferPushBlock.TerrainCameraOffset(in modelView, in sunRotation);
            push[16] = _detailFade.Scale;
            push[17] = _detailFade.Offset;
            push[18] = _detailFade.Slope;
            push[19] = _detailFade.Mode;
            push[20] = cameraOffset.X;
            push[21] = cameraOffset.Y;
            push[22] = cameraOffset.Z;
        }
        push[23] = _poseBlend;
    }


    /// <summary>
    /// Recreates the map only when its width differs from the requested resolution or it has fewer
    /// layers than cascades. A 2048 request with 3 cascades keeps an existing 2048, 4-layer map.
    /// </summary>
    private void EnsureShadowMap(int resolution, int cascades)
    {
        // The resolution is clamped to at least 1, so 0 or a negative value yields a 1×1 map.
        resolution = Math.Max(1, resolution);
        if (_shadowMap is { } map && map.Width == resolution && map.DepthOrArrayLayers >= cascades)
        {
            return;
        }

        // Old resources are handed to `_retired` instead of being disposed on the spot.
        ReleaseShadowMap(retire: true);

        _shadowMap = _device.CreateTexture(new RhiTextureDescriptor(
            resolution,
            resolution,
            ShadowFormat,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            4,
            1,
            1,
            RhiTextureViewDimension.Texture2D,
            "shadow-map"));
        // One array view spans all 4 layers for sampling in shading; the per-layer views below
        // serve as cascade depth targets.
        _shadowArray = _shadowMap.CreateView(new RhiTextureViewDescriptor(
            Format: RhiTextureFormat.Undefined,
            BaseMipLevel: 0,
            MipLevelCount: 0,
            BaseArrayLayer: 0,
            ArrayLayerCount: 4,
            Dimension: RhiTextureViewDimension.Texture2DArray,
            Label: "shadow-map.array"));
        _shadowLayers = new IRhiTextureView[4];
        for (int layer = 0; layer < _shadowLayers.Length; layer++)
        {
            _shadowLayers[layer] = _shadowMap.CreateView(new RhiTextureViewDescriptor(
                Format: RhiTextureFormat.Undefined,
                BaseMipLevel: 0,
                MipLevelCount: 0,
                BaseArrayLayer: layer,
                ArrayLayerCount: 1,
                Dimension: RhiTextureViewDimension.Texture2D,
                Label: $"shadow-map.{layer}"));
        }

        // Pipelines are built once and survive map recreation.
        _shadowPipelines ??= new ShadowPipelineCache(_device, _materialLayout, ShadowFormat);

        // Shading is rebound to the new array view, since the old one was just released.
        _shading?.BindShadowMap(_shadowArray);
    }


    // The lighting state with the shadow parameters and map geometry the current frame's cascades
    // rendered with.
    private DeferredLightingState WithShadows(in DeferredLightingState state)
    {
        DeferredLightingState shaded = state;
        shaded = shaded with { CascadeCount = _cascadeCount };
        // Ready needs at least one cascade and a cascade begun this frame.
        shaded = shaded with { ShadowsReady = _cascadeCount > 0 && _shadowsDrawn };
        shaded = shaded with { DepthBias = _shadowSettings.DepthBias };
        shaded = shaded with { NormalBias = _shadowSettings.NormalBias };
        // With a 2048-wide map the texel size is 1/2048 ≈ 0.000488; with no map it is 0.
        shaded = shaded with { ShadowTexelSize = _shadowMap is { } map ? 1f / map.Width : 0f };
        shaded = shaded with { ShadowFilterRadius = _shadowSettings.FilterRadius };
        shaded = shaded with { ContactShadowReach = _shadowSettings.ContactReach };
        return shaded;
    }

    /// <summary>
    /// Both spans cover only the active cascades, not the whole backing arrays.
    /// </summary>
    private ReadOnlySpan<float> CascadeSplits => _cascadeSplits.AsSpan(0, _cascadeCount);
    private ReadOnlySpan<Matrix4f> CascadeMatrices => _cascadeMatrices.AsSpan(0, _cascadeCount);

    // Ends an open shadow-map render. Idempotent.
    private void CloseShadowPass()
    {
        if (_shadowPass is null)
        {
            return;
        }
        _shadowPass.EndPass();
        _shadowPass.Dispose();
        _shadowPass = null;
    }

    // Releases the shadow map and its views, retiring them instead of disposing them when `retire` is set.
    private void ReleaseShadowMap(bool retire)
    {
        // Layer views, the array view and the texture are handled together; null entries are
        // skipped.
        IDisposable?[] resources = [.. _shadowLayers, _shadowArray, _shadowMap];
        foreach (IDisposable? resource in resources)
        {
            if (resource is null)
            {
                continue;
            }
            if (retire)
            {
                _retired.Retire(resource);
            }
            else
            {
                resource.Dispose();
            }
        }
        // Fields are reset so the next EnsureShadowMap finds no map and rebuilds.
        _shadowLayers = [];
        _shadowArray = null;
        _shadowMap = null;
    }

    /// <summary>
    /// Disposes lamp maps, the open shadow pass without ending it, the map resources immediately
    /// rather than retiring them, and the pipeline cache.
    /// </summary>
    private void DisposeShadows()
    {
        DisposeLampMaps();
        _shadowPass?.Dispose();
        _shadowPass = null;
        ReleaseShadowMap(retire: false);
        _shadowPipelines?.Dispose();
        _shadowPipelines = null;
    }

    // Queues the given ranges of a mesh for the silhouette pass, projected with the frame's projection.
    public void DrawSilhouette(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, SilhouetteGroup group)
    {
        ThrowIfDisposed();

        RhiMesh resolved = Resolve(mesh);
        // Nothing is queued while cards are being captured.
        if (ranges.IsEmpty || CapturingCards)
        {
            return;
        }
        // Each range must have a non-negative offset and count and end within the index capacity.
        // An offset of 90 with a count of 20 against a capacity of 100 reaches 110 and throws.
        foreach (MeshDrawRange range in ranges)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(range.IndexOffset);
            ArgumentOutOfRangeException.ThrowIfNegative(range.IndexCount);
            if (range.IndexOffset + range.IndexCount > resolved.IndexCapacity)
            {
                throw new ArgumentException($"Indices {range.IndexOffset}..{range.IndexOffset + range.IndexCount} lie outside the mesh.", nameof(ranges));
            }
        }
        // Uses the temporal projection, not the `_projection` the shadow push uses.
        Matrix4f clip = _temporalProjection * modelView;
        resolved.MarkPoseSlotsBound(_frameCounter);
        // The ranges are copied to an array because the span cannot be stored in the queued draw.
        _silhouetteDraws.Add(new SilhouetteDraw(resolved.VertexBuffer, resolved.PreviousVertexBuffer, resolved.IndexBuffer, ranges.ToArray(), clip,
            _poseBlend, group));
    }
}
