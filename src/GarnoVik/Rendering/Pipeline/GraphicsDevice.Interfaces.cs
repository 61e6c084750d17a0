using System.Runtime.InteropServices;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Compute;
using GarnoVik.Rendering.Pipeline.Diagnostics;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;
using GpuBufferUsage = GarnoVik.Rendering.Rhi.RhiBufferUsage;
using GpuTexture = GarnoVik.Rendering.Rhi.IRhiTexture;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>The pipeline-layer draw device.</summary>
public sealed partial class GraphicsDevice
    : IGraphicsDevice,
        IDisplayDevice,
        ITextureDevice,
        IDraw2DDevice,
        IMeshDevice,
        IDrawStateDevice,
        ISceneEnvironmentDevice,
        ISceneLightingDevice,
        ITracedWorldDevice,
        ICardCaptureDevice,
        IScenePassDevice,
        IMeshDrawDevice,
        IComputeDevice,
        IGpuTimingDevice,
        IOcclusionQueryDevice,
        ITemporalDevice,
        ILatencyDevice,
        IFrameGenerationDevice,
        IShadowDevice,
        IPostPassDevice,
        IDisposable,
        ISdfTextDevice
{
    /// <inheritdoc/>
    void IMeshDrawDevice.DrawMeshRanges(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend
    )
    {
        // These explicit interface members forward unchanged to the device's own methods of the
        // same name.
        DrawMeshRanges(mesh, ranges, in modelView, diffuse, lightmap, blend);
    }

    void IMeshDrawDevice.DrawOutline(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        Bgra32 colour,
        float radius,
        bool throughWalls
    )
    {
        DrawOutline(mesh, ranges, in modelView, colour, radius, throughWalls);
    }

    void IMeshDrawDevice.DrawSilhouette(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView,
        SilhouetteGroup group
    )
    {
        DrawSilhouette(mesh, ranges, in modelView, group);
    }

    /// <inheritdoc/>
    void IComputeDevice.SetComputeUniform(
        ComputeShaderHandle shader,
        string name,
        in Vector3f value
    )
    {
        SetComputeUniform(shader, name, in value);
    }

    /// <inheritdoc/>
    void IOcclusionQueryDevice.IssueOcclusionQuery(
        OcclusionQueryHandle query,
        in Matrix4f modelView,
        in OcclusionBounds bounds
    )
    {
        IssueOcclusionQuery(query, in modelView, in bounds);
    }

    /// <inheritdoc/>
    void ITemporalDevice.SetTemporalAntiAliasing(
        in TemporalAaSettings settings,
        in Matrix4f projection,
        Vector3d cameraPosition,
        Matrix3f viewToWorld
    )
    {
        SetTemporalAntiAliasing(in settings, in projection, cameraPosition, viewToWorld);
    }

    /// <inheritdoc/>
    ReconstructionPlan ITemporalDevice.PlanReconstruction(in ReconstructionRequest request) =>
        PlanReconstruction(in request);

    /// <inheritdoc/>
    void IShadowDevice.SetShadows(
        in ShadowSettings settings,
        ReadOnlySpan<ShadowCascade> cascades,
        in DepthUnprojection unprojection,
        Matrix3f viewToWorld
    ) => SetShadows(in settings, cascades, in unprojection, viewToWorld);

    /// <inheritdoc/>
    bool IShadowDevice.BeginLampShadowMap(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection
    ) => BeginLampShadowMap(slot, position, rotation, in projection);

    /// <inheritdoc/>
    bool IShadowDevice.BeginLampBounceMap(
        int slot,
        Vector3d position,
        Matrix3f rotation,
        in Matrix4f projection
    ) => BeginLampBounceMap(slot, position, rotation, in projection);

    /// <inheritdoc/>
    void ISdfTextDevice.DrawText2D(
        ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices,
        TextureHandle atlas,
        in SdfTextParams parameters,
        BlendMode blend
    )
    {
        DrawText2D(vertices, indices, atlas, in parameters, blend);
    }

    /// <summary>
    /// Every label is timed under the Hud stage.
    /// </summary>
    private RhiTimestampWrites? PassTimestamps(string label) =>
        _profiler.Time(RenderStage.Hud, label);

    /// <summary>One compute stage's pipeline, reflected shape and globals pool.</summary>
    /// <remarks>
    /// Bundled because none of the three is ever used without the others, and because
    /// the device must dispose all three together when the stage retires; the reflected
    /// <c>Globals</c> block is the per-frame buffer's shape, and the pool below is that
    /// buffer's storage.
    /// </remarks>
    private sealed class ComputeKernel : IDisposable
    {
        /// <summary>The uniform values for this frame, in the target's layout.</summary>
        private readonly byte[] _values;

        /// <summary>
        /// The per-frame globals buffers, one list per frame slot.
        /// </summary>
        private readonly List<IRhiBuffer>[] _pool;

        /// <summary>
        /// How many pooled buffers each slot has handed out since its last Reset.
        /// </summary>
        private readonly int[] _used;

        private readonly IRhiDevice _device;

        private readonly Dictionary<string, ShaderUniformField> _fields = new(
            StringComparer.Ordinal
        ); // name → field

        private readonly string _label;

        private readonly Dictionary<string, int> _units = new(StringComparer.Ordinal); // name → unit

        private readonly HashSet<string> _byUnit = new(StringComparer.Ordinal); // bound by unit

        public ComputeKernel(
            IRhiDevice device,
            ShaderModuleId module,
            ShaderVariant variant,
            string label,
            int framesInFlight
        )
        {
            _device = device;
            _label = label;
            Pass = new ComputePass(device, module, label, variant, null);
            Reflection = Pass.Program.Reflection;
            ShaderTarget target = device.ShaderTarget;
            ShaderUniformBlock? globals = Reflection.Globals;
            // With no Globals block the value buffer is empty, and Set finds no fields.
            _values = new byte[globals?.SizeFor(target) ?? 0];
            foreach (ShaderUniformField field in globals?.Fields ?? [])
            {
                // Offsets are resolved once for the device's target, so Set writes straight into
                // that target's layout.
                _fields[field.Name] = field with { Offset = field.OffsetFor(target) };
            }

            foreach (ShaderBinding texture in Reflection.Bindings)
            {
                // A texture is bound by unit only when the Globals block also has a field of the
                // same name. Every other texture gets its slot from its binding in UnitOf, and a
                // by-unit texture never given a unit reads as unit 0.
                if (texture.Kind == ShaderBindingKind.Texture && _fields.ContainsKey(texture.Name))
                {
                    _byUnit.Add(texture.Name);
                }
            }

            // Slots run from 0 to framesInFlight inclusive, so two frames in flight give three
            // slots. Any slot passed to WriteGlobals or Reset must stay in that range, or the
            // array index throws.
            _pool = new List<IRhiBuffer>[framesInFlight + 1];
            _used = new int[framesInFlight + 1];
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = [];
            }
        }

        /// <summary>This stage's pipeline.</summary>
        public ComputePass Pass { get; }

        /// <summary>
        /// The bindings and uniforms this module's shaders declare.
        /// </summary>
        public ShaderReflection Reflection { get; }

        /// <summary>This stage's label.</summary>
        public string Label => _label;

        /// <summary>Sets this frame's value of one uniform, by reflected name.</summary>
        public void Set(string name, ReadOnlySpan<byte> bytes)
        {
            if (_fields.TryGetValue(name, out ShaderUniformField field))
            {
                // Longer input is cut to the field's size. Shorter input overwrites only a prefix
                // and leaves the rest of the field as it was. Unknown names are ignored.
                bytes.Slice(0, Math.Min(bytes.Length, field.Size))
                    .CopyTo(_values.AsSpan(field.Offset));
            }
        }

        /// <summary>Binds the reflected texture <paramref name="name"/> to <paramref name="unit"/>.</summary>
        /// <returns>
        /// <see langword="false"/> when that texture is not bound by unit.
        /// </returns>
        public bool TrySetUnit(string name, int unit)
        {
            // TrySetUnit returns false, and records nothing, for textures the stage binds by slot.
            if (!_byUnit.Contains(name))
            {
                return false;
            }

            _units[name] = unit;
            return true;
        }

        /// <summary>The unit a reflected texture is bound at this frame.</summary>
        public int UnitOf(ShaderBinding texture) =>
            _byUnit.Contains(texture.Name)
                ? _units.GetValueOrDefault(texture.Name)
                : ComputeBindingSpace.SlotOf(texture.Binding);

        /// <summary>A pooled globals buffer holding this frame's values.</summary>
        public IRhiBuffer WriteGlobals(int slot)
        {
            List<IRhiBuffer> pool = _pool[slot];
            // The pool grows only when every buffer in the slot is already taken this frame. After
            // Reset, earlier buffers are reused instead of created again.
            if (_used[slot] == pool.Count)
            {
                // At least 16 bytes, so a stage with no Globals block (an empty _values) still
                // gets a non-empty buffer.
                RhiBufferDescriptor descriptor = new RhiBufferDescriptor(
                    (ulong)Math.Max(16, _values.Length),
                    GpuBufferUsage.CopyDestination | GpuBufferUsage.Uniform,
                    $"{_label}.globals"
                );
                pool.Add(_device.CreateBuffer(ref descriptor));
            }

            // Each call takes a fresh buffer from the slot, so several dispatches in one frame
            // never share a globals buffer. Reset is the only way to hand buffers back.
            IRhiBuffer buffer = pool[_used[slot]++];
            // The whole value block is written, including uniforms not Set this frame. _values is
            // never cleared, so those keep their last values.
            _device.WriteBuffer(buffer, 0UL, _values);
            return buffer;
        }

        /// <summary>Returns every buffer in a slot to the pool.</summary>
        public void Reset(int slot) => _used[slot] = 0;

        public void Dispose()
        {
            // Disposes every pooled buffer in every slot, including those handed out this frame.
            Pass.Dispose();
            foreach (List<IRhiBuffer> slot in _pool)
            {
                foreach (IRhiBuffer buffer in slot)
                {
                    buffer.Dispose();
                }
            }
        }
    }

    /// <summary>An environment map and the bind group that samples it.</summary>
    private readonly record struct EnvironmentCube(
        GpuTexture Texture,
        IRhiBindGroup Group,
        int Edge
    );

    /// <summary>A submitted frame's marker, poll-only — see <see cref="IGpuWorkMarker"/>.</summary>
    private sealed class RecordedWorkMarker : IGpuWorkMarker
    {
        private IRhiWorkMarker? _submitted;

        /// <summary>
        /// Reads as incomplete until Arm is called.
        /// </summary>
        public bool IsComplete => _submitted?.IsComplete ?? false;

        /// <summary>Points the marker at the device marker recorded against its frame.</summary>
        public void Arm(IRhiWorkMarker submitted) => _submitted = submitted;
    }

    /// <summary>One probe field's textures and grid.</summary>
    private readonly record struct ProbeField(
        TextureHandle Red,
        TextureHandle Green,
        TextureHandle Blue,
        TextureHandle Distance,
        Vector3f Origin,
        float Spacing,
        int CountX,
        int CountY,
        int CountZ
    );

    /// <summary>
    /// The full-screen pass's constants block — a 16-byte header then the
    /// post parameters, all 4-byte fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct HudFxPush
    {
        public static HudFxPush From(
            in HudFxSettings fx,
            int width,
            int height,
            bool scene,
            bool targetEncodes
        ) => new(in fx, width, height, scene, targetEncodes);

#pragma warning disable CS0169
        /// <summary>
        /// Field order is the block's layout, so reordering fields changes what the pass reads.
        /// Twenty-eight floats give 112 bytes, seven 16-byte rows. Width, height and their inverses
        /// make the 16-byte header.
        /// </summary>
        private readonly float _width;
        private readonly float _height;
        private readonly float _inverseWidth;
        private readonly float _inverseHeight;
        private readonly float _intensity;
        private readonly float _curvature;
        private readonly float _fringe;
        private readonly float _glow;
        private readonly float _scanlines;
        private readonly float _scanlineStrength;
        private readonly float _appear;
        private readonly float _seconds;
        private readonly float _shakeX;
        private readonly float _shakeY;
        private readonly float _wheel;
        /// <summary>
        /// Keeps the four damage corners on a 16-byte boundary: they start at byte 64.
        /// </summary>
        private readonly float _unused1;
        private readonly float _topLeft;
        private readonly float _topRight;
        private readonly float _bottomLeft;
        private readonly float _bottomRight;
        private readonly float _red;
        private readonly float _green;
        private readonly float _blue;
        private readonly float _scene;
        /// <summary>
        /// These four fill a last row so the block stays 112 bytes.
        /// </summary>
        private readonly float _unused2;
        private readonly float _unused3;
        private readonly float _unused4;
        private readonly float _unused5;
#pragma warning restore CS0169

        private HudFxPush(
            in HudFxSettings fx,
            int width,
            int height,
            bool scene,
            bool targetEncodes
        )
        {
            _width = width;
            _height = height;
            // A zero width or height gives an infinite inverse. Nothing here guards against it.
            _inverseWidth = 1f / width;
            _inverseHeight = 1f / height;
            // Only intensity is clamped, to [0, 1]. Every other setting passes through as given.
            _intensity = Math.Clamp(fx.Intensity, 0f, 1f);
            _curvature = fx.Curvature;
            _fringe = fx.FringePixels;
            _glow = fx.Glow;
            _scanlines = fx.ScanlineDensity;
            _scanlineStrength = fx.ScanlineStrength;
            _appear = fx.Appear;
            _seconds = fx.Seconds;
            _shakeX = fx.Shake.X;
            _shakeY = fx.Shake.Y;
            _wheel = fx.Wheel;
            _unused1 = 0f;
            (float topLeft, float topRight, float bottomLeft, float bottomRight) = fx.Damage;
            _topLeft = topLeft;
            _topRight = topRight;
            _bottomLeft = bottomLeft;
            _bottomRight = bottomRight;
            _red = fx.DamageColour.X;
            _green = fx.DamageColour.Y;
            _blue = fx.DamageColour.Z;
            // 0 means no scene, 1 means a scene into a target that encodes, and 2 means a scene
            // into one that does not.
            _scene = scene ? (targetEncodes ? 1f : 2f) : 0f;
            _unused2 = 0f;
            _unused3 = 0f;
            _unused4 = 0f;
            _unused5 = 0f;
        }
    }

    /// <summary>One animated instance's motion input.</summary>
    /// <param name="MotionTransform">The object's motion matrix.</param>
    /// <param name="GuardPosition">The guard position recorded with that matrix.</param>
    private readonly record struct ObjectMotion(
        Matrix4f MotionTransform,
        Vector3f GuardPosition
    );

    /// <summary>One object's motion identity: source byte signature, mesh, and occurrence among equal siblings.</summary>
    private readonly partial record struct MotionKey(long Identity, uint Mesh, int Occurrence);
}
