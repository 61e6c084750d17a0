using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice,
    IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice,
    ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice,
    IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice,
    ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice,
    ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    private void ComposeLayers()
    {
        // Compose runs only while layered and with both layers present. Otherwise the frame was
        // drawn straight to its target.
        if (!_layered || _display is not { } display || _interfaceLayer is not { } top)
        {
            return;
        }
        // Mode drawing that did not go through the playfield still needs a pass to
        // clear the layer it landed on.
        if (_layerClearPending)
        {
            Pass();
        }
        // Any open pass is closed before the compose pass begins on the encoder.
        ClosePass();
        _compose ??= new FullscreenPipeline(
            _device, ShaderModuleId.Compose,
            _composeLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
                ShaderBindingLayout.EntriesFor(ShaderCatalog.GetReflection(
                    ShaderModuleId.Compose), RhiShaderStages.Fragment), "compose")),
            PresentFormat,
            fragmentConstants: new Dictionary<int, RhiConstant>
            {
                [65] = RhiConstant.Of(PresentFormat.IsSrgb() ? 1 : 0),
            });
        _composeBindings ??= new ShaderBindings(
            _device, ShaderCatalog.GetReflection(ShaderModuleId.Compose),
            [_composeLayout], RhiShaderStages.Fragment, "compose");
        _composeBindings.Bind("uDisplay", display.View);
        _composeBindings.Bind("uInterface", top.View);
        IRhiCommandEncoder encoder = Encoder();
        // The compose draw rewrites the whole frame target, so its previous contents are cleared
        // rather than loaded.
        var colour = new RhiColorAttachment[]
        {
            new(_frame.Target, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent),
        };
        IRhiRenderPassEncoder composePass = encoder.BeginRenderPass(
            new RhiRenderPassDescriptor(colour,
                Timestamps: _profiler.Time(RenderStage.UserInterface, "compose"),
                Label: "compose"));
        try
        {
            composePass.SetViewport(0, 0, CurrentMode.Width, CurrentMode.Height, 0, 1);
            composePass.SetScissor(0, 0, CurrentMode.Width, CurrentMode.Height);
            _compose.Draw(composePass, _composeBindings.GroupFor(0));
            composePass.EndPass();
        }
        finally
        {
            (composePass as IDisposable)?.Dispose();
        }
        // The layered state is reset only after a compose has been recorded. The early return
        // above leaves it untouched.
        EndLayers();
    }

    /// <summary>
    /// Drops back to direct rendering, ready for the next frame. The layer textures and the
    /// blur are kept — they are reused and automatically resized — but the HUD's geometry is
    /// a per-frame row the batchers reclaimed at <see cref="IRenderer.BeginFrame"/>, so it
    /// must be re-uploaded next time the HUD draws.
    /// </summary>
    private void EndLayers()
    {
        _hudActive = false;
        _hudClearPending = false;
        _layered = false;
        _layerClearPending = false;
        _sprites.DrawsIntoLayer = false;
    }

    private void DisposeLayers()
    {
        _composeBindings?.Dispose();
        _compose?.Dispose();
        _composeLayout?.Dispose();
        _displayResolve?.Dispose();
        _display?.Dispose();
        _interfaceLayer?.Dispose();
        DisposeHudLayer();
        DisposeGlint();
        DisposeMapFeed();
    }

    public bool DrawMapFeed(in MapFeedSettings feed)
    {
        ThrowIfDisposed();
        int width = CurrentMode.Width;
        int height = CurrentMode.Height;
        // Outside a frame, with an inactive feed, or at one pixel or less in either dimension,
        // nothing is drawn.
        if (!_inFrame || !feed.IsActive || width <= 1 || height <= 1)
        {
            return false;
        }
        // Build the source chain only now — a frame that never asks for a map pays nothing
        // for it, and a frame that does already has the source the backdrop capture fills.
        BlurFrameForBackdrop();
        // The map is drawn only when the backdrop was refreshed this frame and the blur chain has
        // at least one level. Otherwise nothing is drawn and false is returned.
        if (!_backdropFresh || _backdropSource is not { } source
            || _backdropBlur is not { Chain.Count: > 0 } blurChain) { return false; }

        BuildMapFeed();
        IReadOnlyList<IRhiTexture> chain = blurChain.Chain;
        _mapFeedBindings!.Bind("uScene", source.View);
        _mapFeedBindings.Bind("uSceneSampler", _mapFeedSampler!);
        // Two widths only: the second level of the blur chain and the widest one.
        _mapFeedBindings.Bind("uSceneSoft", chain[Math.Min(1, chain.Count - 1)].View);
        _mapFeedBindings.Bind("uSceneWide", chain[^1].View);

        var push = MapFeedPush.From(in feed, width, height, PresentFormat.IsSrgb());
        // The open pass is closed so the map draw gets a pass of its own that loads the existing
        // frame.
        ClosePass();
        IRhiCommandEncoder encoder = Encoder();
        var colour = new RhiColorAttachment[]
        {
            new(FrameDrawTarget, RhiLoadOp.Load, RhiStoreOp.Store, RhiClearColor.Transparent),
        };
        using IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(colour,
            Timestamps: _profiler.Time(RenderStage.UserInterface, "map.feed"), Label: "map.feed"));
        pass.SetViewport(0, 0, width, height, 0, 1);
        pass.SetScissor(0, 0, width, height);
        _mapFeed!.Draw(pass, _mapFeedBindings.GroupFor(0), MemoryMarshal.AsBytes(
            new ReadOnlySpan<MapFeedPush>(in push)));
        pass.EndPass();
        // A plaque drawn into the layer counts as that layer's clear. This lets ComposeLayers skip
        // its extra clearing pass.
        if (DrawsIntoLayer && _layerClearPending)   // the plaque clears the layer it lands on
        {
            _layerClearPending = false;
        }
        return true;
    }

    private void BuildMapFeed()
    {
        // The map resources are built once, on first use, and kept until DisposeMapFeed.
        if (_mapFeed is not null)
        {
            return;
        }
        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.MapFeed);
        _mapFeedLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Fragment), "map.feed"));
        _mapFeed = new FullscreenPipeline(_device, ShaderModuleId.MapFeed, _mapFeedLayout,
            PresentFormat);
        _mapFeedBindings = new ShaderBindings(_device, reflection, [_mapFeedLayout],
            RhiShaderStages.Fragment, "map.feed");
        _mapFeedSampler = _device.CreateSampler(new RhiSamplerDescriptor(
            RhiFilter.Linear, RhiFilter.Linear, RhiFilter.Linear,
            RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge, RhiAddressMode.ClampToEdge,
            Label: "map.feed"));
    }

    private void DisposeMapFeed()
    {
        _mapFeedBindings?.Dispose();
        _mapFeed?.Dispose();
        _mapFeedLayout?.Dispose();
        _mapFeedSampler?.Dispose();
    }

    public void DrawModePoint(MeshHandle mesh, int indexOffset, int indexCount,
                              in Matrix4f modelView, in ModePointLook look)
    {
        ThrowIfDisposed();
        // Shadow and card-capture passes never draw marker points. A zero or negative index count
        // draws nothing.
        if (indexCount <= 0 || DrawingShadow || CapturingCards)
        {
            return;
        }
        MeshDrawCall call = Call(mesh, indexOffset, indexCount, TextureHandle.None,
            TextureHandle.None, BlendMode.Opaque);
        // Push layout: floats 0 to 15 hold the column-major clip matrix, 16 to 22 the look, and 23
        // and 24 the path-dependent values set in each branch.
        Span<float> push = stackalloc float[28];
        (_projection * modelView).CopyColumnMajorTo(push);
        push[16] = look.Red;
        push[17] = look.Green;
        push[18] = look.Blue;
        push[19] = look.Brightness;
        push[20] = look.Letter;
        push[21] = look.Seconds;
        push[22] = look.Alarm;
        if (Capturing)
        {
            // While capturing, marker points are drawn only in the opaque pass. Any other pass, or
            // a missing scene, drops them.
            if (CurrentPass != ScenePass.Geometry || _scene is not { } scene)
            {
                return;
            }
            // This runs before the forward draw below, inside the opaque pass.
            TakeColourBeforeTransparency(scene, true);
            if (_scenePass is not { } cardPass)
            {
                return;
            }
            _modePointForward ??= new ModePointPipelineCache(
                _device, _materialLayout!,
                SceneTargetSet.FormatOf(SceneTargetId.Lit),
                SceneTargetSet.FormatOf(SceneTargetId.Depth));
            // The forward path draws into the lit scene target, so the point is scaled by the
            // inverse of the scene exposure. The exposure is floored at 1e-3, so a zero or
            // negative exposure gives a factor of at most 1000 rather than a division by zero. An
            // exposure of 0.5 gives a factor of 2.
            push[23] = 1f / MathF.Max(_sceneExposure, 1e-3f);   // scene units, not target ones
            // Slot 24 tells the shader which path drew the point: 1 for the forward capture path,
            // 0 for the direct path below.
            push[24] = 1f;
            _meshes.Draw(cardPass, _modePointForward.Pipeline, in call, MemoryMarshal.AsBytes(push),
                _frameCounter);
            return;
        }
        // The direct path draws to the present target, so its pipeline uses the present and depth
        // formats instead of the scene target formats.
        _modePointDirect ??= new ModePointPipelineCache(
            _device, _materialLayout!, PresentFormat, DepthFormat);
        push[23] = 1f;
        push[24] = 0f;
        _meshes.Draw(Pass(), _modePointDirect.Pipeline, in call, MemoryMarshal.AsBytes(push),
            _frameCounter);
    }

    private void DisposeModePoints()
    {
        _modePointForward?.Dispose();
        _modePointForward = null;
        _modePointDirect?.Dispose();
        _modePointDirect = null;
    }

    /// <summary>
    /// Replaces the game's post-pass stack. Each entry joins the pipeline at its own
    /// stage against the target that already holds the frame — so changing the set
    /// costs nothing for a frame that runs no post pass at all. Changing it mid-frame
    /// is not supported; the set is read when the frame opens its targets.
    /// </summary>
    public void SetPostPasses(IReadOnlyList<PostPassModule> passes)
    {
        ArgumentNullException.ThrowIfNull(passes);
        ThrowIfDisposed();
        // Passes at any other stage are left out of both lists.
        PostPassModule[] before = [.. passes.Where(
            p => p.Stage is FentaTec.Core.Graphics.PostPassStage.Scene)];
        PostPassModule[] after = [.. passes.Where(
            p => p.Stage is FentaTec.Core.Graphics.PostPassStage.Display)];
        // The chain is created only when there is something to run. Once it exists it is always
        // Set, so an empty list clears the passes given earlier.
        if (before.Length > 0 || _modPasses is not null)
        {
            _modPasses ??= new ModPostChain(_device, FramesInFlight, _retired,
                _logger ?? NullLogger.Instance, "mods");
            _modPasses.Set(before);
        }
        if (after.Length > 0 || _modDisplayPasses is not null)
        {
            _modDisplayPasses ??= new ModPostChain(_device, FramesInFlight,
                _retired, _logger ?? NullLogger.Instance, "mods.display");
            _modDisplayPasses.Set(after);
        }
    }

    /// <summary>A mode's live knob — its <c>ModPassSetter</c> path for this pass.</summary>
    public void SetPostPassValues(string name, ReadOnlySpan<float> values)
    {
        ArgumentNullException.ThrowIfNull(name);
        _modPasses?.SetValues(name, values);
        _modDisplayPasses?.SetValues(name, values);
    }

    /// <summary>The other debug views bypass post passes, the way motion blur does.</summary>
    private bool ModPassesShow => _debugView is DebugView.None or DebugView.Lighting or DebugView.LampLight;

    /// <summary>
    /// The post stack: runs the <c>BeforeTonemap</c> passes over the lit buffer and returns
    /// the view tonemapping should read instead — or null when none ran, leaving the lit
    /// buffer (or the motion-blurred one) to feed tonemapping exactly as before.
    /// </summary>
    private IRhiTextureView? RecordModPasses(SceneTargetSet scene, IRhiTextureView colour)
    {
        ModPostChain? chain = _modPasses;
        if (chain is null || chain.IsEmpty || !ModPassesShow)
        {
            return null;
        }
        // The pass is disposed in finally, so an exception while recording still releases the
        // encoder.
        IRhiComputePassEncoder pass = Encoder().BeginComputePass(
            new RhiComputePassDescriptor(_profiler.Time(RenderStage.CameraEffects, "mods"), Label: "mods"));
        try
        {
            (int width, int height) = PostSize(scene);
            IRhiTextureView? result = chain.Record(pass, colour,
                scene.View(SceneTargetId.Depth), width, height,
                (_unprojection.Near, _unprojection.Far),
                (scene.Width, scene.Height), FrameSlot);
            return result;
        }
        finally
        {
            (pass as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Where the <c>BeforeDisplay</c> passes read the presented frame from: a 2D source
    /// at the display resolution. Null when no display passes are registered.
    /// </summary>
    private (IRhiTextureView Source, DeferredResolve Resolver)? BeginModDisplayResolve()
    {
        if (_modDisplayPasses is not { IsEmpty: false } || !ModPassesShow)
        {
            return null;
        }
        // The display resolution only — never the render scale.
        int width = Math.Max(1, CurrentMode.Width), height = Math.Max(1, CurrentMode.Height);
        // The source is recreated only when the display size changes. The old texture goes to
        // _retired instead of being disposed at once.
        if (_modDisplaySource is null || _modDisplaySource.Width != width
            || _modDisplaySource.Height != height)
        {
            if (_modDisplaySource is not null)
            {
                _retired.Retire(_modDisplaySource);
            }
            _modDisplaySource = _device.CreateTexture(new RhiTextureDescriptor(width, height,
                RhiTextureFormat.Rgba16Float, RhiTextureUsage.Sampled
                | RhiTextureUsage.RenderTarget, Label: "mods.display.source"));
        }
        // The resolve is created once and uses the same Rgba16Float format as the display source.
        _displayResolve ??= new DeferredResolve(_device, RhiTextureFormat.Rgba16Float);
        return (_modDisplaySource.View, _displayResolve);
    }

    /// <summary>
    /// Runs the <c>BeforeDisplay</c> passes over the presented frame and copies the
    /// result into the present target, applying the display encoding once.
    /// </summary>
    private void RecordModDisplayPasses(SceneTargetSet scene, IRhiTextureView target,
                                        RhiTextureFormat format)
    {
        if (_modDisplayPasses is not { } chain || _modDisplaySource is not { } source)
        {
            return;
        }
        // These are the same display-resolution sizes the source was created with in
        // BeginModDisplayResolve.
        int width = Math.Max(1, CurrentMode.Width), height = Math.Max(1, CurrentMode.Height);
        IRhiCommandEncoder encoder = Encoder();
        IRhiTextureView? result;
        var desc = new RhiComputePassDescriptor(_profiler.Time(RenderStage.ToneMapGrade, "mods.display"),
            "mods.display");
        using (IRhiComputePassEncoder computePass = encoder.BeginComputePass(desc))
        {
            result = chain.Record(computePass, source.View, scene.View(SceneTargetId.Depth),
                width, height, (_unprojection.Near, _unprojection.Far),
                (scene.Width, scene.Height), FrameSlot);
        }
        _modDisplayLayout ??= _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(ShaderCatalog.GetReflection(
                ShaderModuleId.DisplayCopy), RhiShaderStages.Fragment), "mods.display"));
        // One copy pipeline is kept per target format, because the format and its sRGB constant
        // are fixed when the pipeline is built.
        if (!_modDisplayCopies.TryGetValue(format, out FullscreenPipeline? copy))
        {
            copy = new FullscreenPipeline(_device, ShaderModuleId.DisplayCopy,
                _modDisplayLayout, format,
                fragmentConstants: new Dictionary<int, RhiConstant>
                {
                    [65] = RhiConstant.Of(format.IsSrgb() ? 1 : 0),
                });
            _modDisplayCopies[format] = copy;
        }
        _modDisplayBindings ??= new ShaderBindings(_device,
            ShaderCatalog.GetReflection(ShaderModuleId.DisplayCopy), [_modDisplayLayout],
            RhiShaderStages.Fragment, "mods.display");
        // When the chain gives no result, the unprocessed source is copied instead.
        _modDisplayBindings.Bind("uPicture", result ?? source.View);
        IRhiCommandEncoder copyEncoder = Encoder();
        var colour = new RhiColorAttachment[]
        {
            new(target, RhiLoadOp.Clear, RhiStoreOp.Store, _clearColour),
        };
        using IRhiRenderPassEncoder pass = copyEncoder.BeginRenderPass(new RhiRenderPassDescriptor(
            colour, Timestamps: _profiler.Time(RenderStage.ToneMapGrade, "mods.display.copy"),
            Label: "mods.display"));
        pass.SetViewport(0, 0, width, height, 0, 1);
        pass.SetScissor(0, 0, width, height);
        copy.Draw(pass, _modDisplayBindings.GroupFor(0));
        pass.EndPass();
    }

    private void DisposeModPasses()
    {
        _modPasses?.Dispose();
        _modDisplayPasses?.Dispose();
        foreach (FullscreenPipeline copy in _modDisplayCopies.Values)
        {
            copy.Dispose();
        }
        _modDisplayCopies.Clear();
        _modDisplayBindings?.Dispose();
        _modDisplayLayout?.Dispose();
        _modDisplaySource?.Dispose();
    }

    private IRhiTextureView? RecordMotionBlur(SceneTargetSet scene, in PostProcessSettings post)
    {
        // Blur strengths of 0.001 or less count as off. Debug views outside this set skip motion
        // blur, the same set that ModPassesShow allows.
        if (post.MotionBlur <= 0.001f || _debugView is not
            (DebugView.None or DebugView.Lighting or DebugView.LampLight))
        {
            return null;
        }
        _motionBlur ??= new MotionBlur(_device, FramesInFlight, _retired);
        IRhiComputePassEncoder pass = Encoder().BeginComputePass(
            new RhiComputePassDescriptor(_profiler.Time(RenderStage.CameraEffects, "motion-blur"), Label: "motionblur"));
        try
        {
            (int width, int height) = PostSize(scene);
            return _motionBlur.Record(pass, FrameSlot, ResolvedScene(scene),
                scene.View(SceneTargetId.Velocity), scene.View(SceneTargetId.Depth),
                width, height, in post, in _unprojection);
        }
        finally
        {
            (pass as IDisposable)?.Dispose();
        }
    }

    /// <summary>Marks the next mesh as moving, with the identity the per-object table keys it by.</summary>
    public void SetObjectMotion(bool moving, long identity = 0)
    {
        _objectMotion = moving;
        // The identity is reset to 0 when not moving, so an earlier object's identity never
        // carries over.
        _objectIdentity = moving ? identity : 0;
    }


    /// <summary>Sets the current and previous pose blends, each clamped to [0, 1], and marks the forward state stale.</summary>
    public void SetPoseInterpolation(float currentBlend, float previousBlend)
    {
        _poseBlend = Math.Clamp(currentBlend, 0f, 1f);
        // The forward state is marked stale so the next draw picks up the new blends.
        _forwardStateStale = true;
        _previousPoseBlend = Math.Clamp(previousBlend, 0f, 1f);
    }

    /// <summary>Resets both pose blends to zero and marks the forward state stale.</summary>
    public void ClearPoseInterpolation()
    {
        _poseBlend = 0;
        _forwardStateStale = true;
        _previousPoseBlend = 0;
    }
}
