using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Reconstruction;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Temporal;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice,
    IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice,
    IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    private void NoteObjectMotion(MeshHandle mesh, RhiMesh resource, int indexOffset, int indexCount,
        in Matrix4f modelView, BlendMode blend)
    {
        // Only depth-writing draws are tracked. Others neither record motion nor take an
        // occurrence number.
        if (_depthState != DepthState.TestAndWrite) return;
        // A first-person draw counts only in the depth prepass and when unblended.
        bool firstPerson = CurrentPass == ScenePass.Geometry && _firstPerson && blend == BlendMode.Opaque;
        // A deforming draw counts only in the opaque pass.
        bool deforms = CurrentPass == ScenePass.Geometry && (resource.Animated || _objectMotion);
        if (!firstPerson && !deforms) return;
        // The arms are not depth-tested, so their own draw does not rewrite the depth.
        bool arms = firstPerson && RigJittered;

        Matrix4f clipNow = _projection * modelView;
        // First-person draws use the unjittered projection for the previous transform. Others use
        // the temporal one.
        Matrix4f clipPrevious = (firstPerson ? _unjitteredProjection : _temporalProjection) * modelView;
        Vector3f viewNow = new(modelView.M14, modelView.M24, modelView.M34);
        // Where it is in the world, projection-free: the guard compares this, and it is what
        // makes the motion camera-invariant.
        Vector3f worldNow = firstPerson ? viewNow : WorldPosition(viewNow);
        // In its frame of reference, which is the model's own for an instance: an instancing
        // change then moves no pose, and a pose change moves where the instancing change
        // alone would not have put it.
        long space = _objectMotion ? _objectIdentity : 0;
        // Each draw of the same mesh in the same space within a frame gets its own occurrence
        // number, in draw order, so a mesh drawn three times keys as occurrences 0, 1 and 2. A
        // match with last frame then relies on the draws coming in the same order.
        _objectOccurrence.TryGetValue((space, mesh.Id), out int occurrence);
        _objectOccurrence[(space, mesh.Id)] = occurrence + 1;
        MotionKey key = new(space, mesh.Id, occurrence);

        // The depth pass's own transform. For a deforming draw the first is the same matrix
        // projected with the jittered projection it replaces, and the motion transform then only
        // trims the guard's camera component.
        Matrix4f transform = clipNow;
        float previousBlend = _poseBlend;
        // A deforming pose is not followed for more than a step, so a stray match, a restarted
        // sequence who is somewhere else now: the drawing then moves by its own change alone,
        // for a frame, rather than from where it was to somewhere a run away.
        const float moveGuard = 2.0f;
        // The guard is compared squared: a draw that moved more than 2 units since its last record
        // counts as unmatched, even when its key is found.
        if (_objectMotionPrevious.TryGetValue(key, out ObjectMotion old)
            && (worldNow - old.GuardPosition).LengthSquared <= moveGuard * moveGuard
            && _scene is { } scene)
        {
            // A still draw records the jitter swap as a best effort, which it is not, and the
            // arms would write a depth the velocity pass then displaced.
            transform = (firstPerson && !arms ? Matrix4f.Identity
                : Matrix4f.CreateTranslation(_taa.JitterX * 2 / Math.Max(1, scene.Width),
                    _taa.JitterY * 2 / Math.Max(1, scene.Height), 0))
                * old.MotionTransform;
            // A matched draw carries last frame's pose blend as well as its transform. An
            // unmatched one uses the current blend for both.
            previousBlend = _previousPoseBlend;
        }
        else if (!firstPerson)
        {
            // A deforming draw with no usable match only records this frame's transform and adds
            // no velocity draw. Next frame it can match against this record.
            _objectMotionCurrent[key] = new ObjectMotion(clipPrevious, worldNow);
            return;
        }

        // Only first-person draws reach here without a match. They still get a velocity draw, with
        // the current clip transform as their own previous one.
        _objectMotionCurrent[key] = new ObjectMotion(clipPrevious, worldNow);
        _objectVelocityDraws.Add(new FentaTec.Rendering.Pipeline.Deferred.ObjectVelocityDraw(resource.VertexBuffer,
            resource.PreviousVertexBuffer, resource.IndexBuffer, indexOffset, indexCount,
            clipNow, transform, firstPerson, _poseBlend, previousBlend));
    }

    private Vector3f WorldPosition(Vector3f view) => new(
        _viewToWorld.M11 * view.X + _viewToWorld.M12 * view.Y + _viewToWorld.M13 * view.Z + _cameraPosition.X,
        _viewToWorld.M21 * view.X + _viewToWorld.M22 * view.Y + _viewToWorld.M23 * view.Z + _cameraPosition.Y,
        _viewToWorld.M31 * view.X + _viewToWorld.M32 * view.Y + _viewToWorld.M33 * view.Z + _cameraPosition.Z);

    private void RecordObjectVelocity(Targets.SceneTargetSet scene)
    {
        // With no velocity draws the pass is never created.
        if (_objectVelocityDraws.Count == 0) return;
        _objectVelocity ??= new FentaTec.Rendering.Pipeline.Deferred.ObjectVelocityPass(_device);
        _objectVelocity.Record(Encoder(), scene, _objectVelocityDraws, _profiler.Time(RenderStage.TemporalResolve, "object-velocity"));
    }

    private void RollObjectMotion()
    {
        // The current frame's records become the previous ones, and everything else per-frame is
        // emptied. This must run once per frame, after velocity is recorded, or occurrences and
        // matches drift.
        _objectMotionPrevious.Clear();
        foreach (var (key, motion) in _objectMotionCurrent) _objectMotionPrevious[key] = motion;
        _objectMotionCurrent.Clear();
        _objectOccurrence.Clear();
        _objectVelocityDraws.Clear();
    }

    private void DisposeObjectVelocity()
    {
        // It is nulled so RecordObjectVelocity creates it again if needed.
        _objectVelocity?.Dispose();
        _objectVelocity = null;
    }

    /// <summary>Return the open present pass, or begin one on this frame's draw target, after the
    /// scene and shadow passes still open have been closed.</summary>
    private IRhiRenderPassEncoder Pass()
    {
        // A screen draw is not the scene's colour, so the depth pass and the shadow cards it
        // left open are shut first.
        CloseScenePass();
        CloseShadowPass();
        // An open present pass is reused only after the scene and shadow passes are closed, so
        // reopening never interleaves with them.
        if (_pass is { } open) return open;

        var encoder = Encoder();
        _frameDrawn = true;
        // A HUD frame clears once and keeps everything behind it; a first-person frame clears
        // the layer into transparency and composites it over the world behind it.
        bool clear = _hudActive ? _hudClearPending : DrawsIntoLayer && _layerClearPending;
        _pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(new[]
        {
            new RhiColorAttachment(FrameDrawTarget, clear || _clearPending
                ? RhiLoadOp.Clear : RhiLoadOp.Load, RhiStoreOp.Store,
                clear ? RhiClearColor.Transparent : _clearColour),
        }, new RhiDepthAttachment(Depth().View, _clearDepthPending ? RhiLoadOp.Clear : RhiLoadOp.Load,
            RhiStoreOp.Store), _profiler.Time(_stageBracket ?? RenderStage.UserInterface, null), Label: "present"));
        // The pending clears are consumed by the first pass that opens, so later passes in the
        // frame load what it left.
        _clearPending = false;
        _clearDepthPending = false;
        // Only the flag of the mode that chose the clear is consumed. The other layer's pending
        // clear survives to its own first pass.
        if (_hudActive) _hudClearPending = false;
        else _layerClearPending = false;
        ApplyViewport(_pass);
        return _pass;
    }

    private void ClosePass()
    {
        if (_pass is not { } encoder) return;
        // The pass is ended before it is disposed, and nulled so the next Pass() begins a new one.
        encoder.EndPass();
        encoder.Dispose();
        _pass = null;
    }

    private IRhiTexture Depth()
    {
        // The depth is reused only while its size matches the current mode.
        if (_depth is { } existing && existing.Width == CurrentMode.Width && existing.Height == CurrentMode.Height)
            return existing;
        // The old depth may still be referenced by recorded work, so it is retired rather than
        // disposed.
        if (_depth is not null) _retired.Retire(_depth);
        return _depth = _device.CreateTexture(new RhiTextureDescriptor(
            Math.Max(1, CurrentMode.Width), Math.Max(1, CurrentMode.Height),
            DepthFormat, RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            Label: "present.depth"));
    }

    /// <summary>Make the recorded viewport and its scissor current on <paramref name="pass"/>: a
    /// pass's viewport and scissor are its own, so a pipeline set alone leaves both wherever they
    /// last were.</summary>
    private void ApplyViewport(IRhiRenderPassEncoder pass)
    {
        // The recorded active area, where one was given: a picture narrower than the target
        // keeps its pixels and the screen's own count, rather than scaling to fit.
        int width = _viewport.Width > 0 ? _viewport.Width : CurrentMode.Width;
        // A zero viewport size falls back to the whole mode.
        int height = _viewport.Height > 0 ? _viewport.Height : CurrentMode.Height;
        // A zero depth range is taken as unset: the full range, where unset.
        pass.SetViewport(_viewport.X, _viewport.Y, width, height,
            _viewport.MinDepth, _viewport.MaxDepth == 0 && _viewport.MinDepth == 0 ? 1 : _viewport.MaxDepth);
        // A negative origin is clamped to 0 for the scissor only, since a scissor cannot start
        // off-target.
        SetClippedScissor(pass, Math.Max(0, _viewport.X), Math.Max(0, _viewport.Y), width, height);
    }

    // ---------------- Rain ----------------

    private void EnsureRain()
    {
        // The pipeline cache stands for the whole rain set, and DisposeRain nulls it so that this
        // can rebuild everything.
        if (_rainPipelines is not null) return;
        var reflection = ShaderCatalog.GetReflection(ShaderModuleId.Rain);
        // Group one carries only the backdrop; the particles and their counts are group
        // zero's, so the insertion traverses particles the material group has bound.
        _rainLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Vertex | RhiShaderStages.Fragment, group: 1),
            "rain"));
        _rainPipelines = new FentaTec.Rendering.Pipeline.Mesh3D.RainPipelineCache(_device,
            _materialLayout, _rainLayout,
            Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Lit),
            Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Depth));
        _rainBindings = new ShaderBindings(_device, reflection,
            new[] { _materialLayout, _rainLayout }, RhiShaderStages.Vertex | RhiShaderStages.Fragment, "rain");
        _rainParameters = new ComputeParameters(_device, 48, FramesInFlight, "rain");
        // Linear, since the refraction offsets at texel centres and the glass sits in
        // front of geometry presented at sub-pixel positions.
        _rainSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: "rain.backdrop"));
    }

    private void DisposeRain()
    {
        // The group is dropped first, because it refers to the layout and sampler disposed below.
        _rainGroup = null;
        _rainBackdrop?.Dispose();
        _rainBackdrop = null;
        _rainSampler?.Dispose();
        _rainSampler = null;
        _rainParameters?.Dispose();
        _rainParameters = null;
        _rainBindings?.Dispose();
        _rainBindings = null;
        _rainPipelines?.Dispose();
        _rainPipelines = null;
        _rainLayout?.Dispose();
        _rainLayout = null;
    }

    // ---------------- Ray reconstruction guides ----------------

    /// <summary>Whether this frame's lighting is handed on raw: only while the option is on, ray
    /// reconstruction is the active reconstruction, it has not faulted and a traced world is set.</summary>
    public bool RawLighting => ReconstructionCVars.RayReconstructionRaw.Value
        && _reconstructionPlan.Active == ReconstructionKind.RayReconstruction
        && _rayReconstructionFault.Length == 0 && TracedWorld is not null;

    /// <summary>Whether ray reconstruction ran over this frame's scene and the frame was
    /// temporally resolved.</summary>
    private bool RayReconstructionRanThisFrame => _rayReconstructionFrame == _frameCounter && _temporalResolved;

    private bool TryRecordRayReconstruction(Targets.SceneTargetSet scene, IRhiStreamline streamline)
    {
        // This returns before BeginFrame, so a faulted or untraced frame leaves Streamline
        // untouched.
        if (_rayReconstructionFault.Length > 0 || TracedWorld is null) return false;
        streamline.BeginFrame();
        var encoder = Encoder();
        RecordReconstructionInputs(scene, encoder);
        RecordRigGuides(scene, encoder);
        RecordGuides(scene, encoder);
        // The camera position and orientation are submitted as offsets from a fixed origin,
        // so the precision is spent on the small offset rather than the position: held while
        // the camera is at rest, which is what its accumulation depends on, and restarted with
        // the history.
        if (HistoryResetThisFrame || !_rayReconstructionOriginSet)
        {
            // The origin is taken from the precise camera position only on a history reset or on
            // first use. Between resets, the offsets handed on are all measured from it.
            _rayReconstructionOrigin = _cameraPositionPrecise;
            _rayReconstructionOriginSet = true;
        }
        // The orientation of the camera matrix — the camera is at the origin in its own frame,
        // so what is left of it is the orientation — against the camera position alone: what
        // remains of it is the position, measured from the origin, which is what needed the offset.
        var (modelView, camera) = ReconstructionCamera.WorldTransforms(_viewToWorld, _cameraPositionPrecise, _rayReconstructionOrigin);
        EnsureFrameConstants(streamline);
        streamline.SetRayReconstructionOptions(0, _reconstructionMode,
            _reconstructionOutputWidth, _reconstructionOutputHeight, ref modelView, ref camera);
        Span<RhiStreamlineTag> tags =
        [
            new(RhiStreamlineBuffer.ScalingInputColor, scene[Targets.SceneTargetId.Lit],
                RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.ScalingOutputColor, scene[Targets.SceneTargetId.ResolveOutput],
                RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.Depth, scene[Targets.SceneTargetId.Depth],
                RhiStreamlineLifecycle.UntilPresent),
            new(RhiStreamlineBuffer.MotionVectors, scene[Targets.SceneTargetId.Velocity],
                RhiStreamlineLifecycle.UntilPresent),
            new(RhiStreamlineBuffer.DiffuseAlbedo, _diffuseAlbedo!, RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.SpecularAlbedo, _specularAlbedo!, RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.NormalRoughness, _normalRoughness!, RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.ColorBeforeTransparency, _colourBeforeTransparency!,
                RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.Exposure, scene[Targets.SceneTargetId.Exposure],
                RhiStreamlineLifecycle.UntilEvaluate),
            new(RhiStreamlineBuffer.BiasCurrentColorHint, scene[Targets.SceneTargetId.ReactiveMask],
                RhiStreamlineLifecycle.UntilEvaluate),
            // The reflection hit distance, written by the tracer, which separates a surface's
            // reflection from its parallax so a tall surface reflects the things around it rather
            // than what is behind it.
            new(RhiStreamlineBuffer.SpecularHitDistance, scene[Targets.SceneTargetId.SpecularHitDistance],
                RhiStreamlineLifecycle.UntilEvaluate),
        ];
        // The reflection hit distance must stay the last tag, because dropping it is done by
        // slicing off the final element.
        streamline.Tag(0, _specularHitDistanceWritten ? tags : tags[..^1], encoder);
        if (!EvaluateTimed(streamline, RhiStreamlineFeature.RayReconstruction, encoder,
                RenderStage.TemporalResolve, "dlss-rr", out string fault))
        {
            // A non-empty fault is never cleared here, so every later frame returns early above
            // and RawLighting stays false.
            _rayReconstructionFault = "ray reconstruction did not run (" + fault + ")";
            ResetHistory(HistoryResetReason.ReconstructionChanged);
            ReportOnChange("Reconstruction evaluate", _rayReconstructionFault + "; the engine resolves from now on");
            return false;
        }
        // RayReconstructionRanThisFrame compares against this, so it is set only after a
        // successful evaluate.
        _rayReconstructionFrame = _frameCounter;
        ShowRayReconstructionInput(scene, encoder);
        ReportOnChange("Reconstruction evaluate", _specularHitDistanceWritten
            ? "ray reconstruction ok; guides with the rig's, raw lighting, colour before transparency, reflection hit distance"
            : "ray reconstruction ok; guides with the rig's, raw lighting, colour before transparency, no reflection hit distance (reflections not traced)");
        return true;
    }

    /// <summary>Copy the guide input chosen for viewing over the resolved output, so it can be
    /// inspected on screen; only where the input is the output's size.</summary>
    private void ShowRayReconstructionInput(Targets.SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        int view = ReconstructionCVars.RayReconstructionGuideView.Value;
        IRhiTexture? input = view switch
        {
            1 => _diffuseAlbedo,
            2 => _specularAlbedo,
            3 => _normalRoughness,
            4 => _colourBeforeTransparency,
            _ => null,
        };
        var output = scene[Targets.SceneTargetId.ResolveOutput];
        // The copy needs equal sizes, which holds only when the render size equals the output
        // size.
        if (input is null || input.Width != output.Width || input.Height != output.Height)
        {
            ReportOnChange("Ray reconstruction input view", input is null ? "off" : "needs DLAA: the inputs are at the render size and the output is not");
            return;
        }
        encoder.CopyTextureToTexture(new RhiTextureRegion(input), new RhiTextureRegion(output),
            new RhiExtent3D(output.Width, output.Height, 1));
        ReportOnChange("Ray reconstruction input view", $"showing input {view}");
    }

    // The DLSS Ray Reconstruction guides, written by a compute pass from the frame already rendered.
    private void RecordGuides(Targets.SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        EnsureGuides(scene.Width, scene.Height);
        // The guide pass and its parameters are created on first use and then kept.
        _guides ??= new ComputePass(_device, ShaderModuleId.ReconstructionGuides, "reconstruction-guides");
        _guideParameters ??= new ComputeParameters(_device, GuideFloats * sizeof(float), FramesInFlight, "reconstruction-guides");
        // The depth unprojection rows carry the perspective's reciprocal rows; the rest is
        // the camera transform and the target size the textures are written over.
        Span<float> parameters = stackalloc float[GuideFloats];
        TemporalParameters.WriteRotation(parameters, 0, ref _viewToWorld);
        parameters[16] = _unprojection.XScale;
        parameters[17] = _unprojection.YScale;
        parameters[18] = _unprojection.Near;
        parameters[19] = _unprojection.Far;
        parameters[20] = scene.Width;
        parameters[21] = scene.Height;
        // For a 1920 × 1080 scene these are 1/1920 ≈ 0.00052 and 1/1080 ≈ 0.00093.
        parameters[22] = 1f / scene.Width;
        parameters[23] = 1f / scene.Height;
        using (var pass = encoder.BeginComputePass(new RhiComputePassDescriptor(
                   Timestamps: _profiler.Time(RenderStage.TemporalResolve, "reconstruction-guides"),
                   Label: "reconstruction-guides")))
        {
            _guides.Bind("uDepth", scene.View(Targets.SceneTargetId.Depth));
            _guides.Bind("uBaseColour", scene.View(Targets.SceneTargetId.BaseColour));
            _guides.Bind("uNormal", scene.View(Targets.SceneTargetId.Normal));
            _guides.Bind("uMaterial", scene.View(Targets.SceneTargetId.Material));
            _guides.Bind("uDiffuseAlbedo", _diffuseAlbedo!.View);
            _guides.Bind("uSpecularAlbedo", _specularAlbedo!.View);
            _guides.Bind("uNormalRoughness", _normalRoughness!.View);
            _guides.Bind("uRigBaseColour", _rigBaseColour!.View);
            _guides.Bind("uRigNormal", _rigNormal!.View);
            _guides.Bind("uLit", scene.View(Targets.SceneTargetId.Lit));
            _guides.Bind("uBeforeTransparency", _colourBeforeTransparency!.View);
            // The parameters are written into this frame's slot, so a frame still in flight keeps
            // its own values.
            _guides.Bind("p", _guideParameters.Write(FrameSlot, parameters));
            // One dispatch covers the whole scene size that the guides were sized to.
            _guides.Dispatch(pass, scene.Width, scene.Height);
        }
    }

    // Sized to the target, allocated lazily and re-created only when the size changes.
    private void EnsureGuides(int width, int height)
    {
        // All six guides are created together at one size, so checking the diffuse albedo alone
        // stands for all of them.
        if (_diffuseAlbedo is { } existing && existing.Width == width && existing.Height == height) return;
        ReleaseGuides();
        const RhiTextureUsage usage = RhiTextureUsage.Storage | RhiTextureUsage.Sampled
            | RhiTextureUsage.CopySource;
        const RhiTextureUsage colour = usage | RhiTextureUsage.CopyDestination | RhiTextureUsage.RenderTarget;
        _diffuseAlbedo = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            RhiTextureFormat.Rgba16Float, usage, Label: "rr.diffuse-albedo"));
        _specularAlbedo = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            RhiTextureFormat.Rgba16Float, usage, Label: "rr.specular-albedo"));
        _normalRoughness = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            RhiTextureFormat.Rgba16Float, usage, Label: "rr.normal-roughness"));
        _rigBaseColour = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            RhiTextureFormat.Rgba16Float, RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            Label: "rr.rig-base-colour"));
        _rigNormal = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            RhiTextureFormat.Rgba16Float, RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            Label: "rr.rig-normal"));
        _colourBeforeTransparency = _device.CreateTexture(new RhiTextureDescriptor(width, height,
            Targets.SceneTargetSet.FormatOf(Targets.SceneTargetId.Lit), colour,
            Label: "rr.colour-before-transparency"));
        // MaxValue matches no frame counter, so new guide textures count as not yet holding this
        // frame's colour.
        _colourBeforeTransparencyFrame = ulong.MaxValue;
    }

    private void ReleaseGuides()
    {
        // The evaluation that read them may still be in flight: retired, not destroyed.
        foreach (var texture in new[] { _diffuseAlbedo, _specularAlbedo, _normalRoughness,
                     _rigBaseColour, _rigNormal, _colourBeforeTransparency })
            if (texture is not null) _retired.Retire(texture);
        // Nulling after retiring makes the next EnsureGuides create fresh textures rather than
        // reuse retired ones.
        _diffuseAlbedo = _specularAlbedo = _normalRoughness = null;
        _rigBaseColour = _rigNormal = null;
        _colourBeforeTransparency = null;
    }
}
