using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Reconstruction;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Shaders;

namespace GarnoVik.Rendering.Pipeline;

// ---------------------------------------------------------------------------------------------
// Ray Reconstruction (Streamline ray reconstruction, inside the DLSS feature set).
//
// The guides it reads are produced here: the diffuse and specular albedo and the normal and
// roughness of the opaque world, the rig's own base colour and normal, and the lit colour
// underneath the transparent things.
// ---------------------------------------------------------------------------------------------
public sealed unsafe partial class GraphicsDevice
{
    // Runs ray reconstruction. Returns false when it cannot, and the frame goes on without it
    // instead of failing.
    private bool TryRecordRayReconstruction(SceneTargetSet scene, IRhiStreamline streamline)
    {
        // While the fault string is non-empty every call returns here, before Streamline is
        // touched, so one failed evaluate keeps the frame on the engine's own resolve.
        if (_rayReconstructionFault.Length > 0 || TracedWorld is null)
        {
            return false;
        }
        streamline.BeginFrame();
        IRhiCommandEncoder encoder = Encoder();
        RecordReconstructionInputs(scene, encoder);

        // The guides are recorded before they are tagged.
        RecordRigGuides(scene, encoder);
        // RecordRigGuides goes first because this pass reads _rigBaseColour, _rigNormal and
        // _colourBeforeTransparency, and RecordRigGuides clears and draws the first two and takes
        // the copy if no transparent draw took it.
        RecordGuides(scene, encoder);

        // The origin the camera is expressed against is taken again whenever the history resets.
        if (HistoryResetThisFrame || !_rayReconstructionOriginSet)
        {
            // Between resets the origin stays put, so the matrices of consecutive frames are all
            // relative to one point.
            _rayReconstructionOrigin = _cameraPositionPrecise;
            _rayReconstructionOriginSet = true;
        }
        (Matrix4x4 projection, Matrix4x4 worldToView) = ReconstructionCamera.WorldTransforms(
            in _viewToWorld, _cameraPositionPrecise, _rayReconstructionOrigin);
        EnsureFrameConstants(streamline);
        streamline.SetRayReconstructionOptions(
            0, _reconstructionMode, _reconstructionOutputWidth, _reconstructionOutputHeight, ref projection, ref worldToView);
        ReadOnlySpan<RhiStreamlineTag> tags = [
            new(RhiStreamlineBuffer.InputColorRt, scene[SceneTargetId.Lit], RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.ColorRt, scene[SceneTargetId.ResolveOutput], RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.DepthRt, scene[SceneTargetId.Depth], RhiStreamlineLifecycle.FrameOnly),
            new(RhiStreamlineBuffer.MvecRt, scene[SceneTargetId.Velocity], RhiStreamlineLifecycle.FrameOnly),
            new(RhiStreamlineBuffer.DiffuseAlbedoRt, _diffuseAlbedo!, RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.SpecularAlbedoRt, _specularAlbedo!, RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.NormalRoughnessRt, _normalRoughness!, RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.DiffuseRefractionRt, _colourBeforeTransparency!, RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.ExposureTextureRt, scene[SceneTargetId.Exposure], RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.ReactiveMaskRt, scene[SceneTargetId.ReactiveMask], RhiStreamlineLifecycle.Live),
            new(RhiStreamlineBuffer.SpecularHitDistanceRt, scene[SceneTargetId.SpecularHitDistance], RhiStreamlineLifecycle.Live),
        ];
        // The reflection hit distance is the last tag, and it is left out when it was not written.
        if (!_specularHitDistanceWritten)
        {
            // This drops whatever tag is last, so a new tag must go above the hit distance or it
            // will be the one left out.
            tags = tags[..^1];
        }
        streamline.Tag(0, tags, encoder);

        if (!EvaluateTimed(streamline, RhiStreamlineFeature.RayReconstruction, encoder, RenderStage.RayReconstruction, "dlss-rr", out string outcome))
        {
            // Setting the fault makes the early return at the top apply from the next call on.
            _rayReconstructionFault = "ray reconstruction did not run (" + outcome + ")";
            // The history is reset so the fallback resolve does not blend against frames it did
            // not produce.
            ResetHistory(HistoryResetReason.DependencyUnavailable);
            ReportOnChange("Reconstruction evaluate", _rayReconstructionFault + "; the engine resolves from now on");
            return false;
        }
        // Written only after a successful evaluate, so it holds the last frame reconstruction
        // actually ran.
        _rayReconstructionFrame = _frameCounter;

        // It runs after the evaluate so the guide copy replaces the reconstructed output instead
        // of being overwritten by it.
        ShowRayReconstructionInput(scene, encoder);
        ReportOnChange("Reconstruction evaluate", _specularHitDistanceWritten
            ? "ray reconstruction ok; guides with the rig's, raw lighting, colour before transparency, reflection hit distance"
            : "ray reconstruction ok; guides with the rig's, raw lighting, colour before transparency, no reflection hit distance (reflections not traced)");
        return true;
    }
}

