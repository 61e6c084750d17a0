/*
 * Keeps a field of snowflakes falling around the camera. ReadParams takes the flags and distances
 * from the level's weather task, ApplySettings gates them each frame by user settings and weather
 * kind, and Draw rebuilds every flake quad for the given time and uploads all of them as one
 * animated mesh. The flake layout and the index buffer are built once in the constructor, so Draw
 * only rewrites vertex positions and colour. Horizontal positions wrap inside a 50 m box around
 * the camera. Dispose destroys the mesh created on the first active draw.
 */
using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Camera-relative snow volume, configured from the level's weather task: Is Rain, Is Active,
/// Traceline start/end and Rain Alpha.
/// </summary>
public sealed class SnowRenderer : IDisposable
{
    private const string LogCategory = "Snow";
    private const int DefaultParticleCount = 900;
    /// <summary>
    /// Capped so every vertex index fits in the ushort index buffer: 16383 flakes × 4 = 65532
    /// vertices, while 16384 flakes would need index 65536.
    /// </summary>
    private const int MaximumSnowParticles = 16383;
    private const float BoxSizeMeters = 50f;
    private const float FlakeSizeMeters = 0.045f;
    private const float MinimumSpeedMultiplier = 0.025f;
    private const float MaximumSpeedMultiplier = 0.065f;
    private const float MaximumAlpha = 0.42f;
    private const float DriftMeters = 0.35f;

    private readonly FentaTec.Rendering.IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Vertex3D[] _vertices;
    private readonly ushort[] _indices;
    /// <summary>
    /// Per-flake fractions in [0,1): horizontal place within the box, and both phase and speed
    /// along the fall range.
    /// </summary>
    private readonly (float X, float Y, float Height)[] _seeds;
    private readonly int _particleCount;
    private bool _disposed;

    private bool _active;
    /// <summary>
    /// Set by ReadParams from the authored Is Active flag alone; ApplySettings needs it, or force,
    /// to turn snow on.
    /// </summary>
    private bool _authoredAvailable;
    private FentaTec.Rendering.MeshHandle _mesh = MeshHandle.None;
    private float _speedMultiplier = 1f;
    private float _startMeters = 10f;   // default means +10m above the camera
    private float _endMeters = 2f;       // default means -2m below the camera
    private float _alpha = 0.25f;        // effect-specific scalar from Rain Alpha; not a physical opacity guarantee
    public SnowRenderer(FentaTec.Rendering.IGraphicsDevice device, IFentaTecLogger? logger = null, int particleCount = DefaultParticleCount)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _logger = logger ?? NullLogger.Instance;
        // Counts outside [1, 16383] are clamped rather than rejected, so a zero or negative
        // request still builds one flake.
        _particleCount = Math.Clamp(particleCount, 1, MaximumSnowParticles);

        _vertices = new Vertex3D[_particleCount * 4];
        _indices = new ushort[_particleCount * 6];
        _seeds = new (float, float, float)[_particleCount];

