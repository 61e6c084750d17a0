using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws camera-centred rain streaks.
/// </summary>
public sealed class RainRenderer : IDisposable
{
    private const string LogCategory = "Rain";

    /// <summary>
    /// The default drop count: the shipped rain effect's budget of 1200 streak quads
    /// (1200x4 vertices).
    /// </summary>
    public const int DefaultParticleCount = 1200;

    /// <summary>The horizontal box extent around the camera in metres.</summary>
    public const float DefaultBoxSizeMeters = 50f;

    /// <summary>
    /// Visible drop-streak length in metres.
    /// </summary>
    public const float StreakLengthMeters = 0.08f;

    /// <summary>
    /// Per-drop fall-speed spread, low end, as a fraction of the fall range per second.
    /// </summary>
    public const float MinimumSpeedMultiplier = 0.08f;

    /// <summary>High end of the per-drop fall-speed spread.</summary>
    public const float MaximumSpeedMultiplier = 0.18f;

    /// <summary>
    /// Alpha ceiling of the drop streaks, so dense rain stays a veil and never a wall over the
    /// game text.
    /// </summary>
    public const float MaximumStreakAlpha = 0.28f;

    /// <summary>Half the streak's width in metres.</summary>
    private const float StreakHalfWidthMeters = 0.006f;
    /// <summary>
    /// One shared material override; Draw restores the default after drawing.
    /// </summary>
    private static readonly SurfaceMaterial RainMaterial = new(1f, 0f, 1f, false, true, false, false, false);

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Vertex3D[] _vertices;
    private readonly ushort[] _indices;
    private readonly (float Left, float Position, float Depth)[] _seeds;
    private bool _disposed;
    private bool _active;
    private bool _authoredAvailable;
    private MeshHandle _mesh = MeshHandle.None;
    private float _speedMultiplier = 1f;
    private readonly int _numDrops;
    private float _startMeters = 10f;
    private float _endMeters = 2f;
    private float _alpha = 0.5f;