// The inspection view: one of the guides is shown as the reconstruction read it this frame.
public sealed unsafe partial class GraphicsDevice
{
    // Copies one of the guides onto the resolved colour, so what is shown is this frame's guide
    // rather than this frame's picture.
    private void ShowRayReconstructionInput(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        // 1 to 4 pick a guide; any other value turns the view off.
        int view = ReconstructionCVars.RayReconstructionGuideView.Value;
        IRhiTexture? source = view switch
        {
            1 => _diffuseAlbedo,
            2 => _specularAlbedo,
            3 => _normalRoughness,
            4 => _colourBeforeTransparency,
            _ => null,
        };
        IRhiTexture destination = scene[SceneTargetId.ResolveOutput];
        // The copy takes the destination's extent from the source, so the sizes must match. Guides
        // are at render size, so this holds only when the output size equals it.
        if (source is null || source.Width != destination.Width || source.Height != destination.Height)
        {
            ReportOnChange("Ray reconstruction input view", source is null
                ? "off"
                : "needs DLAA: the inputs are at the render size and the output is not");
            return;
        }
        RhiTextureRegion from = new(source, 0, new RhiOrigin3D());
        RhiTextureRegion to = new(destination, 0, new RhiOrigin3D());
        RhiExtent3D extent = new(destination.Width, destination.Height, 1);
        encoder.CopyTextureToTexture(ref from, ref to, ref extent);
        ReportOnChange("Ray reconstruction input view", $"showing input {view}");
    }
}

// The guides themselves, written by one compute pass.
public sealed unsafe partial class GraphicsDevice
{
    // The size they are written at is the scene's, and they are reallocated only when it changes.
    private void RecordGuides(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        EnsureGuides(scene.Width, scene.Height);
        _guides ??= new ComputePass(_device, ShaderModuleId.GuidesCs, "reconstruction-guides");

        // 96 bytes is the 24 floats of the buffer below.
        _guideParameters ??= new ComputeParameters(_device, 96, 2, "reconstruction-guides");
        // Floats 0 to 15 are left to WriteRotation, 16 to 19 carry the unprojection, and 20 to 23
        // the size and its reciprocal. A 1920 by 1080 scene gives 1920, 1080, about 0.000521 and
        // about 0.000926.
        Span<float> folded = stackalloc float[24];
        TemporalParameters.WriteRotation(folded, 0, ref _viewToWorld);
        folded[16] = _unprojection.XScale;
        folded[17] = _unprojection.YScale;
        folded[18] = _unprojection.Near;
        folded[19] = _unprojection.Far;
        folded[20] = scene.Width;
        folded[21] = scene.Height;
        folded[22] = 1f / scene.Width;
        folded[23] = 1f / scene.Height;

        RhiComputePassDescriptor descriptor = new(
            _profiler.Time(RenderStage.RayReconstruction, "reconstruction-guides"), "reconstruction-guides");
        using IRhiComputePassEncoder pass = encoder.BeginComputePass(ref descriptor);
        _guides.Bind("uDepth", scene.View(SceneTargetId.Depth));
        _guides.Bind("uBaseColour", scene.View(SceneTargetId.BaseColour));
        _guides.Bind("uNormal", scene.View(SceneTargetId.Normal));
        _guides.Bind("uMaterial", scene.View(SceneTargetId.Material));
        _guides.Bind("uDiffuseAlbedo", _diffuseAlbedo!.View);
        _guides.Bind("uSpecularAlbedo", _specularAlbedo!.View);
        _guides.Bind("uNormalRoughness", _normalRoughness!.View);
        _guides.Bind("uRigBaseColour", _rigBaseColour!.View);
        _guides.Bind("uRigNormal", _rigNormal!.View);
        _guides.Bind("uLit", scene.View(SceneTargetId.Lit));
        _guides.Bind("uBeforeTransparency", _colourBeforeTransparency!.View);
        _guides.Bind("p", _guideParameters.Write<float>(FrameSlot, folded), 0ul, 0ul);
        _guides.Dispatch(pass, scene.Width, scene.Height, 1);
    }

