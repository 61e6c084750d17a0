/*
 * Holds the device's texture and mesh tables, the draw state that 3D draws read, the per-frame
 * flashlight shadow and volumetric fog compute passes, and the tear-down of deferred resources.
 * Most draw-state setters store a value and set _forwardStateStale, so WriteForward rebuilds the
 * cached ForwardDrawState only on the next draw that needs it; the fog and sun setters also push
 * values straight into the pipeline sets. Meshes sit in _meshTable under ids from _nextMesh, and
 * Resolve keeps a one-entry cache in front of that table. Destroying a texture cascades to detail
 * pairings, sprites, materials, storage textures, the traced world and the realtime probe.
 * WithFlashlight and BindFlashlightShadow read the _flashlightShadowed flag that
 * RecordFlashlightShadow sets each frame, and FlushFrame submits mid-frame work and then reopens
 * whichever shadow layer or scene pass was open.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.Rendering.Mesh3D;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Meshes;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline;

/// <summary>Textures, meshes, draw state, the flashlight shadow, volumetric fog and the deferred tear-down.</summary>
public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice,
    IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice,
    IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// Each optional pass or resource is disposed and, for most of them, its field is set to null,
    /// so lazy-creation checks such as the one in MeterExposure build a fresh object afterwards;
    /// the shared surface layout, uniform, group and _scene are released last.
    /// </summary>
    private void DisposeDeferred()
    {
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
        _motionBlur?.Dispose();
        _motionBlur = null;
        DisposeSceneReflection();
        _autoExposure?.Dispose();
        _autoExposure = null;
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

    public SceneFog Fog => _fog;

    public Vector3f ModelAmbient => _modelAmbient;

    public TextureHandle CreateTexture(in TextureDescription description, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        // The label passed to _textures is always empty here.
        var texture = _textures.Create(in description, pixels, "");
        // ObserveTexture only sees the texture when its description does not hold data; otherwise
        // the texture is created and returned unobserved.
        if (!description.HoldsData)
        {
            ObserveTexture(texture, in description, pixels);
        }

        return texture;
    }

    public TextureHandle CreateCompressedTexture(in TextureDescription description, BlockFormat format,
        ReadOnlySpan<byte> chain, ReadOnlySpan<Bgra32> proxy, int proxyWidth, int proxyHeight)
    {
        ThrowIfDisposed();
        // The capability check comes before any allocation, so an unsupported device creates
        // nothing.
        if (!Capabilities.SupportsBlockCompression)
        {
            throw new NotSupportedException("This device cannot sample block-compressed textures.");
        }

        var texture = _textures.CreateCompressed(in description, format, chain, "");
        // A proxy is observed only if both sizes are positive and enough pixels are given. For
        // example, a 64×32 proxy needs at least 2048 pixels; any pixels beyond that are sliced off
        // before ObserveTexture sees them.
        if (!description.HoldsData && proxyWidth > 0 && proxyHeight > 0 && proxy.Length >= proxyWidth * proxyHeight)
        {
            var proxyDescription = new TextureDescription(proxyWidth, proxyHeight, 1, description.Filter, description.AddressMode);
            ObserveTexture(texture, in proxyDescription, proxy.Slice(0, proxyWidth * proxyHeight));
        }

        return texture;
    }

    public void UpdateTexture(TextureHandle texture, int mipLevel, ReadOnlySpan<Bgra32> pixels)
    {
        ThrowIfDisposed();
        _textures.Update(texture, mipLevel, pixels);
    }

    public void DestroyTexture(TextureHandle texture)
    {
        ThrowIfDisposed();
        // Cleanup runs only when _textures reports a real removal, so a stale handle or a second
        // destroy skips everything below.
        if (_textures.Destroy(texture))
        {
            // Drops this texture's own pairing as a diffuse, then, if it served as a detail
            // texture, removes every diffuse's link to it so DetailFor falls back to NeutralDetail
            // for them.
            UnpairDetail(texture.Id);
            if (_detailUsers.Remove(texture.Id, out var users))
            {
                foreach (var user in users)
                {
                    _textureDetail.Remove(user);
                }
            }

            _sprites.ForgetTexture(texture.Id);
            _materials.Forget(texture.Id);
            ForgetStorageTexture(texture);
            TracedWorld?.ForgetTexture(texture.Id);
            // The realtime probe is dropped if any of its four channel textures is the one being
            // destroyed.
            if (_realtimeProbe is { } probe
                && (probe.Red == texture || probe.Green == texture || probe.Blue == texture || probe.Distance == texture))
            {
                _realtimeProbe = null;
            }
        }
    }

    /// <summary>
    /// _textureDetail maps diffuse to detail, and _detailUsers maps detail back to its diffuses.
    /// Unpairing first means re-pairing a diffuse with a new detail also removes it from the old
    /// detail's user set, which keeps both maps in step.
    /// </summary>
    private void PairDetail(uint diffuse, uint detail)
    {
        UnpairDetail(diffuse);
        _textureDetail[diffuse] = detail;
        if (!_detailUsers.TryGetValue(detail, out var users))
        {
            users = new HashSet<uint>();
            _detailUsers[detail] = users;
        }

        users.Add(diffuse);
    }

    private void UnpairDetail(uint diffuse)
    {
        if (_textureDetail.Remove(diffuse, out var detail) && _detailUsers.TryGetValue(detail, out var users))
        {
            users.Remove(diffuse);
            // An empty user set is removed, so _detailUsers never keeps an entry for a detail
            // texture that no diffuse uses.
            if (users.Count == 0)
            {
                _detailUsers.Remove(detail);
            }
        }
    }

    public void Set2DProjection(int width, int height)
    {
        // The size is only stored here; Apply2DProjection reads it at each triangle or text draw.
        _projection2D = (width, height);
    }

    public void DrawTriangles2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle texture, BlendMode blend)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            Apply2DProjection();
            _sprites.DrawTriangles(Pass(), vertices, indices, texture, blend);
        }
    }

    public void DrawText2D(ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices, TextureHandle atlas, in SdfTextParams parameters, BlendMode blend)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            Apply2DProjection();
            _sprites.DrawText(Pass(), vertices, indices, atlas, in parameters, blend);
        }
    }

    public void DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings)
    {
        ThrowIfDisposed();
        if (Drawing2D)
        {
            // Unlike the triangle and text draws, this does not call Apply2DProjection first.
            _sprites.DrawLoadingBackdrop(Pass(), texture, in settings);
        }
    }

    /// <summary>Whether two-dimensional draws go anywhere: they are skipped while capturing.</summary>
    private bool Drawing2D => !Capturing;

    public MeshHandle CreateMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
    {
        // The label is built from _nextMesh before Keep increments it, so the number in the label
        // matches the returned handle's id.
        return Keep(RhiMesh.CreateStatic(_device, vertices, indices, $"mesh-{_nextMesh}"));
    }

    public MeshHandle CreateAnimatedMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices)
    {
        return Keep(RhiMesh.CreateAnimated(_device, vertices, indices, $"mesh-{_nextMesh}"));
    }

    public MeshHandle CreateMeshStorage(int vertexCapacity, int indexCapacity)
    {
        return Keep(RhiMesh.CreateStorage(_device, vertexCapacity, indexCapacity, $"mesh-{_nextMesh}"));
    }

    public void UpdateAnimatedMesh(MeshHandle mesh, ReadOnlySpan<Vertex3D> vertices)
    {
        ThrowIfDisposed();
        // The frame counter goes with the new vertices, so the mesh knows which frame wrote them.
        Resolve(mesh).UpdateVertices(vertices, _frameCounter);
    }

    public void UploadMeshRange(MeshHandle mesh, int vertexOffset, ReadOnlySpan<Vertex3D> vertices, int indexOffset, ReadOnlySpan<ushort> indices)
    {
        ThrowIfDisposed();
        Resolve(mesh).UploadRange(vertexOffset, vertices, indexOffset, indices);
    }

    public void DestroyMesh(MeshHandle mesh)
    {
        ThrowIfDisposed();
        // An unknown id does nothing. A known mesh leaves the table and goes to _retired instead
        // of being disposed right away.
        if (_meshTable.Remove(mesh.Id, out var removed))
        {
            // Clears Resolve's cache when it points at this mesh; otherwise the removed id would
            // still resolve through _lastMesh.
            if (_lastMeshId == mesh.Id)
            {
                _lastMesh = null;
            }

            TracedWorld?.Forget(mesh.Id);
            _retired.Retire(removed);
        }
    }

    public void SetProjection(in Matrix4f projection)
    {
        // The unjittered copy is kept whatever happens next. The jitter is applied only at this
        // call, so toggling first-person geometry or capture later does not re-jitter a projection
        // that was already set.
        _unjitteredProjection = projection;
        _projection = _firstPerson && RigJittered ? RigJitter() * projection : projection;
        _forwardStateStale = true;
    }

    /// <summary>
    /// All four must hold: the device is capturing, TAA accumulates, engine reconstruction is not
    /// the active plan, and scene targets exist.
    /// </summary>
    private bool RigJittered =>
        Capturing && _taa.Accumulates && _reconstructionPlan.Active != ReconstructionKind.Engine && _scene != null;

    /// <summary>A translation after the projection that carries the temporal jitter onto first-person geometry.</summary>
    private Matrix4f RigJitter()
    {
        var scene = _scene;
        if (scene == null)
        {
            return Matrix4f.Identity;
        }

        // Doubling turns a pixel offset into clip-space units, because clip space spans two units
        // across the target. For example, JitterX = 0.5 on a 1920-wide scene gives 0.5 × 2 / 1920
        // ≈ 0.00052. Math.Max keeps a zero size from dividing by zero.
        return Matrix4f.CreateTranslation(
            _taa.JitterX * 2f / Math.Max(1, scene.Width),
            _taa.JitterY * 2f / Math.Max(1, scene.Height), 0f);
    }

    public void SetDepthState(DepthState state)
    {
        _depthState = state;
    }

    public void SetCullMode(CullMode mode)
    {
        _cullMode = mode;
    }

    public void SetFog(in SceneFog fog)
    {
        _fog = fog;
        _forwardStateStale = true;
        // The base pipelines are always updated; the forward and terrain sets are updated only if
        // they exist.
        _pipelines.SetFog(fog.Colour, fog.DensityPerMetre);
        _forwardPipelines?.SetFog(fog.Colour, fog.DensityPerMetre);
        _terrainPipelines?.SetFog(fog.Colour, fog.DensityPerMetre);
    }

    public void SetFogTarget(FogTarget target)
    {
        _fogTarget = target;
        _forwardStateStale = true;
    }

    public void SetModelAmbient(Vector3f ambient)
    {
        _modelAmbient = ambient;
        _forwardStateStale = true;
    }

    public void SetObjectFogRange(float nearDepth, float farDepth)
    {
        _objectFogNear = nearDepth;
        _objectFogFar = farDepth;
        _forwardStateStale = true;
    }

    /// <summary>
    /// The sun goes straight into the pipeline sets and does not mark the forward state stale,
    /// since ForwardDrawState is not built from these two values.
    /// </summary>
    public void SetSceneSun(Vector3f ambient, Vector3f colour)
    {
        _sceneSunAmbient = ambient;
        _sceneSunColour = colour;
        _pipelines.SetSun(ambient, colour);
        _forwardPipelines?.SetSun(ambient, colour);
        _terrainPipelines?.SetSun(ambient, colour);
    }

    public void SetVertexSun(Vector3f towardsSun)
    {
        _vertexSun = towardsSun;
        _forwardStateStale = true;
    }

    public void SetDetailFade(float scale, float offset, float slope, bool fadeAlpha)
    {
        // The fourth value is 2 with alpha fading and 1 without; SetDetailFadeUnweighted below
        // uses 3.
        _detailFade = new DetailFade(scale, offset, slope, fadeAlpha ? 2f : 1f);
        _forwardStateStale = true;
    }

    public void SetDetailFadeUnweighted(float scale, float offset, float slope)
    {
        _detailFade = new DetailFade(scale, offset, slope, 3f);
        _forwardStateStale = true;
    }

    public void ClearDetailFade()
    {
        _detailFade = DetailFade.None;
        _forwardStateStale = true;
    }

    public void SetLightmapScale(float scale)
    {
        _lightmapScale = scale;
        _forwardStateStale = true;
    }

    public void SetAlphaReference(byte reference)
    {
        // Depth state, cull mode and the alpha reference do not mark the forward state stale,
        // because Call copies them into each MeshDrawCall rather than into the push block.
        _alphaReference = reference;
    }

    public void SetFirstPersonGeometry(bool firstPerson)
    {
        // The foreground layer switches only on a real change while capturing. The forward state
        // is always marked stale because it holds the first-person flag.
        if (_firstPerson != firstPerson && Capturing)
        {
            SetForegroundLayer(firstPerson);
        }

        _firstPerson = firstPerson;
        _forwardStateStale = true;
    }

    public void SetLighting(in SceneLighting lighting)
    {
        _lighting = lighting;
        _forwardStateStale = true;
    }

    private Mesh3D.MeshDrawCall Call(MeshHandle mesh, int indexOffset, int indexCount, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
    {
        // The draw call captures the current depth, cull and alpha reference state and the
        // diffuse's detail texture at the moment it is built; later setter calls do not change it.
        return new Mesh3D.MeshDrawCall(Resolve(mesh), indexOffset, indexCount, diffuse, lightmap, DetailFor(diffuse),
            blend, _depthState, _cullMode, _alphaReference, false);
    }

    private TextureHandle DetailFor(TextureHandle diffuse)
    {
        // A diffuse with no pairing gets the shared neutral detail texture, never an empty handle.
        if (!_textureDetail.TryGetValue(diffuse.Id, out var detail))
        {
            return _textures.NeutralDetail;
        }

        return new TextureHandle(detail);
    }

    private void WriteForward(Span<float> push, in Matrix4f modelView, BlendMode blend, bool hasLightmap, float exposure, bool linearScene = false)
    {
        // The cache is rebuilt when a setter marked it stale or when this draw's exposure or
        // linear-scene flag differs. For example, alternating draws at exposure 1 and 0.8 rebuild
        // on every draw.
        if (_forwardStateStale || _forwardState.Exposure != exposure || _forwardState.LinearScene != linearScene)
        {
            _forwardState = new ForwardDrawState(_projection, _lighting, _fog, _fogTarget, _detailFade, _modelAmbient,
                _vertexSun, _lightmapScale, _poseBlend, exposure, Vector3f.Zero, _firstPerson, linearScene,
                _objectFogNear, _objectFogFar);
            _forwardStateStale = false;
        }

        // Studio-rig draws get a copy of the cached state with lamp light at the eye, plus the
        // flashlight's rig fill when it is on; the cache itself keeps the zero lamp light that
        // other draws use.
        if (ForwardDrawMarker.IsStudioRig(ForwardDrawMarker.For(blend, _firstPerson, _lighting.Model)))
        {
            var rigState = _forwardState;
            rigState = rigState with { LampLight = LampFill.AtEye(LocalLights) + (_flashlight.IsOn ? _flashlight.RigFill : Vector3f.Zero) };
            ForwardPushBlock.Write(push, in rigState, in modelView, blend, hasLightmap);
            return;
        }

        ForwardPushBlock.Write(push, in _forwardState, in modelView, blend, hasLightmap);
    }

    private void Apply2DProjection()
    {
        var (width, height) = _projection2D;
        // A zero or negative stored size falls back to the current display mode's size for that
        // axis.
        _sprites.SetProjection(width > 0 ? width : CurrentMode.Width, height > 0 ? height : CurrentMode.Height);
    }

    private MeshHandle Keep(RhiMesh mesh)
    {
        ThrowIfDisposed();
        // Ids only grow from _nextMesh, so this code never hands out the same id twice.
        var id = _nextMesh++;
        _meshTable[id] = mesh;
        return new MeshHandle(id);
    }

    private RhiMesh Resolve(MeshHandle mesh)
    {
        var last = _lastMesh;
        // Consecutive draws of the same mesh skip the dictionary lookup; a cache miss refills the
        // cache.
        if (last != null && _lastMeshId == mesh.Id)
        {
            return last;
        }

        if (!_meshTable.TryGetValue(mesh.Id, out var found))
        {
            // An id not in the table, including a destroyed one, throws instead of returning null.
            throw new ArgumentException($"There is no mesh {mesh.Id}.", nameof(mesh));
        }

        _lastMeshId = mesh.Id;
        _lastMesh = found;
        return found;
    }

    private void DisposeMeshes()
    {
        foreach (var mesh in _meshTable.Values)
        {
            // These meshes are disposed at once and not retired, unlike in DestroyMesh.
            mesh.Dispose();
        }

        _meshTable.Clear();
        _lastMesh = null;
    }

    public void SetDrawClip(in ViewClip? clip)
    {
        // An unchanged clip, including null to null, returns early and leaves the viewport as it
        // is.
        if (_drawClip == clip)
        {
            return;
        }

        _drawClip = clip;
        var scenePass = _scenePass;
        // An open scene pass takes precedence; the plain pass is re-viewported only when no scene
        // pass is open.
        if (scenePass != null)
        {
            ApplySceneViewport(scenePass);
            return;
        }

        var pass = _pass;
        if (pass != null)
        {
            ApplyViewport(pass);
        }
    }

    private void SetClippedScissor(IRhiRenderPassEncoder pass, int x, int y, int width, int height)
    {
        // With a clip set, ToScissor replaces the requested rectangle before it reaches the pass.
        if (_drawClip is { } clip)
        {
            (x, y, width, height) = clip.ToScissor(x, y, width, height);
        }

        pass.SetScissor(x, y, width, height);
    }

    private float MeterExposure(SceneTargetSet scene, in PostProcessSettings post)
    {
        var meteredView = _debugView is DebugView.None or DebugView.Lighting or DebugView.LampLight;
        // Returns 1, the neutral exposure, when auto exposure is off, a non-metered debug view is
        // shown, or the device cannot run the pass.
        if (!post.AutoExposure || !meteredView || !Deferred.AutoExposure.RunsOn(_device))
        {
            return 1f;
        }

        if (_autoExposure == null)
        {
            _autoExposure = new Deferred.AutoExposure(_device, FramesInFlight, _logger);
        }

        // Adapt is called before this frame's metering is recorded, so the returned value cannot
        // come from this frame's image.
        var exposure = _autoExposure.Adapt(FrameSlot, post.ExposureDeltaSeconds);
        var reconstructed = RayReconstructionRanThisFrame;
        // If ray reconstruction ran, metering reads the reconstructed target at post size;
        // otherwise it reads the composite at scene size.
        var (width, height) = reconstructed ? PostSize(scene) : (scene.Width, scene.Height);
        _autoExposure.Record(Encoder(), FrameSlot,
            scene.View(reconstructed ? SceneTargetId.Reconstructed : SceneTargetId.Composite),
            scene.View(SceneTargetId.Lit), width, height, _profiler.Time(RenderStage.Exposure, "exposure"));
        return exposure;
    }

    public void SetFlashlight(in FlashlightLight light)
    {
        ThrowIfDisposed();
        _flashlight = light;
    }

    private bool WillTraceFlashlight()
    {
        // Tracing needs both ray-tracing settings on and a traced world that is ready and has a
        // world scene.
        if (RayTracingCVars.HardwareRayTracing.Value && RayTracingCVars.TracedLampShadows.Value)
        {
            var world = TracedWorld;
            return world != null && world.IsWorldReady && world.WorldScene != null;
        }

        return false;
    }

    private void RecordFlashlightShadow(SceneTargetSet scene)
    {
        // The flag is reset first, so any early return leaves the lighting pass unshadowed for
        // this frame.
        _flashlightShadowed = false;
        if (!_flashlight.IsOn || !_flashlight.Shadows
            || _debugView is not (DebugView.None or DebugView.FlashlightShadow or DebugView.FlashlightLight))
        {
            return;
        }

        if (_flashlightShadow == null)
        {
            _flashlightShadow = new TracedFlashlightShadow(_device, FramesInFlight, _retired);
        }

        // Ensure is called every frame with the scene size; the shadow object is created only
        // once, on first use.
        _flashlightShadow.Ensure(scene.Width, scene.Height);
        var traced = WillTraceFlashlight() && TracedWorld?.WorldScene != null;
        var descriptor = new RhiComputePassDescriptor(_profiler.Time(RenderStage.Shadows, "flashlight.shadow"), "flashlightshadow");
        using (var pass = Encoder().BeginComputePass(ref descriptor))
        {
            // The frame index is the counter's low 24 bits under raw lighting and the counter
            // modulo 65536 otherwise. For example, frame 70000 gives 70000 in the first case and
            // 4464 in the second.
            var frame = new FlashlightShadowFrame(
                traced ? TracedWorld.WorldScene : null,
                traced ? TracedWorld.CutoutMasks : null,
                traced ? TracedWorld.HitRecordHandle : 0,
                _cameraPosition, _viewToWorld, _unprojection, _flashlight,
                (long)(RawLighting ? _frameCounter & 0xFFFFFFul : _frameCounter % 65536ul),
                RawLighting);
            _flashlightShadowed = _flashlightShadow.Record(pass, FrameSlot, scene.View(SceneTargetId.Depth),
                scene.View(SceneTargetId.Normal), in frame);
        }
    }

    private DeferredLightingState WithFlashlight(in DeferredLightingState state)
    {
        var lit = state;
        lit = lit with { Flashlight = _flashlight };
        lit = lit with { FlashlightShadowed = _flashlightShadowed };
        // This index always wraps at 65536, whether or not raw lighting is on.
        lit = lit with { FrameIndex = (long)(_frameCounter % 65536ul) };
        return lit;
    }

    private void BindFlashlightShadow()
    {
        // When this frame recorded no shadow, null is bound instead of the mask.
        _shading?.BindFlashlightShadow(_flashlightShadowed ? _flashlightShadow?.Mask : null);
    }

    private void DisposeFlashlightShadow()
    {
        _flashlightShadow?.Dispose();
        _flashlightShadow = null;
    }

    private void FlushFrame(Action<IRhiCommandEncoder> record = null)
    {
        // Flushing is only valid while a frame is being recorded.
        if (!_inFrame)
        {
            throw new InvalidOperationException("There is no frame being recorded to flush.");
        }

        // The open shadow layer and scene pass are noted before the passes are closed, because
        // closing them clears that state.
        var shadowLayer = _shadowPass != null ? _shadowLayer : null;
        ScenePass? reopen = _scenePass == null ? null : CurrentPass;
        CloseShadowPass();
        CloseScenePass();
        ClosePass();
        // The optional callback records on the encoder after every pass is closed and before it is
        // sealed.
        record?.Invoke(Encoder());
        SealEncoder("frame.flush");
        _device.Submit(CollectionsMarshal.AsSpan(_sealed));
        // The sealed list is cleared after submission, so the same encoders are never submitted
        // twice.
        _sealed.Clear();
        _device.Flush();
        ArmRecordedWorkMarkers();
        // An open shadow layer is reopened with its saved size, label and rotation, and no scene
        // pass is reopened after it.
        if (shadowLayer != null)
        {
            OpenShadowLayer(shadowLayer, _shadowLayerSize, _shadowLayerLabel, _shadowRotation, true);
            return;
        }

        if (reopen is { } pass && _scene is { } scene)
        {
            // The geometry and glass-layer passes are reopened with true, and the forward pass
            // without it. Any other pass kind is not reopened.
            switch (pass)
            {
                case ScenePass.Geometry:
                    BeginGeometryPass(scene, true);
                    break;
                case ScenePass.Forward:
                    BeginForwardPass(scene);
                    break;
                case ScenePass.GlassLayer:
                    BeginGlassLayerPass(scene, true);
                    break;
            }
        }
    }

    public void SetVolumetricFog(in VolumetricFogSettings fog, Vector3f cameraPosition, ReadOnlySpan<LocalFogVolume> volumes)
    {
        ThrowIfDisposed();
        _fogSettings = fog;
        // Only up to eight volumes are kept; any beyond that are ignored.
        _fogVolumeCount = Math.Min(volumes.Length, 8);
        for (var i = 0; i < _fogVolumeCount; i++)
        {
            var volume = volumes[i];
            // Centres become relative to the camera position given here, not _cameraPosition. For
            // example, a centre at (100, 50, 10) with the camera at (90, 50, 0) is stored as (10,
            // 0, 10).
            volume = volume with { Centre = new Vector3f(
                volume.Centre.X - cameraPosition.X,
                volume.Centre.Y - cameraPosition.Y,
                volume.Centre.Z - cameraPosition.Z) };
            _fogVolumes[i] = volume;
        }

        // Slots past the new count are zeroed, so volumes from an earlier call do not linger.
        Array.Clear(_fogVolumes, _fogVolumeCount, _fogVolumes.Length - _fogVolumeCount);
    }

    private void RecordFog(SceneTargetSet scene)
    {
        // Reset first, so _fogRan stays false when fog is off, a debug view is shown, or there is
        // no sky.
        _fogRan = false;
        var sky = _sky;
        if (!_fogSettings.Enabled || _debugView != DebugView.None || sky == null)
        {
            return;
        }

        if (_volumetricFog == null)
        {
            _volumetricFog = new Deferred.VolumetricFog(_device, FramesInFlight, _retired);
        }

        _volumetricFog.Ensure(scene.Width, scene.Height, _fogSettings.Steps);
        var temporal = TemporalState(scene);
        var traced = WillTraceSun() && TracedWorld is { IsWorldReady: true, WorldScene: not null };
        // The lamp field is used only if it has levels and its clipmap texture still exists in
        // _textures.
        LampOcclusionField? lampField = _lampField is { Levels: > 0 } candidate && _textures.Find(candidate.Clipmaps) != null
            ? candidate
            : null;
        var frame = new VolumetricFogFrame(
            _fogSettings,
            _fogVolumes.AsMemory(0, _fogVolumeCount),
            _localLights,
            _localLightCount,
            _lighting.SunDirection,
            _lighting.SunColour * _lighting.Scale,
            _lighting.AmbientColour,
            _lighting.Model != default,
            _fogSettings.BaseHeight - _cameraPosition.Z,
            _flashlight,
            traced,
            traced ? TracedWorld.HitRecordHandle : 0,
            lampField,
            _frameCounter % 1000000ul / 60f,
            FogCVars.FogBackScatter.Value,
            FogCVars.FogBackScatterWeight.Value,
            FogCVars.FogNoise.Value);
        // Cascade shadows are passed only when cascades exist and shadows were drawn; otherwise
        // the array is null and the count is 0.
        var shadowed = _cascadeCount > 0 && _shadowsDrawn;
        var descriptor = new RhiComputePassDescriptor(_profiler.Time(RenderStage.FogIntegrate, "fog"), "fog");
        using (var pass = Encoder().BeginComputePass(ref descriptor))
        {
            var camera = new VolumetricFogCamera(temporal.ViewToWorld, temporal.PreviousViewToWorld, temporal.CameraDelta,
                temporal.Unprojection, temporal.PreviousUnprojection, _cameraPosition);
            var shadowArray = shadowed ? _shadowArray : null;
            var irradiance = sky.IrradianceTable;
            var cascadeMatrices = CascadeMatrices;
            var cascadeSplits = CascadeSplits;
            var cascadeCount = shadowed ? _cascadeCount : 0;
            // The shelter map and its transform are used only when a shelter transform is present.
            var shelterMap = _shelterTransform.IsPresent ? ViewOf(_shelterMap) : null;
            var shelter = _shelterTransform.IsPresent ? _shelterTransform : ShelterMapTransform.None;
            var clipmaps = lampField is { } occlusion ? _textures.Resolve(occlusion.Clipmaps).View : null;
            var tracedScene = traced ? TracedWorld.TraceableScene : null;
            var cutoutMasks = traced ? TracedWorld.CutoutMasks : null;
            // Lamp maps and their weights are used only on the untraced path; with tracing on, the
            // traced scene and cutout masks are passed instead.
            var lampMaps = !traced && lampField.HasValue ? _lampMapArray : null;
            var lampWeights = !traced && lampField is { } lamps && _lampMapArray != null ? WriteLampField(in lamps) : null;
            _volumetricFog.Record(pass, FrameSlot, in frame, in camera, shadowArray, irradiance, cascadeMatrices,
                cascadeSplits, cascadeCount, shelterMap, in shelter, clipmaps, tracedScene, cutoutMasks, lampMaps,
                lampWeights);
        }

        // Set only after the compute pass has been recorded and its scope has ended.
        _fogRan = true;
    }
}