        // A fixed seed gives the same flake layout every time a renderer is built.
        var random = new Random(271828);
        for (var p = 0; p < _particleCount; p++)
        {
            _seeds[p] = (
                (float)random.NextDouble(),
                (float)random.NextDouble(),
                (float)random.NextDouble());

            var vertexBase = p * 4;
            var indexBase = p * 6;
            // Two triangles per quad, (0,1,2) and (0,2,3), sharing the diagonal from corner 0 to
            // corner 2.
            _indices[indexBase + 0] = (ushort)vertexBase;
            _indices[indexBase + 1] = (ushort)(vertexBase + 1);
            _indices[indexBase + 2] = (ushort)(vertexBase + 2);
            _indices[indexBase + 3] = (ushort)vertexBase;
            _indices[indexBase + 4] = (ushort)(vertexBase + 2);
            _indices[indexBase + 5] = (ushort)(vertexBase + 3);
        }
    }

    /// <summary>True when weather rendering is active.</summary>
    public bool IsActive => _active && !Indoors;

    /// <summary>True when snow is enabled, whether or not the camera is indoors.</summary>
    public bool IsWeatherEnabled => _active;
    /// <summary>
    /// Set by the caller; while true, IsActive is false and Draw draws nothing, but the weather
    /// settings are kept.
    /// </summary>
    public bool Indoors { get; set; }
    public float StartMeters => _startMeters;
    public float EndMeters => _endMeters;
    public float Alpha => _alpha;

    public int ParticleCount => _particleCount;
    public float SpeedMultiplier => _speedMultiplier;

    /// <summary>Read weather parameters from the Weather.scr root task; returns true if active weather was found.</summary>
    public bool ReadParams(GameTask levelRoot)
    {
        var rainTask = RainRenderer.FindRainEffect(levelRoot); // reuse weather root lookup
        if (rainTask is null)
        {
            _authoredAvailable = false;
            _active = false;
            return false;
        }

        // A task with Is Rain set is left to rain, so snow is active only when Is Rain is false
        // and Is Active is true.
        var needsRain = RainRenderer.ReadFlag(rainTask, "Is Rain");
        var wants = RainRenderer.ReadFlag(rainTask, "Is Active");

        // these all live on the Weather.scr root task
        _authoredAvailable = wants;
        // Each read falls back to the current value, so missing keys keep the defaults or whatever
        // an earlier call read.
        _startMeters = RainRenderer.ReadFloat(rainTask, "Traceline start", _startMeters);
        _endMeters = RainRenderer.ReadFloat(rainTask, "Traceline end", _endMeters);
        _alpha = RainRenderer.ReadFloat(rainTask, "Rain Alpha", _alpha);

        _active = !needsRain && wants;

        _logger.Information(
            LogCategory,
            _active
                ? $"Snow weather configured: start={_startMeters}m, end={_endMeters}m, alpha={_alpha}."
                : $"Snow weather not active (Is Rain={needsRain}, Is Active={wants}).");
        return _active;
    }

    /// <summary>Apply user settings: enabled gate + user speed multiplier. Call once per frame before Draw().</summary>
    public void ApplySettings(bool enabled, WeatherKind kind, float speedMultiplier, bool force = false)
    {
        // Recomputed from scratch on every call, replacing what ReadParams set; force lets snow
        // run even where the level authored none, but only for WeatherKind.Snow.
        _active = enabled && (_authoredAvailable || force) && kind == WeatherKind.Snow;
        // A multiplier of 0 stops the fall, though the sideways drift in Draw still moves flakes.
        _speedMultiplier = Math.Clamp(speedMultiplier, 0f, 2f);
    }

    public void Draw(in Camera3D camera, in Matrix4f projection, float seconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsActive)
            return;

        // With the defaults, top is 10 m above and bottom 2 m below the camera, a fall range of 12
        // m.
        var top = (float)camera.Position.Z + _startMeters;
        var bottom = (float)camera.Position.Z - _endMeters;
        var fallRange = MathF.Max(top - bottom, 1f);
        // Nothing is drawn when Traceline start plus end is zero or negative; fallRange is also
        // kept at least 1 m so the Mod below never takes a zero modulus.
        if (top <= bottom)
            return;

        const float halfBox = BoxSizeMeters / 2f;
        // Rain Alpha is scaled by 1.75 and held in [0.1, 0.42]; the default 0.25 gives 0.4375,
        // clamped to 0.42, which is byte 107.
        var alpha = Math.Clamp(_alpha * 1.75f, 0.1f, MaximumAlpha);
        var colour = new Bgra32((byte)234, (byte)247, (byte)255, (byte)(alpha * 255f));

        for (var p = 0; p < _particleCount; p++)
        {
            var (seedX, seedY, seedHeight) = _seeds[p];

            // Each flake falls at its own fraction of the fall range per second, scaled by the user.
            var fallSpeedMeters = CalculateFallSpeed(fallRange, seedHeight) * _speedMultiplier;

            // The seed offsets each flake's start so flakes do not fall in step, and the sum wraps
            // into [0, fallRange). With a 12 m range, seed 0.5 and multiplier 1 the speed is 0.54
            // m/s, so at 10 s fall is (5.4 + 6) mod 12 = 11.4 and the flake sits 0.6 m above the
            // bottom.
            var fall = Mod(seconds * fallSpeedMeters + seedHeight * fallRange, fallRange);
            var z = top - fall;
            // Subtracting the camera position keeps each flake fixed in the world as the camera
            // moves, until it crosses the box edge and wraps to the far side; the result lies in
            // [-25, 25) metres around the camera.
            var localX = Mod(seedX * BoxSizeMeters - (float)camera.Position.X, BoxSizeMeters) - halfBox;
            var localY = Mod(seedY * BoxSizeMeters - (float)camera.Position.Y, BoxSizeMeters) - halfBox;

            // Sway of up to 0.35 m on each axis, with a per-flake phase taken from the seeds so
            // flakes do not sway together.
            var driftX = MathF.Sin(seconds * 0.45f + seedX * 17f) * DriftMeters;
            var driftY = MathF.Cos(seconds * 0.35f + seedY * 19f) * DriftMeters;
            localX += driftX;
            localY += driftY;

            var half = new Vector3f(FlakeSizeMeters, FlakeSizeMeters, 0f);
            // Vertices are camera-relative, matching the model-view built at the camera position
            // below.
            var center = new Vector3f(localX, localY, z - (float)camera.Position.Z);
            // Corners 0 and 2 also differ in height, so each flake is a small tilted quad about 9
            // cm across rather than a flat horizontal one.
            var min = new Vector3f(center.X - half.X, center.Y - half.Y, center.Z - FlakeSizeMeters);
            var max = new Vector3f(center.X + half.X, center.Y + half.Y, center.Z + FlakeSizeMeters);
            var normal = new Vector3f(0f, 0f, 1f);

            var vertexIndex = p * 4;
            _vertices[vertexIndex] = new Vertex3D(min, normal, 0f, 0f, 0f, 0f, colour);
            _vertices[vertexIndex + 1] = new Vertex3D(
                new Vector3f(max.X, min.Y, max.Z),
                normal,
                1f,
                0f,
                0f,
                0f,
                colour);
            _vertices[vertexIndex + 2] = new Vertex3D(max, normal, 1f, 1f, 0f, 0f, colour);
            _vertices[vertexIndex + 3] = new Vertex3D(
                new Vector3f(min.X, max.Y, min.Z),
                normal,
                0f,
                1f,
                0f,
                0f,
                colour);
        }

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(SnowMaterial);

        // Created on the first active draw from the full vertex and index arrays; later frames
        // only update the vertices.
        if (!_mesh.IsValid)
            _mesh = _device.CreateAnimatedMesh(_vertices, _indices);

        _device.UpdateAnimatedMesh(_mesh, _vertices);
        _device.ClearPoseInterpolation();
        try
        {
            // Every flake is drawn on every frame with no texture, so colour and translucency come
            // only from the vertex colour.
            _device.DrawMesh(
                _mesh,
                indexOffset: 0,
                indexCount: _indices.Length,
                modelView: camera.CreateModelView(camera.Position),
                diffuse: TextureHandle.None,
                lightmap: TextureHandle.None,
                blend: BlendMode.AlphaBlend);
        }
        finally
        {
            // Runs even if the draw throws, so later passes get the default material and depth
            // writes back.
            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.SetDepthState(DepthState.TestAndWrite);
        }
    }

    public void Dispose()
    {
        // A second call returns here, so the mesh is destroyed only once.
        if (_disposed)
            return;

        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }
    }

    /// <summary>
    /// Speed is a fraction of the fall range per second, from 2.5% at seed 0 to 6.5% at seed 1, so
    /// a flake crosses the range in about 15 to 40 seconds however tall it is; seeds outside [0,1]
    /// are clamped.
    /// </summary>
    internal static float CalculateFallSpeed(float fallRange, float seed)
    {
        return (MinimumSpeedMultiplier + Math.Clamp(seed, 0f, 1f) * (MaximumSpeedMultiplier - MinimumSpeedMultiplier)) * fallRange;
    }

    /// <summary>
    /// Remainder that never comes out negative for a positive modulus: Mod(-3, 50) gets -3 from %
    /// and then returns 47.
    /// </summary>
    private static float Mod(float value, float modulus)
    {
        var remainder = value % modulus;
        return remainder < 0f ? remainder + modulus : remainder;
    }

    private static readonly SurfaceMaterial SnowMaterial = new(Emissive: 1f, CastsOcclusion: false);
}
