using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Platform.Windowing;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Assets;
using GarnoVik.Rendering.Drawing;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.County;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Draw2D;
using GarnoVik.Rendering.Pipeline.Environment;
using GarnoVik.Rendering.Pipeline.Frame;
using GarnoVik.Rendering.Pipeline.GlobalIllumination;
using GarnoVik.Rendering.Pipeline.Immediate;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.QueryPool;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.RayTracing.MicroBvh;
using GarnoVik.Rendering.Pipeline.Shadows;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Temporal;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;
using System.Numerics;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The orchestrator. Owns the device, the CVars, the pipeline caches, the frame targets, and
/// one encoder per frame; implements the public capability contracts that callers consume.
///
/// One frame, end to end, through this class:
///
///   BeginFrame            acquire the surface image, recycle the upload drainer
///   SetEnvironment        atmosphere, wind, VCT grid, formation VB - read $FramePasses
///   BuildTracedWorld      window snapshot + BLAS/TLAS rebuild        - \RayReconstruct
///   BuildScene / \Shadow  GPU scene records + exposure adapt         - \SceneCull, \Shadows
///
///   shadow maps           cascades, shadow cubes, the sun RT map     - \Shadows
///   lit targets           z-prepass, lit, deferred, VCT, RT bounce   - \DeferredLight
///   reflections           SSR telescope or RT cone trace             - \Reflections
///   denoise + RR          sun visibility, host temporal resolve      - \Denoise, \RayReconstruct
///   post                  motion blur, mods, tonemap, temporal, FSR  - \DebugViews, \Taa
///   present               draw the window-sized result               - always
///   end frame             submit, retire, roll the targets
///
/// Everything before Present lands in offscreen targets; only the last passes write the
/// surface. <see cref="Record"/> carries the same order, and in the opposite direction a
/// frame dump snapshots intermediates at the seams between the two lists.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>Records the mod passes over <paramref name="colour"/>; null when there are none.</summary>
    private IRhiTextureView? RecordModPasses(SceneTargetSet scene, IRhiTextureView colour)
    {
        // Null here tells the caller to keep using the colour it already has.
        if (_modPasses is not { IsEmpty: false } || !ModPassesShow)
        {
            return null;
        }

        IRhiCommandEncoder encoder = Encoder();

        RhiComputePassDescriptor descriptor
            = new(_profiler.Time(RenderStage.Motion, "mods"), "mods");

        IRhiComputePassEncoder pass = encoder.BeginComputePass(in descriptor);

        try
        {
            (int width, int height) = PostSize(scene);

            // Both the post size and the full scene-target size go to the passes, since post may
            // run at a size other than the scene targets.
            return _modPasses.Record(
                pass,
                colour,
                scene.View(SceneTargetId.Depth),
                width,
                height,
                (_unprojection.Near, _unprojection.Far),
                (scene.Width, scene.Height),
                FrameSlot);
        }
        finally
        {
            // The pass is disposed even if recording throws, so the encoder is never left with an
            // open pass.
            pass?.Dispose();
        }
    }

    /// <summary>
    /// Opens the copy that lets a mod see the colour that is about to be presented,
    /// returning the texture it has to write and the resolve the record ends with;
    /// null when no mod runs.
    /// </summary>
    private (IRhiTextureView Destination, DeferredResolve Resolve)? BeginModDisplayResolve()
    {
        if (_modDisplayPasses is not { IsEmpty: false } || !ModPassesShow)
        {
            return null;
        }

        // Clamped to at least 1 so a minimised or zero-sized mode still makes a valid texture.
        int width = Math.Max(1, CurrentMode.Width);
        int height = Math.Max(1, CurrentMode.Height);

        // The source is recreated whenever the mode's size changes.
        if (_modDisplaySource is null
            || _modDisplaySource.Width != width
            || _modDisplaySource.Height != height)
        {
            if (_modDisplaySource is not null)
            {
                // Retired rather than disposed, because frames still in flight may read the old
                // texture.
                _retired.Retire(_modDisplaySource);
            }

            _modDisplaySource = _device.CreateTexture(new RhiTextureDescriptor(
                width,
                height,
                RhiTextureFormat.Rgba16Float,
                RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
                Label: "mods.display.source"));
        }

        // The resolve is made once and reused; its format matches the source's Rgba16Float.
        _displayResolve ??= new DeferredResolve(_device, RhiTextureFormat.Rgba16Float);

        return (_modDisplaySource.View, _displayResolve);
    }

    /// <summary>
    /// Records the mod passes over the present's input and copies their result to
    /// <paramref name="target"/>, drawn at the size of the current mode.
    /// </summary>
    private void RecordModDisplayPasses(SceneTargetSet scene, IRhiTextureView target, RhiTextureFormat format)
    {
        // Skipped unless BeginModDisplayResolve has already made the source texture this pass
        // reads.
        if (_modDisplayPasses is null || _modDisplaySource is null)
        {
            return;
        }

        int width = Math.Max(1, CurrentMode.Width);
        int height = Math.Max(1, CurrentMode.Height);
        IRhiCommandEncoder encoder = Encoder();

        IRhiTextureView? finalView;

        RhiComputePassDescriptor passDescriptor
            = new(_profiler.Time(RenderStage.Present, "mods.display"), "mods.display");

        IRhiComputePassEncoder pass = encoder.BeginComputePass(in passDescriptor);

        try
        {
            finalView = _modDisplayPasses.Record(
                pass,
                _modDisplaySource.View,
                scene.View(SceneTargetId.Depth),
                width,
                height,
                (_unprojection.Near, _unprojection.Far),
                (scene.Width, scene.Height),
                FrameSlot);
        }
        finally
        {
            pass?.Dispose();
        }

        if (_modDisplayLayout is null)
        {
            ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.FullscreenColourCopy);

            _modDisplayLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
                ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment, 0),
                "mods.display"));

            _modDisplayBindings = new ShaderBindings(
                _device,
                reflection,
                [_modDisplayLayout],
                RhiShaderStages.Fragment,
                "mods.display");
        }

        // One copy pipeline per target format, made the first time that format is seen.
        if (!_modDisplayCopies.TryGetValue(format, out FullscreenPipeline? copy))
        {
            copy = new FullscreenPipeline(
                _device,
                ShaderModuleId.FullscreenColourCopy,
                _modDisplayLayout,
                format,
                specialisation: new Dictionary<int, RhiConstant>
                {
                    [65] = RhiConstant.Of(format.IsSrgb() ? 1 : 0),
                });

            _modDisplayCopies[format] = copy;
        }

        // When the mod passes return no view, the untouched source is copied.
        _modDisplayBindings!.Bind("uPicture", finalView ?? _modDisplaySource.View);

        IRhiCommandEncoder copyEncoder = Encoder();

        IRhiRenderPassEncoder copyPass = copyEncoder.BeginRenderPass(new RhiRenderPassDescriptor(
            [
                new RhiColorAttachment(
                    target,
                    RhiLoadOp.Clear,
                    RhiStoreOp.Store,
                    _clearColour),
            ],
            null,
            _profiler.Time(RenderStage.Present, "mods.display.copy"),
            null,
            "mods.display"));

        try
        {
            copyPass.SetViewport(0f, 0f, width, height, 0f, 1f);
            copyPass.SetScissor(0, 0, width, height);
            copy.Draw(copyPass, _modDisplayBindings.GroupFor(0));
            copyPass.EndPass();
        }
        finally
        {
            copyPass?.Dispose();
        }
    }

    private void DisposeModPasses()
    {
        _modPasses?.Dispose();
        _modDisplayPasses?.Dispose();

        foreach (FullscreenPipeline copy in _modDisplayCopies.Values)
        {
            copy.Dispose();
        }

        // Disposing a pipeline does not remove it from the dictionary, so the entries are cleared
        // here.
        _modDisplayCopies.Clear();
        _modDisplayBindings?.Dispose();
        _modDisplayLayout?.Dispose();
        _modDisplaySource?.Dispose();
    }

    private IRhiTextureView? RecordMotionBlur(
        SceneTargetSet scene,
        in PostProcessSettings post)
    {
        // Declared disabled, or parked under a debug view that is an image rather than
        // a render of the game: the frame keeps the colour it came in with.
        if (post.MotionBlur <= 0.001f
            || _debugView is not (DebugView.None
                or DebugView.FiredWeapons
                or DebugView.LightingOnly))
        {
            return null;
        }

        // Made on first use; the 2 is passed as it stands, and FrameSlot selects among its
        // per-frame resources.
        _motionBlur ??= new MotionBlur(_device, 2, _retired);

        IRhiCommandEncoder encoder = Encoder();

        RhiComputePassDescriptor descriptor
            = new(_profiler.Time(RenderStage.Motion, "motion-blur"), "motionblur");

        IRhiComputePassEncoder pass = encoder.BeginComputePass(in descriptor);

        try
        {
            (int width, int height) = PostSize(scene);

            return _motionBlur.Record(
                pass,
                FrameSlot,
                ResolvedScene(scene),
                scene.View(SceneTargetId.Velocity),
                scene.View(SceneTargetId.Depth),
                width,
                height,
                in post,
                in _unprojection);
        }
        finally
        {
            pass?.Dispose();
        }
    }

    /// <summary>
    /// Decides whether the next draw is part of a model that carries its own motion.
    /// <paramref name="identity"/> keys the record, so two draws of one mesh can never
    /// be matched by accident; 0, the default, lets the mesh's own identity speak.
    /// </summary>
    public void SetObjectMotion(bool moving, long identity = 0)
    {
        _objectMotion = moving;
        // Clearing the identity when not moving means a stale identity cannot leak into a later
        // draw's motion key.
        _objectIdentity = moving ? identity : 0;
    }

    /// <summary>Blends for the deformable-body pose - current and previous (see <see cref="IMeshDrawDevice.SetPoseInterpolation"/>).</summary>
    public void SetPoseInterpolation(float currentBlend, float previousBlend)
    {
        _poseBlend = Math.Clamp(currentBlend, 0f, 1f);
        _previousPoseBlend = Math.Clamp(previousBlend, 0f, 1f);
    }

    /// <summary>Drops the pose blends (no animated draws the rest of the frame).</summary>
    public void ClearPoseInterpolation()
    {
        _poseBlend = 0f;
        _previousPoseBlend = 0f;
    }

    /// <summary>
    /// Records one draw's velocity input: its clip position now and at the end of the
    /// previous frame. Only depth-writing draws are considered: opaque draws of the
    /// first-person layer, and lit draws that are animated or that the host has declared
    /// moving.
    /// </summary>
    private void NoteObjectMotion(
        MeshHandle mesh,
        RhiMesh resource,
        int indexOffset,
        int indexCount,
        in Matrix4f modelView,
        BlendMode blend)
    {
        // Only depth-writing, depth-tested draws own the pixels the velocity pass writes, so
        // everything else is skipped.
        if (_depthState != DepthState.WriteTested)
        {
            return;
        }

        bool firstPerson = CurrentPass == ScenePass.FirstPersonLayer && _firstPerson && blend == BlendMode.Opaque;
        bool moving = CurrentPass == ScenePass.Lit && (resource.Animated || _objectMotion);

        if (!firstPerson && !moving)
        {
            return;
        }

        bool jittered = firstPerson && RigJittered;
        // Velocity is current clip position minus previous; current uses the jittered projection,
        // so the matched path below adds the present jitter back onto last frame's transform to
        // cancel it out of the difference.
        Matrix4f current = _projection * modelView;
        // What is stored for next frame: the unjittered projection for the first-person layer, the
        // temporal projection for everything else.
        Matrix4f previous = (firstPerson ? _unjitteredProjection : _temporalProjection) * modelView;

        // The first-person layer is guarded in view space, everything else in world space.
        Vector3f viewPosition = new(modelView.M14, modelView.M24, modelView.M34);
        Vector3f guardPosition = firstPerson ? viewPosition : WorldPosition(viewPosition);

        // The key is the identity the host supplied, or none; an occurrence index
        // separates two draws of one mesh within the frame.
        long keyed = _objectMotion ? _objectIdentity : 0;

        // Occurrence counts repeat draws of one (identity, mesh) pair within a frame, so the n-th
        // draw is matched against last frame's n-th draw; the order of draws therefore has to stay
        // stable from frame to frame.
        _objectOccurrence.TryGetValue((keyed, mesh.Id), out int occurrence);
        _objectOccurrence[(keyed, mesh.Id)] = occurrence + 1;

        MotionKey key = new(keyed, mesh.Id, occurrence);
        Matrix4f motionTransform = current;
        float matchPreviousBlend = _poseBlend;
        bool matched = false;

        // A stored record counts only if the guard position moved no more than 2 m (squared length
        // 4 against 4); a larger jump is treated as a different object rather than a fast one, so
        // no streak is drawn across the cut.
        if (_objectMotionPrevious.TryGetValue(key, out ObjectMotion previousMotion)
            && (guardPosition - previousMotion.GuardPosition).LengthSquared    // 2 m
                <= (2f * 2f)
            && _scene is SceneTargetSet scene)
        {
            // Jitter is in NDC, two units per screen span: a half-pixel jitter of 0.5 on a
            // 1920-wide target gives 0.5 * 2 / 1920, about 0.00052. Math.Max keeps a zero-sized
            // target from dividing by zero.
            Matrix4f jitter = firstPerson && !jittered
                ? Matrix4f.Identity
                : Matrix4f.CreateTranslation(
                    _taa.JitterX * 2f / Math.Max(1, scene.Width),
                    _taa.JitterY * 2f / Math.Max(1, scene.Height),
                    0f);

            motionTransform = jitter * previousMotion.MotionTransform;
            matchPreviousBlend = _previousPoseBlend;
            matched = true;
        }

        _objectMotionCurrent[key] = new ObjectMotion(previous, guardPosition);

        // An unmatched world draw has no previous position and writes no velocity; first-person
        // draws go through anyway, with their own current transform as previous, so they get zero
        // motion.
        if (!matched && !firstPerson)
        {
            return;
        }

        _objectVelocityDraws.Add(new(
            resource.VertexBuffer!,
            resource.PreviousVertexBuffer!,
            resource.IndexBuffer,
            indexOffset,
            indexCount,
            current,
            motionTransform,
            firstPerson,
            _poseBlend,
            matchPreviousBlend));
    }

    /// <summary>Takes a view-space position into world space.</summary>
    private Vector3f WorldPosition(Vector3f view)
        => new(
            _viewToWorld.M11 * view.X + _viewToWorld.M12 * view.Y + _viewToWorld.M13 * view.Z + _cameraPosition.X,
            _viewToWorld.M21 * view.X + _viewToWorld.M22 * view.Y + _viewToWorld.M23 * view.Z + _cameraPosition.Y,
            _viewToWorld.M31 * view.X + _viewToWorld.M32 * view.Y + _viewToWorld.M33 * view.Z + _cameraPosition.Z);

    /// <summary>
    /// The draw that gives the reconstruction a motion for every pixel a moving body
    /// covers, drawn into the scene targets.
    /// </summary>
    private void RecordObjectVelocity(SceneTargetSet scene)
    {
        if (_objectVelocityDraws.Count == 0)
        {
            return;
        }

        _objectVelocity ??= new ObjectVelocityPass(_device);

        _objectVelocity.Record(
            Encoder(),
            scene,
            _objectVelocityDraws,
            _profiler.Time(RenderStage.Resolve, "object-velocity"));
    }

    /// <summary>
    /// Moves the finished frame's draws' clip positions into their motion record and
    /// forgets them, so the next begun frame compares against what is on screen rather
    /// than against anything later.
    /// </summary>
    private void RollObjectMotion()
    {
        // Previous is replaced outright, not merged: a key not drawn in the finished frame gets no
        // match next frame. The occurrence counts are cleared too, so numbering starts at zero
        // again.
        _objectMotionPrevious.Clear();

        foreach (KeyValuePair<MotionKey, ObjectMotion> record in _objectMotionCurrent)
        {
            _objectMotionPrevious[record.Key] = record.Value;
        }

        _objectMotionCurrent.Clear();
        _objectOccurrence.Clear();
        _objectVelocityDraws.Clear();
    }

    private void DisposeObjectVelocity()
    {
        _objectVelocity?.Dispose();
        _objectVelocity = null;
    }

    /// <summary>The pass begun frames draw into, opened on demand.</summary>
    private IRhiRenderPassEncoder Pass()
    {
        // Any open scene or shadow pass is closed first, since an encoder can hold only one open
        // pass at a time.
        CloseScenePass();
        CloseShadowPass();

        if (_pass is not null)
        {
            return _pass;
        }

        IRhiCommandEncoder encoder = Encoder();

        // Marks that something was drawn this frame before the pass is even opened.
        _frameDrawn = true;

        // The HUD, or the off-screen layer, clears once to transparent when it is first
        // drawn into.
        bool clear = _hudActive ? _hudClearPending : DrawsIntoLayer && _layerClearPending;

        _pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            [
                new RhiColorAttachment(
                    FrameDrawTarget,
                    clear || _clearPending ? RhiLoadOp.Clear : RhiLoadOp.Load,
                    RhiStoreOp.Store,
                    clear ? RhiClearColor.Transparent : _clearColour),
            ],
            new RhiDepthAttachment(
                Depth().View,
                _clearDepthPending ? RhiLoadOp.Clear : RhiLoadOp.Load,
                RhiStoreOp.Store,
                0f),
            _profiler.Time(_stageBracket ?? RenderStage.Environment),
            null,
            "present"));

        _clearPending = false;
        _clearDepthPending = false;

        if (_hudActive)
        {
            _hudClearPending = false;
        }
        else
        {
            _layerClearPending = false;
        }

        ApplyViewport(_pass);

        return _pass;
    }

    private void ClosePass()
    {
        if (_pass is null)
        {
            return;
        }

        _pass.EndPass();
        _pass.Dispose();
        _pass = null;
    }

    /// <summary>The depth the present pass tests against, sized to the current mode.</summary>
    private IRhiTexture Depth()
    {
        // Recreated only on a size change. The comparison uses the raw mode size while creation
        // clamps it to 1, so a zero-sized mode makes a new texture on every call.
        if (_depth is not null
            && _depth.Width == CurrentMode.Width
            && _depth.Height == CurrentMode.Height)
        {
            return _depth;
        }

        if (_depth is not null)
        {
            _retired.Retire(_depth);
        }

        return _depth = _device.CreateTexture(new RhiTextureDescriptor(
            Math.Max(1, CurrentMode.Width),
            Math.Max(1, CurrentMode.Height),
            DepthFormat,
            RhiTextureUsage.RenderTarget | RhiTextureUsage.Sampled,
            Label: "present.depth"));
    }

    /// <summary>Applies the set viewport, or the full backbuffer when there is none.</summary>
    private void ApplyViewport(IRhiRenderPassEncoder pass)
    {
        // A viewport with zero width or height means the whole backbuffer.
        int width = _viewport.Width > 0 ? _viewport.Width : CurrentMode.Width;
        int height = _viewport.Height > 0 ? _viewport.Height : CurrentMode.Height;

        pass.SetViewport(
            _viewport.X,
            _viewport.Y,
            width,
            height,
            _viewport.MinDepth,
            _viewport.MaxDepth == 0f && _viewport.MinDepth == 0f ? 1f : _viewport.MaxDepth);

        // Negative origins are clamped to 0 so the scissor stays on the surface.
        SetClippedScissor(pass, Math.Max(0, _viewport.X), Math.Max(0, _viewport.Y), width, height);
    }

    private void EnsureRain()
    {
        // Every rain resource is made together, so a non-null cache means the rest already exist.
        if (_rainPipelines is not null)
        {
            return;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.RainStreaks);

        _rainLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.VertexFragment, 1),
            "rain"));

        // Group 0 is the material layout; group 1 is this pass's own.
        _rainPipelines = new RainPipelineCache(
            _device,
            _materialLayout,
            _rainLayout,
            SceneTargetSet.FormatOf(SceneTargetId.Lit),
            SceneTargetSet.FormatOf(SceneTargetId.Depth));

        _rainBindings = new ShaderBindings(
            _device,
            reflection,
            [_materialLayout, _rainLayout],
            RhiShaderStages.VertexFragment,
            "rain");

        // The 48 and 2 are passed as they stand.
        _rainParameters = new ComputeParameters(
            _device,
            48,
            2,
            "rain");

        _rainSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiFilter.Linear,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            RhiAddressMode.ClampToEdge,
            Label: "rain.backdrop"));
    }

    private void DisposeRain()
    {
        // The group is dropped rather than disposed; whatever owns it is not released here.
        _rainGroup = null;
        _rainSampler?.Dispose();
        _rainSampler = null;
        _rainParameters?.Dispose();
        _rainParameters = null;
        _rainBindings?.Dispose();
        _rainBindings = null;
        // Pipelines and bindings go before the layout they were built from.
        _rainPipelines?.Dispose();
        _rainPipelines = null;
        _rainLayout?.Dispose();
        _rainLayout = null;
    }

    /// <summary>Gets whether the next lighting pass reads the undenoised visibility because of <see cref="ReconstructionCVars.RayReconstructionRaw"/>.</summary>
    public bool RawLighting
        => ReconstructionCVars.RayReconstructionRaw.Value
            && _reconstructionPlan.Active == ReconstructionKind.RayReconstruction
            && _rayReconstructionFault.Length == 0
            && TracedWorld is not null;

    /// <summary>Gets whether <see cref="ResolveTemporalReconstruction"/> ran this frame rather than earlier.</summary>
    private bool RayReconstructionRanThisFrame => _rayReconstructionFrame == _frameCounter && _temporalResolved;
}
