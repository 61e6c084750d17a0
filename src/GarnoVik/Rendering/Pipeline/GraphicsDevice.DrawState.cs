using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Deferred;
using GarnoVik.Rendering.Mesh3D;
using GarnoVik.Rendering.Pipeline.CompositeResources;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.FrameGeneration;
using GarnoVik.Rendering.Pipeline.GlobalIllumination;
using GarnoVik.Rendering.Pipeline.GpuUpload;
using GarnoVik.Rendering.Pipeline.Lighting;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Meshes;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.PostProcessing;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.Reconstruction;
using GarnoVik.Rendering.Pipeline.Rendering;
using GarnoVik.Rendering.Pipeline.Scene;
using GarnoVik.Rendering.Pipeline.Shading;
using GarnoVik.Rendering.Pipeline.Shadows;
using GarnoVik.Rendering.Pipeline.Sky;
using GarnoVik.Rendering.Pipeline.Stats;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Pipeline.Timing;
using GarnoVik.Rendering.Pipeline.Water;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Temporal;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice,
    IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice,
    ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    private void DisposeDeferred()
    {
        // Before the lighting stack goes down: the upscaler's output is what the compositor reads.
        DisposeTemporal();
        DisposeReconstruction();
        DisposeLayers();
        DisposeSilhouette();
        DisposeShadows();
        DisposeGlazing();
        DisposeRain();
        DisposeLitWater();
        DisposeGlazingReflection();
        DisposeFog();
        _motionBlur?.Dispose(); _motionBlur = null;
        DisposeSceneReflection();
        _autoExposure?.Dispose(); _autoExposure = null;
        DisposeSunShadow();
        DisposeLampShadow();
        DisposeFlashlightShadow();
        DisposeGrade();
        _scenePass?.Dispose();
        _scenePass = null;
        _sceneResolve?.Dispose();
        _sceneResolve = null;
        _sky?.Dispose();
        _sky = null;
        _bloom?.Dispose();
        _sunShafts?.Dispose();
        DisposeModPasses();
        _bloom = null;
        _shading?.Dispose();
        _shading = null;
        _geometryPipelines?.Dispose();
        _geometryPipelines = null;
        _forwardPipelines?.Dispose();
        _forwardPipelines = null;
        _surfaceGroup?.Dispose();
        _surfaceGroup = null;
        _surfaceUniform?.Dispose();
        _surfaceUniform = null;
        _surfaceLayout?.Dispose();
        _surfaceLayout = null;
        _scene?.Dispose();
        _scene = null;
    }

    // IMeshDevice.

    /// <summary>The current virtual fog – the target's own model while it has one.</summary>
    public SceneFog Fog => _fog;

    /// <summary>The current material ambient.</summary>
    public Vector3f ModelAmbient => _modelAmbient;

    /// <summary>Creates an uncompressed texture, and keeps our copy of a resource-backed one.</summary>
    public TextureHandle CreateTexture(in TextureDescription description, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        var texture = _textures.Create(description, pixels);
        if (!description.HoldsData)
        {
            // Measured here rather than in the manager, which has nothing to send the cost to, and so that the manager stays a thing which moves bytes and not one a run log depends on. Only the textures which came from a resource – which is all of them, in a run of the target – and from the shaders' own whole-data-shaped constructors: the RHI's own internal textures hand their [Color] to the manager too, and were not measured when this was put here.
            ObserveTexture(texture, description, pixels);
        }

        return texture;
    }

    /// <summary>
    /// Creates a block-compressed texture (RHI_DESIGN.md §13). Its chain is uploaded verbatim – the
    /// very blocks the game shipped – and its full size is what binding allocates.
    /// The proxy, when given, is what the material registry measures.
    /// </summary>
    public TextureHandle CreateCompressedTexture(in TextureDescription description, BlockFormat format,
        ReadOnlySpan<byte> chain, ReadOnlySpan<Bgra32> proxy, int proxyWidth, int proxyHeight)
    {
        ThrowIfDisposed();
        // Checked before anything is created, so an unsupported device throws without allocating a
        // texture.
        if (!Capabilities.SupportsBlockCompression)
        {
            throw new NotSupportedException("This device cannot sample block-compressed textures.");
        }

        // The source is loaded whole, for now: the proxy is the whole picture at its smallest mip, already in pixels, so the registry and the placement work see what an uncompressed texture would show them.
        var handle = _textures.CreateCompressed(description, format, chain);
        // The proxy is only observed when both sizes are positive and the span holds at least
        // width × height pixels; a 64×32 proxy uses the first 2048 pixels and ignores any extra.
        if (!description.HoldsData && proxyWidth > 0 && proxyHeight > 0 && proxy.Length >= proxyWidth * proxyHeight)
        {
            ObserveTexture(handle,
                new TextureDescription(proxyWidth, proxyHeight, 1, description.Filter, description.AddressMode),
                proxy[..(proxyWidth * proxyHeight)]);
        }

        return handle;
    }

    /// <summary>Replaces one level of a texture's pixels in place.</summary>
    public void UpdateTexture(TextureHandle texture, int mipLevel, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        _textures.Update(texture, mipLevel, pixels);
    }

    /// <summary>Releases a texture we created.</summary>
    public void DestroyTexture(TextureHandle texture)
    {
        ThrowIfDisposed();
        // A texture this manager did not hold returns early, so the forgetting below runs at most
        // once per live handle.
        if (!_textures.Destroy(texture))
        {
            return;
        }

        // Every place which remembered the texture is told it is gone, because the slot, and possibly the name it had, will be somebody else's now.
        UnpairDetail(texture.Id);
        if (_detailUsers.Remove(texture.Id, out var users))
        {
            foreach (var diffuse in users)
            {
                _textureDetail.Remove(diffuse);
            }
        }

        _sprites.ForgetTexture(texture.Id);
        _materials.Forget(texture.Id);
        // Its table row is cleared in the same step as its got, so a texture whose row is still read again later is one which is not here to be read.
        ForgetStorageTexture(texture);
        // A filter which still held this name would hand the next texture booked into the slot this one's detail, and so post a fade on a surface it was never bound against.
        TracedWorld?.ForgetTexture(texture.Id);
        // Before anything else: the moment a cast says the trace is current, the pass is about to read this texture, and a view of a texture that has gone is a crash in a place with no stack to read.
        if (_realtimeProbe is { } probe && (probe.Red == texture || probe.Green == texture
            || probe.Blue == texture || probe.Distance == texture))
        {
            _realtimeProbe = null;
        }
    }

    /// <summary>
    /// Goes through the texture's own detail binding, as the game's filter does: the same diffuse name bound to a different detail picture is two bindings, and only the side with one of them is unpaired.
    /// </summary>
    private void PairDetail(uint diffuse, uint detail)
    {
        // Unpairing first keeps the two maps consistent when a diffuse is rebound: it leaves its
        // old detail's user set before joining the new one.
        UnpairDetail(diffuse);
        _textureDetail[diffuse] = detail;
        if (!_detailUsers.TryGetValue(detail, out var users))
        {
            users = [];
            _detailUsers[detail] = users;
        }

        users.Add(diffuse);
    }

    private void UnpairDetail(uint diffuse)
    {
        if (_textureDetail.Remove(diffuse, out var detail) && _detailUsers.TryGetValue(detail, out var users))
        {
            users.Remove(diffuse);
            // An empty user set is removed so _detailUsers only holds details that some diffuse
            // still points at.
            if (users.Count == 0)
            {
                _detailUsers.Remove(detail);
            }
        }
    }

    // IDraw2DDevice.

    /// <summary>Sets the 2D frame's drawable size for the next frame.</summary>
    public void Set2DProjection(int width, int height) => _projection2D = (width, height);

    /// <summary>Draws triangles with an opaque, 4-bit-cutout or alpha-blended texture.</summary>
    public void DrawTriangles2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices,
        TextureHandle texture, BlendMode blend)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            Apply2DProjection();
            _sprites.DrawTriangles(Pass(), vertices, indices, texture, blend);
        }
    }

    /// <summary>Draws straight-alpha outlined text from a signed-distance atlas.</summary>
    public void DrawText2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle atlas,
        in SdfTextParams parameters, BlendMode blend)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            Apply2DProjection();
            _sprites.DrawText(Pass(), vertices, indices, atlas, parameters, blend);
        }
    }

    /// <inheritdoc />
    public void DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            _sprites.DrawLoadingBackdrop(Pass(), texture, settings);
        }
    }

    // Capturing draws world anyway, and the sprite pipeline is the 2D atlas, so the one is binding the other
    // — which still passed, because every piece of chrome had been switched off first.
    private bool Drawing2D => !Capturing;

    /// <summary>
    /// Keeps the mesh until it is destroyed. <b>Released at that moment, not at shutdown</b>
    /// – a run of the target builds a world's ground at each page-load, and one that waited for
    /// the device to go would hold all of them for the whole run. It used to hold an O(n) list
    /// and have the shutdown loop walk it; together those made the destruction O(n²).
    /// </summary>
    public MeshHandle CreateMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
        => Keep(RhiMesh.CreateStatic(_device, vertices, indices, $"mesh-{_nextMesh}"));

    /// <inheritdoc />
    public MeshHandle CreateAnimatedMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
        => Keep(RhiMesh.CreateAnimated(_device, vertices, indices, $"mesh-{_nextMesh}"));

    /// <inheritdoc />
    public MeshHandle CreateMeshStorage(int vertexCapacity, int indexCapacity)
        => Keep(RhiMesh.CreateStorage(_device, vertexCapacity, indexCapacity, $"mesh-{_nextMesh}"));

    /// <inheritdoc />
    public void UpdateAnimatedMesh(MeshHandle mesh, ReadOnlySpan<Vertex3D> vertices)
    {
        ThrowIfDisposed();
        Resolve(mesh).UpdateVertices(vertices, _frameCounter);
    }

    /// <inheritdoc />
    public void UploadMeshRange(MeshHandle mesh, int vertexOffset, ReadOnlySpan<Vertex3D> vertices, int indexOffset,
        ReadOnlySpan<ushort> indices)
    {
        ThrowIfDisposed();
        Resolve(mesh).UploadRange(vertexOffset, vertices, indexOffset, indices);
    }

    /// <summary>Releases a mesh's geometry buffers once the GPU is past their last use.</summary>
    public void DestroyMesh(MeshHandle mesh)
    {
        ThrowIfDisposed();
        if (!_meshTable.Remove(mesh.Id, out var released))
        {
            return;
        }

        // The one-entry lookup cache must be dropped with the mesh, or Resolve would keep
        // returning the released mesh for an id that no longer exists.
        if (_lastMeshId == mesh.Id)
        {
            _lastMesh = null;
        }

        // A filter still pointing at this mesh id would read a slot this device is about to hand to somebody else, and a ray passing through the mesh would still find it in the hit records.
        TracedWorld?.Forget(mesh.Id);
        // Queued rather than released: the frame in flight may still be reading both buffers.
        _retired.Retire(released);
    }
    // IMeshOps, the rest, for the mesh pass.
    /// <inheritdoc />
    public void SetProjection(in Matrix4f projection)
    {
        _unjitteredProjection = projection;
        // The jitter is premultiplied only when the first-person flag is already set, so
        // SetFirstPersonGeometry(true) must come before this call; the unjittered copy is kept
        // either way for passes that must not see the jitter.
        _projection = _firstPerson && RigJittered ? RigJitter() * projection : projection;
    }

    /// <summary>Whether the weapon's own projection is sub-pixel jittered this frame.</summary>
    private bool RigJittered => Capturing && _taa.Accumulates
        && _reconstructionPlan.Active != ReconstructionKind.None && _scene is not null;

    // ── History-consistent first person ──────────────────
    //
    // The weapon is not SSAA-rendered: it is written straight into the scene target, inside the same TAA sample as the world, so its dithered-alpha edges cannot shimmer. Its projection carries the same sub-pixel jitter a temporal upscaler would give the scene, and every pass that writes weapon colour also writes motion vectors – so those two passes need no change at all.
    //
    // Depth, and everything that reads it (shadows, volumetric fog, local lights), is never jittered by the weapon: the jitter is per axis and the weapon's viewport is rarely an axis, so writing it would smear shadow into its boundary on every frame and the boundary is the weapon's own silhouette. Refusing the jittered weapon depth *test* means that depth write never lands either – which the old rig could not do per pixel, and relied on 16 of them instead.
    //
    // Nothing this reads is wrong when it is missing: resolution scaling, a rig in a capture pass, and the per-fragment fallback in the lighting composite all mean plus-zero.
    private Matrix4f RigJitter()
    {
        // A translation is parent-independent, so this one value stands in for the composite's premultiplication of the whole projection chain – the sprite cutout in particular reads no motion vector at all, so the weapon must be complete here or not at all.
        var scene = _scene;
        if (scene is null)
        {
            return Matrix4f.Identity;
        }

        // A pixel spans 2/width in clip space, so a jitter of 0.5 pixel on a 1920-wide target is a
        // translation of 0.5 × 2 / 1920 ≈ 0.00052; Math.Max keeps a zero-sized target from
        // dividing by zero.
        return Matrix4f.CreateTranslation(
            _taa.JitterX * 2.0f / Math.Max(1, scene.Width),
            _taa.JitterY * 2.0f / Math.Max(1, scene.Height), 0.0f);
    }
    /// <inheritdoc />
    public void SetDepthState(DepthState state) => _depthState = state;

    /// <inheritdoc />
    public void SetCullMode(CullMode mode) => _cullMode = mode;

    /// <summary>Stores the current fog for the mesh pass. <see cref="SceneFog.None"/> means fog off.</summary>
    public void SetFog(in SceneFog fog)
    {
        _fog = fog;
        _pipelines.SetFog(fog.Colour, fog.DensityPerMetre);
        _forwardPipelines?.SetFog(fog.Colour, fog.DensityPerMetre);
    }

    /// <summary>Which fog fraction the object pass writes. Set once per object pass by its caller.</summary>
    public void SetFogTarget(FogTarget target) => _fogTarget = target;

    /// <summary>The material ambient the object pass multiplies its diffuse lighting by.</summary>
    public void SetModelAmbient(Vector3f ambient) => _modelAmbient = ambient;

    /// <inheritdoc />
    public void SetObjectFogRange(float nearDepth, float farDepth)
    {
        var near = nearDepth;
        var far = farDepth;
        _objectFogNear = near;
        _objectFogFar = far;
    }

    /// <inheritdoc />
    public void SetSceneSun(Vector3f ambient, Vector3f colour)
    {
        _sceneSunAmbient = ambient;
        _sceneSunColour = colour;
        _pipelines.SetSun(ambient, colour);
        _forwardPipelines?.SetSun(ambient, colour);
    }

    /// <summary>The weapon rig's own sun, for the sky-sun specular highlight.</summary>
    public void SetVertexSun(Vector3f towardsSun) => _vertexSun = towardsSun;

    /// <summary>
    /// Turns the detail layer's detail map on for the objects pass, from the game's own numbers.
    /// </summary>
    public void SetDetailFade(float scale, float offset, float slope, bool fadeAlpha)
        => _detailFade = new DetailFade(scale, offset, slope, fadeAlpha ? 2.0f : 1.0f);

    /// <summary>
    /// As <see cref="SetDetailFade"/>, but unweighted – what the detail layer has when the object's base pass has already written its colour; the weight is its own image, not the surface's animated alpha.
    /// </summary>
    public void SetDetailFadeUnweighted(float scale, float offset, float slope)
        => _detailFade = new DetailFade(scale, offset, slope, 3.0f);

    /// <inheritdoc />
    public void ClearDetailFade() => _detailFade = DetailFade.None;

    /// <summary>Sets the lightmap intensity the detail-lightmap layer multiplies in.</summary>
    public void SetLightmapScale(float scale) => _lightmapScale = scale;

    /// <inheritdoc />
    public void SetAlphaReference(byte reference) => _alphaReference = reference;

    /// <summary>
    /// Marks a layer as the first-person weapon rig, so moves of geometry into or out of the
    /// foreground layer are recorded into the frame's capture block for the network client.
    ///
    /// Both transitions happen during the layer recordings (before the foreground layer is drawn, which is when
    /// <c>graphics.SetFirstPersonGeometry(true)</c> is called), so the capture record lands in the right stream
    /// position: before the foreground's own blocks, after the world's.
    ///
    /// Call <c>SetFirstPersonGeometry(false)</c> after drawing the foreground layer.
    /// </summary>
    public void SetFirstPersonGeometry(bool firstPerson)
    {
        // The layer switch is recorded only on a real change while capturing, so repeated calls
        // with the same value write nothing.
        if (_firstPerson != firstPerson && Capturing)
        {
            // World state changed without the world itself being redrawn: this frame's capture
            // must speak the layered dialect or the client reconstructs against the wrong stream.
            SetForegroundLayer(firstPerson);
        }

        _firstPerson = firstPerson;
    }

    /// <inheritdoc />
    public void SetLighting(in SceneLighting lighting) => _lighting = lighting;

    private MeshDrawCall Call(MeshHandle mesh, int indexOffset, int indexCount, TextureHandle diffuse,
        TextureHandle lightmap, BlendMode blend) =>
        new(Resolve(mesh), indexOffset, indexCount, diffuse, lightmap, DetailFor(diffuse), blend, _depthState,
            _cullMode, _alphaReference);

    /// <summary>
    /// The detail picture a diffuse texture's layer is bound to, the neutral one when it has none.
    /// A texture's own detail layer is disabled by the game – carrier suits, whose noise would land on
    /// specular highlights and wobble as the object spins – rather than having its detail extracted
    /// against a neutral one, which leaves the noise in; and the enabled ones are the IGi2 object
    /// layers' Bluntness, Asphalt1 and the Wall/Earth family.
    /// </summary>
    private TextureHandle DetailFor(TextureHandle diffuse) =>
        _textureDetail.TryGetValue(diffuse.Id, out var detail) ? new TextureHandle(detail) : _textures.NeutralDetail;

    /// <param name="linearScene">
    /// True on the scene target, false on the foreground layer: the sun is only declared to the forward shader
    /// on the scene target, where it is added to the sky the shader carries. On the layer the weapon's
    /// highlight comes from exposure × glint instead, which is proven at the very start of the object pass and
    /// is the one exercise the "the sun is not declared unless the sky is in the scene" design never needed.
    /// </param>
    private void WriteForward(Span<float> push, in Matrix4f modelView, BlendMode blend, bool hasLightmap,
        float exposure, bool linearScene = false)
    {
        var state = new ForwardDrawState(
            _projection, _lighting, _fog, _fogTarget, _detailFade, _modelAmbient, _vertexSun, _lightmapScale,
            _poseBlend, exposure,
            ForwardDrawMarker.IsStudioRig(ForwardDrawMarker.For(blend, _firstPerson, _lighting.Model))
                ?
                // The studio viewer has no lamps, so its rig is lit by a flat fill of that constant's value. The field is empty when there are none, which leaves a lamp-lit object's draw bit-for-bit unchanged.
                LampFill.AtEye(LocalLights) + (_flashlight.IsOn ? _flashlight.RigFill : Vector3f.Zero)
                : Vector3f.Zero,
            _firstPerson, linearScene, _objectFogNear, _objectFogFar);

        ForwardPushBlock.Write(push, ref state, modelView, blend, hasLightmap);
    }
    // IDraw2DOps, the rest.
    private void Apply2DProjection()
    {
        var (width, height) = _projection2D;
        // A size of zero or less on either axis falls back to the current display mode, so a 2D
        // frame that never called Set2DProjection still gets a valid projection.
        _sprites.SetProjection(width > 0 ? width : CurrentMode.Width, height > 0 ? height : CurrentMode.Height);
    }
    // Mesh bookkeeping, shared with the mesh pass above.
    private MeshHandle Keep(RhiMesh mesh)
    {
        ThrowIfDisposed();
        // Ids only grow and are never reused, so a handle kept after DestroyMesh fails in Resolve
        // instead of reaching a newer mesh.
        var id = _nextMesh++;
        _meshTable[id] = mesh;
        return new MeshHandle(id);
    }

    private RhiMesh Resolve(MeshHandle mesh)
    {
        // A hit here skips the dictionary; it relies on DestroyMesh and DisposeMeshes clearing
        // _lastMesh whenever the cached mesh leaves the table.
        if (_lastMesh is not null && _lastMeshId == mesh.Id)
        {
            return _lastMesh;
        }

        if (!_meshTable.TryGetValue(mesh.Id, out var resolved))
        {
            // An unknown or destroyed handle throws rather than drawing nothing, so a stale handle
            // shows up at the call that used it.
            throw new ArgumentException($"There is no mesh {mesh.Id}.", nameof(mesh));
        }

        _lastMeshId = mesh.Id;
        _lastMesh = resolved;
        return resolved;
    }

    private void DisposeMeshes()
    {
        foreach (var mesh in _meshTable.Values)
        {
            // Unlike DestroyMesh, this disposes immediately instead of retiring, so it assumes no
            // frame is still in flight.
            mesh.Dispose();
        }

        _meshTable.Clear();
        _lastMesh = null;
    }

    /// <inheritdoc />
    public void SetDrawClip(in ViewClip? clip)
    {
        // An unchanged clip returns early, so repeated calls cost no scissor re-apply.
        if (_drawClip == clip)
        {
            return;
        }

        _drawClip = clip;

        // A scissor is dynamic state, so it can change mid-pass: re-apply to whichever pass - scene or a
        // post effect write target, or either at once when one pass covers both - is open, so the very
        // next draw is scissored.
        if (_scenePass is not null)
        {
            ApplySceneViewport(_scenePass);
        }
        else if (_pass is not null)
        {
            ApplyViewport(_pass);
        }
    }
    // IMeshDrawDevice: the 3-D pass and its scissor contract.
    /// <summary>
    /// Sets a scissor for a pass, intersected with the pending draw clip (see
    /// <see cref="IMeshDrawOps.SetDrawClip"/>) so a draw and a clear alike stay inside it. Without a clip set,
    /// scissors exactly as requested. Always called with x and y non-negative.
    /// </summary>
    private void SetClippedScissor(IRhiRenderPassEncoder pass, int x, int y, int width, int height)
    {
        if (_drawClip is { } clip)
        {
            (x, y, width, height) = clip.ToScissor(x, y, width, height);
        }

        pass.SetScissor(x, y, width, height);
    }

    /// <summary>
    /// The exposure factor this frame's passes multiply the scene by: the adapted value while auto exposure runs,
    /// and 1 when it is off or a debug view shows something other than the scene. The frame's luminance is
    /// recorded for the next adaptation; nothing here waits on the GPU.
    /// </summary>
    private float MeterExposure(SceneTargetSet scene, in PostProcessSettings post)
    {
        // Metering runs only for views that show the scene or its history; any other debug view,
        // or auto exposure off, gives a factor of exactly 1.
        var unmetered = !post.AutoExposure
            || _debugView is not (DebugView.None or DebugView.Radiance or DebugView.HistoryAge);
        if (unmetered || !AutoExposure.RunsOn(_device))
        {
            return 1.0f;
        }

        // Created on first metered frame, then reused for the device's life.
        _autoExposure ??= new AutoExposure(_device, 2, _logger);
        var adapted = _autoExposure.Adapt(FrameSlot, post.ExposureDeltaSeconds);
        // After ray reconstruction the metered image is the reconstructed one, at the post-processing size.
        var reconstructed = RayReconstructionRanThisFrame;
        // The size must match the view being read: post-processing size for the reconstructed
        // image, scene size for the lit one.
        var (width, height) = reconstructed ? PostSize(scene) : (scene.Width, scene.Height);
        _autoExposure.Record(Encoder(), FrameSlot,
            scene.View(reconstructed ? SceneTargetId.Reconstructed : SceneTargetId.Lit),
            scene.View(SceneTargetId.Lit),
            width,
            height,
            _profiler.Time(RenderStage.Exposure, "exposure"));
        return adapted;
    }
    // Flashlight shadow – one visibility mask per frame when the light is on and casting shadows; the
    // shading, fog and the lamp shadow share the one.
    /// <inheritdoc />
    public void SetFlashlight(in FlashlightLight light)
    {
        ThrowIfDisposed();
        _flashlight = light;
    }

    /// <summary>
    /// Whether a mask will be traced this frame. Decided here, once, because the shading and the four
    /// shadow users must agree or the composite query reads rows nobody wrote.
    /// </summary>
    private bool WillTraceFlashlight()
    {
        if (!RayTracingCVars.HardwareRayTracing.Value || !RayTracingCVars.TracedLampShadows.Value)
        {
            return false;
        }

        var world = TracedWorld;
        return world is not null && world.IsWorldReady && world.WorldScene is not null;
    }

    private void RecordFlashlightShadow(SceneTargetSet scene)
    {
        // Reset every frame so a skipped trace never leaves last frame's mask marked as valid.
        _flashlightShadowed = false;
        if (!_flashlight.IsOn || !_flashlight.Shadows
            || _debugView is not (DebugView.None or DebugView.Shadow or DebugView.History))
        {
            return;
        }

        _flashlightShadow ??= new TracedFlashlightShadow(_device, 2, _retired);
        _flashlightShadow.Ensure(scene.Width, scene.Height);

        var trace = WillTraceFlashlight();
        var world = TracedWorld;
        var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.FlashShadow, "flashlight.shadow"), "flashlightshadow"));
        // The pass is disposed in finally so a throwing record still closes the compute pass on
        // the encoder.
        try
        {
            // The frame index wraps at 0xFFFFFF under raw lighting and at 65536 otherwise;
            // WithFlashlight uses the same modulo 65536, so the two agree whenever raw lighting is
            // off.
            _flashlightShadowed = _flashlightShadow.Record(pass, FrameSlot,
                scene.View(SceneTargetId.Depth), scene.View(SceneTargetId.Normal),
                new FlashlightShadowFrame(trace ? world!.WorldScene : null, trace ? world!.CutoutMasks : null,
                    trace ? world!.HitRecordHandle : 0, _cameraPosition, _viewToWorld, _unprojection,
                    _flashlight, RawLighting ? (long)(_frameCounter & 0xFFFFFF) : (long)(_frameCounter % 65536UL), RawLighting));
        }
        finally
        {
            pass.Dispose();
        }
    }

    /// <summary>The state with the flashlight attached and the pass's answer said, if anything has it.</summary>
    private DeferredLightingState WithFlashlight(in DeferredLightingState state)
    {
        var flashed = state;
        flashed.Flashlight = _flashlight;
        flashed.FlashlightShadowed = _flashlightShadowed;
        // Reconstructs the post-rig solve's blend phase: A solves at the frame index and B at the next – both read the same last-frame mask, so this is the only place that makes them one table of points.
        flashed.FrameIndex = (long)(_frameCounter % 65536UL);
        return flashed;
    }

    /// <summary>Tells the shading which mask the flashlight falls on, so the table it supersedes stops firing.</summary>
    private void BindFlashlightShadow()
    {
        // With no mask traced this frame, null is bound so the shading stops reading the previous
        // mask.
        _shading?.BindFlashlightShadow(_flashlightShadowed ? _flashlightShadow?.Mask : null);
    }

    private void DisposeFlashlightShadow()
    {
        _flashlightShadow?.Dispose();
        _flashlightShadow = null;
    }

    // ── Frame-generation pacing ────────────────────────────────────────

    /// <summary>Why frame generation cannot run here; empty when it can - "runs on" is the engine's own report.</summary>
    public string FrameGenerationUnavailable
    {
        get
        {
            var streamline = _device.Streamline;
            if (streamline is null)
            {
                return NvidiaUnavailable;
            }

            // An empty string means supported; any other value is the reason reported by the
            // feature query.
            var support = streamline.Support(RhiStreamlineFeature.FrameGeneration);
            return support.Supported ? string.Empty : support.Reason;
        }
    }

    /// <summary>
    /// Ends the frame being recorded, submits it and goes on: what the post passes – the glazing and the
    /// silhouette, so far – need, because they must see what is <b>on the image</b>: the glazing rules which
    /// surfaces read, gates the particles off the cab's roof, and measures the fog is the scene's own; and the
    /// silhouette colours what the frame shows, not the scene – tinting the scene buffer would double a
    /// render which is then not.
    /// </summary>
    /// <param name="record">Recorded into the fresh encoder after the submit, for the passes the caller then draws – the UI, which the silhouette must not edge and the glazing must not see through.</param>
    private void FlushFrame(Action<IRhiCommandEncoder>? record = null)
    {
        // Flushing outside a frame throws, because the passes it closes and reopens only exist
        // while recording.
        if (!_inFrame)
        {
            throw new InvalidOperationException("There is no frame being recorded to flush.");
        }

        // Ended and submitted, and the encoder replaced: the wet surface reads this frame's probes, IN ORDER – so after the scene's last readback, which queued on the same queue before this submit – and its captures land in the fresh encoder, covering that readback's lag.
        var layer = _shadowPass is not null ? _shadowLayer : null;
        var scenePass = _scenePass is not null ? CurrentPass : (ScenePass?)null;
        CloseShadowPass();
        CloseScenePass();
        ClosePass();
        // Before the seal: the records ride this frame's submit and must post after every barrier the frame queued.
        record?.Invoke(Encoder());
        SealEncoder("frame.flush");
        _device.Submit(CollectionsMarshal.AsSpan(_sealed));
        // The sealed list is cleared after the submit so the same command buffers are never
        // submitted twice.
        _sealed.Clear();
        _device.Flush();
        // For the frame just handed to the queue: its own preceding readback is this order's answer, and the frame recorded next must read this one's numbers, not those.
        ArmRecordedWorkMarkers();
        // What landed before the submit was around the sun; what is drawn after it is around the camera, with its own allocation.
        if (layer is not null)
        {
            // The caster-casting layer is left where it sits: its transform is set at its own open, which
            // is this resumption.
            OpenShadowLayer(layer, _shadowLayerSize, _shadowLayerLabel, _shadowRotation, true);
        }
        else if (scenePass is { } resumed && _scene is { } scene)
        {
            // Resume the scene pass the flush closed, in the layout this frame now holds for it: the open pass re-reads the colour attachments, so leaving them in the last-frame layout traps on Metal.
            switch (resumed)
            {
                case ScenePass.Geometry: BeginGeometryPass(scene, true); break;
                case ScenePass.Refraction: BeginGlassLayerPass(scene, true); break;
                // The forward pass is resumed without the flag the other two take.
                case ScenePass.Forward: BeginForwardPass(scene); break;
            }
        }
    }
    // IFogOps.
    /// <inheritdoc />
    public void SetVolumetricFog(in VolumetricFogSettings fog, Vector3f cameraPosition,
        ReadOnlySpan<LocalFogVolume> volumes)
    {
        ThrowIfDisposed();
        _fogSettings = fog;
        // At most 8 volumes are kept; extra ones are silently dropped, and an empty span leaves
        // the count at zero.
        _fogVolumeCount = Math.Min(volumes.Length, 8);
        for (var i = 0; i < _fogVolumeCount; i++)
        {
            var volume = volumes[i];
            _fogVolumes[i] = volume with
            {
                // Shader-world, so the fog pass compares it with the positions it marches.
                Centre = new Vector3f(volume.Centre.X - cameraPosition.X, volume.Centre.Y - cameraPosition.Y,
                    volume.Centre.Z - cameraPosition.Z),
            };
        }

        // Slots past the count are cleared so a frame with fewer volumes leaves no stale entry in
        // the array.
        Array.Clear(_fogVolumes, _fogVolumeCount, _fogVolumes.Length - _fogVolumeCount);
    }

    private void RecordFog(SceneTargetSet scene)
    {
        // Reset first so WithFog and BindFog see no fog whenever this returns early.
        _fogRan = false;
        if (!_fogSettings.Enabled || _debugView is not DebugView.None || _sky is not { } sky)
        {
            return;
        }

        _volumetricFog ??= new VolumetricFog(_device, 2, _retired);
        _volumetricFog.Ensure(scene.Width, scene.Height, _fogSettings.Steps);
        var temporal = TemporalState(scene);
        var world = TracedWorld;
        var sun = WillTraceSun() && world is not null && world.IsWorldReady && world.WorldScene is not null;
        // A lamp field whose clipmaps have been destroyed is not used.
        var clipmaps = _lampField is { Levels: > 0 } f && _textures.Find(f.Clipmaps) is not null ? f : (LampOcclusionField?)null;
        var lampClipmaps = clipmaps is { } field ? _textures.Resolve(field.Clipmaps).View : null;
        var frame = new VolumetricFogFrame(_fogSettings, _fogVolumes.AsMemory(0, _fogVolumeCount),
            _localLights, _localLightCount, _lighting.SunDirection, _lighting.SunColour * _lighting.Scale, _lighting.AmbientColour,
            _lighting.Model != LightingModel.Unshaded, _fogSettings.BaseHeight - _cameraPosition.Z, _flashlight, sun, sun ? TracedWorld.HitRecordHandle : 0L,
            clipmaps,
            (float)(_frameCounter % 1_000_000UL) / 60.0f,
            FogCVars.FogBackScatter.Value, FogCVars.FogBackScatterWeight.Value, FogCVars.FogNoise.Value);
        // Cascades are passed only when shadows were actually drawn this frame; otherwise the
        // array is null and the count 0.
        var useCascades = _cascadeCount > 0 && _shadowsDrawn;
        var pass = Encoder().BeginComputePass(new RhiComputePassDescriptor(
            _profiler.Time(RenderStage.Fog, "fog"), "fog"));
        try
        {
            _volumetricFog.Record(pass, FrameSlot, in frame,
                new VolumetricFogCamera(temporal.ViewToWorld, temporal.PreviousViewToWorld, temporal.CameraDelta, temporal.Unprojection, temporal.PreviousUnprojection, _cameraPosition),
                useCascades ? _shadowArray : null, sky.IrradianceTable,
                CascadeMatrices, CascadeSplits, useCascades ? _cascadeCount : 0,
                _shelterTransform.IsPresent ? ViewOf(_shelterMap) : null,
                _shelterTransform.IsPresent ? _shelterTransform : ShelterMapTransform.None,
                lampClipmaps,
                sun ? TracedWorld.TraceableScene : null,
                sun ? TracedWorld.CutoutMasks : null,
                !sun && clipmaps != null ? _lampMapArray : null,
                !sun && clipmaps is { } lamps && _lampMapArray is not null ? WriteLampField(lamps) : null);
        }
        finally
        {
            pass.Dispose();
        }

        // Recorded only when the encoder opened: a pass that did not are not there to integrate.
        _fogRan = true;
    }
    // Attach the fog's slice distribution to a lighting state.
    private DeferredLightingState WithFog(in DeferredLightingState state)
    {
        var with = state;
        // The fog's slices are attached only when the pass recorded this frame, otherwise the
        // state carries no fog.
        with.Fog = _fogRan && _volumetricFog is { } fog ? fog.Slices : FogSliceDistribution.None;
        return with;
    }

    /// <summary>One point sample of the integrated fog field, for non-deferred objects.</summary>
    private void BindFog() => _shading?.BindFog(_fogRan ? _volumetricFog?.Integrated : null);

    private void DisposeFog()
    {
        _volumetricFog?.Dispose();
        _volumetricFog = null;
    }
}
