using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.Sky;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Sky;
using GarnoVik.Core.Configuration;
using GarnoVik.Shaders;
using Bgra32 = GarnoVik.Core.Graphics.Bgra32;
using GarnoVik.Rendering.Pipeline.RayTracing;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice
{
    // -- Reflections -----------------------------------------------------------

    private void EnsureGlazingReflection()
    {
        // Built once on first use and kept until disposal.
        if (_glassReflect is not null)
        {
            return;
        }
        _glassReflect = new ComputePass(_device, ShaderModuleId.Glass, "glazing.reflect", new ShaderVariant("software"));
        _glassReflectBlock = new ComputeParameters(_device, 448, 2, "glazing.reflect");
        _reflectStandIns = new StandInTextures(_device, "glazing.standin");
        _standInRecords = _device.CreateBuffer(new RhiBufferDescriptor(
            SurfaceBlockBytes,
            RhiBufferUsage.Storage,
            "glazing.records"));
        _reflectSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            label: "glazing.linear"));
        var composite = ShaderCatalog.GetReflection(ShaderModuleId.GlazingComposite);
        _compositeLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(composite, RhiShaderStages.Fragment),
            "glazing.composite"));
        var lit = SceneTargetSet.FormatOf(SceneTargetId.Lit);
        // Additive colour with the destination alpha kept: colour = src + dst, alpha = dst.
        var add = new RhiBlendState(
            new RhiBlendComponent(RhiBlendFactor.One, RhiBlendFactor.One, RhiBlendOperation.Add),
            new RhiBlendComponent(RhiBlendFactor.Zero, RhiBlendFactor.One, RhiBlendOperation.Add));
        _compositeAdd = new FullscreenPipeline(
            _device, ShaderModuleId.GlazingComposite, _compositeLayout, lit, add);
        _compositeReplace = new FullscreenPipeline(
            _device, ShaderModuleId.GlazingComposite, _compositeLayout, lit);
        _compositeBindings = new ShaderBindings(
            _device, composite, [_compositeLayout], RhiShaderStages.Fragment, "glazing.composite");
    }

    /// <summary>
    /// Which buffer an upload's handle names.
    /// </summary>
    private IRhiBuffer? BufferOf(StorageBufferHandle handle) =>
        handle.IsValid && _storageBuffers.TryGetValue(handle.Id, out var buffer) ? buffer : null;

    private static ShaderBinding Slot(ShaderReflection reflection, string name) =>
        reflection.Bindings.First(binding => string.Equals(binding.Name, name, StringComparison.Ordinal));

    private void DisposeGlazingReflection()
    {
        // Released in reverse order of creation, so bindings go before the layout they were made
        // from.
        _compositeBindings?.Dispose();
        _compositeReplace?.Dispose();
        _compositeAdd?.Dispose();
        _compositeLayout?.Dispose();
        _reflectSampler?.Dispose();
        _standInRecords?.Dispose();
        _reflectStandIns?.Dispose();
        _glassReflectBlock?.Dispose();
        _tracedAlbedoSampler?.Dispose();
        _glassReflectTraced?.Dispose();
        _glassReflect?.Dispose();
    }

    /// <summary>
    /// Resolve the scene, bloom it, and step it through the display.
    /// </summary>
    public void ResolveScene(in PostProcessSettings post)
    {
        ThrowIfDisposed();
        if (_scene is null || _sceneResolve is null)
        {
            return;
        }
        var resolve = _sceneResolve;
        // Any open render pass is closed first, because the resolve starts its own passes on the
        // encoder.
        ClosePass();
        // The grain frame wraps at 1024. Scaled by 0.618034 below, it gives the grain a
        // non-repeating offset per frame while the float stays small.
        _grainFrame = (_grainFrame + 1) % 1024;
        // Motion blur, where the settings ask for it: the resolve then reads the
        // smear instead of the sharp frame.
        var resolved = RecordMotionBlur(_scene, in post) ?? ResolvedScene(_scene);
        // A mod pass that returns null leaves the resolved frame as it was.
        resolved = RecordModPasses(_scene, resolved) ?? resolved;
        var bloom = RecordBloom(_scene, resolved, in post);
        var metered = MeterExposure(_scene, in post);
        Span<float> resolvePush = stackalloc float[20];
        var frameState = new ResolveFrameState(
            metered,
            _scene.Height / (float)Math.Max(1, _scene.Width),
            bloom is not null,
            _grainFrame * 0.618034f,
            GradeSize(in post),
            CurrentMode.Width,
            CurrentMode.Height,
            DebugViews.IsMask(_debugView));
        ResolvePushBlock.Write(resolvePush, in post, in frameState);
        // Exposure is floored at 0.001 so later passes dividing by it never meet zero or a
        // negative value.
        _sceneExposure = MathF.Max(post.Exposure * metered, 0.001f);

        // A layered resolve takes the frame into a 16-bit float target instead of
        // the presented one.
        var sink = _frame.Target;
        var presentFormat = PresentFormat;
        // The layered resolve replaces the sink, the format handed on to mod display passes and
        // the resolve pipeline together; the three must stay in step.
        if (BeginLayeredResolve() is var (layeredSink, layered))
        {
            sink = layeredSink;
            presentFormat = RhiTextureFormat.Rgba16Float;
            resolve = layered;
        }
        // A mod's fragment passes between the tonemap and the display: the tonemap
        // takes the frame into its own target and the display chain starts from it.
        var display = sink;
        var modDisplay = false;
        if (BeginModDisplayResolve() is var (modSink, modResolve))
        {
            sink = modSink;
            resolve = modResolve;
            modDisplay = true;
        }
        // The grade LUT is bound only when the grade size is positive; otherwise null is passed
        // even when a LUT exists.
        resolve.BindGrade(GradeSize(in post) > 0f ? _colourLut?.View : null);
        resolve.BindFrame(resolved, bloom);
        var encoder = Encoder();
        using (var pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
                   [new RhiColorAttachment(sink, RhiLoadOp.Load, RhiStoreOp.Store, _clearColour)],
                   label: "resolve",
                   timestampWrites: _profiler.Time(RenderStage.Tonemap, "tonemap"))))
        {
            pass.SetViewport(0, 0, CurrentMode.Width, CurrentMode.Height);
            pass.SetScissor(0, 0, CurrentMode.Width, CurrentMode.Height);
            resolve.Draw(pass, MemoryMarshal.AsBytes(resolvePush));
            pass.EndPass();
        }
        if (modDisplay)
        {
            RecordModDisplayPasses(_scene, display, presentFormat);
        }
        RecordSilhouette(display);
        _clearPending = false;
        // The scene advances only after every pass reading this frame's targets has been recorded.
        _scene.AdvanceFrame();
        SealEncoder("frame.lens");
    }

    // -- Bloom -----------------------------------------------------------------

    /// <summary>The bloom the frame carries, or null where the display asked for none.</summary>
    private IRhiTextureView? RecordBloom(SceneTargetSet scene, IRhiTextureView colour, in PostProcessSettings post)
    {
        // A mask debug view skips bloom, because bloom would bleed into the mask.
        if (!post.WantsBloom || DebugViews.IsMask(_debugView) || _bloom is null)
        {
            return null;
        }
        var encoder = Encoder();
        using var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.Bloom, "bloom"), "bloom"));
        var (width, height) = PostSize(scene);
        _bloom.Record(pass, colour, width, height, post.BloomIntensity, post.BloomThreshold, FrameSlot);

        // Screen-space god-rays towards the sun's direction, starting at half
        // resolution.
        var shaftIntensity = PostCVars.SunShafts.Value;
        if (shaftIntensity > 0f
            && _bloom.Result is { } rays
            && SunOnScreen(out var sunUv, out var visibility))
        {
            _sunShafts ??= new SunShaftPass(_device, 2, _retired);
            _sunShafts.Record(
                pass,
                colour,
                width,
                height,
                scene.View(SceneTargetId.Depth),
                scene.Width,
                scene.Height,
                rays,
                Math.Max(1, width >> 1),
                Math.Max(1, height >> 1),
                sunUv,
                shaftIntensity * SunShaftScale,
                visibility,
                MathF.Min(shaftIntensity, 1f) * SunShaftOcclusion,
                (_unprojection.Near, _unprojection.Far),
                FrameSlot);
            // When shafts run, their result replaces bloom as the frame's glow.
            return _sunShafts.Result;
        }
        return _bloom.Result;
    }

    /// <summary>
    /// Whether the sun's direction lands on the screen, as a UV — and how much of it to
    /// treat as occluding, which falls towards the edge rather than cutting off.
    /// </summary>
    private bool SunOnScreen(out (float U, float V) uv, out float visible)
    {
        var direction = _lighting.SunDirection;
        uv = default;
        visible = 0f;
        if (direction.Z <= 0.05f)
        {
            return false;
        }

        // What a unit step along the direction walks in the colour buffer: +x is
        // U = 0.5 + x · f / (2z) — the projection's x scale over the depth — and +y
        // walks V the other way, because the buffer's vertical runs downwards.
        uv = (0.5f + direction.X * _unprojection.XScale / (2f * direction.Z),
              0.5f - direction.Y * _unprojection.YScale / (2f * direction.Z));

        // How far the sun's UV lies outside the 0..1 screen on its worst axis; negative while it
        // is on screen. E.g. U = 1.1, V = 0.5 gives 0.1.
        var tangent = MathF.Max(
            MathF.Max(-uv.U, uv.U - 1f),
            MathF.Max(-uv.V, uv.V - 1f));
        var span = 0.35f;
        // Visibility fades linearly over 0.35 UV beyond the edge: tangent 0.1 gives 1 - 0.1/0.35 ≈
        // 0.71, and 0.35 or more gives 0. Anything on screen clamps to 1.
        var inView = Math.Clamp(1f - tangent / span, 0f, 1f);
        // Also fades in as the sun rises from Z = 0.05 to 0.3, so shafts do not pop when the sun
        // crosses the horizon threshold.
        visible = inView * Math.Clamp((direction.Z - 0.05f) * 4f, 0f, 1f);
        return visible > 0.001f;
    }

    /// <summary>Draw a block of pixels at a position, 1:1 in backbuffer pixels.</summary>
    public void BlitPixels(int x, int y, int width, int height, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        if (pixels.IsEmpty || width <= 0 || height <= 0)
        {
            return;
        }

        // A fresh texture per call; it is staged in finally so it is released even if drawing
        // throws.
        var texture = _textures.Create(new TextureDescription(width, height), pixels, "blit");
        try
        {
            _sprites.SetProjection(CurrentMode.Width, CurrentMode.Height);
            var white = new Bgra32(255, 255, 255, 255);
            Span<Vertex2D> quad =
            [
                new Vertex2D(x, y, 0f, 0f, white),
                new Vertex2D(x + width, y, 1f, 0f, white),
                new Vertex2D(x + width, y + height, 1f, 1f, white),
                new Vertex2D(x, y + height, 0f, 1f, white),
            ];
            // Two triangles, 0-1-2 and 0-2-3, cover the quad from its top-left corner.
            _sprites.DrawTriangles(Pass(), quad, [0, 1, 2, 0, 2, 3], texture);
        }
        finally
        {
            _staged.Add(texture);
        }
    }

    /// <summary>
    /// Copy the current frame into a texture. The frame may cover the whole surface while
    /// the window is larger (when the requested size is unreachable); the unwritten edges
    /// stay as they were, which is what a screenshot of the displayed image should show.
    /// </summary>
    public void CopyFrameToTexture(TextureHandle texture, int width, int height)
    {
        ThrowIfDisposed();
        // An unknown handle throws even outside a frame, while the size and frame checks below
        // only return silently.
        if (_textures.Find(texture) is null)
        {
            throw new ArgumentException($"Unknown texture {texture}.", nameof(texture));
        }
        if (!_inFrame || width <= 0 || height <= 0)
        {
            return;
        }

        // Pass then ClosePass makes sure pending drawing is recorded and the pass ended before the
        // copy, since a copy cannot run inside a render pass.
        Pass();
        ClosePass();
        var source = FrameColourSource;
        // The destination is reformatted to match the source's class of format, so the copy is
        // between compatible formats.
        var destination = _textures.Reformat(texture, FrameCopyFormat(source.Format));
        var encoder = Encoder();
        encoder.CopyTextureToTexture(
            new RhiTextureRegion(source),
            new RhiTextureRegion(destination),
            new RhiExtent3D(
                Math.Min(width, Math.Min(destination.Width, CurrentMode.Width)),
                Math.Min(height, Math.Min(destination.Height, CurrentMode.Height)),
                1));
    }

    /// <summary>
    /// The format a frame copy is taken in: an extended target is read as 32-bit
    /// float, anything else as 8-bit BGRA.
    /// </summary>
    internal static RhiTextureFormat FrameCopyFormat(RhiTextureFormat frame) =>
        frame is RhiTextureFormat.Rgba16Float or RhiTextureFormat.Rgba32Float
            ? RhiTextureFormat.Rgba32Float
            : RhiTextureFormat.Bgra8UNorm;

    // -- Occlusion queries -----------------------------------------------------

    /// <summary>Create a query — one boolean per object, per camera.</summary>
    public OcclusionQueryHandle CreateOcclusionQuery()
    {
        ThrowIfDisposed();
        return _occlusion.Create();
    }

    /// <summary>Whether the object drew, judging by the frames that are done.</summary>
    public bool OcclusionVisible(OcclusionQueryHandle query)
    {
        ThrowIfDisposed();
        return _occlusion.Visible(query);
    }

    /// <summary>
    /// Test the owner's box against the frame being recorded, with its own draw call.
    /// Only while capturing the interaction pass.
    /// </summary>
    public void IssueOcclusionQuery(
        OcclusionQueryHandle query,
        in Matrix4f modelView,
        in OcclusionBounds bounds)
    {
        ThrowIfDisposed();
        // Queries are issued only inside the interaction pass of a capture; any other time they
        // are dropped silently and the old results stand.
        if (!_capturing || CurrentPass != ScenePass.Interaction
            || _scenePass is not { } pass)
        {
            return;
        }
        // The box is in eye space; with the projection it becomes clip space.
        _occlusion.Issue(pass, query, _projection * modelView, bounds);
    }

    /// <summary>Release a query and the frames' results it was waiting on.</summary>
    public void DestroyOcclusionQuery(OcclusionQueryHandle query)
    {
        ThrowIfDisposed();
        _occlusion.Destroy(query);
    }

    private static void DrawOutlineRanges(
        IRhiRenderPassEncoder pass,
        ReadOnlySpan<MeshDrawRange> ranges)
    {
        // The caller bound this packet's vertex and index buffers once. Only the
        // index window changes between ranges.
        foreach (var range in ranges)
        {
            // Empty ranges are skipped, so no zero-count draw is issued.
            if (range.IndexCount > 0)
            {
                pass.DrawIndexed(range.IndexCount, 1, range.IndexOffset, 0, 0);
            }
        }
    }

    // -- Temporal anti-aliasing ------------------------------------------------

    /// <summary>
    /// Set the temporal anti-aliasing settings, the jittered projection, and the
    /// camera's pose for what follows.
    /// </summary>
    public void SetTemporalAntiAliasing(
        in TemporalAaSettings settings,
        in Matrix4f projection,
        Vector3d cameraPosition,
        Matrix3f viewToWorld)
    {
        _taa = settings;
        _temporalProjection = projection;
        _cameraPositionPrecise = cameraPosition;
        // A float copy of the camera position is kept alongside the double, which passes needing
        // precision read instead.
        _cameraPosition = new Vector3f(
            (float)cameraPosition.X, (float)cameraPosition.Y, (float)cameraPosition.Z);
        _viewToWorld = viewToWorld;
    }

    /// <summary>Set the screen-space reflection settings for what follows.</summary>
    public void SetReflections(in ReflectionSettings settings)
    {
        ThrowIfDisposed();
        _reflectionSettings = settings;
    }

    /// <summary>
    /// Whether this frame's reflections will come off the traced world.
    /// </summary>
    private bool WillTraceReflections() =>
        RayTracingCVars.HardwareRayTracing.Value
        && RayTracingCVars.TracedReflections.Value
        && _surfaceCacheBinding.IsPresent
        && TracedWorld is { IsWorldReady: true, WorldScene: not null };

    /// <summary>
    /// Reflect the scene back onto itself before the water layers composite.
    /// </summary>
    private void RecordSceneReflection()
    {
        var showReflection = _debugView == DebugView.Reflection;
        if (_scene is not { } scene || _sky is not { } sky
            || (_debugView != DebugView.Final && !showReflection))
        {
            return;
        }
        EnsureGlazingReflection();
        _sceneReflectBlock ??= new ComputeParameters(
            _device, 448, 2, "reflect");
        var traced = WillTraceReflections();
        var pass = traced
            ? _sceneReflectTraced ??= new ComputePass(_device, ShaderModuleId.Reflect, "reflect", new ShaderVariant("rayquery"))
            : _sceneReflectMarched ??= new ComputePass(_device, ShaderModuleId.Reflect, "reflect", new ShaderVariant("software"));
        // Binding the traced world can fail even when tracing was chosen; then tracing is dropped
        // for the frame.
        var tracedBound = BindReflectionWorld(pass);
        traced &= tracedBound;
        // With the world bound but not traced, reflections gather from the distance field instead.
        var distanceGathering = !traced && tracedBound;
        if (_reflectionSettings.Enabled)
        {
            ReportReflectionTrace(tracedBound);
        }
        // A marching-only frame with marching off records nothing, but the trace report above
        // still ran.
        if (!_reflectionSettings.Enabled
            || (!_reflectionSettings.Marches && !traced && !distanceGathering))
        {
            return;
        }
        if (traced)
        {
            pass.Bind("uScene", TracedWorld!.TraceableScene);
            pass.Bind(CutoutMasksTexture, TracedWorld.CutoutMasks, _reflectSampler);
            pass.Bind("uHitDistance", scene.View(SceneTargetId.SpecularHitDistance));
        }
        // Records whether the hit-distance target holds this frame's data, so readers skip stale
        // contents.
        _specularHitDistanceWritten = traced;
        // Shelter is scene data; write it only when it can be read.
        var shelter = HasShelterMap();
        Span<float> values = stackalloc float[ReflectFloats];
        var lookup = tracedBound ? ReflectionCacheLookup.Of(ref _surfaceCacheBinding) : default;
        var frame = new ReflectionFrame(
            scene.Width,
            scene.Height,
            _viewToWorld,
            _unprojection,
            _reflectionSettings,
            _wetness,
            shelter ? _shelterTransform : ShelterMapTransform.None,
            _cameraPosition,
            GarnoVik.Rendering.Sky.SkyConditions.ViewHeightFor(2f),
            RawLighting ? (int)(_frameCounter & 0xFFFFFF) : (int)(_frameCounter % 64),
            1000f,
            traced,
            1000f,
            ReflectionCVars.TracedReflectionClamp.Value,
            ReflectionCVars.TracedReflectionMaxRoughness.Value,
            lookup,
            _viewModelLensX,
            _viewModelLensY,
            distanceGathering ? _distanceFieldBinding : DistanceFieldBinding.None,
            traced ? TracedWorld!.HitRecordHandle : 0,
            RawLighting);
        ReflectionParameters.Write(values, ref frame);
        pass.Bind("uLit", scene.View(SceneTargetId.Lit), _reflectSampler);
        pass.Bind("uSceneDepth", scene.View(SceneTargetId.Depth), _reflectSampler);
        pass.Bind("uNormal", scene.View(SceneTargetId.Normal), _reflectSampler);
        pass.Bind("uMaterial", scene.View(SceneTargetId.Material), _reflectSampler);
        pass.Bind("uBaseColour", scene.View(SceneTargetId.BaseColour), _reflectSampler);
        pass.Bind("uSkyView", sky.SkyViewTable, _reflectSampler);
        pass.Bind("uReflection", scene.View(SceneTargetId.Reflection));
        pass.Bind("p", _sceneReflectBlock.Write<float>(FrameSlot, values));
        var encoder = Encoder();
        using (var compute = encoder.BeginComputePass(new RhiComputePassDescriptor(
                   _profiler.Time(RenderStage.SceneReflection, "scene-reflection"), "reflect")))
        {
            pass.Dispatch(compute, scene.Width, scene.Height);
        }
        RecordReflectionComposite(scene, showReflection);
        // Under raw lighting the reflection is also composited into the snapshot taken before
        // transparency, so both copies carry it.
        if (RawLighting && ColourBeforeTransparencyTaken && !showReflection
            && _colourBeforeTransparency is { } directSnapshot)
        {
            RecordReflectionComposite(scene, showReflection, directSnapshot.View);
        }
    }

    /// <summary>
    /// Stamp the frame's reflection ceiling onto the deferred-lighting state. With no
    /// reflection there is no ceiling.
    /// </summary>
    private DeferredLightingState WithReflectionCoverage(in DeferredLightingState state) =>
        state with
        {
            ReflectionCeiling = _reflectionSettings.Enabled
                                && (_debugView is DebugView.Final or DebugView.Reflection)
                                && _surfaceCacheBinding.IsPresent
                                && (WillTraceReflections()
                                    || _distanceFieldBinding.IsPresent)
                ? Math.Clamp(ReflectionCVars.TracedReflectionMaxRoughness.Value, 0f, 1f)
                : 0f,
        };

    private void DisposeSceneReflection()
    {
        _sceneReflectBlock?.Dispose();
        _sceneReflectTraced?.Dispose();
        _sceneReflectMarched?.Dispose();
    }
}