    private void EnsureGuides(int width, int height)
    {
        // All six are created and released together, so the diffuse albedo's size stands for all
        // of them.
        if (_diffuseAlbedo is not null && _diffuseAlbedo.Width == width && _diffuseAlbedo.Height == height)
        {
            return;
        }
        ReleaseGuides();
        // Storage on the three the compute pass writes, render target on the rig's, which are
        // drawn into, and sampled on all of them.
        RhiTextureDescriptor descriptor = new(
            width, height, RhiTextureFormat.Rgba16Float, RhiTextureUsage.StorageBinding | RhiTextureUsage.TextureBinding | RhiTextureUsage.CopySrc,
            Label: "rr.diffuse-albedo");
        _diffuseAlbedo = _device.CreateTexture(ref descriptor);
        descriptor = new(
            width, height, RhiTextureFormat.Rgba16Float, RhiTextureUsage.StorageBinding | RhiTextureUsage.TextureBinding | RhiTextureUsage.CopySrc,
            Label: "rr.specular-albedo");
        _specularAlbedo = _device.CreateTexture(ref descriptor);
        descriptor = new(
            width, height, RhiTextureFormat.Rgba16Float, RhiTextureUsage.StorageBinding | RhiTextureUsage.TextureBinding | RhiTextureUsage.CopySrc,
            Label: "rr.normal-roughness");
        _normalRoughness = _device.CreateTexture(ref descriptor);
        descriptor = new(
            width, height, RhiTextureFormat.Rgba16Float, RhiTextureUsage.RenderTarget | RhiTextureUsage.TextureBinding,
            Label: "rr.rig-base-colour");
        _rigBaseColour = _device.CreateTexture(ref descriptor);
        descriptor = new(
            width, height, RhiTextureFormat.Rgba16Float, RhiTextureUsage.RenderTarget | RhiTextureUsage.TextureBinding,
            Label: "rr.rig-normal");
        _rigNormal = _device.CreateTexture(ref descriptor);
        // The scene colour before transparency, in the lit target's format, written by a copy.
        descriptor = new(
            width, height, SceneTargetSet.FormatOf(SceneTargetId.Lit), RhiTextureUsage.CopySrc | RhiTextureUsage.CopyDst | RhiTextureUsage.TextureBinding | RhiTextureUsage.StorageBinding | RhiTextureUsage.RenderTarget,
            Label: "rr.colour-before-transparency");
        _colourBeforeTransparency = _device.CreateTexture(ref descriptor);
        // ulong.MaxValue never equals a frame count, so a new, empty target is always copied into
        // again before it is read.
        _colourBeforeTransparencyFrame = unchecked((ulong)-1);
    }

    private void ReleaseGuides()
    {
        IRhiTexture?[] guides =
        [
            _diffuseAlbedo,
            _specularAlbedo,
            _normalRoughness,
            _rigBaseColour,
            _rigNormal,
            _colourBeforeTransparency,
        ];
        foreach (IRhiTexture? guide in guides)
        {
            if (guide is not null)
            {
                _retired.Retire(guide);
            }
        }
        _diffuseAlbedo = null;
        _specularAlbedo = null;
        _normalRoughness = null;
        _rigBaseColour = null;
        _rigNormal = null;
        _colourBeforeTransparency = null;
    }

