using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// Draws an I.G.I. 2 level's own sky: the gradient dome its level declared and the cloud
/// layers scrolled over it, from the resources the level references.
/// </summary>
/// <remarks>
/// The colour-table order and the sphere construction it feeds are in
/// <see cref="Igi2SkyDome"/>. The cloud layers scroll once per tick, at
/// <see cref="TicksPerSecond"/> ticks a second.
/// </remarks>
public sealed class Igi2SkyPresenter : ISkyPresenter, IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Layer[] _layers;
    private readonly MeshHandle _dome;
    private readonly int _domeIndexCount;

    /// <summary>The update ticks in a second.</summary>
    public const double TicksPerSecond = 60;

    public Igi2SkyPresenter(
        IGraphicsDevice device,
        FlatSkyTask sky,
        Func<string, TextureHandle>? textures = null,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(sky);

        _device = device;
        _logger = logger ?? NullLogger.Instance;
        Sky = sky;

        // The dome angle is declared in degrees; HalfAngleOf converts it, so 90 becomes about
        // 1.5708 radians.
        var (positions, colours) = Igi2SkyDome.Build(
            Igi2SkyDome.ColourTableFor(sky),
            Igi2SkyDome.HalfAngleOf(sky.DomeAngle));
        var vertices = new Vertex3D[positions.Length];
        for (var i = 0; i < positions.Length; i++)
        {
            // The dome's positions are brought down from world units by UnitsPerPosition.
            vertices[i] = new Vertex3D(
                positions[i] * (1f / UnitsPerPosition),
                normal: Vector3f.Zero,
                u: 0, v: 0,
                u2: 0, v2: 0,
                color: colours[i]);
        }

        var indices = SkyDomeGeometry.BuildIndices();

        _dome = _device.CreateMesh(vertices, indices);
        _domeIndexCount = indices.Length;
        // The cloud grid indices are built once and shared by every layer; only the vertices
        // change from frame to frame.
        _gridIndices = SkyCloudPlane.BuildIndices();

        // The cloud layers are the ones the level declared.
        _layers = CollectLayers(sky, textures).ToArray();

        _logger.Information(
            LogCategory,
            $"Sky: a dome of {vertices.Length} vertices over {sky.DomeAngle:0.#} degrees, " +
            $"{_layers.Length} cloud layer(s) at {sky.LayerHeight} m, fading by {sky.Distance} m.");
    }

    /// <summary>The sky's own log channel.</summary>
    public const string LogCategory = "igi2.sky";

    /// <summary>
    /// The world units in one unit of the positions this class draws: the dome is scaled
    /// down by it, and the layer height and distance scaled up by it.
    /// </summary>
    public const float UnitsPerPosition = 4096f;

    /// <summary>The indices of the cloud grid.</summary>
    private readonly ushort[] _gridIndices;

    /// <summary>
    /// One 340-vertex buffer is reused for every layer in turn, so each layer must be filled and
    /// uploaded before the next one overwrites it.
    /// </summary>
    private readonly Vertex3D[] _grid = new Vertex3D[340];
    private long _ticks;
    private bool _disposed;

    public FlatSkyTask Sky { get; }

    /// <summary>The number of cloud layers the level declared.</summary>
    public int LayerCount => _layers.Length;

    /// <summary>The sky's fog colour.</summary>
    public Vector3f FogColour => Sky.FogColour;

    public bool HasSky => true;

    /// <summary>The haze over the distant ground.</summary>
    public float FogAmount => Sky.FogAmount;

    /// <summary>The height of the cloud layers.</summary>
    public float PlaneHeight => Sky.LayerHeight;

    /// <summary>
    /// One update tick: every layer moves by its speed.
    /// </summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        for (var i = 0; i < _layers.Length; i++)
            _layers[i].Advance();
    }

    public bool IsGameOwnSky => true;

    /// <summary>
    /// Advances the layers to the frame's time, then draws under the frame's camera and
    /// projection.
    /// </summary>
    public void Draw(in SkyFrame frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        AdvanceTo(frame.Seconds);
        _device.SetProjection(frame.Projection);
        var camera = frame.Camera;
        Draw(camera);
    }

    /// <summary>
    /// Brings the cloud layers up to <paramref name="seconds"/> of elapsed time, one tick
    /// at a time. This is the half of <see cref="Draw(in SkyFrame)"/> that does not touch
    /// the device.
    /// </summary>
    public void AdvanceTo(double seconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A step back only resets the tick count; the layers do not scroll back.
        var ticks = (long)(seconds * TicksPerSecond);
        if (ticks < _ticks)
        {
            _ticks = ticks;
            return;
        }
        // Every tick missed is replayed one by one, so a long gap in seconds costs one Advance per
        // tick on each layer.
        for (var tick = _ticks; tick < ticks; tick++)
            Tick();
        _ticks = ticks;
    }

    /// <summary>
    /// The direction towards the sun, which the dome turns to face when it is set.
    /// </summary>
    public Func<Vector3f>? TowardsSun { get; set; }

    /// <summary>
    /// The dome's rotation about the vertical axis that turns it towards
    /// <paramref name="towardsSun"/>.
    /// </summary>
    public static Matrix3f DomeOrientation(Vector3f towardsSun)
    {
        // The yaw is measured from the Y axis towards X and then turned a further quarter turn; a
        // bearing straight along +Y gives a yaw of π/2.
        var yaw = MathF.Atan2(towardsSun.X, towardsSun.Y) + MathF.PI / 2f;
        var cos = MathF.Cos(yaw);
        var sin = MathF.Sin(yaw);
        // Only yaw is applied; Z stays fixed, so the dome never tilts, whatever the sun's height.
        return Matrix3f.FromRows(new(cos, sin, 0), new(-sin, cos, 0), new(0, 0, 1));
    }

    /// <summary>Draws the dome and the cloud layers around the camera.</summary>
    public void Draw(in Camera3D camera)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The dome is seen from inside, so it is drawn without culling and without depth.
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.Disabled);

        // The view is built at the camera's own position, so the dome and the clouds move with the
        // camera and are never reached.
        var modelView = camera.CreateModelView(camera.Position);
        // The dome turns towards the sun when a bearing is supplied and the preset allows it.
        var domeModelView = TowardsSun is { } sun && GraphicsPresetRegistry.Default.Current == GraphicsPreset.High
            ? camera.CreateModelView(camera.Position, DomeOrientation(sun()))
            : modelView;
        _device.DrawMesh(_dome, 0, _domeIndexCount, domeModelView, TextureHandle.None, TextureHandle.None, BlendMode.Opaque);

        // The clouds are laid out along the camera's forward row and not the dome's rotation, so
        // they do not turn with the sun.
        var forward = camera.Orientation.Row3;
        for (var i = 0; i < _layers.Length; i++)
            DrawLayer(_layers[i], forward, modelView);
    }

    private static List<Layer> CollectLayers(FlatSkyTask sky, Func<string, TextureHandle>? textures)
    {
        var layers = new List<Layer>();
        foreach (var child in sky.Children)
        {
            if (child is FlatSkyLayerTask layer)
                layers.Add(new Layer(layer, textures?.Invoke(layer.TextureResource) ?? TextureHandle.None));
        }
        return layers;
    }

    private void DrawLayer(Layer layer, Vector3f forward, in Matrix4f modelView)
    {
        var grid = _grid.AsSpan();
        var sample = layer.Describe(Sky);
        SkyCloudPlane.Fill(grid, in sample, forward);

        try
        {
            layer.Upload(_device, _grid, _gridIndices);
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"The cloud grid did not upload: {exception.Message}");
            return;
        }

        _device.DrawMesh(
            layer.Mesh,
            indexOffset: 0,
            _gridIndices.Length,
            modelView,
            layer.Texture,
            TextureHandle.None,
            BlendMode.AlphaBlend);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set first so a repeated Dispose returns at once and releases nothing twice.
        _disposed = true;
        _device.DestroyMesh(_dome);
        foreach (var layer in _layers)
            layer.Release(_device);
    }

    public override string ToString() =>
        $"I.G.I. 2 sky, {_domeIndexCount / 3} dome triangles and {_layers.Length} cloud layer(s)";

    /// <inheritdoc/>
    void ISkyPresenter.Draw(in SkyFrame frame) => Draw(frame);

    /// <summary>One of the level's cloud layers, with the device resources it draws through.</summary>
    private sealed class Layer(FlatSkyLayerTask task, TextureHandle texture)
    {
        private float _scrollU;
        private float _scrollV;

        public TextureHandle Texture { get; } = texture;
        public MeshHandle Mesh { get; private set; } = MeshHandle.None;

        public void Advance()
        {
            // Scrolling is per tick and not per second, so the layer speeds are in units per tick
            // at 60 ticks a second.
            _scrollU = SkyCloudPlane.AdvanceScroll(_scrollU, task.SpeedX);
            _scrollV = SkyCloudPlane.AdvanceScroll(_scrollV, task.SpeedY);
        }

        public SkyCloudLayerSample Describe(FlatSkyTask sky) => new(
            PlaneHeightUnits: sky.LayerHeight * UnitsPerPosition,
            DistanceUnits: sky.Distance * UnitsPerPosition,
            FogAmount: sky.FogAmount,
            UnitsPerPosition,
            task.Scale,
            _scrollU,
            _scrollV,
            task.Alpha,
            task.Colour);

        /// <summary>
        /// Writes the grid, creating its animated mesh the first time and updating it after.
        /// </summary>
        public void Upload(IGraphicsDevice device, Vertex3D[] vertices, ushort[] indices)
        {
            // The mesh is created from the first upload's vertices and indices; later uploads
            // replace only the vertices, so the index count must stay fixed.
            if (Mesh.IsValid)
            {
                device.UpdateAnimatedMesh(Mesh, vertices);
                return;
            }
            Mesh = device.CreateAnimatedMesh(vertices, indices);
        }

        public void Release(IGraphicsDevice device)
        {
            if (Mesh.IsValid)
            {
                device.DestroyMesh(Mesh);
                Mesh = MeshHandle.None;
            }
            if (Texture.IsValid)
                device.DestroyTexture(Texture);
        }
    }
}
