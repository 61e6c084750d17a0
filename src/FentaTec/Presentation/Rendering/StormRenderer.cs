using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Weather: rain falling through a volume that travels with the camera.
/// </summary>
public sealed class StormRenderer : IDisposable
{
    private const string LogCategory = "Storm";

    /// <summary>The most rain particles the renderer will ever show at once.</summary>
    public const int MaximumDrops = 12000;

    /// <summary>How many splashes a screen can hold.</summary>
    public const int MaximumSplashes = 4000;

    /// <summary>How many falling sheets the renderer keeps.</summary>
    public const int MaximumCurtains = 64;

    /// <summary>Cells per side of each sprite sheet.</summary>
    public const int SheetCells = 10;

    /// <summary>The frames of one pool's splash cycle.</summary>
    public const int SplashFrames = 8;

    /// <summary>The splash cycle's columns.</summary>
    public const int SplashColumns = 4;

    /// <summary>The splash cycle's rows.</summary>
    public const int SplashFrameRows = 2;

    /// <summary>How many distinct splash variants there are.</summary>
    public const int SplashVariants = 3;

    /// <summary>The whole splash atlas's rows.</summary>
    public const int SplashRows = 7;

    /// <summary>The foot row of the splash atlas.</summary>
    public const int SplashBlobRow = 6;

    /// <summary>The droplet sheet.</summary>
    public const string DropletSheetAsset = "rain_droplet.png";

    /// <summary>The focused falling streaks.</summary>
    public const string FocusedSheetAsset = "rain_streaks.png";

    /// <summary>The defocused falling streaks.</summary>
    public const string DefocusedSheetAsset = "rain_streaks_defocused.png";

    /// <summary>The splash sheet.</summary>
    public const string SplashSheetAsset = "rain_splashes.png";

    /// <summary>The falling-sheet cells.</summary>
    public const string CurtainSheetAsset = "rain_curtain.png";

    private static readonly SurfaceMaterial DropMaterial = new(1f, 0f, 1f, false, true, false, false, false);

    // The drops use the same material with the rain flag set.
    private static readonly SurfaceMaterial RainMaterial = DropMaterial with { Rain = true };

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly PrecipitationGeometry _geometry;
    private readonly PrecipitationSimulation _simulation = new();

    private Vertex3D[] _vertices = [];
    private ushort[] _indices = [];
    private MeshHandle _mesh = MeshHandle.None;

    // Where the falling strata meet in the droplet sheet, as the sheet builder reports it.
    private float _sheetSplitV = 0.5f;

    private TextureHandle _dropSprite = TextureHandle.None;
    private TextureHandle _splashSprite = TextureHandle.None;
    private TextureHandle _curtainSprite = TextureHandle.None;
    private PrecipitationSettings _settings = PrecipitationSettings.Default;
    private int _lastQuads;
    private bool _reportedSpriteFailure;
    private bool _disposed;

    public StormRenderer(IGraphicsDevice device, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _geometry = new PrecipitationGeometry(_simulation);
        _logger = logger ?? NullLogger.Instance;
        Resize(_settings);
    }

    /// <summary>Whether any precipitation should be falling this pass. A dry night costs nothing.</summary>
    public bool Enabled { get; set; }

    /// <summary>The ground the rain lands on; left unset there is none.</summary>
    public WorldRayCast? Ground { get; set; }

    /// <summary>The ground height used when <see cref="Ground" /> has none.</summary>
    public double GroundHeightMetres { get; set; } = double.NegativeInfinity;

    /// <summary>World units per metre.</summary>
    public double UnitsPerMetre { get; set; } = 4096d;

    /// <summary>Whether the player is indoors.</summary>
    public bool Indoors { get; set; }

    /// <summary>How many drops are currently alive.</summary>
    public int LiveDrops => _simulation.LiveDrops;

    /// <summary>How many pool splashes are currently alive.</summary>
    public int LiveSplashes => _simulation.LiveSplashes;
    public PrecipitationSettings Settings => _settings;
    public bool IsActive => Enabled && _settings.Intensity > 0f;

    /// <summary>
    /// Applies the weather's rain settings and resizes the particle reservoir to match.
    /// </summary>
    /// <param name="settings">Normalized world-owned rain tuning.</param>
    public void Configure(PrecipitationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        Resize(settings);
    }

