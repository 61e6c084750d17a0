using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Draws the bomb at its level of detail</summary>
public sealed class BombRenderer : IDisposable
{
    private const string LogCategory = "Bomb";
    /// <summary>
    /// Positions and model vertices arrive in fixed point at 4096 units a metre, so 8192 units is 2
    /// m.
    /// </summary>
    private const float PositionFixedPointScale = 4096f;

    /// <summary>How far each level of detail reaches, in metres — nearest first.</summary>
    private static readonly double[] DetailMetres = [12d, 30d, 60d, 120d, 250d];

    /// <summary>Where the carried bomb sits, in metres, off the chest bone.</summary>
    private static readonly Vector3f CarriedOffsetMetres = new(0f, -0.17f, -0.02f);

    private readonly IFentaTecLogger _logger;
    private readonly IGraphicsDevice _device;

    /// <summary>The chassis textures, loaded once, on first use.</summary>
    private readonly Dictionary<string, TextureHandle> _textures;
    /// <summary>The whole LOD ladder, built on first bomb to draw — nearest first.</summary>
    private Detail[]? _details;

    /// <summary>
    /// Models drawn by name, loaded on first use; a model that did not load is kept as
    /// <see langword="null"/>.
    /// </summary>
    private readonly Dictionary<string, Detail> _loose;

    /// <summary>Where the world lights this run's vertices; <see langword="null"/> — one full-bright pass</summary>
    public FixedFunctionSun? Sun { get; set; }

    public int LastDrawCount { get; private set; }

    private bool _disposed;

    /// <summary>
    /// The device must also implement the draw-state, mesh and texture interfaces. The casts below
    /// throw InvalidCastException otherwise.
    /// </summary>
    public BombRenderer (IGraphicsDevice device, IFentaTecLogger? logger = null)
    {
        _device = device;
        _logger = logger ?? NullLogger.Instance;
        _textures = new(StringComparer.OrdinalIgnoreCase);
        _loose = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Draws every live bomb, each at its radius and turn</summary>
    /// <param name="bombs"><c>(fixed-point position, turn)</c> of each bomb</param>
    public void Draw (
        IReadOnlyList<(Vector3d Metres, float Radius)> bombs,
        in Camera3D camera, in Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(bombs);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reset before the early returns, so an empty list or an empty ladder reports 0.
        LastDrawCount = 0;

        if (bombs.Count == 0)
            return;

        // Load the LOD ladder once
        _details ??= Load();
        // An empty ladder is kept rather than null, so a load that failed entirely is not retried,
        // and every later call returns here.
        if (_details.Length == 0)
            return;

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);

        // No tint — a bomb takes its chassis's own colours
        _device.SetMaterialOverride(SurfaceMaterial.Default);

        foreach ((Vector3d metres, float radius) in bombs)
        {
            // For example, 49152 units becomes 12 m, which falls at the nearest reach.
            Vector3d at = metres / PositionFixedPointScale;
            double away = Vector3d.Distance(at, camera.Position);
            // Picks the first reach that covers the distance: 40 m gives level 2 (60 m), and past
            // 250 m it gives -1, so the bomb is not drawn.
            int level = Array.FindIndex(DetailMetres, d => away <= d);
            if (level < 0)
                continue;

            // Models that fail to load leave fewer details than the five reaches, so the level is
            // clamped to the farthest one that loaded.
            DrawDetail(_details[Math.Min(level, _details.Length - 1)], at,
                Matrix3f.RotationZ(radius), camera);
            LastDrawCount++;
        }

        // Resets the device's vertex sun, so the last bomb's lit direction does not stay set for
        // whatever draws next.
        _device.SetVertexSun(Vector3f.Zero);
    }

    /// <summary>The carried bomb, keyed at the player's chest bone</summary>
    public void DrawCarried (
        BoneAttachment chest, in Camera3D camera, in Matrix4f projection)
    {
        // The offset is scaled into fixed point (−0.17 m becomes −696.32 units) and turned by the
        // transposed chest rotation before being added to the bone position.
        Vector3f extent = chest.Rotation.Transposed()
            .Transform(CarriedOffsetMetres * PositionFixedPointScale);
        DrawModel("113_01_1", new BoneAttachment(
            chest.Position + new Vector3d(extent.X, extent.Y, extent.Z),
            chest.Rotation), camera, projection);
    }

