/*
 * Builds camera-facing textured quads for the live particles of each Particle2D system and draws
 * them all from one shared dynamic mesh. Draw resets the vertex count, has AddQuad append four
 * vertices per visible particle into a fixed array, and records one Batch per system holding its
 * quad range, texture and blend mode. Sprite strips are loaded on first use through Sprite and
 * cached by name until Dispose, which also frees the mesh and the cached textures. The mesh is
 * created on the first frame that has quads and is then reused, with each frame uploading only the
 * filled part of the vertex array.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World.Particles;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>Exact SPRITES.HXX+RES presentation renderer for Particle2D records.</summary>
public sealed class Particle2DRenderer : IDisposable
{
    /// <summary>
    /// AddQuad skips particles at or closer than this many world units from the eye.
    /// </summary>
    public const float NearCullUnits = 2048f;
    public const int MaximumQuads = 2048;
    public const float MinimumHalfPixels = 0.5f;
    /// <summary>
    /// Look colour value that maps to a full channel: with exposure 1, a component of 128 times
    /// 1/128 gives 1.0, which is 255.
    /// </summary>
    public const float White = 128f;
    private const float UnitsPerMetre = 4096f;
    private const int MaximumVertices = MaximumQuads * 4;
    private static readonly SurfaceMaterial GlowMaterial = new(Emissive: 1f, CastsOcclusion: false);

    private readonly IGraphicsDevice _device;
    private readonly VirtualFileSystem? _fileSystem;
    private readonly string _archive;
    /// <summary>
    /// Every name looked up is stored, including SpriteStrip.Empty when there is no file system, so
    /// each name is loaded at most once.
    /// </summary>
    private readonly Dictionary<string, SpriteStrip> _sprites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Vertex3D[] _vertices = new Vertex3D[MaximumVertices];
    private readonly List<Batch> _batches = [];
    private MeshHandle _mesh = MeshHandle.None;
    /// <summary>
    /// _used counts vertices filled this frame; _lastUsed keeps the previous frame's count so
    /// leftover vertices can be zeroed.
    /// </summary>
    private int _used;
    private int _lastUsed;
    private float _metrePixels;
    private float _exposure = 1f;
    private bool _disposed;

    public Particle2DRenderer(IGraphicsDevice device, VirtualFileSystem? fileSystem,
        string archive = "LOCAL:common/sprites/sprites.res")
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _fileSystem = fileSystem;
        _archive = archive;
    }

    public int LastQuads { get; private set; }

    /// <summary>
    /// Returns the cached strip, or loads and caches it on a miss; it throws once the renderer is
    /// disposed.
    /// </summary>
    public SpriteStrip Sprite(string sprite)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        bool success = _sprites.TryGetValue(sprite, out SpriteStrip value);
        if (!success)
        {
            value = _fileSystem is null ? SpriteStrip.Empty : SpriteStrip.Load(_device, _fileSystem, _archive, sprite);
            _sprites[sprite] = value;
        }

        return value;
    }

    public void Draw(IReadOnlyList<Particle2DSystem> systems, in Camera3D camera, in Matrix4f projection, float blend)
    {
        ArgumentNullException.ThrowIfNull(systems);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _used = 0;
        _batches.Clear();
        // The floor of 0.001 keeps a zero or negative exposure from dividing by zero; an exposure
        // of 2 halves particle brightness.
        _exposure = 1f / MathF.Max(_device.SceneExposure, 0.001f);
        // Pixels per unit at distance one, from the vertical projection scale: M22 of 1.0 on a
        // 1080-line mode gives 540.
        _metrePixels = MathF.Abs(projection.M22) * _device.CurrentMode.Height * .5f;
        Vector3d eye = camera.Position;
        foreach (Particle2DSystem system in systems)
        {
            if (system.IsDeleted || system.Count == 0) continue;
            SpriteStrip strip = Sprite(system.Look.Sprite);
            if (!strip.Texture.IsValid) continue;
            // A batch covers the quads this system adds, from its first quad index to the current
            // count.
            int first = _used / 4;
            foreach (Particle2D particle in system.Particles) AddQuad(system, strip, particle, eye, blend);
            int count = _used / 4 - first;
            // A system whose particles were all culled, or that found the buffer full, adds no
            // batch.
            if (count > 0) _batches.Add(new Batch(first, count, strip.Texture, BlendOf(system.Look.Transparency)));
        }

        LastQuads = _used / 4;
        // With no quads it returns before any device state is changed.
        if (_used == 0)
        {
            _lastUsed = 0;
            return;
        }

        // Zeroes vertices left from a larger previous frame, so nothing past _used holds stale
        // quads.
        if (_lastUsed > _used) Array.Clear(_vertices, _used, _lastUsed - _used);
        _lastUsed = _used;
        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(GlowMaterial);
        // Vertices are stored relative to the eye, so the model-view is built at the camera
        // position.
        Matrix4f modelView = camera.CreateModelView(camera.Position, Matrix3f.Identity);
        try
        {
            // Created once from the full-capacity array and indices for MaximumQuads quads; later
            // frames only replace its vertices.
            if (!_mesh.IsValid) _mesh = _device.CreateAnimatedMesh(_vertices, QuadIndices.Build(MaximumQuads));
            _device.UpdateAnimatedMesh(_mesh, _vertices.AsSpan(0, _used));
            _device.ClearPoseInterpolation();
            // Each quad uses six indices, so batch ranges are scaled by six.
            foreach (Batch batch in _batches) _device.DrawMesh(_mesh, batch.First * 6, batch.Count * 6, modelView, batch.Texture, TextureHandle.None, batch.Blend);
        }
        catch (Exception error) when (error is ArgumentException or GraphicsDeviceException)
        {
        }
        finally
        {
            // Runs even when the upload or draw throws; a caught argument or device exception
            // drops this frame's particles, while depth writes and the default material are still
            // restored.
            _device.SetDepthState(DepthState.TestAndWrite);
            _device.SetMaterialOverride(SurfaceMaterial.Default);
        }
    }

    /// <summary>
    /// Repeated calls do nothing; the mesh and every valid cached texture are destroyed once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }

        foreach (SpriteStrip strip in _sprites.Values) if (strip.Texture.IsValid) _device.DestroyTexture(strip.Texture);
        _sprites.Clear();
    }

    /// <summary>
    /// Bit 0x8 is checked first, so flags 0x18 give Additive; failing both bits, a negative value
    /// gives AlphaBlend and anything else Opaque.
    /// </summary>
    private static BlendMode BlendOf(int flags) => (flags & 0x8) != 0
        ? BlendMode.Additive
        : (flags & 0x10) != 0 ? BlendMode.Modulate : flags < 0 ? BlendMode.AlphaBlend : BlendMode.Opaque;

    /// <summary>
    /// Returns without adding when the buffer is full, the particle lies outside the range window,
    /// has no size, or yields a degenerate or non-finite basis.
    /// </summary>
    private void AddQuad(Particle2DSystem system, in SpriteStrip strip, Particle2D particle, Vector3d eye, float blend)
    {
        if (_used + 4 > MaximumVertices) return;
        Particle2DLook look = system.Look;
        const float White = Particle2DRenderer.White;
        // The previous position is Position minus Speed; blend 0 gives it, blend 1 the current
        // position, and the result is scaled into the eye's units.
        Vector3d world = Vector3d.Lerp(new Vector3d(particle.Position.X - particle.Speed.X,
                particle.Position.Y - particle.Speed.Y, particle.Position.Z - particle.Speed.Z),
            particle.Position, blend) / UnitsPerMetre;
        Vector3d toEye = world - eye;
        double cameraUnits = toEye.Length;
        double worldUnits = cameraUnits * UnitsPerMetre;
        // Keeps only particles strictly between NearCullUnits and the look's Range.
        if (worldUnits <= NearCullUnits || worldUnits >= look.Range) return;
        // A particle's own Size applies only when the system changes size; otherwise the look's
        // width and height are used unchanged.
        float size = system.SizeDelta != 0f ? particle.Size : 1f;
        float width = look.Width * size / UnitsPerMetre, height = look.Height * size / UnitsPerMetre;
        if (width <= 0f || height <= 0f) return;
        if (_metrePixels > 0f)
        {
            // Keeps each half-extent at least half a pixel: at 100 units with 540 pixels per unit
            // it is 0.5 × 100 / 540 ≈ 0.093.
            float minimumWorld = MinimumHalfPixels * (float)cameraUnits / _metrePixels;
            width = MathF.Max(width, minimumWorld);
            height = MathF.Max(height, minimumWorld);
        }
        Vector3d direction = toEye / -cameraUnits;
        // When the view ray is nearly parallel to Z, the X axis is used instead so the cross
        // product does not collapse.
        Vector3d reference = Math.Abs(direction.Z) < .9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        Vector3d side = new(reference.Y * direction.Z - reference.Z * direction.Y,
            reference.Z * direction.X - reference.X * direction.Z,
            reference.X * direction.Y - reference.Y * direction.X);
        double sideLength = side.Length;
        if (sideLength <= 1e-9) return;
        side /= sideLength;
        Vector3d perpendicular = new(direction.Y * side.Z - direction.Z * side.Y,
            direction.Z * side.X - direction.X * side.Z,
            direction.X * side.Y - direction.Y * side.X);
        double sine = 0, cosine = 1;
        // Rotation is applied only for particles whose RotationDelta is non-zero; otherwise the
        // unrotated basis is used.
        if (particle.RotationDelta != 0f)
        {
            sine = Math.Sin(particle.Rotation);
            cosine = Math.Cos(particle.Rotation);
        }

        Vector3d rotatedSide = new(side.X * cosine + perpendicular.X * sine,
            side.Y * cosine + perpendicular.Y * sine, side.Z * cosine + perpendicular.Z * sine);
        Vector3d rotatedPerpendicular = new(perpendicular.X * cosine - side.X * sine,
            perpendicular.Y * cosine - side.Y * sine, perpendicular.Z * cosine - side.Z * sine);
        Vector3f halfSide = new((float)(rotatedSide.X * width), (float)(rotatedSide.Y * width), (float)(rotatedSide.Z * width));
        Vector3f halfPerpendicular = new((float)(rotatedPerpendicular.X * height), (float)(rotatedPerpendicular.Y * height), (float)(rotatedPerpendicular.Z * height));
        Vector3f origin = new((float)toEye.X, (float)toEye.Y, (float)toEye.Z);
        Vector3f normal = new((float)direction.X, (float)direction.Y, (float)direction.Z);
        if (!IsFinite(origin) || !IsFinite(halfSide) || !IsFinite(halfPerpendicular) || !IsFinite(normal)) return;
        float intensity = Math.Clamp(particle.Intensity, 0f, 1f);
        // With this bit set, intensity goes to alpha and RGB stays at full brightness; without it,
        // intensity scales RGB and alpha is 1.
        bool unlit = (look.Transparency & 0x80000) != 0;
        float brightness = (unlit ? 1f : intensity) * _exposure / White;
        Bgra32 color = Bgra32.FromRgba(Channel(look.Color.X * brightness), Channel(look.Color.Y * brightness),
            Channel(look.Color.Z * brightness), Channel(unlit ? intensity : 1f));
        // Animated looks use the particle's frame clamped to the strip; others use frame 0, and a
        // strip with no frames maps the whole texture.
        SpriteStripFrame cell = strip.Frames.Length == 0 ? SpriteStripFrame.Full
            : strip.Frames[look.IsAnimated
                ? Math.Clamp((int)particle.Frame, 0, strip.Frames.Length - 1)
                : 0];
        _vertices[_used + 0] = new Vertex3D(origin - halfSide - halfPerpendicular, normal, cell.U0, cell.V0, color: color);
        _vertices[_used + 1] = new Vertex3D(origin + halfSide - halfPerpendicular, normal, cell.U1, cell.V0, color: color);
        _vertices[_used + 2] = new Vertex3D(origin + halfSide + halfPerpendicular, normal, cell.U1, cell.V1, color: color);
        _vertices[_used + 3] = new Vertex3D(origin - halfSide + halfPerpendicular, normal, cell.U0, cell.V1, color: color);
        _used += 4;
    }

    private static byte Channel(float value) => (byte)Math.Clamp(value * 255f, 0f, 255f);

    private static bool IsFinite(Vector3f v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    private readonly record struct Batch(int First, int Count, TextureHandle Texture, BlendMode Blend);
}