    private void DisposeRayReconstruction()
    {
        // The inputs go first, then the guides, then the parameters and the compute pass that bind
        // them.
        DisposeRayReconstructionInputs();
        IRhiTexture?[] guides =
        [
            _diffuseAlbedo,
            _specularAlbedo,
            _normalRoughness,
            _rigBaseColour,
            _rigNormal,
            _colourBeforeTransparency,
        ];
        foreach (IRhiTexture? guide in guides)
        {
            guide?.Dispose();
        }
        _diffuseAlbedo = null;
        _specularAlbedo = null;
        _normalRoughness = null;
        _rigBaseColour = null;
        _rigNormal = null;
        _colourBeforeTransparency = null;
        _guideParameters?.Dispose();
        _guideParameters = null;
        _guides?.Dispose();
        _guides = null;
    }
}

// The scene colour before the first transparent mesh.
public sealed unsafe partial class GraphicsDevice
{
    /// <summary>Whether the scene colour before transparency was copied this frame.</summary>
    private bool ColourBeforeTransparencyTaken => _colourBeforeTransparencyFrame == _frameCounter;

    // Remembers an opaque first-person draw with the normal depth state, so the rig's guides
    // can draw it again later in the frame.
    private void NoteRigGuideDraw(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, ReadOnlySpan<float> push, IRhiBindGroup environment)
    {
        // Only these draws are replayed into the rig's guides; any other draw leaves them at the
        // cleared value.
        if (!RawLighting || !_firstPerson || call.Blend != BlendMode.Opaque || _depthState != DepthState.ReadWrite)
        {
            return;
        }
        // The first draw noted in a new frame drops what is left over from a frame whose guides
        // were not recorded.
        if (_rigGuideFrame != _frameCounter)
        {
            _rigGuideDraws.Clear();
            _rigGuideFrame = _frameCounter;
        }
        _rigGuideDraws.Add(new RigGuideDraw(
            call,
            ranges.IsEmpty ? null : ranges.ToArray(),
            MemoryMarshal.AsBytes(push).ToArray(),
            environment));
    }

    // The first draw that blends closes the scene pass, copies the lit colour and opens the
    // forward pass again, so the copy holds everything opaque and nothing transparent.
    private void TakeColourBeforeTransparency(SceneTargetSet scene, bool transparent)
    {
        // Only the first transparent draw in a frame does this; after the copy,
        // ColourBeforeTransparencyTaken is true for the rest of the frame.
        if (!RawLighting || !transparent || ColourBeforeTransparencyTaken)
        {
            return;
        }
        // A texture copy cannot be recorded while a render pass is open, so both passes are closed
        // first and the forward pass is begun again after.
        CloseScenePass();
        ClosePass();
        CopyColourBeforeTransparency(scene);
        BeginForwardPass(scene);
    }

    private void CopyColourBeforeTransparency(SceneTargetSet scene)
    {
        // This can run before RecordGuides in the frame, so the target is made here if it is
        // missing or the size changed.
        EnsureGuides(scene.Width, scene.Height);
        IRhiCommandEncoder encoder = Encoder();
        RhiTextureRegion from = new(scene[SceneTargetId.Lit], 0, new RhiOrigin3D());
        RhiTextureRegion to = new(_colourBeforeTransparency!, 0, new RhiOrigin3D());
        RhiExtent3D extent = new(scene.Width, scene.Height, 1);
        encoder.CopyTextureToTexture(ref from, ref to, ref extent);
        // Set after EnsureGuides, so a reallocation in the same call cannot undo the mark.
        _colourBeforeTransparencyFrame = _frameCounter;
    }
}