    /// <summary>
    /// A named model at an attachment — a bomb off its pad, or a charge
    /// newly stuck to a wall.
    /// </summary>
    public void DrawModel (
        string model, BoneAttachment at, in Camera3D camera, in Matrix4f projection)
    {
        ArgumentException.ThrowIfNullOrEmpty(model);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Load the model on first use, and remember the miss too — a name
        // that will not load should not be asked of the archive each frame.
        if (!_loose.TryGetValue(model, out Detail? drawn))
        {
            // null: the model did not load
            _loose[model] = drawn = Load([model]) is [Detail d] ? d : null!;
        }

        // Beyond the table's last reach there is no bomb left to show.
        Vector3d metres = at.Position / PositionFixedPointScale;
        // A cached null from a failed load ends here each frame without touching the archive.
        if (drawn is null || Vector3d.Distance(metres, camera.Position) > DetailMetres[^1])
            return;

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
        DrawDetail(drawn, metres, at.Rotation, camera);
        _device.SetVertexSun(Vector3f.Zero);
    }

    /// <summary>Disposes every built mesh and every uploaded texture</summary>
    public void Dispose ()
    {
        if (_disposed)
            return;
        _disposed = true;

        List<Detail> uploaded = [.. _details ?? []];
        // Loose entries hold null for models that did not load, and OfType drops them.
        uploaded.AddRange(_loose.Values.OfType<Detail>());
        foreach (Detail detail in uploaded.ToArray())
        {
            _device.DestroyMesh(detail.Mesh);
        }
        foreach (TextureHandle texture in _textures.Values)
        {
            // Failed loads are cached as TextureHandle.None, which is never passed to
            // DestroyTexture.
            if (texture.IsValid)
                _device.DestroyTexture(texture);
        }

        _details = null;
        _loose.Clear();
        _textures.Clear();
    }

    // ------------------------------------------------------------------

    /// <summary>Draws one loaded model, one mesh draw per subset that has indices.</summary>
    private void DrawDetail (Detail drawn, Vector3d metres, Matrix3f orientation, in Camera3D camera)
    {
        // The sun turned into the model's own frame, else none.
        _device.SetVertexSun(Sun is { } sun ? orientation.Transform(sun.Direction) : Vector3f.Zero);

        // Projected through the camera's own model-view.
        Matrix4f model = camera.CreateModelView(metres, orientation);

        foreach (MeshSubset g in drawn.Geometry.Subsets)
        {
            if (g.IndexCount is 0)
                continue;
            // A subset with no material, or with no texture name for its slot, is drawn
            // untextured.
            TextureHandle texture = g.HasMaterial
                && BombKit.TextureOf(drawn.Model, g.MaterialSlot) is { } name
                    ? Texture(name)
                    : TextureHandle.None;
            _device.DrawMesh(drawn.Mesh, g.IndexOffset, g.IndexCount, in model,
                texture, TextureHandle.None, BlendMode.Opaque);
        }
    }

    /// <summary>
    /// With no names, this builds the whole ladder: "113_04_1" first, then the planted details. A
    /// model that fails is dropped, which shifts every later level nearer.
    /// </summary>
    private Detail[] Load(string[]? only = null)
    {
        List<Detail> built = [];
        string[] wanted = only ?? [
            "113_04_1", ..BombKit.PlantedDetails
        ];
        foreach (string name in wanted)
        {
            try
            {
                byte[]? bytes = BombKit.Model(name);
                // The 1/4096 scale turns vertex units into metres, to match the positions divided
                // above.
                MeshGeometry? geo = bytes is null
                    ? null
                    : MefMeshBuilder.Build(MefModel.Read(bytes, AssetFormatProfile.Igi2),
                        1f / PositionFixedPointScale);
                // A missing file or empty geometry is skipped without a warning.
                if (geo is null)
                    continue;
                built.Add(new(name, geo, _device.CreateMesh(geo.Vertices, geo.Indices)));
            }
            catch (Exception x) when (x is FormatException or ArgumentException
                or GraphicsDeviceException or InvalidDataException)
            {
                _logger.Warning(LogCategory,
                    $"The bomb's model '{name}' did not load: {x.Message}");
            }
        }

        return [.. built];
    }

    private TextureHandle Texture(string name)
    {
        if (_textures.TryGetValue(name, out TextureHandle cached))
            return cached;
        TextureHandle handle = TextureHandle.None;
        try
        {
            var file = BombKit.Texture(name);
            if (file is not null)
            {
                var image = TexFile.Load(file);
                handle = _device.CreateTexture(
                    new TextureDescription(image.Width, image.Height,
                        image.MipLevels, TextureFilter.Linear, TextureAddressMode.Repeat), image.Pixels);
            }
        }
        catch (Exception x) when (x is TextureFormatException or ArgumentException
            or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory,
                $"The bomb's texture '{name}' did not load: {x.Message}");
        }
        // A failed texture is cached too, so it is tried only once.
        _textures[name] = handle;
        return handle;
    }

    private sealed record Detail(string Model, MeshGeometry Geometry, MeshHandle Mesh);
}