    public RainRenderer(IGraphicsDevice device, IFentaTecLogger? logger = null, int numDrops = DefaultParticleCount)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _logger = logger ?? NullLogger.Instance;
        // At least one drop is kept so the vertex, index and seed arrays are never empty.
        _numDrops = Math.Max(1, numDrops);
        _vertices = new Vertex3D[_numDrops * 4];
        _indices = QuadIndices.Build(_numDrops);
        _seeds = new (float, float, float)[_numDrops];
        GenerateSeeds();
    }

    /// <summary>
    /// Indoors suppresses drawing without touching the weather settings, so leaving the interior
    /// resumes rain.
    /// </summary>
    public bool IsActive => _active && !Indoors;
    public bool IsWeatherEnabled => _active;
    public bool Indoors { get; set; }
    public float StartMeters => _startMeters;
    public float EndMeters => _endMeters;
    public float Alpha => _alpha;
    public int DropCount => _numDrops;
    public float SpeedMultiplier => _speedMultiplier;

    /// <summary>
    /// Seeds the renderer from the authored <c>level.rsc['DEFAULT RAIN EFFECT']</c> values: the two
    /// traceline heights, the alpha, and whether rain is enabled in the level data at all. The
    /// player's preferences are applied on top by <see cref="ApplySettings"/>, so a level with rain
    /// disabled stays dry unless it is forced.
    /// </summary>
    public void SetParams(bool active, float startMeters, float endMeters, float alpha)
    {
        _authoredAvailable = active;
        // SetParams overrides any earlier ApplySettings result; settings must be reapplied
        // afterwards.
        _active = active;
        _startMeters = startMeters;
        _endMeters = endMeters;
        _alpha = alpha;
    }

    /// <summary>
    /// Applies the player's weather preferences over the authored level parameters. Rain is active
    /// only when it is <paramref name="enabled"/>, the level supports it or <paramref name="force"/>
    /// is set, and <paramref name="kind"/> is rain.
    /// </summary>
    public void ApplySettings(bool enabled, WeatherKind kind, float speedMultiplier, bool force = false)
    {
        // Without force, a level whose data disables rain stays dry whatever the player chooses.
        _active = enabled && (_authoredAvailable || force) && kind == WeatherKind.Rain;
        // Speed is kept within 0..2 times the authored fall speed; zero freezes the drops in
        // place.
        _speedMultiplier = Math.Clamp(speedMultiplier, 0f, 2f);
    }

    /// <summary>
    /// Locates the authored <c>RainEffect</c> instance anywhere in the level task tree with a
    /// recursive, depth-first search.
    /// </summary>
    public static GameTask? FindRainEffect(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (string.Equals(task.Type.Name, "RainEffect", StringComparison.Ordinal))
        {
            return task;
        }

        foreach (var child in task.Children)
        {
            var found = FindRainEffect(child);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Loads the effect values only when a rain effect task is present; missing float values keep
    /// their former values. A level without the task ends up dry regardless of the preferences
    /// (<see cref="ApplySettings"/>).
    /// </summary>
    public bool ReadParams(GameTask levelRoot)
    {
        var effect = FindRainEffect(levelRoot);
        if (effect is null)
        {
            // A level lacking the task turns rain off and forgets any earlier level's
            // availability.
            _authoredAvailable = false;
            _active = false;
            return false;
        }

        bool isRain = ReadFlag(effect, "Is Rain");
        bool isActive = ReadFlag(effect, "Is Active");
        // Availability follows Is Active alone, so force can still turn rain on when Is Rain is
        // false.
        _authoredAvailable = isActive;
        float startMeters = ReadFloat(effect, "Traceline start", _startMeters);
        float endMeters = ReadFloat(effect, "Traceline end", _endMeters);
        float alpha = ReadFloat(effect, "Rain Alpha", _alpha);
        SetParams(isRain && isActive, startMeters, endMeters, alpha);
        _logger.Information(
            LogCategory,
            isRain && isActive
                ? $"RainEffect configured: start={_startMeters}m, end={_endMeters}m, alpha={_alpha}."
                : $"RainEffect present but disabled by level data (Is Rain={isRain}, Is Active={isActive}).");
        return isRain && isActive;
    }

    /// <summary>
    /// Reads an authored boolean across the representations a script argument can hold: a real
    /// boolean, an integer (non-zero is true), or raw text interpreted by <see cref="IsTrueText"/>.
    /// An absent or unrecognised value reads as true.
    /// </summary>
    internal static bool ReadFlag(GameTask task, string name)
    {
        if (!task.TryGetScriptValue(name, out var value))
        {
            // Absent flags read as true, so a task with neither flag yields active rain.
            return true;
        }

        return value switch
        {
            bool boolean => boolean,
            int integer => integer != 0,
            string text => IsTrueText(text),
            _ => true,
        };
    }

    /// <summary>
    /// Interprets authored boolean text: an exact <c>TRUE</c>/<c>FALSE</c> token wins (a quoted
    /// <c>"FALSE"</c> included), otherwise only a non-zero integer is true.
    /// </summary>
    internal static bool IsTrueText(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            // Quotes are stripped once so an authored "FALSE" reads as false instead of falling to
            // the integer parse.
            trimmed = trimmed[1..^1].Trim();
        }
        if (string.Equals(trimmed, "TRUE", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(trimmed, "FALSE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Integer parsing uses the current culture; any non-numeric text is false.
        return int.TryParse(trimmed, out int value) && value != 0;
    }

    /// <summary>
    /// Z of the top and bottom of the drop wall around a camera at <paramref name="cameraZ"/>:
    /// <c>Z + start</c> and <c>Z - end</c>. Public for the render tests.
    /// </summary>
    public (float Top, float Bottom) CalculateHeightBounds(double cameraZ)
    {
        float top = (float)cameraZ + _startMeters;
        float bottom = (float)cameraZ - _endMeters;
        return (top, bottom);
    }

    public void Draw(in Camera3D camera, in Matrix4f projection, float seconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsActive)
        {
            return;
        }

        var (top, bottom) = CalculateHeightBounds(camera.Position.Z);
        // The range is floored at 1 metre so the modulo below never divides by zero or a tiny
        // value.
        float fallRange = MathF.Max(top - bottom, 1f);
        // With the defaults, start 10 and end 2, the wall spans 12 metres; non-positive spans draw
        // nothing.
        if (top <= bottom)
        {
            return;
        }

        float box = DefaultBoxSizeMeters;
        float length = StreakLengthMeters;
        double anchorX = camera.Position.X;
        double anchorY = camera.Position.Y;
        // The authored alpha is scaled up slightly and never allowed above MaximumStreakAlpha,
        // so dense rain stays a veil behind the game's text.
        float streakAlpha = Math.Clamp(_alpha * 1.25f, 0f, MaximumStreakAlpha);
        // The alpha byte is 0..71 because streakAlpha never exceeds 0.28.
        var streakColour = new Bgra32(0xCC, 0xD8, 0xE5, (byte)(streakAlpha * 255f));
        float halfHorizontalBox = box * 0.5f;
        for (int index = 0; index < _numDrops; index++)
        {
            var (seedX, seedY, seedSpeed) = _seeds[index];
            float speed = CalculateFallSpeed(fallRange, seedSpeed) * _speedMultiplier;
            // Adding the camera height makes the drop phase world-anchored vertically, so moving
            // up or down does not drag the rain along.
            float local = top - Mod((seconds * speed) + (seedY * fallRange) + (float)camera.Position.Z, fallRange);
            // Subtracting the camera position before wrapping keeps drops fixed in the world while
            // the 50-metre box follows the camera; a drop leaving one side re-enters from the
            // other.
            float horizontal = Mod((seedX * box) - (float)anchorX, box) - halfHorizontalBox;
            float lateral = Mod((seedY * box) - (float)anchorY, box) - halfHorizontalBox;
            // The positions are camera-relative because the model view below is built around the
            // camera position.
            var head = new Vector3f(horizontal, lateral, local - (float)camera.Position.Z);
            var tail = new Vector3f(head.X, head.Y, head.Z + length);
            var toCamera = new Vector3f(0f, 0f, 1f);
            var halfWidth = new Vector3f(StreakHalfWidthMeters, StreakHalfWidthMeters, 0f);
            int vertex = index * 4;
            _vertices[vertex + 0] = new Vertex3D(head - halfWidth, toCamera, 0f, 0f, 0f, 0f, streakColour);
            _vertices[vertex + 1] = new Vertex3D(head + halfWidth, toCamera, 1f, 0f, 0f, 0f, streakColour);
            _vertices[vertex + 2] = new Vertex3D(tail + halfWidth, toCamera, 1f, 1f, 0f, 0f, streakColour);
            _vertices[vertex + 3] = new Vertex3D(tail - halfWidth, toCamera, 0f, 1f, 0f, 0f, streakColour);
        }

        // The streaks are drawn without culling and depth-tested against the level without
        // writing depth; the box tiling makes recycled streaks enter from the opposite side.
        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(RainMaterial);
        var modelView = camera.CreateModelView(camera.Position);
        if (!_mesh.IsValid)
        {
            // The mesh is created lazily on first draw and reused; every frame only the vertices
            // are updated.
            _mesh = _device.CreateAnimatedMesh(_vertices, _indices);
        }
        _device.UpdateAnimatedMesh(_mesh, _vertices);
        _device.ClearPoseInterpolation();
        try
        {
            _device.DrawMesh(_mesh, 0, _indices.Length, modelView, TextureHandle.None, TextureHandle.None, BlendMode.AlphaBlend);
        }
        finally
        {
            // The default material and writable depth are restored even if drawing throws, so
            // later passes are not left read-only.
            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.SetDepthState(DepthState.TestAndWrite);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }
    }

    private void GenerateSeeds()
    {
        // A fixed seed gives the same drop layout every run, which the render tests can rely on.
        var random = new Random(12345);
        for (int index = 0; index < _numDrops; index++)
        {
            _seeds[index] = ((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble());
        }
    }

    private static float Mod(float x, float y)
    {
        float result = x % y;
        // The C# remainder keeps the dividend's sign, so negatives are shifted into 0..y.
        return result < 0f ? result + y : result;
    }

    /// <summary>
    /// Fall speed of one drop in metres per second:
    /// <c>(MinimumSpeedMultiplier + seed × (Maximum − Minimum)) × fallRange</c>. The seed is
    /// clamped to [0, 1] so a non-[0,1] random source keeps the range.
    /// </summary>
    internal static float CalculateFallSpeed(float fallRange, float seed) =>
        (MinimumSpeedMultiplier + (Math.Clamp(seed, 0f, 1f) * (MaximumSpeedMultiplier - MinimumSpeedMultiplier))) * fallRange;

    /// <summary>
    /// The authored value if it is a <c>float</c>, the fallback otherwise.
    /// </summary>
    internal static float ReadFloat(GameTask task, string name, float fallback)
    {
        // Only a boxed float counts; an authored integer or text value falls back.
        return task.TryGetScriptValue(name, out var value) && value is float number ? number : fallback;
    }
}
