/*
 * Feeds the deferred lighting pass from several optional sources, and handles the frame-generation
 * and glass features around it. Fog and global illumination are each applied in two steps: a With…
 * method copies their parameters into a DeferredLightingState, and a Bind… method hands their
 * textures to _shading. Global illumination comes from a screen-space indirect texture and a probe
 * field, where a realtime probe field takes priority over a baked one. Frame generation keeps a
 * plugin's load state, its frame-multiplier limits and its vsync needs in step, and reports
 * changes through ReportOnChange. Scene and card targets are exposed as stable alias handles that
 * resolve to the current view each time they are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Reconstruction;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Returns a copy of the lighting state whose Fog field uses the volumetric fog's slice layout,
    /// but only when fog ran this frame. Otherwise it uses FogSliceDistribution.None, so the
    /// lighting never reads a fog volume that was not filled.
    /// </summary>
    private DeferredLightingState WithFog(in DeferredLightingState state)
    {
        FogSliceDistribution fogSliceDistribution;
        if (this._fogRan && this._volumetricFog != null)
        {
            fogSliceDistribution = this._volumetricFog.Slices;
        }
        else
        {
            fogSliceDistribution = FogSliceDistribution.None;
        }
        return state with { Fog = fogSliceDistribution };
    }

    private void BindFog()
    {
        // Passes the integrated fog texture only when fog ran; otherwise it passes null, which
        // keeps this binding consistent with the slice choice in WithFog.
        this._shading?.BindFog(this._fogRan ? this._volumetricFog?.Integrated : null);
    }

    private void DisposeFog()
    {
        this._volumetricFog?.Dispose();
        this._volumetricFog = null;
    }

    /// <summary>
    /// Empty string means frame generation can be used. Otherwise this returns the fixed
    /// NvidiaUnavailable text when there is no Streamline interface, or the plugin's own reason
    /// when it does not support the feature.
    /// </summary>
    public string FrameGenerationUnavailable
    {
        get
        {
            IRhiStreamline streamline = this._device.Streamline;
            if (streamline == null)
                return NvidiaUnavailable;
            RhiStreamlineSupport streamlineSupport = streamline.Support(RhiStreamlineFeature.FrameGeneration);
            return streamlineSupport.Supported ? string.Empty : streamlineSupport.Reason;
        }
    }

    /// <summary>
    /// True only when a mode other than Off was requested and the plugin is actually loaded; both
    /// conditions are needed before the frame-generation layer is used.
    /// </summary>
    private bool FrameGenerationWantsLayer => this._frameGenerationRequested != FrameGenerationMode.Off && this._device.Streamline is IRhiStreamline rhiStreamline && rhiStreamline.FrameGenerationLoaded;

    /// <summary>
    /// Records the request first, so later frames see it even when this call reports failure. Every
    /// path goes through Report, so the returned status and the logged status always match.
    /// </summary>
    public FrameGenerationStatus SetFrameGeneration(FrameGenerationMode mode, bool gameplay)
    {
        this.ThrowIfDisposed();
        this._frameGenerationRequested = mode;
        this._frameGenerationGameplay = gameplay;
        if (mode == FrameGenerationMode.Off)
        {
            // Turning the mode off always clears _frameGenerationEnabled, but it unloads the
            // plugin only if no frame is being recorded.
            this.UnloadFrameGenerationWhenIdle();
            return this.Report(new FrameGenerationStatus(mode, false, 1, string.Empty));
        }
        string frameGenerationUnavailable = this.FrameGenerationUnavailable;
        if (frameGenerationUnavailable.Length > 0 || !(this._device.Streamline is IRhiStreamline streamline))
        {
            return this.Report(new FrameGenerationStatus(mode, false, 1, frameGenerationUnavailable));
        }
        IRhiStreamline loaded;
        if (!streamline.FrameGenerationLoaded)
        {
            // The plugin cannot be loaded in the middle of a frame, so the caller gets a "loading"
            // status. A later call made outside a frame can then complete the load.
            if (this._inFrame)
            {
                return this.Report(new FrameGenerationStatus(mode, false, 1, "loading"));
            }
            loaded = this.LoadFrameGeneration(streamline, true) ? streamline : null;
            if (loaded == null)
            {
                return this.Report(new FrameGenerationStatus(mode, false, 1, "the plugin did not load"));
            }
        }
        // The multiplier is the number of presented frames per rendered frame: mode plus one, at
        // least 2, and at most one more than the GPU can generate. For example, if (int)mode is 3
        // and _frameGenerationMax is 1, then 4 is clamped to 2 and the reason reads "clamped to
        // 2x".
        int multiplier = Math.Clamp((int)mode + 1, 2, this._frameGenerationMax + 1);
        // The status counts as active only during gameplay and while _frameGenerationEnabled is
        // set. Outside gameplay the reason explains that the feature is standing down.
        return this.Report(new FrameGenerationStatus(mode, gameplay && this._frameGenerationEnabled, multiplier, gameplay ? (multiplier < (int)mode + 1 ? $"clamped to {multiplier}x, the most this GPU generates" : string.Empty) : "standing down outside play (menus, loading, cuts)"));
    }

    /// <summary>
    /// Sends camera constants to the plugin at most once for each plugin frame index. It prefers
    /// the snapshot taken by CaptureFrameConstants and builds fresh constants only when there is no
    /// snapshot.
    /// </summary>
    private void EnsureFrameConstants(IRhiStreamline streamline)
    {
        if (this._constantsSentFrame == streamline.FrameIndex)
            return;
        RhiStreamlineConstants constants;
        if (!this._frameConstants.HasValue)
        {
            constants = ReconstructionCamera.Build(this.ReconstructionFrameState());
        }
        else
            constants = this._frameConstants.GetValueOrDefault();
        streamline.SetConstants(0, ref constants);
        this._constantsSentFrame = streamline.FrameIndex;
    }

    /// <summary>
    /// Takes a snapshot of this frame's reconstruction camera so EnsureFrameConstants can send it
    /// later. With no Streamline interface the snapshot is cleared to null.
    /// </summary>
    private void CaptureFrameConstants()
    {
        RhiStreamlineConstants? frameConstants;
        if (this._device.Streamline == null)
        {
            frameConstants = null;
        }
        else
        {
            frameConstants = ReconstructionCamera.Build(this.ReconstructionFrameState());
        }
        this._frameConstants = frameConstants;
    }

    /// <summary>
    /// Reads back what the loaded plugin reports. The reported generation count is raised to at
    /// least 1, so the clamp in SetFrameGeneration always has an upper bound of at least 2.
    /// </summary>
    private void ReadFrameGenerationState()
    {
        if (!(this._device.Streamline is IRhiStreamline rhiStreamline) || !rhiStreamline.FrameGenerationLoaded)
            return;
        RhiFrameGenerationState frameGenerationState = rhiStreamline.FrameGenerationState(0);
        this._frameGenerationMax = Math.Max(1, frameGenerationState.FramesToGenerateMax);
        // Vsync is recomputed only when the plugin's vsync support changes. When vsync is not
        // supported, it is forced off.
        if (frameGenerationState.VsyncSupported != this._frameGenerationVsyncSupported)
        {
            this._frameGenerationVsyncSupported = frameGenerationState.VsyncSupported;
            this._frameGenerationForcesVsyncOff = !this._frameGenerationVsyncSupported;
            this.ApplyEffectiveVSync();
        }
        // For example, if FramesToGenerateMax is 3, the message reads "up to 4x". A failing state
        // reports the plugin status and the smallest width or height the plugin accepts.
        this.ReportOnChange("Frame generation present", !this._frameGenerationEnabled ? "off" : (frameGenerationState.Ok ? $"on, up to {this._frameGenerationMax + 1}x on this GPU" : $"not presenting ({frameGenerationState.Status}; smallest side it accepts {frameGenerationState.MinWidthOrHeight})"));
    }

    /// <summary>
    /// Loads or unloads the plugin and then derives the vsync override from the resulting loaded
    /// state, not from the request. A load that fails therefore does not leave vsync forced off.
    /// </summary>
    private bool LoadFrameGeneration(IRhiStreamline streamline, bool load)
    {
        bool loaded = streamline.SetFrameGenerationLoaded(load);
        this._frameGenerationForcesVsyncOff = streamline.FrameGenerationLoaded && !this._frameGenerationVsyncSupported;
        this.ApplyEffectiveVSync();
        return loaded;
    }

    private void UnloadFrameGenerationWhenIdle()
    {
        this._frameGenerationEnabled = false;
        if (!(this._device.Streamline is IRhiStreamline rhiStreamline) || !rhiStreamline.FrameGenerationLoaded || this._inFrame)
            return;
        this.LoadFrameGeneration(rhiStreamline, false);
    }

    /// <summary>
    /// Logs a summary of the status through ReportOnChange and returns the status unchanged, so
    /// callers can return the call directly.
    /// </summary>
    private FrameGenerationStatus Report(in FrameGenerationStatus status)
    {
        this.ReportOnChange("Frame generation", status.Requested == FrameGenerationMode.Off ? "off" : (status.Reason.Length > 0 ? $"{status.Requested} asked for: {status.Reason}" : $"{status.Multiplier}x"));
        return status;
    }

    /// <summary>
    /// Creates the glass resources once; later calls return early. There are two pipeline caches:
    /// one draws into the lit colour and depth targets, and the other draws into the separate glass
    /// layer and glass depth targets.
    /// </summary>
    private void EnsureGlazing()
    {
        if (this._glassPipelines != null)
        {
            return;
        }

        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.Glass);
        this._glassLayout = this._device.CreateBindGroupLayout(new RhiBindGroupLayoutDescriptor(ShaderBindingLayout.EntriesFor(reflection, RhiShaderStages.Vertex | RhiShaderStages.Fragment, 1), "glass"));
        this._glassPipelines = new GlassPipelineCache(this._device, this._materialLayout, this._glassLayout, SceneTargetSet.FormatOf(SceneTargetId.Lit), SceneTargetSet.FormatOf(SceneTargetId.Depth), false);
        this._glassLayerPipelines = new GlassPipelineCache(this._device, this._materialLayout, this._glassLayout, SceneTargetSet.FormatOf(SceneTargetId.GlassLayer), SceneTargetSet.FormatOf(SceneTargetId.GlassDepth), true);
        this._glassBindings = new ShaderBindings(this._device, reflection, [this._materialLayout, this._glassLayout], RhiShaderStages.Vertex | RhiShaderStages.Fragment, "glass");
        this._glassStandIns = new StandInTextures(this._device, "glass.standin");
        // A per-frame parameter buffer with one slot for each frame in flight, so writing this
        // frame's fog values does not overwrite data an earlier frame may still be reading.
        this._glassParameters = new ComputeParameters(this._device, 16, FramesInFlight, "glass");
    }

    private void PrepareGlazing() => this._glassGroup = this.GlassGroup(null);

    /// <summary>
    /// Ends any open pass and rebinds the group to the real scene depth, then opens a pass on the
    /// glass layer. With resume set, the earlier layer contents are kept; otherwise colour is
    /// cleared to transparent and glass depth is cleared to 0.
    /// </summary>
    private void BeginGlassLayerPass(SceneTargetSet scene, bool resume = false)
    {
        this.ClosePass();
        this._glassGroup = this.GlassGroup(scene.View(SceneTargetId.Depth));
        RhiLoadOp load = resume ? RhiLoadOp.Load : RhiLoadOp.Clear;
        this._scenePass = this.Encoder().BeginRenderPass(new RhiRenderPassDescriptor(new RhiColorAttachment[1]{ new RhiColorAttachment(scene.View(SceneTargetId.GlassLayer), load, RhiStoreOp.Store, RhiClearColor.Transparent) }, new RhiDepthAttachment(scene.View(SceneTargetId.GlassDepth), load, RhiStoreOp.Store, 0.0f), Label: "glazing.layer"));
        this.ApplySceneViewport(this._scenePass);
    }

    /// <summary>
    /// Builds group 1 for glass: four floats (fog RGB plus density per metre) and a depth texture.
    /// It returns null if any glass resource is missing, and the draw methods treat null as a
    /// reason to skip.
    /// </summary>
    private IRhiBindGroup GlassGroup(IRhiTextureView sceneDepth)
    {
        ShaderBindings glassBindings = this._glassBindings;
        if (glassBindings == null)
            return null;
        StandInTextures glassStandIns = this._glassStandIns;
        if (glassStandIns == null)
            return null;
        ComputeParameters glassParameters = this._glassParameters;
        if (glassParameters == null)
            return null;
        Vector3f fogColour = this._fog.ColourFor(BlendMode.AlphaBlend);
        Span<float> span =
        [
            fogColour.X,
            fogColour.Y,
            fogColour.Z,
            this._fog.DensityPerMetre
        ];
        ShaderBinding depthBinding = this._glassLayerPipelines.Reflection.Bindings.First(binding => string.Equals(binding.Name, "uSceneDepth", StringComparison.Ordinal));
        glassBindings.Bind("p", glassParameters.Write<float>(FrameSlot, span), 0UL, 0UL);
        glassBindings.Bind("uSceneDepth", sceneDepth ?? glassStandIns.For(depthBinding));
        return glassBindings.GroupFor(1);
    }

    /// <summary>
    /// Draws glass straight into the pass the caller supplies, using the main pipelines for the
    /// current cull mode. It returns silently if EnsureGlazing or a group-building call has not
    /// run.
    /// </summary>
    private void DrawGlass(IRhiRenderPassEncoder pass, in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        GlassPipelineCache glassPipelines = this._glassPipelines;
        if (glassPipelines == null)
            return;
        IRhiBindGroup glassGroup = this._glassGroup;
        if (glassGroup == null)
            return;
        Span<float> push = stackalloc float[32];
        this.WriteGlassPush(push, in modelView);
        this.DrawGlassWith(pass, glassPipelines.ForCull(this._cullMode), glassGroup, in call, ranges, push);
    }

    /// <summary>
    /// Only materials marked as glass are drawn into the glass layer.
    /// </summary>
    private void DrawIntoGlassLayer(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        if (!this._material.Glass)
            return;
        this.DrawGlassLayer(in call, ranges, in modelView);
    }

    /// <summary>
    /// Draws into the open _scenePass with the layer pipelines and counts each pane drawn. When any
    /// required piece is missing, nothing is drawn and the count is unchanged.
    /// </summary>
    private void DrawGlassLayer(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        IRhiRenderPassEncoder scenePass = this._scenePass;
        if (scenePass == null)
            return;
        GlassPipelineCache layerPipelines = this._glassLayerPipelines;
        if (layerPipelines == null)
            return;
        IRhiBindGroup glassGroup = this._glassGroup;
        if (glassGroup == null)
            return;
        ++this._glassPanes;
        Span<float> push = stackalloc float[32];
        this.WriteGlassPush(push, in modelView);
        this.DrawGlassWith(scenePass, layerPipelines.ForCull(this._cullMode), glassGroup, in call, ranges, push);
    }

    /// <summary>
    /// An empty range list draws the whole call; otherwise only the listed ranges are drawn. The
    /// float push data is passed as raw bytes in both cases.
    /// </summary>
    private void DrawGlassWith(
      IRhiRenderPassEncoder pass,
      IRhiRenderPipeline pipeline,
      IRhiBindGroup group,
      in MeshDrawCall call,
      ReadOnlySpan<MeshDrawRange> ranges,
      ReadOnlySpan<float> push)
    {
        if (ranges.IsEmpty)
            this._meshes.Draw(pass, pipeline, in call, MemoryMarshal.AsBytes<float>(push), this._frameCounter, group);
        else
            this._meshes.DrawRanges(pass, pipeline, in call, ranges, MemoryMarshal.AsBytes<float>(push), this._frameCounter, group);
    }

    /// <summary>
    /// Fills 32 floats of push data. Floats 0–15 hold projection times modelView in column-major
    /// order. Floats 16–27 hold three groups of four: each group is one column of the world
    /// rotation followed by one translation component. Floats 28–31 stay zero because of the Clear
    /// call.
    /// </summary>
    private void WriteGlassPush(Span<float> push, in Matrix4f modelView)
    {
        push.Clear();
        (this._projection * modelView).CopyColumnMajorTo(push.Slice(0, 16));
        // Takes the upper-left 3×3 block of modelView, which is the model's rotation in view
        // space, and turns it into a world rotation with _viewToWorld.
        Matrix3f modelRotation = new Matrix3f(modelView.M11, modelView.M12, modelView.M13, modelView.M21, modelView.M22, modelView.M23, modelView.M31, modelView.M32, modelView.M33);
        Matrix3f worldRotation = this._viewToWorld * modelRotation;
        push[16] = worldRotation.M11;
        push[17] = worldRotation.M21;
        push[18] = worldRotation.M31;
        push[20] = worldRotation.M12;
        push[21] = worldRotation.M22;
        push[22] = worldRotation.M32;
        push[24] = worldRotation.M13;
        push[25] = worldRotation.M23;
        push[26] = worldRotation.M33;
        // M14, M24 and M34 are the model's position in view space. Below they are multiplied by
        // the 3×3 _viewToWorld, and the results fill the fourth float of each group.
        float m14 = modelView.M14;
        float m24 = modelView.M24;
        float m34 = modelView.M34;
        push[19] = this._viewToWorld.M11 * m14 + this._viewToWorld.M12 * m24 + this._viewToWorld.M13 * m34;
        push[23] = this._viewToWorld.M21 * m14 + this._viewToWorld.M22 * m24 + this._viewToWorld.M23 * m34;
        push[27] = this._viewToWorld.M31 * m14 + this._viewToWorld.M32 * m24 + this._viewToWorld.M33 * m34;
    }

    /// <summary>
    /// The group is cleared first, so nothing binds a group whose parameters or textures are being
    /// disposed. Pipelines are disposed before the layout they were built from.
    /// </summary>
    private void DisposeGlazing()
    {
        this._glassGroup = null;
        this._glassParameters?.Dispose();
        this._glassParameters = null;
        this._glassStandIns?.Dispose();
        this._glassStandIns = null;
        this._glassBindings?.Dispose();
        this._glassBindings = null;
        this._glassPipelines?.Dispose();
        this._glassPipelines = null;
        this._glassLayerPipelines?.Dispose();
        this._glassLayerPipelines = null;
        this._glassLayout?.Dispose();
        this._glassLayout = null;
    }

    /// <summary>
    /// A realtime probe field, when set, takes priority over the baked field.
    /// </summary>
    private ProbeField? ActiveProbeField => this._realtimeProbe ?? this._bakedProbe;

    /// <summary>
    /// True only if every shader module that global illumination needs compiles for the device's
    /// shader target. It throws when device is null.
    /// </summary>
    public static bool GiRunsOn(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device, nameof(device));
        return GiModules.All(entry => ShaderCatalog.Compiles(entry.Item1, entry.Item2, device.ShaderTarget));
    }

    public TextureHandle SceneDepth => this.Alias(ref this._sceneDepthAlias, () => this._scene?.View(SceneTargetId.Depth));

    public TextureHandle SceneNormal => this.Alias(ref this._sceneNormalAlias, () => this._scene?.View(SceneTargetId.Normal));

    /// <summary>
    /// Only available while capturing with a scene present. It records velocity before shading and
    /// returns None if velocity was still not recorded.
    /// </summary>
    public TextureHandle SceneVelocity
    {
        get
        {
            this.ThrowIfDisposed();
            SceneTargetSet scene;
            if (!this._capturing || (scene = this._scene) == null)
                return TextureHandle.None;
            this.RecordVelocityBeforeShading(scene);
            return !this._velocityRecorded ? TextureHandle.None : this.Alias(ref this._sceneVelocityAlias, () => this._scene?.View(SceneTargetId.Velocity));
        }
    }

    public TextureHandle SceneColour => this.Alias(ref this._sceneColourAlias, () => this._scene?.View(SceneTargetId.Lit));

    public TextureHandle CardAlbedo => this.Alias(ref this._cardAlbedoAlias, () => this._cardAtlas?.Albedo.View);

    public TextureHandle CardNormal => this.Alias(ref this._cardNormalAlias, () => this._cardAtlas?.Normal.View);

    public TextureHandle CardMaterial => this.Alias(ref this._cardMaterialAlias, () => this._cardAtlas?.Material.View);

    public TextureHandle CardDepth => this.Alias(ref this._cardDepthAlias, () => this._cardAtlas?.Depth.View);

    /// <summary>
    /// The screen-space indirect texture is used only when strength is above zero;
    /// WithGlobalIllumination also requires the handle to be valid.
    /// </summary>
    public void SetScreenIndirect(TextureHandle indirect, float strength, bool fullResolution = false)
    {
        this.ThrowIfDisposed();
        this._screenIndirect = indirect;
        this._screenIndirectStrength = strength;
        this._screenIndirectFullResolution = fullResolution;
    }

    public void SetRealtimeProbeVolume(
      TextureHandle red,
      TextureHandle green,
      TextureHandle blue,
      TextureHandle distance,
      Vector3f origin,
      float spacing,
      int countX,
      int countY,
      int countZ)
    {
        this.ThrowIfDisposed();
        // Any invalid texture, any count of zero or less, or spacing of zero or less clears the
        // realtime field instead of storing it.
        this._realtimeProbe = !red.IsValid || !green.IsValid || !blue.IsValid || !distance.IsValid || countX <= 0 || countY <= 0 || countZ <= 0 || spacing <= 0.0 ? null : new ProbeField(red, green, blue, distance, origin, spacing, countX, countY, countZ);
    }

    public void ClearRealtimeProbeVolume()
    {
        this.ThrowIfDisposed();
        this._realtimeProbe = null;
    }

    /// <summary>
    /// Releases any earlier baked textures first, so a null or empty volume leaves no baked field
    /// at all.
    /// </summary>
    public void SetIrradianceVolume(IrradianceVolume volume)
    {
        this.ThrowIfDisposed();
        this.ReleaseBakedProbe();
        if (volume == null || volume.ProbeCount == 0)
            return;
        int probeCount = volume.ProbeCount;
        // Four RGBA texels per probe. Red, green and blue each take four coefficients, and
        // distance uses only the first two channels; the last two stay zero.
        Half[] redTexels = new Half[probeCount * 4];
        Half[] greenTexels = new Half[probeCount * 4];
        Half[] blueTexels = new Half[probeCount * 4];
        Half[] distanceTexels = new Half[probeCount * 4];
        ReadOnlySpan<float> coefficients = volume.Coefficients;
        ReadOnlySpan<float> distances = volume.Distances;
        for (int index = 0; index < probeCount; ++index)
        {
            // The source holds 12 floats per probe: red, then green, then blue, four each. For
            // example, probe 2 reads red from 24–27, green from 28–31 and blue from 32–35, reads
            // distances 4 and 5, and writes to texels starting at 8.
            int coefficient = index * 12;
            int texel = index * 4;
            for (int channel = 0; channel < 4; ++channel)
            {
                redTexels[texel + channel] = (Half)coefficients[coefficient + channel];
                greenTexels[texel + channel] = (Half)coefficients[coefficient + 4 + channel];
                blueTexels[texel + channel] = (Half)coefficients[coefficient + 8 + channel];
            }
            distanceTexels[texel] = (Half)distances[index * 2];
            distanceTexels[texel + 1] = (Half)distances[index * 2 + 1];
        }
        this._bakedProbe = new ProbeField(this.BakedVolume(volume, redTexels, "probe.red"), this.BakedVolume(volume, greenTexels, "probe.green"), this.BakedVolume(volume, blueTexels, "probe.blue"), this.BakedVolume(volume, distanceTexels, "probe.distance"), volume.Origin, volume.Spacing, volume.CountX, volume.CountY, volume.CountZ);
    }

    /// <summary>
    /// Creates an RGBA16F 3D texture sized by the volume's probe counts and uploads the packed
    /// half-precision texels into it.
    /// </summary>
    private TextureHandle BakedVolume(IrradianceVolume volume, ReadOnlySpan<Half> texels, string name)
    {
        TextureHandle handle = this.CreateVolumeTexture(volume.CountX, volume.CountY, volume.CountZ, VolumeFormat.Rgba16F, name, false);
        this.UpdateVolumeTexture<Half>(handle, texels);
        return handle;
    }

    /// <summary>
    /// Clears the field before destroying its textures, so ActiveProbeField stops returning the
    /// field before its handles become invalid.
    /// </summary>
    private void ReleaseBakedProbe()
    {
        ProbeField? bakedProbe = this._bakedProbe;
        if (!bakedProbe.HasValue)
            return;
        ProbeField probeField = bakedProbe.GetValueOrDefault();
        this._bakedProbe = null;
        this.DestroyTexture(probeField.Red);
        this.DestroyTexture(probeField.Green);
        this.DestroyTexture(probeField.Blue);
        this.DestroyTexture(probeField.Distance);
    }

    public void SetIrradianceVolumeSettings(in IrradianceVolumeSettings settings)
    {
        this.ThrowIfDisposed();
        this._volumeSettings = settings;
    }

    /// <summary>
    /// Copies probe, sky and screen-GI parameters into the lighting state. With no active field,
    /// origin, inverse count and spacing are all zero and the probe is disabled.
    /// </summary>
    private DeferredLightingState WithGlobalIllumination(in DeferredLightingState state)
    {
        ProbeField? activeProbeField = this.ActiveProbeField;
        bool screenOn = this._screenIndirectStrength > 0.0 && this._screenIndirect.IsValid;
        DeferredLightingState lighting = state;
        lighting = lighting with { ProbeEnabled = this._volumeSettings.Enabled && activeProbeField.HasValue };
        Vector3f origin;
        if (!activeProbeField.HasValue)
        {
            origin = new Vector3f();
        }
        else
            origin = activeProbeField.GetValueOrDefault().Origin;
        lighting = lighting with { ProbeOrigin = origin };
        Vector3f inverseCount;
        if (activeProbeField.HasValue)
        {
            ProbeField probeField = activeProbeField.GetValueOrDefault();
            // Per-axis reciprocals of the probe counts. For example, 8 probes along X give 0.125.
            inverseCount = new Vector3f(1f / probeField.CountX, 1f / probeField.CountY, 1f / probeField.CountZ);
        }
        else
        {
            inverseCount = new Vector3f();
        }
        lighting = lighting with { ProbeInverseCount = inverseCount };
        lighting = lighting with { ProbeSpacing = activeProbeField.HasValue ? activeProbeField.GetValueOrDefault().Spacing : 0.0f };
        lighting = lighting with { ProbeBlend = this._volumeSettings.Blend };
        lighting = lighting with { SkyColour = this._volumeSettings.SkyColour };
        // Negative intensities are clamped to zero.
        lighting = lighting with { SkyIntensity = MathF.Max(this._volumeSettings.Intensity, 0.0f) };
        lighting = lighting with { ScreenGiStrength = screenOn ? this._screenIndirectStrength : 0.0f };
        lighting = lighting with { ScreenGiFullResolution = this._screenIndirectFullResolution };
        return lighting;
    }

    private void BindGlobalIllumination()
    {
        DeferredLighting shading = this._shading;
        if (shading == null)
            return;
        ProbeField? activeProbeField = this.ActiveProbeField;
        // The screen view is requested whenever strength is above zero. If the handle is invalid,
        // ViewOf returns null, so the binding is null as well.
        shading.BindIndirect(this._screenIndirectStrength > 0.0 ? this.ViewOf(this._screenIndirect) : null, activeProbeField.HasValue ? this.ViewOf(activeProbeField.Value.Red) : null, activeProbeField.HasValue ? this.ViewOf(activeProbeField.Value.Green) : null, activeProbeField.HasValue ? this.ViewOf(activeProbeField.Value.Blue) : null, activeProbeField.HasValue ? this.ViewOf(activeProbeField.Value.Distance) : null);
    }

    /// <summary>
    /// Resolves a handle to a view: aliases first, then the texture table. It returns null for
    /// invalid handles, unknown handles, or an alias whose target does not exist at the moment.
    /// </summary>
    private IRhiTextureView ViewOf(TextureHandle handle)
    {
        if (!handle.IsValid)
            return null;
        Func<IRhiTextureView> resolve;
        if (this._aliases.TryGetValue(handle.Id, out resolve))
            return resolve();
        return this._textures.Find(handle) != null ? this._textures.Resolve(handle).View : null;
    }

    /// <summary>
    /// Succeeds only for alias handles whose target view exists right now, and pairs that view with
    /// the compute sampler.
    /// </summary>
    private bool TryResolveAlias(TextureHandle handle, out RhiTextureBinding binding)
    {
        Func<IRhiTextureView> resolve;
        if (handle.IsValid && this._aliases.TryGetValue(handle.Id, out resolve))
        {
            IRhiTextureView view = resolve();
            if (view != null)
            {
                binding = new RhiTextureBinding(handle.Id, view, this.ComputeSampler());
                return true;
            }
        }
        binding = default(RhiTextureBinding);
        return false;
    }

    /// <summary>
    /// Reserves a handle and records its resolver the first time it is called; later calls return
    /// the same handle. The view is looked up on each use, so the handle stays the same even when
    /// scene targets are recreated.
    /// </summary>
    private TextureHandle Alias(ref TextureHandle handle, Func<IRhiTextureView> resolve)
    {
        if (!handle.IsValid)
        {
            handle = this._textures.Reserve();
            this._aliases[handle.Id] = resolve;
        }
        return handle;
    }
}