// The rig's guides: every draw the rig had this frame is drawn again into the rig's base colour
// and normal, against the scene depth, with a pipeline per cull and alpha reference that borrows
// the forward pass's layout.
public sealed unsafe partial class GraphicsDevice
{
    // The pass is always begun, so the rig's guides are cleared even when there is no rig.
    private void RecordRigGuides(SceneTargetSet scene, IRhiCommandEncoder encoder)
    {
        EnsureGuides(scene.Width, scene.Height);
        // With no transparent draw this frame, nothing took the copy, so the lit colour is copied
        // now and holds the whole scene.
        if (!ColourBeforeTransparencyTaken)
        {
            CopyColourBeforeTransparency(scene);
        }
        // The forward pipelines are needed because the rig's pipelines borrow their layout.
        bool drawn = _rigGuideFrame == _frameCounter && _rigGuideDraws.Count > 0 && _forwardPipelines is not null;
        ReportOnChange("Ray reconstruction rig guides", drawn ? $"{_rigGuideDraws.Count} draw(s)" : "no rig in view");
        // The scene depth is loaded so the redrawn rig is tested against what the forward pass
        // already wrote.
        using (IRhiRenderPassEncoder pass = encoder.BeginRenderPass(new RhiRenderPassDescriptor(
            ColorAttachments:
            [
                new RhiColorAttachment(_rigBaseColour!.View, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent, null),
                new RhiColorAttachment(_rigNormal!.View, RhiLoadOp.Clear, RhiStoreOp.Store, RhiClearColor.Transparent, null),
            ],
            DepthStencilAttachment: new RhiDepthAttachment(
                scene.View(SceneTargetId.Depth),
                RhiLoadOp.Load, RhiStoreOp.Store, 0f, false),
            TimestampWrites: _profiler.Time(RenderStage.RayReconstruction, "rig-guides"), Label: "rig-guides")))
        {
            if (drawn)
            {
                pass.SetViewport(0f, 0f, scene.Width, scene.Height, 0.9f, 1f);
                pass.SetScissor(0, 0, scene.Width, scene.Height);
                foreach (RigGuideDraw guide in _rigGuideDraws)
                {
                    IRhiRenderPipeline pipeline = RigGuidePipeline(guide.Call.Cull, guide.Call.AlphaReference);
                    MeshDrawRange[]? ranges = guide.Ranges;
                    if (ranges is not null)
                    {
                        // The stored call, push bytes and environment are replayed as noted, so
                        // the rig lands where it did in the forward pass.
                        _meshes.DrawRanges(pass, pipeline, guide.Call, ranges, guide.Push, _frameCounter, guide.Environment);
                    }
                    else
                    {
                        _meshes.Draw(pass, pipeline, guide.Call, guide.Push, _frameCounter, guide.Environment);
                    }
                }
            }
        }
        // Emptied after replay so the next frame's draws start from nothing, whether or not they
        // were drawn.
        _rigGuideDraws.Clear();
    }

    // The pipelines use the forward pass's layout, because the constants are its push block
    // rather than one of their own.
    private IRhiRenderPipeline RigGuidePipeline(CullMode cull, byte alphaReference)
    {
        // Alpha reference is built into the shader constants below, so each cull and alpha
        // reference pair needs its own pipeline.
        if (_rigGuidePipelines.TryGetValue((cull, alphaReference), out IRhiRenderPipeline? existing))
        {
            return existing;
        }
        ShaderReflection reflection = ShaderCatalog.GetReflection(ShaderModuleId.RigGuidesSh);
        // One shader module serves every pipeline in the cache.
        if (_rigGuideModule is null)
        {
            RhiShaderModuleDescriptor module = new(ShaderModuleId.RigGuidesSh, default, "RigGuides");
            _rigGuideModule = _device.CreateShaderModule(ref module);
        }
        IReadOnlyDictionary<int, RhiConstant> constants = ShaderConstants.Declared(
            reflection,
            Mesh3DConstants.Describe(alphaReference, false, default, 0f, default, default, false, true));
        IRhiRenderPipeline pipeline = _device.CreateRenderPipeline(new RhiRenderPipelineDescriptor(
            _forwardPipelines!.Layout,
            new RhiShaderStage(_rigGuideModule, reflection.EntryPointFor(ShaderStage.Vertex).Name, constants),
            new RhiShaderStage(_rigGuideModule, reflection.EntryPointFor(ShaderStage.Fragment).Name, constants),
            Mesh3DPipelineCache.VertexLayouts(),
            ColorTargets: [
                new RhiColorTargetState(RhiTextureFormat.Rgba16Float, null, RhiColorWrite.All),
                new RhiColorTargetState(RhiTextureFormat.Rgba16Float, null, RhiColorWrite.All),
            ],
            DepthStencil: Mesh3DPipelineCache.DepthStateFor(DepthState.ReadWrite, SceneTargetSet.FormatOf(SceneTargetId.Depth)),
            Primitive: new RhiPrimitiveState(RhiPrimitiveTopology.TriangleList, Mesh3DPipelineCache.CullFor(cull)),
            Label: $"RigGuides-{cull}-{alphaReference}"));
        _rigGuidePipelines[(cull, alphaReference)] = pipeline;
        return pipeline;
    }
}
