using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GarnoVik.Core.Cards;
using GarnoVik.Core.Culling;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Text;
using GarnoVik.Core.Text.Ui;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Pipeline.Gpu;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.Resources;
using GarnoVik.Rendering.Pipeline.SdfText;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The concrete engine <see cref="IGraphicsDevice"/>. It wraps an <see cref="IRhiDevice"/> and
/// offers the building blocks the engine needs for 2D/3D/post effects, implemented over the
/// RHI rather than any windowing library.
/// </summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice,
    IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice,
    IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice,
    IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>Whether frame generation is asked for and its layer is loaded.</summary>
    private bool FrameGenerationWantsLayer =>
        _frameGenerationRequested != FrameGenerationMode.Off &&
        _device.Streamline is { FrameGenerationLoaded: true };

    /// <summary>Asks for frame generation as far as this GPU allows (
    /// <see cref="IFrameGenerationDevice.SetFrameGeneration"/>).</summary>
    /// <remarks>
    /// Loading on a frame that was already begun waits for the next one, and the layer is only
    /// released outside a frame.
    /// </remarks>
    public FrameGenerationStatus SetFrameGeneration(FrameGenerationMode mode, bool gameplay)
    {
        ThrowIfDisposed();
        // Stored before any early return, so FrameGenerationWantsLayer and a later call still see
        // the request, including one that was answered "loading".
        _frameGenerationRequested = mode;
        _frameGenerationGameplay = gameplay;

        if (mode == FrameGenerationMode.Off)
        {
            UnloadFrameGenerationWhenIdle();
            // Off reports a multiplier of 1 and no reason. The layer may still be loaded if a
            // frame is open.
            return Report(new FrameGenerationStatus(mode, false, 1, string.Empty));
        }

        string unavailable = FrameGenerationUnavailable;
        // With no plugin at all, the status carries whatever FrameGenerationUnavailable returned,
        // which may be empty.
        if (unavailable.Length > 0 || _device.Streamline is not { } streamline)
        {
            return Report(new FrameGenerationStatus(mode, false, 1, unavailable));
        }

        if (!streamline.FrameGenerationLoaded)
        {
            // Loading mid-frame is refused rather than queued here. The caller has to ask again
            // outside a frame.
            if (_inFrame)
            {
                // The layer loads on a later call made outside a frame.
                return Report(new FrameGenerationStatus(mode, false, 1, "loading"));
            }
            // On a failed load the requested mode stays recorded, but the status reports it
            // inactive.
            if (!LoadFrameGeneration(streamline, load: true))
            {
                return Report(new FrameGenerationStatus(mode, false, 1, "the plugin did not load"));
            }
        }

        // The request counts as a multiplier: a mode worth 3 asks for 4x. The result never drops
        // below 2x, and it is capped at one more than the frames this GPU generates. With a max of
        // 2, a 4x request becomes 3x. Math.Clamp throws when the upper bound falls below 2;
        // ReadFrameGenerationState floors _frameGenerationMax at 1 to keep it at 2 or more.
        int multiplier = Math.Clamp((int)mode + 1, 2, _frameGenerationMax + 1);
        // Outside play the reason is the stand-down text even when the mode would also be clamped.
        // The clamp message shows only when the capped multiplier is below the one asked for.
        string reason = !gameplay
            ? "standing down outside play (menus, loading, cuts)"
            : multiplier < (int)mode + 1
                ? $"clamped to {multiplier}x, the most this GPU generates"
                : string.Empty;
        // Reported as active only during play and while _frameGenerationEnabled is set. This
        // method never sets that flag itself.
        return Report(new FrameGenerationStatus(
            mode, gameplay && _frameGenerationEnabled, multiplier, reason));
    }

    /// <summary>
    /// Sends the frame's reconstruction constants to the plugin, once per frame - the captured
    /// ones where there are any, otherwise built from the current frame state.
    /// </summary>
    private void EnsureFrameConstants(GarnoVik.Rendering.Rhi.IRhiStreamline streamline)
    {
        // Constants go out at most once per plugin frame index. Repeated calls within one frame
        // are ignored.
        if (_constantsSentFrame == streamline.FrameIndex)
        {
            return;
        }
        // Captured constants win over ones rebuilt from the current state. Null means nothing was
        // captured, or there was no plugin at capture time.
        RhiStreamlineConstants constants = _frameConstants
            ?? Reconstruction.ReconstructionCamera.Build(ReconstructionFrameState());
        streamline.SetConstants(frame: 0, ref constants);
        _constantsSentFrame = streamline.FrameIndex;
    }

    /// <summary>
    /// Captures the reconstruction constants for the current frame state, when the device has a
    /// plugin to send them to.
    /// </summary>
    private void CaptureFrameConstants()
    {
        _frameConstants = _device.Streamline is not null
            ? Reconstruction.ReconstructionCamera.Build(ReconstructionFrameState())
            : null;
    }

    /// <summary>
    /// What frame generation is actually doing, after the frame - the most frames this GPU
    /// generates and whether it presents, for the diagnostics line to read back.
    /// </summary>
    private void ReadFrameGenerationState()
    {
        if (_device.Streamline is not { FrameGenerationLoaded: true } streamline)
        {
            return;
        }
        RhiFrameGenerationState state = streamline.FrameGenerationState(frame: 0);
        // Floored at 1 so the multiplier clamp in SetFrameGeneration keeps an upper bound of at
        // least 2.
        _frameGenerationMax = Math.Max(1, state.FramesToGenerateMax);
        // VSync is re-applied only when support changes, not every frame.
        if (state.VsyncSupported != _frameGenerationVsyncSupported)
        {
            _frameGenerationVsyncSupported = state.VsyncSupported;
            _frameGenerationForcesVsyncOff = !_frameGenerationVsyncSupported;
            ApplyEffectiveVSync();
        }

        ReportOnChange("Frame generation present",
            !_frameGenerationEnabled ? "off"
            : state.Ok ? $"on, up to {_frameGenerationMax + 1}x on this GPU"
            : $"not presenting ({state.Status}; smallest side it accepts {state.MinWidthOrHeight})");
    }

    /// <summary>Loads or unloads the frame generation layer and re-applies VSync for it.</summary>
    private bool LoadFrameGeneration(GarnoVik.Rendering.Rhi.IRhiStreamline streamline, bool load)
    {
        bool loaded = streamline.SetFrameGenerationLoaded(load);
        // Read after SetFrameGenerationLoaded, so it reflects the new loaded state. It uses the
        // VSync support last read back, so it can change after the next ReadFrameGenerationState.
        _frameGenerationForcesVsyncOff =
            streamline.FrameGenerationLoaded && !_frameGenerationVsyncSupported;
        ApplyEffectiveVSync();
        return loaded;
    }

    /// <summary>
    /// Releases the layer once asking for frame generation has stopped, unless a frame is in
    /// progress right now.
    /// </summary>
    private void UnloadFrameGenerationWhenIdle()
    {
        // Cleared even when the unload has to wait, so reports read off straight away.
        _frameGenerationEnabled = false;
        if (_device.Streamline is { FrameGenerationLoaded: true } streamline && !_inFrame)
        {
            LoadFrameGeneration(streamline, load: false);
        }
    }

    /// <summary>Logs the frame generation line on a change, and returns it for the caller.</summary>
    private FrameGenerationStatus Report(in FrameGenerationStatus status)
    {
        ReportOnChange("Frame generation",
            status.Requested == FrameGenerationMode.Off ? "off"
            : status.Reason.Length > 0 ? $"{status.Requested} asked for: {status.Reason}"
            : $"{status.Multiplier}x");
        return status;
    }

    /// <summary>Builds the glass pipelines and their bindings, once.</summary>
    private void EnsureGlazing()
    {
        if (_glassPipelines is not null)
        {
            return;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.MeshGlass);

        // Group 1: the glass bindings follow the material's.
        _glassLayout = _device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(
            ShaderBindingLayout.EntriesFor(reflection,
                RhiShaderStages.Vertex | RhiShaderStages.Fragment, 1),
            "glass"));

        _glassPipelines = new GlassPipelineCache(_device, _materialLayout, _glassLayout,
            SceneTargetSet.FormatOf(SceneTargetId.Lit), SceneTargetSet.FormatOf(SceneTargetId.Depth));
        // The second cache targets the glass layer and its own depth with the weighted variant.
        // The first one renders into the lit target and scene depth.
        _glassLayerPipelines = new GlassPipelineCache(_device, _materialLayout, _glassLayout,
            SceneTargetSet.FormatOf(SceneTargetId.GlassLayer),
            SceneTargetSet.FormatOf(SceneTargetId.GlassDepth), weighted: true);
        _glassBindings = new ShaderBindings(_device, reflection,
            [_materialLayout, _glassLayout],
            RhiShaderStages.Vertex | RhiShaderStages.Fragment, "glass");

        // Until the device has a scene to show through it, the textures it would read are stand-ins
        // of the right shape.
        _glassStandIns = new StandInTextures(_device, "glass.standin");

        // The glass constants in a block of their own.
        _glassParameters = new ComputeParameters(_device, 16, 2, "glass");
    }

    /// <summary>
    /// Prepares the per-frame glass bindings, with a stand-in for the scene depth.
    /// </summary>
    private void PrepareGlazing()
    {
        _glassGroup = GlassGroup(null);
    }

    /// <summary>
    /// Closes whatever pass is open and opens the glass-layer pass, which renders into the glass
    /// layer and its own depth target.
    /// </summary>
    private void BeginGlassLayerPass(SceneTargetSet scene, bool resume = false)
    {
        // Only one scene pass is open at a time. Whatever is open must end before _scenePass is
        // replaced.
        ClosePass();

        // Rebound with the scene's own depth for this pass.
        _glassGroup = GlassGroup(scene.View(SceneTargetId.Depth));

        // Both attachments this pass writes are cleared unless the pass resumes.
        RhiLoadOp load = resume ? RhiLoadOp.Load : RhiLoadOp.Clear;

        _scenePass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            [
                new RhiColorAttachment(scene.View(SceneTargetId.GlassLayer),
                    load, RhiStoreOp.Store, RhiClearColor.Transparent),
            ],
            new RhiDepthAttachment(scene.View(SceneTargetId.GlassDepth),
                load, RhiStoreOp.Store, ClearDepth: 0f, ReadOnly: false),
            Label: "glazing.layer"));
        ApplySceneViewport(_scenePass);
    }

    /// <summary>Binds the glass textures and its constants for one pass's frame.</summary>
    private IRhiBindGroup? GlassGroup(IRhiTextureView? sceneDepth)
    {
        if (_glassBindings is not { } bindings || _glassStandIns is not { } standIns ||
            _glassParameters is not { } parameters)
        {
            return null;
        }

        Vector3f heightFog = _fog.ColourFor(BlendMode.Medium);
        // Four floats: the fog colour in the first three, its density per metre in the fourth.
        Span<float> block =
        [
            heightFog.X, heightFog.Y, heightFog.Z, _fog.DensityPerMetre,
        ];

        // _glassBindings being set means EnsureGlazing has run, and that method also sets
        // _glassLayerPipelines. First throws if the reflection has no binding named uSceneDepth.
        ShaderBinding depthBinding = _glassLayerPipelines!.Reflection.Bindings.First(binding =>
            string.Equals(binding.Name, "uSceneDepth", StringComparison.Ordinal));

        bindings.Bind("p", parameters.Write(FrameSlot, block));

        // Without a scene depth, a stand-in of the binding's shape is bound.
        bindings.Bind("uSceneDepth", sceneDepth ?? standIns.For(depthBinding));
        // Group index 1 matches the layout built with index 1 in EnsureGlazing.
        return bindings.GroupFor(1);
    }

    /// <summary>Draws one pass's worth of glazing panes.</summary>
    private void DrawGlass(IRhiRenderPassEncoder pass, in MeshDrawCall call,
        ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        if (_glassPipelines is not { } pipelines || _glassGroup is not { } group)
        {
            return;
        }

        // 32 floats: 0-15 the projected model-view, 16-27 the world-mapped rotation and
        // translation, 28-31 left zero.
        Span<float> push = stackalloc float[32];
        WriteGlassPush(push, in modelView);

        IRhiRenderPipeline pipeline = pipelines.ForCull(_cullMode);
        DrawGlassWith(pass, pipeline, group, in call, ranges, push);
    }

    /// <summary>Renders one surface into the glass layer, where its material is glass.</summary>
    private void DrawIntoGlassLayer(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        if (_material.Glass)
        {
            DrawGlassLayer(in call, ranges, in modelView);
        }
    }

    /// <summary>Renders one glazing pane into the open layer pass and counts it.</summary>
    private void DrawGlassLayer(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        if (_scenePass is not { } pass || _glassLayerPipelines is not { } pipelines || _glassGroup is not { } group)
        {
            return;
        }

        // Counted before the draw is issued, so the count includes a pane whose ranges draw
        // nothing.
        _glassPanes++;

        Span<float> push = stackalloc float[32];
        WriteGlassPush(push, in modelView);

        DrawGlassWith(pass, pipelines.ForCull(_cullMode), group, in call, ranges, push);
    }

    private void DrawGlassWith(IRhiRenderPassEncoder pass, IRhiRenderPipeline pipeline, IRhiBindGroup group,
        in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, ReadOnlySpan<float> push)
    {
        // An empty range list draws the whole mesh rather than nothing.
        if (ranges.IsEmpty)
        {
            _meshes.Draw(pass, pipeline, in call, MemoryMarshal.AsBytes(push), _frameCounter, group);
        }
        else
        {
            _meshes.DrawRanges(pass, pipeline, in call, ranges, MemoryMarshal.AsBytes(push), _frameCounter, group);
        }
    }

    /// <summary>
    /// Fills the glass constant block: the projected model-view column-major, then the model's
    /// rotation and translation mapped through the view-to-world rotation, as three rows of four.
    /// </summary>
    private void WriteGlassPush(Span<float> push, in Matrix4f modelView)
    {
        // Zeroed first: the slots from 28 on are not written below.
        push.Clear();

        (_projection * modelView).CopyColumnMajorTo(push[..16]);

        // Rotation is the upper-left 3x3 of the model-view. Its translation sits in the fourth
        // column, M14 to M34.
        var rotation = new Matrix3f(
            modelView.M11, modelView.M12, modelView.M13,
            modelView.M21, modelView.M22, modelView.M23,
            modelView.M31, modelView.M32, modelView.M33);
        Matrix3f local = _viewToWorld * rotation;
        // Each group of four holds one column of the mapped rotation followed by one component of
        // the mapped translation.
        push[16] = local.M11; push[17] = local.M21; push[18] = local.M31;
        push[20] = local.M12; push[21] = local.M22; push[22] = local.M32;
        push[24] = local.M13; push[25] = local.M23; push[26] = local.M33;

        // Only _viewToWorld's rotation applies to the translation; no offset is added. With an
        // identity view-to-world and a model-view translation of (1, 2, 3), push[19], push[23] and
        // push[27] are 1, 2 and 3.
        float lx = modelView.M14, ly = modelView.M24, lz = modelView.M34;
        push[19] = _viewToWorld.M11 * lx + _viewToWorld.M12 * ly + _viewToWorld.M13 * lz;
        push[23] = _viewToWorld.M21 * lx + _viewToWorld.M22 * ly + _viewToWorld.M23 * lz;
        push[27] = _viewToWorld.M31 * lx + _viewToWorld.M32 * ly + _viewToWorld.M33 * lz;
    }

    /// <summary>Releases the glass pipelines, bindings and uniform block with the device.</summary>
    private void DisposeGlazing()
    {
        // The group is dropped before the bindings that made it are disposed. The layout goes
        // last, after the pipelines and bindings built against it.
        _glassGroup = null;
        _glassParameters?.Dispose();
        _glassParameters = null;
        _glassStandIns?.Dispose();
        _glassStandIns = null;
        _glassBindings?.Dispose();
        _glassBindings = null;
        _glassPipelines?.Dispose();
        _glassPipelines = null;
        _glassLayerPipelines?.Dispose();
        _glassLayerPipelines = null;
        _glassLayout?.Dispose();
        _glassLayout = null;
    }

    /// <summary>
    /// A realtime field takes precedence over the baked one whenever both are present.
    /// </summary>
    private ProbeField? ActiveProbeField => _realtimeProbe ?? _bakedProbe;

    /// <summary>Whether a device compiles every global-illumination module - see <see cref="GiModules"/>.</summary>
    public static bool GiRunsOn(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Every entry has to compile for the current shader target. An empty module list counts as
        // supported.
        return GiModules.All(entry => ShaderCatalog.Compiles(entry.Module, entry.Variant, device.ShaderTarget));
    }

    /// <summary>The scene's own depth, as the world can sample it (<see cref="ITracedWorldDevice.SceneDepth"/>).</summary>
    public TextureHandle SceneDepth => Alias(ref _sceneDepthAlias, () => _scene?.View(SceneTargetId.Depth));

    /// <summary>
    /// The scene's own normals (<see cref="ITracedWorldDevice.SceneNormal"/>).
    /// </summary>
    public TextureHandle SceneNormal => Alias(ref _sceneNormalAlias, () => _scene?.View(SceneTargetId.Normal));

    /// <summary>
    /// This frame's motion, recorded before the frame shades (<see cref="ITracedWorldDevice.SceneVelocity"/>);
    /// no handle outside a capture or when nothing was recorded.
    /// </summary>
    public TextureHandle SceneVelocity
    {
        get
        {
            ThrowIfDisposed();
            // RecordVelocityBeforeShading may set _velocityRecorded. A handle exists only during a
            // capture and after velocity was recorded.
            if (!_capturing || _scene is not { } scene)
            {
                return TextureHandle.None;
            }
            RecordVelocityBeforeShading(scene);
            if (!_velocityRecorded)
            {
                return TextureHandle.None;
            }

            return Alias(ref _sceneVelocityAlias, () => _scene?.View(SceneTargetId.Velocity));
        }
    }

    /// <summary>The scene as it was lit (<see cref="ITracedWorldDevice.SceneColour"/>).</summary>
    public TextureHandle SceneColour => Alias(ref _sceneColourAlias, () => _scene?.View(SceneTargetId.Lit));

    /// <summary>The card atlas's albedo array (<see cref="ITracedWorldDevice.CardAlbedo"/>).</summary>
    public TextureHandle CardAlbedo => Alias(ref _cardAlbedoAlias, () => _cardAtlas?.Albedo.View);

    /// <summary>The card atlas's normal array (<see cref="ITracedWorldDevice.CardNormal"/>).</summary>
    public TextureHandle CardNormal => Alias(ref _cardNormalAlias, () => _cardAtlas?.Normal.View);

    /// <summary>The card atlas's material array (<see cref="ITracedWorldDevice.CardMaterial"/>).</summary>
    public TextureHandle CardMaterial => Alias(ref _cardMaterialAlias, () => _cardAtlas?.Material.View);

    /// <summary>The card atlas's depth array (<see cref="ITracedWorldDevice.CardDepth"/>).</summary>
    public TextureHandle CardDepth => Alias(ref _cardDepthAlias, () => _cardAtlas?.Depth.View);

    /// <summary>Sets the screen-space indirect input; the view is read when the pass runs.</summary>
    public void SetScreenIndirect(TextureHandle indirect, float strength, bool fullResolution = false)
    {
        ThrowIfDisposed();
        _screenIndirect = indirect;
        _screenIndirectStrength = strength;
        _screenIndirectFullResolution = fullResolution;
    }

    /// <summary>
    /// Registers this frame's probe field (<see cref="ITracedWorldDevice.SetRealtimeProbeVolume"/>) - four textures and
    /// a placement. An invalid texture, count or spacing clears the field instead.
    /// </summary>
    public void SetRealtimeProbeVolume(TextureHandle red, TextureHandle green, TextureHandle blue,
        TextureHandle distance, Vector3f origin, float spacing, int countX, int countY, int countZ)
    {
        ThrowIfDisposed();
        // Any invalid input drops the field already registered rather than keeping the last good
        // one.
        if (!red.IsValid || !green.IsValid || !blue.IsValid || !distance.IsValid ||
            countX <= 0 || countY <= 0 || countZ <= 0 || spacing <= 0f)
        {
            _realtimeProbe = null;
            return;
        }
        _realtimeProbe = new ProbeField(red, green, blue, distance, origin, spacing, countX, countY, countZ);
    }

    /// <summary>Withholds this frame's probe field (<see cref="ITracedWorldDevice.ClearRealtimeProbeVolume"/>).</summary>
    public void ClearRealtimeProbeVolume()
    {
        ThrowIfDisposed();
        _realtimeProbe = null;
    }

    /// <summary>Uploads a precomputed irradiance volume's SH and distance textures (<see cref="ITracedWorldDevice.SetIrradianceVolume"/>).</summary>
    public void SetIrradianceVolume(IrradianceVolume volume)
    {
        ThrowIfDisposed();
        // The previous baked textures are always released first, so a null or empty volume clears
        // the baked field.
        ReleaseBakedProbe();
        if (volume is null || volume.ProbeCount == 0)
        {
            return;
        }

        int probeCount = volume.ProbeCount;
        // Four halves per probe in each texture: 10 probes give 40 halves per channel.
        var red = new Half[probeCount * 4];
        var green = new Half[probeCount * 4];
        var blue = new Half[probeCount * 4];
        var distance = new Half[probeCount * 4];
        ReadOnlySpan<float> coefficients = volume.Coefficients;
        ReadOnlySpan<float> distances = volume.Distances;
        for (int probe = 0; probe < probeCount; probe++)
        {
            // Twelve coefficients per probe, four each for red, green and blue. Probe 2 reads
            // 24-27 for red, 28-31 for green, 32-35 for blue, and writes slots 8-11.
            int shSource = probe * 12;
            int slot = probe * 4;
            for (int component = 0; component < 4; component++)
            {
                // Four coefficients per channel, red then green then blue.
                red[slot + component] = (Half)coefficients[shSource + component];
                green[slot + component] = (Half)coefficients[shSource + 4 + component];
                blue[slot + component] = (Half)coefficients[shSource + 8 + component];
            }

            // Two distance values per probe. The texel's third and fourth halves stay at the
            // array's default zero.
            distance[slot] = (Half)distances[probe * 2];
            distance[slot + 1] = (Half)distances[probe * 2 + 1];
        }

        _bakedProbe = new ProbeField(
            BakedVolume(volume, red, "probe.red"),
            BakedVolume(volume, green, "probe.green"),
            BakedVolume(volume, blue, "probe.blue"),
            BakedVolume(volume, distance, "probe.distance"),
            volume.Origin, volume.Spacing, volume.CountX, volume.CountY, volume.CountZ);
    }

    private TextureHandle BakedVolume(IrradianceVolume volume, ReadOnlySpan<Half> texels, string name)
    {
        TextureHandle handle = CreateVolumeTexture(volume.CountX, volume.CountY, volume.CountZ,
            VolumeFormat.Float16RgbaLinear, name, clamp: false);
        UpdateVolumeTexture(handle, texels);
        return handle;
    }

    private void ReleaseBakedProbe()
    {
        if (_bakedProbe is not { } field)
        {
            return;
        }
        // Cleared before the textures are destroyed, so the field never points at released
        // textures.
        _bakedProbe = null;
        DestroyTexture(field.Red);
        DestroyTexture(field.Green);
        DestroyTexture(field.Blue);
        DestroyTexture(field.Distance);
    }

    /// <summary>Sets the irradiance volume's on/off-, blend- and sky-state (<see cref="ITracedWorldDevice.SetIrradianceVolumeSettings"/>).</summary>
    public void SetIrradianceVolumeSettings(in IrradianceVolumeSettings settings)
    {
        ThrowIfDisposed();
        _volumeSettings = settings;
    }

    /// <summary>Folds the screen-space and probe GI state into a copy of <paramref name="state"/>.</summary>
    private DeferredLightingState WithGlobalIllumination(in DeferredLightingState state)
    {
        ProbeField? field = ActiveProbeField;
        // Screen-space GI counts only with a positive strength and a valid input.
        bool screenOn = _screenIndirectStrength > 0f && _screenIndirect.IsValid;
        // Probes are enabled only when the settings allow them and a field exists. Inverse counts
        // of 8 probes give 0.125.
        return state with
        {
            ProbeEnabled = _volumeSettings.Enabled && field.HasValue,
            ProbeOrigin = field?.Origin ?? default,
            ProbeInverseCount = field is { } probeField
                ? new Vector3f(1f / probeField.CountX, 1f / probeField.CountY, 1f / probeField.CountZ)
                : default,
            ProbeSpacing = field?.Spacing ?? 0f,
            ProbeBlend = _volumeSettings.Blend,
            SkyColour = _volumeSettings.SkyColour,
            SkyIntensity = MathF.Max(_volumeSettings.Intensity, 0f),
            ScreenGiStrength = screenOn ? _screenIndirectStrength : 0f,
            ScreenGiFullResolution = _screenIndirectFullResolution,
        };
    }

    /// <summary>Binds the GI inputs into deferred lighting.</summary>
    private void BindGlobalIllumination()
    {
        if (_shading is not { } shading)
        {
            return;
        }

        ProbeField? field = ActiveProbeField;
        shading.BindIndirect(
            _screenIndirectStrength > 0f ? ViewOf(_screenIndirect) : null,
            field is { } probeField ? ViewOf(probeField.Red) : null,
            field is { } probeField2 ? ViewOf(probeField2.Green) : null,
            field is { } probeField3 ? ViewOf(probeField3.Blue) : null,
            field is { } probeField4 ? ViewOf(probeField4.Distance) : null);
    }

    /// <summary>
    /// The view a texture handle resolves to: an alias's live view, or the texture table's view.
    /// Null for an invalid handle or one the table does not hold.
    /// </summary>
    private IRhiTextureView? ViewOf(TextureHandle handle)
    {
        if (!handle.IsValid)
        {
            return null;
        }
        // An aliased handle resolves to its provider's current view, not the view it was built against.
        if (_aliases.TryGetValue(handle.Id, out Func<IRhiTextureView?>? viewOf))
        {
            return viewOf();
        }
        // Find guards Resolve, so a handle the table does not hold yields null.
        return _textures.Find(handle) is null ? null : _textures.Resolve(handle).View;
    }

    /// <summary>
    /// The binding an aliased handle names. False when the handle is not an alias or the provider
    /// has no texture yet.
    /// </summary>
    private bool TryResolveAlias(TextureHandle handle, out Draw2D.RhiTextureBinding binding)
    {
        if (handle.IsValid && _aliases.TryGetValue(handle.Id, out Func<IRhiTextureView?>? viewOf) &&
            viewOf() is { } view)
        {
            binding = new Draw2D.RhiTextureBinding(handle.Id, view, ComputeSampler());
            return true;
        }
        binding = default;
        return false;
    }

    /// <summary>
    /// Reserves an id whose view the provider supplies, remembering how to find it (<paramref name="handle"/>
    /// by reference, so a handle already handed out is never replaced).
    /// </summary>
    private TextureHandle Alias(ref TextureHandle handle, Func<IRhiTextureView?> resolve)
    {
        // The id is reserved on first read even if the provider has no view yet. Later reads
        // return the same handle.
        if (!handle.IsValid)
        {
            handle = _textures.Reserve();
            _aliases[handle.Id] = resolve;
        }
        return handle;
    }
}
