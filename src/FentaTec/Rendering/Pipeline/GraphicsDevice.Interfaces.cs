/*
 * Draws water meshes with a cube-map reflection, either into the offscreen lit scene target scaled
 * by the inverse exposure or straight into the presented image, and packs both cases into one
 * 32-float push-constant block. It keeps the wetness settings and the shelter map, and folds them
 * into the deferred lighting state only when a map resolves to a view. Most of the remaining
 * members are explicit interface implementations that forward to the class's same-named methods.
 * It also defines a compute kernel that holds its globals as raw bytes and uploads them into
 * per-frame-slot buffer pools that grow and are rewound, a work marker that stays incomplete until
 * a submitted marker is attached, and the storage record for a baked probe field.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Deferred;
using FentaTec.Rendering.Pipeline.Diagnostics;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Targets;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Bgra32 = FentaTec.Core.Graphics.Bgra32;
using BlockFormat = FentaTec.Core.Graphics.BlockFormat;
using ViewClip = FentaTec.Core.Graphics.ViewClip;
using Matrix3f = FentaTec.Core.Numerics.Matrix3f;
using Matrix4f = FentaTec.Core.Numerics.Matrix4f;
using Vector3d = FentaTec.Core.Numerics.Vector3d;
using Vector3f = FentaTec.Core.Numerics.Vector3f;
using Viewport = FentaTec.Core.Graphics.Viewport;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice,
    IDraw2DDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice,
    ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice,
    IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice,
    IFrameGenerationDevice, IShadowDevice, IPostPassDevice, ITerrainArenaDevice, IDisposable,
    ISdfTextDevice
{
    /// <summary>
    /// Releases both tracer resources and clears the fields, so a second call finds nulls and does
    /// nothing.
    /// </summary>
    private void DisposeTracers()
    {
        _tracerForward?.Dispose();
        _tracerForward = null;
        _tracerDirect?.Dispose();
        _tracerDirect = null;
    }

    /// <summary>
    /// Returns without drawing, and without error, in each of these cases: no indices, a shadow or
    /// card-capture pass is running, or the cube handle is invalid or not found in _cubes.
    /// Otherwise it picks the offscreen lit path while capturing and the direct path otherwise.
    /// </summary>
    public void DrawWater(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle cube, in WaterShading shading)
    {
        ThrowIfDisposed();
        // The cube lookup also yields the group that is passed with the draw, so a handle that was
        // never registered as a cube is skipped here rather than drawn.
        if (indexCount <= 0 || DrawingShadow || CapturingCards
            || !cube.IsValid || !_cubes.TryGetValue(cube.Id, out var group)) return;
        // Both texture handles are left empty and the call uses alpha blending; the cube map
        // reaches the shader only through group.Group.
        var call = Call(mesh, indexOffset, indexCount, TextureHandle.None,
            TextureHandle.None, BlendMode.AlphaBlend);

        // 32 floats make 128 bytes, which is exactly the slots 0 to 31 that WriteWater fills.
        Span<float> pushConstants = stackalloc float[32];
        if (Capturing)
        {
            // Offscreen — into the lit scene target, scaled by the exposure.
            if (CurrentPass != ScenePass.Forward || _scene is not { } target) return;
            // _scenePass is read only after this call, and the draw is dropped if it is null at
            // that point.
            TakeColourBeforeTransparency(target, transparent: true);
            if (_scenePass is not { } pass) return;

            // Built on first use for the lit and depth target formats with linearScene set, then
            // reused by every later lit water draw until DisposeLitWater clears it.
            _litWaterPipelines ??= new WaterPipelineCache(_device, _materialLayout,
                _cubeLayout, SceneTargetSet.FormatOf(SceneTargetId.Lit),
                SceneTargetSet.FormatOf(SceneTargetId.Depth), linearScene: true,
                _retired);
            // The colour scale is the reciprocal of the exposure, with the exposure clamped to at
            // least 0.001: exposure 2 gives 0.5, and an exposure of 0 or below gives 1000.
            WriteWater(pushConstants, in modelView, in shading,
                1f / MathF.Max(_sceneExposure, 0.001f));
            // The float span is reinterpreted as 128 bytes in place, and For selects the pipeline
            // from the shading values.
            _meshes.Draw(pass, _litWaterPipelines.For(in shading), call,
                MemoryMarshal.AsBytes(pushConstants), _frameCounter, group.Group);
        }
        else
        {
            // The direct path targets the present and depth formats with linearScene off, and it
            // has its own cache, separate from the lit one.
            _waterPipelines ??= new WaterPipelineCache(_device, _materialLayout,
                _cubeLayout, PresentFormat, DepthFormat, linearScene: false, _retired);
            // A scale of 1 leaves the colour unscaled, since this path applies no exposure.
            WriteWater(pushConstants, in modelView, in shading, 1f);
            _meshes.Draw(Pass(), _waterPipelines.For(in shading), call,
                MemoryMarshal.AsBytes(pushConstants), _frameCounter, group.Group);
        }
    }

    // Shared between the direct and the lit water shader; only the colour
    // scale differs between the passes.
    private void WriteWater(Span<float> push, in Matrix4f modelView, in WaterShading shading, float scale)
    {
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        // Layout of the first half: floats 0 to 15 hold projection times model-view in
        // column-major order, 16 to 18 the eye, 19 the minimum facing, 20 to 22 the diffuse colour
        // and 23 the colour scale.
        push[16] = shading.Eye.X;
        push[17] = shading.Eye.Y;
        push[18] = shading.Eye.Z;
        push[19] = shading.MinimumFacing;
        push[20] = shading.Diffuse.X;
        push[21] = shading.Diffuse.Y;
        push[22] = shading.Diffuse.Z;
        push[23] = scale;

        // Layout of the second half: floats 24 to 26 hold the specular colour, 27 the fog density
        // per metre, 28 to 30 the fog colour, and 31 which side of the surface the eye is on.
        push[24] = shading.Specular.X;
        push[25] = shading.Specular.Y;
        push[26] = shading.Specular.Z;
        push[27] = _fog.DensityPerMetre;
        push[28] = _fog.Colour.X;
        push[29] = _fog.Colour.Y;
        push[30] = _fog.Colour.Z;
        // The side is encoded as a sign, +1 above the water and -1 below, rather than as a bool.
        push[31] = shading.IsAboveWater ? 1f : -1f;
    }

    /// <summary>
    /// Disposes only the direct cache; the lit cache has its own method, so either can be released
    /// without the other.
    /// </summary>
    private void DisposeWater()
    {
        _waterPipelines?.Dispose();
        _waterPipelines = null;
    }

    /// <summary>
    /// Clearing the field lets the next lit draw build the cache again through the ??= in
    /// DrawWater.
    /// </summary>
    private void DisposeLitWater()
    {
        _litWaterPipelines?.Dispose();
        _litWaterPipelines = null;
    }

    // ---- environment -----------------------------------------------------

    public void SetWetness(in WetnessSettings wetness)
    {
        // Throws once the device has been disposed, before any state is changed.
        ThrowIfDisposed();
        // Only stored here; WithWetness copies it into the lighting state when that state is
        // prepared.
        _wetness = wetness;
    }

    /// <summary>
    /// A shelter map counts only when the transform is present and the stored map still resolves to
    /// a view; either missing means no map.
    /// </summary>
    private bool HasShelterMap()
        => _shelterTransform.IsPresent && ViewOf(_shelterMap) is not null;

    /// <summary>
    /// Returns a modified copy of the input. When there is no map, Shelter is reset to
    /// ShelterMapTransform.None, so a transform set earlier does not reach lighting without its
    /// texture.
    /// </summary>
    private DeferredLightingState WithWetness(in DeferredLightingState state)
    {
        // The check is made once and reused, so the flag and the transform always agree.
        bool hasMap = HasShelterMap();
        return state with
        {
            Wetness = _wetness,
            HasShelterMap = hasMap,
            Shelter = hasMap ? _shelterTransform : ShelterMapTransform.None,
        };
    }

    /// <summary>
    /// Binds null when there is no map, replacing any map bound earlier; when _shading is null
    /// nothing is bound.
    /// </summary>
    private void BindShelterMap()
        => _shading?.BindShelterMap(HasShelterMap() ? ViewOf(_shelterMap) : null);

    /// <summary>
    /// The four G-buffer targets, in this order: base colour, normal, material and baked.
    /// </summary>
    private static readonly SceneTargetId[] GBufferTargets =
    {
        SceneTargetId.BaseColour, SceneTargetId.Normal,
        SceneTargetId.Material, SceneTargetId.Baked,
    };

    /// <summary>
    /// Seven global-illumination modules. Four use the "software" variant and the other three use
    /// the default variant.
    /// </summary>
    private static readonly (ShaderModuleId Module, ShaderVariant Variant)[] GiModules =
    {
        (ShaderModuleId.ProbeDistance, default),
        (ShaderModuleId.ProbeEvaluation, new ShaderVariant("software")),
        (ShaderModuleId.SurfelEvaluation, new ShaderVariant("software")),
        (ShaderModuleId.ScreenTrace, new ShaderVariant("software")),
        (ShaderModuleId.RadianceEvaluation, new ShaderVariant("software")),
        (ShaderModuleId.ProbePrior, default),
        (ShaderModuleId.CacheSpatialFilter, default),
    };

    /// <summary>
    /// This and the members below are explicit interface implementations that forward unchanged to
    /// the class's own methods.
    /// </summary>
    void IGraphicsDevice.SetFog(in SceneFog fog) => SetFog(in fog);

    void IGraphicsDevice.ResolveScene(in PostProcessSettings post) => ResolveScene(in post);

    void IGraphicsDevice.DrawTracers(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, TracerStyle style, float radiance)
        => DrawTracers(mesh, indexOffset, indexCount, in modelView, style, radiance);

    void IGraphicsDevice.DrawModePoint(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, in ModePointLook look)
        => DrawModePoint(mesh, indexOffset, indexCount, in modelView, in look);

    void IGraphicsDevice.DrawBlastVolume(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, in BlastVolumeLook look)
        => DrawBlastVolume(mesh, indexOffset, indexCount, in modelView, in look);

    void IGraphicsDevice.DrawWater(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, TextureHandle cube, in WaterShading shading)
        => DrawWater(mesh, indexOffset, indexCount, in modelView, cube, in shading);

    /// <summary>
    /// The display interface maps onto the same public members, so any interface reaches the same
    /// state.
    /// </summary>
    void IDisplayDevice.SetMode(in DisplayMode mode) => SetMode(in mode);

    void IDisplayDevice.SetViewport(in Viewport viewport) => SetViewport(in viewport);

    void IDisplayDevice.DrawLoadingBackdrop(TextureHandle texture, in LoadingBackdropSettings settings)
        => DrawLoadingBackdrop(texture, in settings);

    void IDisplayDevice.ComposeHudLayer(in HudFxSettings fx)
    {
        ComposeHudLayer(in fx);
    }

    bool IDisplayDevice.DrawMapFeed(in MapFeedSettings feed) => DrawMapFeed(in feed);

    /// <summary>
    /// Texture creation through the interface forwards the span of pixels as given.
    /// </summary>
    TextureHandle ITextureDevice.CreateTexture(in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels)
        => CreateTexture(in description, pixels);

    TextureHandle ITextureDevice.CreateCompressedTexture(in TextureDescription description,
        BlockFormat format, ReadOnlySpan<byte> chain,
        ReadOnlySpan<Bgra32> proxy, int proxyWidth, int proxyHeight)
        => CreateCompressedTexture(in description, format, chain, proxy, proxyWidth, proxyHeight);

    void IDrawStateDevice.SetProjection(in Matrix4f projection) => SetProjection(in projection);

    void IDrawStateDevice.SetMaterialOverride(in SurfaceMaterial material)
        => SetMaterialOverride(in material);

    void IDrawStateDevice.SetDrawClip(in ViewClip? clip) => SetDrawClip(in clip);

    void ISceneEnvironmentDevice.SetVolumetricFog(in VolumetricFogSettings fog,
        Vector3f cameraPosition, ReadOnlySpan<LocalFogVolume> volumes)
        => SetVolumetricFog(in fog, cameraPosition, volumes);

    void ISceneEnvironmentDevice.SetWetness(in WetnessSettings wetness)
        => SetWetness(in wetness);

    void ISceneEnvironmentDevice.SetShelterMap(TextureHandle map,
        in ShelterMapTransform transform)
        => SetShelterMap(map, in transform);

    void ISceneEnvironmentDevice.SetReflections(in ReflectionSettings settings)
        => SetReflections(in settings);

    void ISceneLightingDevice.SetSurfaceCache(in SurfaceCacheBinding binding)
        => SetSurfaceCache(in binding);

    void ISceneLightingDevice.SetDistanceField(in DistanceFieldBinding binding)
        => SetDistanceField(in binding);

    void ISceneLightingDevice.SetFlashlight(in FlashlightLight light) => SetFlashlight(in light);

    void ISceneLightingDevice.SetIrradianceVolumeSettings(
        in IrradianceVolumeSettings settings)
        => SetIrradianceVolumeSettings(in settings);

    void ISceneLightingDevice.SetAmbientOcclusion(in AmbientOcclusionSettings settings)
        => SetAmbientOcclusion(in settings);

    void ISceneLightingDevice.SetLighting(in SceneLighting lighting) => SetLighting(in lighting);

    /// <summary>
    /// The traced-world, pass and mesh-draw members below are thin forwards as well.
    /// </summary>
    void ITracedWorldDevice.SubmitTracedMesh(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, TextureHandle diffuse, bool firstPersonOnly, SurfaceMaterial? material)
        => SubmitTracedMesh(mesh, indexOffset, indexCount, in modelView, diffuse,
            firstPersonOnly, material);

    void ITracedWorldDevice.SubmitShadowCaster(MeshHandle mesh, in Matrix4f modelView,
        int indexCount)
        => SubmitShadowCaster(mesh, in modelView, indexCount);

    bool IScenePassDevice.BeginSceneCapture(in SceneTargetDescription description)
        => BeginSceneCapture(in description);

    void IMeshDrawDevice.DrawMesh(MeshHandle mesh, int indexOffset, int indexCount,
        in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
        => DrawMesh(mesh, indexOffset, indexCount, in modelView, diffuse, lightmap, blend);

    void IMeshDrawDevice.DrawMeshRanges(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView, TextureHandle diffuse, TextureHandle lightmap, BlendMode blend)
        => DrawMeshRanges(mesh, ranges, in modelView, diffuse, lightmap, blend);

    void IMeshDrawDevice.DrawOutline(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView, Bgra32 colour, float radius, bool throughWalls)
        => DrawOutline(mesh, ranges, in modelView, colour, radius, throughWalls);

    void IMeshDrawDevice.DrawSilhouette(MeshHandle mesh, ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView, SilhouetteGroup group)
        => DrawSilhouette(mesh, ranges, in modelView, group);

    /// <summary>
    /// Compute uniforms set through the interface reach the same method used internally.
    /// </summary>
    void IComputeDevice.SetComputeUniform(ComputeShaderHandle shader, string name,
        in Vector3f value)
        => SetComputeUniform(shader, name, in value);

    void IOcclusionQueryDevice.IssueOcclusionQuery(OcclusionQueryHandle query,
        in Matrix4f modelView, in OcclusionBounds bounds)
        => IssueOcclusionQuery(query, in modelView, in bounds);

    void ITemporalDevice.SetTemporalAntiAliasing(in TemporalAaSettings settings,
        in Matrix4f projection, Vector3d cameraPosition, Matrix3f viewToWorld)
        => SetTemporalAntiAliasing(in settings, in projection, cameraPosition, viewToWorld);

    ReconstructionPlan ITemporalDevice.PlanReconstruction(in ReconstructionRequest request)
        => PlanReconstruction(in request);

    void IShadowDevice.SetShadows(in ShadowSettings settings,
        ReadOnlySpan<ShadowCascade> cascades, in DepthUnprojection unprojection,
        Matrix3f viewToWorld)
        => SetShadows(in settings, cascades, in unprojection, viewToWorld);

    bool IShadowDevice.BeginLampShadowMap(int slot, Vector3d position, Matrix3f rotation,
        in Matrix4f projection)
        => BeginLampShadowMap(slot, position, rotation, in projection);

    bool IShadowDevice.BeginLampShadowMapLayer(int slot, Vector3d position, Matrix3f rotation,
        in Matrix4f projection, bool staticCasters)
        => BeginLampShadowMapLayer(slot, position, rotation, in projection, staticCasters);

    bool IShadowDevice.BeginLampBounceMap(int slot, Vector3d position, Matrix3f rotation,
        in Matrix4f projection)
        => BeginLampBounceMap(slot, position, rotation, in projection);

    void ISdfTextDevice.DrawText2D(ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices, TextureHandle atlas, in SdfTextParams parameters,
        BlendMode blend)
        => DrawText2D(vertices, indices, atlas, in parameters, blend);

    void ITerrainArenaDevice.PlaceTerrainChunk(int slot, in Matrix4f modelView)
        => PlaceTerrainChunk(slot, in modelView);

    // ---- compute ---------------------------------------------------------

    private RhiTimestampWrites? TimeCompute(string label)
        => _profiler.Time(RenderStage.GlobalIllumination, label);

    /// <summary>One compute pipeline and its per-frame globals buffers.</summary>
    private sealed class ComputeKernel : IDisposable
    {
        /// <summary>
        /// The device that creates and writes the globals buffers.
        /// </summary>
        private readonly IRhiDevice _device;
        /// <summary>
        /// CPU copy of the globals block, laid out for the device's shader target; its length is 0
        /// when the shader has no globals.
        /// </summary>
        private readonly byte[] _values;
        /// <summary>
        /// Globals fields by name, with each offset already resolved for the shader target.
        /// </summary>
        private readonly Dictionary<string, ShaderUniformField> _fields = new(StringComparer.Ordinal);
        /// <summary>
        /// The unit recorded for each texture that is also a globals field.
        /// </summary>
        private readonly Dictionary<string, int> _units = new(StringComparer.Ordinal);
        /// <summary>
        /// Names of texture bindings that are also globals fields; only these take units through
        /// TrySetUnit.
        /// </summary>
        private readonly HashSet<string> _byUnit = new(StringComparer.Ordinal);
        // Globals buffers per frame slot, reused once the slot is reset.
        private readonly List<IRhiBuffer>[] _pool;
        /// <summary>
        /// How many buffers of each slot's pool are in use this frame.
        /// </summary>
        private readonly int[] _used;
        /// <summary>
        /// Used as the prefix for the names of the globals buffers.
        /// </summary>
        private readonly string _label;

        public ComputeKernel(IRhiDevice device, ShaderModuleId module, ShaderVariant variant,
            string label, int framesInFlight)
        {
            // Builds the compute pass first, then reads the reflection that drives the field and
            // unit tables.
            _device = device;
            _label = label;
            Pass = new ComputePass(device, module, label, variant);
            Reflection = Pass.Program.Reflection;

            var target = device.ShaderTarget;
            var block = Reflection.Globals;
            // The globals byte array is sized for the device's shader target.
            _values = new byte[block?.SizeFor(target) ?? 0];
            foreach (var field in block?.Fields ?? Array.Empty<ShaderUniformField>())
                _fields[field.Name] = field with { Offset = field.OffsetFor(target) };
            // A texture that is also a globals field binds through the unit
            // recorded for its name.
            foreach (var binding in Reflection.Bindings)
                if (binding.Kind == ShaderBindingKind.Texture && _fields.ContainsKey(binding.Name))
                    _byUnit.Add(binding.Name);

            // Sized framesInFlight + 1, so valid slots run from 0 to framesInFlight; for example,
            // 2 frames in flight give slots 0, 1 and 2.
            _pool = new List<IRhiBuffer>[framesInFlight + 1];
            _used = new int[framesInFlight + 1];
            for (int i = 0; i < _pool.Length; i++) _pool[i] = new List<IRhiBuffer>();
        }

        public ComputePass Pass { get; }
        public ShaderReflection Reflection { get; }
        public string Label => _label;

        /// <summary>
        /// Copies into the CPU globals only; nothing reaches the GPU until WriteGlobals.
        /// </summary>
        public void Set(string name, ReadOnlySpan<byte> bytes)
        {
            // A name that is not a globals field is ignored without error.
            if (!_fields.TryGetValue(name, out var field)) return;
            // Input longer than the field is cut to the field size; shorter input overwrites only
            // its own length and leaves the rest of the field as it was.
            bytes[..Math.Min(bytes.Length, field.Size)]
                .CopyTo(_values.AsSpan(field.Offset));
        }

        /// <summary>Records the unit for a reflected texture.</summary>
        public bool TrySetUnit(string name, int unit)
        {
            // Returns false, and records nothing, for names that are not texture-backed globals
            // fields.
            if (!_byUnit.Contains(name)) return false;
            _units[name] = unit;
            return true;
        }

        /// <summary>The unit bound for one reflected texture.</summary>
        public int UnitOf(ShaderBinding texture)
            => _byUnit.Contains(texture.Name)
                ? _units.GetValueOrDefault(texture.Name)
                : ComputeBindingSpace.SlotOf(texture.Binding);

        /// <summary>
        /// Each call hands out the next unused buffer of the slot and fills it with the current
        /// globals, so several dispatches in one frame each keep their own values. A new buffer is
        /// created only when every pooled one is already in use.
        /// </summary>
        public IRhiBuffer WriteGlobals(int slot)
        {
            var pool = _pool[slot];
            if (_used[slot] == pool.Count)
            {
                // At least 16 bytes, so a kernel with no globals still gets a valid uniform
                // buffer.
                var descriptor = new RhiBufferDescriptor(
                    (ulong)Math.Max(16, _values.Length),
                    RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination,
                    _label + ".globals");
                pool.Add(_device.CreateBuffer(ref descriptor));
            }
            // For example, three dispatches in slot 1 on the first frame create three buffers;
            // after Reset(1), the next three calls reuse them and create none.
            var buffer = pool[_used[slot]++];
            RhiDeviceWrites.WriteBuffer<byte>(_device, buffer, 0, _values);
            return buffer;
        }

        /// <summary>
        /// Rewinds the slot without freeing its buffers, so they are reused on later calls.
        /// </summary>
        public void Reset(int slot) => _used[slot] = 0;

        /// <summary>
        /// Releases the pass and every pooled buffer in all slots.
        /// </summary>
        public void Dispose()
        {
            Pass.Dispose();
            foreach (var pool in _pool)
                foreach (var buffer in pool) buffer.Dispose();
        }
    }

    /// <summary>A work marker that is incomplete until it is armed with a
    /// submitted one.</summary>
    private sealed class RecordedWorkMarker : IGpuWorkMarker
    {
        /// <summary>
        /// Null until Arm is called.
        /// </summary>
        private IRhiWorkMarker _submitted;

        /// <summary>
        /// Reports incomplete until armed, then follows the submitted marker.
        /// </summary>
        public bool IsComplete => _submitted?.IsComplete ?? false;

        /// <summary>
        /// A later call replaces the marker, and completion then follows the new one.
        /// </summary>
        public void Arm(IRhiWorkMarker submitted) => _submitted = submitted;
    }

    /// <summary>
    /// One baked probe field's storage — its three band textures and its
    /// distance texture, the grid's origin and spacing, and its per-axis
    /// sample count.
    /// </summary>
    private readonly partial record struct ProbeField(TextureHandle Red, TextureHandle Green,
        TextureHandle Blue, TextureHandle Distance, Vector3f Origin, float Spacing,
        int CountX, int CountY, int CountZ);
}
