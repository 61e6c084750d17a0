using System.Runtime.InteropServices;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.Sky;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Sky;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// Implements <see cref="IGraphicsDevice"/> over the engine's own rendering layer.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice,
    IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice,
    IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Adds the scope glints additively over the frame, a fixed number of glints per draw.
    /// </summary>
    public void DrawScopeGlints(ReadOnlySpan<ScopeGlint> glints, float seconds)
    {
        // Each draw carries at most this many glints in one push block, so 16 glints take three
        // draws: 7, 7 and 2.
        const int glintsPerDraw = 7;
        ThrowIfDisposed();
        int width = CurrentMode.Width;
        int height = CurrentMode.Height;
        // Nothing is drawn outside a frame, for an empty span, or when the mode is one pixel or
        // less on either side.
        if (!_inFrame || glints.IsEmpty || width <= 1 || height <= 1) return;
        BuildGlint();
        // The glint pass writes the frame target itself, so any open pass is closed before a new
        // one begins.
        ClosePass();
        // When drawing into a layer that still owes its clear, this pass clears it instead of
        // loading stale contents.
        bool first = DrawsIntoLayer && _layerClearPending;

        IRhiCommandEncoder encoder = Encoder();
        using IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            ColorAttachments: new[] { new RhiColorAttachment(FrameDrawTarget, first ? RhiLoadOp.Clear : RhiLoadOp.Load,
                                                             RhiStoreOp.Store, RhiClearColor.Transparent) },
            Label: "scope.glint",
            TimestampWrites: _profiler.Time(RenderStage.Present, "scope.glint")));
        pass.SetViewport(0f, 0f, width, height, 0f, 1f);
        pass.SetScissor(0, 0, width, height);
        for (int start = 0; start < glints.Length; start += glintsPerDraw)
        {
            // The slice end is clamped to the span length, so the last group may hold fewer than
            // seven glints.
            GlintPush push = GlintPush.From(
                glints.Slice(start, Math.Min(glints.Length, start + glintsPerDraw) - start),
                width, height, seconds);
            _glint.Draw(pass, _glintBindings.GroupFor(0), System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                new ReadOnlySpan<GlintPush>(in push)));
        }
        pass.EndPass();

        // The pending clear is consumed only after the clearing pass has ended, so later passes
        // load what the glints wrote.
        if (first) _layerClearPending = false;
    }

    /// <summary>
    /// Builds the additive pass the first time something asks for it.
    /// </summary>
    private void BuildGlint()
    {
        // Built lazily and only once; the null check on the pipeline guards the layout and
        // bindings created with it.
        if (_glint is not null) return;

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.Glint);
        _glintLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment), "scope.glint"));
        // Colour adds source onto destination; alpha keeps the destination's alpha, so glints
        // never change the frame's coverage.
        var additive = new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One);
        _glint = new FullscreenPipeline(_device, ShaderModuleId.Glint, _glintLayout, PresentFormat,
            blend: new RhiBlendState(additive, new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One)));
        _glintBindings = new ShaderBindings(_device, reflection, new[] { _glintLayout }, RhiShaderStages.Fragment,
            "scope.glint");
    }

    /// <summary>
    /// Releases the additive pass and its bindings.
    /// </summary>
    private void DisposeGlint()
    {
        // Every field is null-checked because the glint pass may never have been built.
        _glintBindings?.Dispose();
        _glint?.Dispose();
        _glintLayout?.Dispose();
    }

    /// <summary>
    /// Gathers the accumulated state and records the deferred lighting pass into the scene's Lit target.
    /// </summary>
    private void RecordShading()
    {
        // Runs at most once per frame and only when both the scene targets and the shading pass
        // exist.
        if (_shaded || _scene is not { } scene || _shading is not { } shading) return;
        _shaded = true;

        // The lighting pass samples everything the producers wrote, so they close first.
        ClosePass();
        CloseScenePass();
        // The traced world is settled before the sky and shadow passes are recorded, since
        // lighting reads their results together.
        SettleTracedWorld();
        RecordSky();
        RecordVelocityBeforeShading(scene);
        // Shading reads the occlusion result straight away, so the queries are settled before it draws.
        RecordOcclusion(scene);
        RecordSunShadow(scene);
        RecordLampShadow(scene);
        RecordFlashlightShadow(scene);
        RecordFog(scene);

        // Buffer sizes must match what the writers and the lighting shader expect; the light block
        // is 24 floats.
        Span<float> shaderParameters = stackalloc float[164];
        Span<float> lampParameters = stackalloc float[2568];
        Span<float> lightParameters = stackalloc float[24];
        // The With steps wrap inside out, so shadows are applied to the base state first and
        // reflection coverage last.
        DeferredLightingParameters.WriteGi(shaderParameters, WithReflectionCoverage(WithFlashlight(WithFog(
                WithWetness(WithGlobalIllumination(WithTracedSun(WithShadows(LightingState()))))))),
            CascadeSplits, CascadeMatrices);
        DeferredLampBlock.Write(lampParameters, LampState(), LocalLights);
        DeferredLightingParameters.WriteLight(lightParameters, _lighting.SunDirection, (float)_lighting.Model,
            _lighting.SunColour, _lighting.Scale, _lighting.AmbientColour, (float)_debugView,
            _frameHasPaintedSky, _lighting.CompleteBake, _lighting.Night);

        // Frame bindings go on before the extra Bind steps, which attach their resources to the
        // same shading pass.
        shading.BindFrame(scene, FrameSlot, shaderParameters, lampParameters);
        BindGlobalIllumination();
        BindFog();
        BindSunShadow();
        BindLampShadow();
        BindFlashlightShadow();
        BindShelterMap();

        IRhiCommandEncoder encoder = Encoder();
        using IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            ColorAttachments: new[] { new RhiColorAttachment(scene.View(SceneTargetId.Lit), RhiLoadOp.Clear,
                                                            RhiStoreOp.Store, RhiClearColor.Transparent) },
            Label: "shading",
            TimestampWrites: _profiler.Time(RenderStage.Lighting, "lighting")));
        pass.SetViewport(0f, 0f, scene.Width, scene.Height, 0f, 1f);
        pass.SetScissor(0, 0, scene.Width, scene.Height);
        // The light block is copied to an array before being reinterpreted as bytes for the draw's
        // push data.
        shading.Draw(pass, MemoryMarshal.AsBytes(lightParameters.ToArray().AsSpan()));
        pass.EndPass();
    }

    /// <summary>
    /// Records the sky atmosphere's compute pass for this frame slot and queues its next readback.
    /// </summary>
    /// <remarks>
    /// Called from <see cref="RecordShading"/> before the deferred lighting pass.
    /// </remarks>
    private void RecordSky()
    {
        SkyAtmosphere? sky = _sky;
        // Without a sky atmosphere there is no compute pass and no readback queued.
        if (sky is null) return;
        IRhiCommandEncoder encoder = Encoder();
        using (IRhiComputePassEncoder compute = encoder.BeginComputePass(new RhiComputePassDescriptor(
                   _profiler.Time(RenderStage.Setup, "setup"), Label: "sky")))
            sky.Record(compute, FrameSlot,
                SkyConditions.ForScene(in _lighting, in _viewToWorld, 2f));
        // The slot of the readback queued this frame is kept so later reads can tell which build
        // finished.
        _skyRecordedSlot = sky.RecordNextReadback(encoder);
    }

    /// <summary>
    /// Writes irradiance from the newest finished readback into <paramref name="coefficients"/>.
    /// </summary>
    public bool TryGetSkyIrradiance(Span<float> coefficients)
    {
        ThrowIfDisposed();
        // Only a readback newer than the last build read replaces the stored coefficients.
        if (_sky is { } sky && sky.TryReadNewest(_skyIrradianceBuild, _skyIrradiance, out int build))
        {
            _skyIrradianceKnown = true;
            _skyIrradianceBuild = build;
        }
        // A destination too small for the full set gets nothing; a known value survives frames
        // with no new readback.
        if (!_skyIrradianceKnown || coefficients.Length < _skyIrradiance.Length) return false;
        _skyIrradiance.CopyTo(coefficients);
        return true;
    }

    /// <summary>
    /// The base state the deferred-lighting pass starts from; the <c>With*</c> steps fill in the rest.
    /// </summary>
    private DeferredLightingState LightingState() => new(
        _unprojection, default, false, default, 0f, 0f, _lighting.Scale, false, default, 0f, _cameraPosition, 0f,
        false, _occlusionRan, SkyConditions.ViewHeightFor(2f), _viewToWorld,
        0, false, 0f, 0f, 0f, 1f, 0f, default, false, default, default, default, false, 0L, 0f);
}
