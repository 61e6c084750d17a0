using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Passes;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline;

// The mesh draws the game issues, each routed to where the frame stands: a card capture, a shadow
// map, the deferred scene's open pass, or the presented target.
public sealed partial class GraphicsDevice
{
    private IRhiTexture? _rainBackdrop;

    public void DrawMesh(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView,
        TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
    {
        ThrowIfDisposed();
        // A non-positive index count draws nothing.
        if (indexCount <= 0)
        {
            return;
        }

        MeshDrawCall call = Call(mesh, indexOffset, indexCount, diffuse, lightmap, blend);
        Route(mesh, in call, [new MeshDrawRange(indexOffset, indexCount)], ReadOnlySpan<MeshDrawRange>.Empty,
            in modelView, diffuse, lightmap, blend);
    }

    public void DrawMeshRanges(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView,
        TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
    {
        ThrowIfDisposed();
        // An empty list draws nothing; the whole mesh is drawn through DrawMesh.
        if (ranges.IsEmpty)
        {
            return;
        }

        MeshDrawCall call = Call(mesh, 0, 0, diffuse, lightmap, blend);
        Route(mesh, in call, ranges, ranges, in modelView, diffuse, lightmap, blend);
    }

    /// <summary>
    /// Sends one draw where the frame stands. <paramref name="covered"/> names the index ranges
    /// the draw covers; <paramref name="ranges"/> is empty when the call's own range is drawn.
    /// </summary>
    private void Route(MeshHandle mesh, in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> covered,
        ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap,
        BlendMode blend)
    {
        if (CapturingCards)
        {
            // Cards are drawn range by range, each as its own call.
            Matrix4f clip = _projection * modelView;
            foreach (MeshDrawRange range in covered)
            {
                DrawCard(call with { IndexOffset = range.IndexOffset, IndexCount = range.IndexCount }, in clip);
            }
            return;
        }

        if (DrawingShadow)
        {
            DrawShadow(in call, ranges, in modelView, blend);
            return;
        }

        if (!Capturing)
        {
            DrawDirect(in call, ranges, in modelView, blend, lightmap.IsValid);
            return;
        }

        switch (CurrentPass)
        {
            case ScenePass.Geometry:
                // The G-buffer draw is what the frame's motion and the traced world are taken from.
                RhiMesh resource = Resolve(mesh);
                foreach (MeshDrawRange range in covered)
                {
                    NoteObjectMotion(mesh, resource, range.IndexOffset, range.IndexCount, in modelView, blend);
                    ObserveForTracing(mesh, in modelView, diffuse, range.IndexOffset, range.IndexCount, in _material,
                        _firstPerson);
                }
                if (ranges.IsEmpty)
                {
                    DrawGeometry(in call, in modelView, blend);
                }
                else
                {
                    DrawGeometryRanges(mesh, ranges, in modelView, diffuse, lightmap, blend);
                }
                return;

            case ScenePass.GlassLayer:
                DrawIntoGlassLayer(in call, ranges, in modelView);
                return;

            case ScenePass.Forward:
                DrawForward(in call, ranges, in modelView, blend, lightmap.IsValid);
                return;
        }
        // Between scene passes there is nothing open to draw into.
    }

    /// <summary>Draws straight into the presented target, with no scene targets and no exposure.</summary>
    private void DrawDirect(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView,
        BlendMode blend, bool hasLightmap)
    {
        Span<float> block = stackalloc float[32];
        WriteForward(block, in modelView, blend, hasLightmap, 1f, false);
        (bool traced, IRhiBindGroup environment) = EnvironmentFor();
        IRhiRenderPipeline pipeline = _pipelines.ForState(_depthState, _cullMode, blend, _alphaReference, traced);
        IRhiRenderPassEncoder pass = Pass();
        if (ranges.IsEmpty)
        {
            _meshes.Draw(pass, pipeline, in call, MemoryMarshal.AsBytes(block), _frameCounter, environment);
            return;
        }

        _meshes.DrawRanges(pass, pipeline, in call, ranges, MemoryMarshal.AsBytes(block), _frameCounter, environment);
    }

    /// <summary>
    /// Draws a glowing outline around the ranges: a depth mask of the mesh, then
    /// <see cref="GlowShells"/> widening shells around it, each fainter than the last. An outline
    /// seen through walls is pinned to the far depth so nothing in front hides it.
    /// </summary>
    public void DrawOutline(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView,
        Bgra32 colour, float radius, bool throughWalls)
    {
        ThrowIfDisposed();
        if (ranges.IsEmpty || radius <= 0f || DrawingShadow || CapturingCards)
        {
            return;
        }

        RhiMesh resource = Resolve(mesh);
        IRhiRenderPassEncoder pass;
        RhiTextureFormat colourFormat, depthFormat;
        float scale;
        int width, height;
        if (Capturing)
        {
            // Offscreen the outline joins the forward pass, in scene units.
            if (CurrentPass != ScenePass.Forward || _scene is not { } scene || _scenePass is not { } open)
            {
                return;
            }
            pass = open;
            colourFormat = SceneTargetSet.FormatOf(SceneTargetId.Lit);
            depthFormat = SceneTargetSet.FormatOf(SceneTargetId.Depth);
            scale = 1f / MathF.Max(_sceneExposure, 0.001f);
            (width, height) = (scene.Width, scene.Height);
        }
        else
        {
            pass = Pass();
            colourFormat = PresentFormat;
            depthFormat = DepthFormat;
            scale = 1f;
            (width, height) = (CurrentMode.Width, CurrentMode.Height);
        }

        _outlines ??= new OutlinePipelineCache(_device);
        // 28 floats: the clip matrix, the colour, the shell's radius in pixels and its strength,
        // the depth an outline through walls is pinned at, the pose blend, the target size and
        // the colour scale.
        Span<float> push = stackalloc float[OutlinePipelineCache.PushDataBytes / sizeof(float)];
        push.Clear();
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        push[16] = colour.R / 255f;
        push[17] = colour.G / 255f;
        push[18] = colour.B / 255f;
        push[19] = colour.A / 255f;
        push[23] = _poseBlend;
        push[24] = Math.Max(1, width);
        push[25] = Math.Max(1, height);
        push[26] = scale;
        pass.SetVertexBuffer(0, resource.VertexBuffer);
        pass.SetVertexBuffer(1, resource.PreviousVertexBuffer);
        pass.SetIndexBuffer(resource.IndexBuffer, RhiIndexFormat.Uint16);

        // The mask lays the mesh's own depth (or the pinned one) so no shell covers the mesh.
        push[20] = 0f;
        push[21] = 1f;
        push[22] = throughWalls ? OutlineMaskDepth : 0f;
        pass.SetPipeline(_outlines.For(colourFormat, depthFormat, OutlinePass.Mask));
        pass.SetPushData(MemoryMarshal.AsBytes(push));
        DrawOutlineRanges(pass, ranges);

        // Shells from the widest in: each covers the ring the narrower ones leave.
        pass.SetPipeline(_outlines.For(colourFormat, depthFormat,
            throughWalls ? OutlinePass.ShellCullBack : OutlinePass.ShellCullFront));
        push[22] = throughWalls ? OutlineGlowDepth : 0f;
        for (int shell = GlowShells; shell >= 1; shell--)
        {
            float reach = shell / (float)GlowShells;
            push[20] = radius * reach;
            push[21] = MathF.Pow(1f - reach + 1f / GlowShells, GlowFalloff);
            pass.SetPushData(MemoryMarshal.AsBytes(push));
            DrawOutlineRanges(pass, ranges);
        }
    }

    /// <summary>
    /// Marches one blast volume in the forward pass: the mesh is the box bounding it, and the
    /// volume reads the colour behind it as its backdrop. Up to
    /// <see cref="BlastVolumePipelineCache.BlastSlots"/> volumes share a frame's block; more are
    /// left out of the frame.
    /// </summary>
    public void DrawBlastVolume(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView,
        in BlastVolumeLook look)
    {
        ThrowIfDisposed();
        if (indexCount <= 0 || DrawingShadow || CapturingCards)
        {
            return;
        }
        // Volumes are drawn only offscreen, over the lit scene.
        if (!Capturing || CurrentPass != ScenePass.Forward || _scene is not { } scene)
        {
            return;
        }

        TakeColourBeforeTransparency(scene, true);
        if (_scenePass is not { } pass)
        {
            return;
        }

        // The slots restart each frame; volumes past the last slot wait for the next frame.
        if (_blastSlotFrame != _frameCounter)
        {
            _blastSlotFrame = _frameCounter;
            _blastSlot = 0;
        }
        if (_blastSlot >= BlastVolumePipelineCache.BlastSlots)
        {
            return;
        }

        EnsureBlastVolume();
        int slot = _blastSlot++;
        Span<float> block = stackalloc float[BlastVolumePipelineCache.ParameterFloats];
        WriteBlastParameters(block, scene, slot, in look);
        ShaderBindings bindings = _blastBindings!;
        bindings.Bind("p", _blastParameters!.Write<float>(FrameSlot, block));
        if (bindings.Declares("uBackdrop") && _colourBeforeTransparency is { } backdrop)
        {
            bindings.Bind("uBackdrop", backdrop.View, _blastSampler!);
        }
        bindings.BindRemainingTextures(StandInFor);
        bindings.BindRemainingSamplers(_blastSampler!);

        // 20 floats: the clip matrix, the slot, the march steps and the inverse exposure.
        Span<float> push = stackalloc float[BlastVolumePipelineCache.PushDataFloats];
        push.Clear();
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        push[16] = slot;
        push[17] = Math.Max(look.Steps, 1);
        push[18] = 1f / MathF.Max(_sceneExposure, 0.001f);
        MeshDrawCall call = Call(mesh, indexOffset, indexCount, TextureHandle.None, TextureHandle.None,
            BlendMode.AlphaBlend);
        _meshes.Draw(pass, _blastPipelines!.Pipeline, in call, MemoryMarshal.AsBytes(push), _frameCounter,
            bindings.GroupFor(1));
    }

    /// <summary>
    /// Draws a rain surface in the forward pass: it refracts the scene behind it, copied once a
    /// frame before the first rain draw.
    /// </summary>
    private void DrawRain(in MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges, in Matrix4f modelView)
    {
        if (_rainPipelines is not { } pipelines || _rainBindings is not { } bindings || _scene is not { } scene)
        {
            return;
        }

        if (_rainBackdropFrame != _frameCounter)
        {
            // The copy needs the pass closed; the forward pass then carries on over the same
            // targets.
            CloseScenePass();
            ClosePass();
            CopyRainBackdrop(scene);
            BeginForwardPass(scene);
            _rainBackdropFrame = _frameCounter;
        }

        if (_scenePass is not { } pass)
        {
            return;
        }

        // 12 floats: the fog colour and density, the sun's colour and the inverse exposure, the
        // ambient and the clock.
        Vector3f fog = _fog.ColourFor(BlendMode.AlphaBlend);
        Vector3f sun = _lighting.SunColour * _lighting.Scale;
        Vector3f ambient = _lighting.AmbientColour * _lighting.Scale;
        Span<float> parameters =
        [
            fog.X, fog.Y, fog.Z, _fog.DensityPerMetre,
            sun.X, sun.Y, sun.Z, 1f / MathF.Max(_sceneExposure, 0.001f),
            ambient.X, ambient.Y, ambient.Z, _wetness.Seconds,
        ];
        if (bindings.Declares("p"))
        {
            bindings.Bind("p", _rainParameters!.Write<float>(FrameSlot, parameters));
        }
        if (bindings.Declares("uBackdrop"))
        {
            bindings.Bind("uBackdrop", _rainBackdrop!.View, _rainSampler!);
        }
        bindings.BindRemainingSamplers(_rainSampler!);
        _rainGroup = bindings.GroupFor(1);

        // 16 floats: the clip matrix.
        Span<float> push = stackalloc float[RainPipelineCache.PushDataBytes / sizeof(float)];
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        IRhiRenderPipeline pipeline = pipelines.ForCull(_cullMode);
        if (ranges.IsEmpty)
        {
            _meshes.Draw(pass, pipeline, in call, MemoryMarshal.AsBytes(push), _frameCounter, _rainGroup);
            return;
        }

        _meshes.DrawRanges(pass, pipeline, in call, ranges, MemoryMarshal.AsBytes(push), _frameCounter, _rainGroup);
    }

    /// <summary>Copies the lit scene into the rain's backdrop, sized to the scene.</summary>
    private void CopyRainBackdrop(SceneTargetSet scene)
    {
        IRhiTexture lit = scene[SceneTargetId.Lit];
        if (_rainBackdrop is null || _rainBackdrop.Width != lit.Width || _rainBackdrop.Height != lit.Height)
        {
            if (_rainBackdrop is not null)
            {
                _retired.Retire(_rainBackdrop);
            }
            _rainBackdrop = _device.CreateTexture(new RhiTextureDescriptor(lit.Width, lit.Height, lit.Format,
                RhiTextureUsage.Sampled | RhiTextureUsage.CopyDestination, Label: "rain.backdrop"));
        }

        Encoder().CopyTextureToTexture(new RhiTextureRegion(lit), new RhiTextureRegion(_rainBackdrop),
            new RhiExtent3D(lit.Width, lit.Height, 1));
    }
}