    /// <summary>Installs <paramref name="shelter" />'s field in the simulation.</summary>
    public void SetShelter(ShelterHeightField shelter)
    {
        _simulation.SetShelter(shelter);
    }

    /// <summary>Advances the simulation; no rendering here.</summary>
    /// <param name="eyeMetres">The camera position.</param>
    public void Tick(Vector3d eyeMetres)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // With the rain off or no drop slots, the simulation is halted instead of ticked, so
        // nothing keeps falling while the weather is dry.
        if (!IsActive || _simulation.DropCapacity == 0)
        {
            _simulation.Halt();
            return;
        }

        _simulation.Tick(eyeMetres, _settings, GroundHeightMetres, Ground, UnitsPerMetre);
    }

    /// <summary>Draws the visible falling sheets, pool splashes and drops.</summary>
    /// <param name="lamps">The torch-light this frame (see <see cref="StormLamp"/>).</param>
    /// <param name="veil">The overcast veil the rain is diluted with.</param>
    public void Draw(in Camera3D camera, in Matrix4f projection, float interpolation, in Vector3f sunDirection,
        in Vector3f sunColour, in Vector3f ambientColour, float seconds,
        ReadOnlySpan<StormLamp> lamps = default, float veil = 0f)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A dry frame resets _lastQuads. The next wet frame then has no stale range to clear,
        // since every quad it draws is rewritten.
        if (!IsActive)
        {
            _lastQuads = 0;
            return;
        }

        var eye = camera.Position;
        TextureHandle curtainTexture;
        TextureHandle splashTexture;
        TextureHandle dropTexture;
        // The sheets are built and uploaded lazily on the first active draw. A failure is logged
        // only once, but each later frame still retries, and the frame is skipped.
        try
        {
            curtainTexture = CurtainSprite();
            splashTexture = SplashSprite();
            dropTexture = DropSprite();
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            if (!_reportedSpriteFailure)
            {
                _reportedSpriteFailure = true;
                _logger.Warning(
                    LogCategory,
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"The storm's sprite sheets would not load ({exception.Message}); nothing is drawn."));
            }

            _lastQuads = 0;
            return;
        }

        var settings = _settings;

        // The three builders share one vertex array in a fixed order: curtains from quad 0,
        // splashes after them, drops after both. Each takes the running quad count as its start,
        // and the Submit calls below rely on the same offsets.
        var curtains = _geometry.BuildCurtains(_vertices, settings, eye, 0);
        var splashes = _geometry.BuildSplashes(_vertices, settings, eye, curtains, in ambientColour);
        // The droplet seam is read here, so this call must stay after DropSprite() has run, which
        // is what sets it from the sheet builder.
        var drops = _geometry.BuildDrops(_vertices, settings, _sheetSplitV, eye, curtains + splashes,
            interpolation, in sunDirection, in sunColour, in ambientColour, seconds, lamps, veil);
        var quads = curtains + splashes + drops;

        if (quads == 0)
        {
            _lastQuads = 0;
            return;
        }

        // Vertices a previous, richer frame wrote are still in the buffer beyond the range this frame
        // draws; clear from this frame's end to last frame's.
        if (_lastQuads > quads)
        {
            // Only the tail between this frame's quads and last frame's is cleared: at 4 vertices
            // per quad, dropping from 500 quads to 300 zeroes vertices 1200 to 1999. Everything
            // below 1200 was just rewritten by the builders.
            Array.Clear(_vertices, quads * 4, (_lastQuads - quads) * 4);
        }

        _lastQuads = quads;

        _device.SetProjection(in projection);
        // Culling is off so a quad shows from either side.
        _device.SetCullMode(CullMode.None);
        // Depth is tested but never written, so overlapping translucent quads do not hide each
        // other.
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(DropMaterial);

        var modelView = camera.CreateModelView(camera.Position);

        try
        {
            // The mesh is created with the whole vertex array and full index list. After that,
            // only the live prefix is uploaded.
            if (!_mesh.IsValid)
            {
                // One long-lived mesh per renderer; UpdateAnimatedMesh rewrites the active quads each frame.
                _mesh = _device.CreateAnimatedMesh(_vertices, _indices);
            }

            _device.UpdateAnimatedMesh(_mesh, _vertices.AsSpan(0, quads * 4));
            _device.ClearPoseInterpolation();

            // One batch per sheet.
            Submit(0, curtains, modelView, curtainTexture);
            Submit(curtains, splashes, modelView, splashTexture);

            // The drops take the rain material.
            _device.SetMaterialOverride(RainMaterial);
            Submit(curtains + splashes, drops, modelView, dropTexture);
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            // A failed upload or draw skips this frame rather than taking it down.
        }
        finally
        {
            _device.SetDepthState(DepthState.TestAndWrite);
            _device.SetMaterialOverride(SurfaceMaterial.Default);
        }
    }

    public void Clear()
    {
        _simulation.Clear();
        _lastQuads = 0;
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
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

        // Only handles that were actually loaded are destroyed. Sheets never drawn stay None and
        // are skipped.
        foreach (var sprite in (ReadOnlySpan<TextureHandle>)[_dropSprite, _splashSprite, _curtainSprite])
        {
            if (sprite.IsValid)
            {
                _device.DestroyTexture(sprite);
            }
        }

        _dropSprite = _splashSprite = _curtainSprite = TextureHandle.None;
    }


    private void Submit(int firstQuad, int quads, in Matrix4f modelView, TextureHandle texture)
    {
        if (quads <= 0)
        {
            return;
        }

        // Each quad takes six indices, so quad offsets and counts are scaled by 6. For example, 10
        // curtains put the first splash at index 60.
        _device.DrawMesh(
            _mesh,
            firstQuad * 6,
            quads * 6,
            in modelView,
            texture,
            TextureHandle.None,
            BlendMode.AlphaBlend);
    }

    // --- sizing --
    private void Resize(PrecipitationSettings settings)
    {
        // Only the drop reservoir scales with the weather: the curtains and the splashes are capped by
        // their slots. Anything else reallocates and rebuilds the mesh on the next draw.
        var drops = Math.Clamp((int)(settings.SteadyStateDrops() * 1.15f) + 32, 0, MaximumDrops);

        // A matching capacity is skipped only once the buffers exist. The constructor's first call
        // always falls through, because _vertices starts out empty.
        if (drops == _simulation.DropCapacity && _vertices.Length != 0)
        {
            return;
        }

        _simulation.Resize(drops);

        // Curtains and splashes always keep their full slot counts, so the buffer covers the drop
        // capacity plus both maxima even when fewer drops are alive.
        var quads = _simulation.DropCapacity + MaximumSplashes + MaximumCurtains;
        _vertices = new Vertex3D[quads * 4];
        _indices = QuadIndices.Build(quads);
        // The new array starts zeroed, so nothing from the old size remains to be cleared.
        _lastQuads = 0;
        // The old mesh was created with the old buffer size. It is destroyed here, and Draw
        // creates a fresh one from the new arrays on its next call.
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }

        _logger.Information(
            LogCategory,
            string.Create(
                CultureInfo.InvariantCulture,
                $"Storm sized for {_simulation.DropCapacity} drop(s), {MaximumSplashes} splash(es), {MaximumCurtains} sheet(s)."));
    }

    private TextureHandle DropSprite()
    {
        if (_dropSprite.IsValid)
        {
            return _dropSprite;
        }

        var (cells, width, height, seam) = PrecipitationSpriteSheets.BuildDropSheet(_logger);
        _sheetSplitV = seam;

        _dropSprite = PrecipitationSpriteSheets.UploadSheet(
            _device, cells, width, height,
            cellWidth: width / SheetCells);
        return _dropSprite;
    }

    private TextureHandle SplashSprite()
    {
        if (_splashSprite.IsValid)
        {
            return _splashSprite;
        }

        var (cells, width, height) = PrecipitationSpriteSheets.BuildSplashSheet(_logger);
        _splashSprite = PrecipitationSpriteSheets.UploadSheet(
            _device, cells, width, height, cellWidth: width / SplashColumns);
        return _splashSprite;
    }

    private TextureHandle CurtainSprite()
    {
        if (_curtainSprite.IsValid)
        {
            return _curtainSprite;
        }

        var (cells, width, height) = PrecipitationSpriteSheets.BuildCurtainSheet(_logger);

        // The curtain sheet is uploaded with one column per pixel of width.
        _curtainSprite = PrecipitationSpriteSheets.UploadSheet(_device, cells, width, height, cellWidth: width);
        return _curtainSprite;
    }
}
