namespace FentaTec.Presentation.Igi2.World;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;
using FentaTec.Rendering;

/// <summary>
/// Draws a level's water sheets: each frame every sheet is tessellated
/// around the eye, uploaded into one of a small ring of meshes and drawn
/// with the water shader.
/// </summary>
/// <remarks>
/// <para>
/// Coordinates handed to the tessellation are record units around the
/// sheet's centre, 4096 to the metre; the draw itself is placed in metres.
/// </para>
/// </remarks>
public sealed class Igi2WaterPresenter : IWaterPresenter, IDisposable {
    /// <summary>Where this shell's diagnostics go.</summary>
    public const string LogCategory = "igi2.water";

    private const int MeshRing = 3;

    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    private readonly Func<int,int> _envmapSlot;
    private readonly Func<double,double,double?>? _ground;
    private readonly Igi2WaterLight _light;
    private readonly Sheet[] _sheets;
    private readonly Igi2WaterTessellation _tessellation = new();
    private bool _disposed;

    /// <summary>
    /// Binds the presenter and takes one candidate sheet per surface.
    /// </summary>
    /// <param name="cubes">A sheet's cube faces, already on the device. Absent or empty leaves the sheet without a reflection cube.</param>
    public Igi2WaterPresenter(IGraphicsDevice device,Igi2WaterSurface surface,
        Func<Igi2WaterSheet,IReadOnlyList<TextureHandle>>? cubes = null,
        IFentaTecLogger? logger = null,Func<int,int>? envmapSlot = null,
        Func<double,double,double?>? ground = null,
        Igi2WaterLight light = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(surface);

        _device = device;
        _logger = logger ?? NullLogger.Instance;
        // Without a slot function every sheet asks for slot zero, which is the first cube face.
        _envmapSlot = envmapSlot ?? (_ => 0);
        _ground = ground;
        _light = light;
        _sheets = surface.Sheets
            .Select(sheet => new Sheet(sheet,Igi2WaterWaveField.For(sheet),
                cubes?.Invoke(sheet) ?? Array.Empty<TextureHandle>()))
            .ToArray();

        _logger.Information(LogCategory,$"Water: {_sheets.Length} sheet(s), "
            +$"{_sheets.Count(s => s.Cube.IsValid)} reflecting a baked cube.");
    }


    /// <summary>How many candidate sheets the level contains.</summary>
    public int SheetCount => _sheets.Length;

    /// <summary>One line for the log.</summary>
    public string Summary => ToString();

    /// <summary>
    /// How close a ground lies below the surface, as a fraction of the
    /// absorption reach: one where they coincide, zero at or beyond the reach
    /// or where there is no ground.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The absorption length is in metres and is converted at 4096 units to
    /// the metre.
    /// </para>
    /// </remarks>
    public static float ShallownessAt(double surface,double? ground,float absorptionLength) {
        if (ground is not { } depth) return 0f;

        var below = Math.Abs(surface - depth);
        // An absorption length of 0.5 metres reaches 2048 units, so a ground 1024 units below
        // gives a shallowness of 0.5.
        var reach = absorptionLength * 4096.0;
        // A zero or negative reach gives zero and avoids dividing by zero.
        return below <= reach && reach > 0
            ? (float)(1 - below / reach)
            : 0f;
    }

    /// <summary>Draws every sheet.</summary>
    public void Draw(in WaterFrame frame) {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // With no sheets the projection is never set.
        if (_sheets.Length == 0) return;

        var projection = frame.Projection;
        // The projection is set once here, before any sheet is drawn, and every sheet shares it.
        _device.SetProjection(ref projection);
        foreach (var sheet in _sheets) Draw(sheet,frame);
    }

    /// <summary>Releases the mesh storage this presenter allocated.</summary>
    public void Dispose() {
        // A second dispose does nothing, so the meshes are never destroyed twice.
        if (_disposed) return;
        _disposed = true;
        foreach (Sheet sheet in _sheets) sheet.Release(_device);
    }

    /// <inheritdoc />
    public override string ToString() => $"I.G.I. 2 water, {_sheets.Length} sheet(s)";

    private void Draw(Sheet sheet,in WaterFrame frame) {
        var definition = sheet.Definition;
        var sheetCentre = WorldScene.ToMetres(definition.Centre);
        var camera = frame.Camera;
        // The eye is taken relative to the sheet's centre in metres and then scaled to record
        // units, because the tessellation and the wave field both work in units around the centre.
        Vector3f eye = new(
            (float)(camera.Position.X-sheetCentre.X),
            (float)(camera.Position.Y-sheetCentre.Y),
            (float)(camera.Position.Z-sheetCentre.Z));
        Vector3f eyeRecordUnits = eye*4096f;

        _tessellation.Build(in definition,sheet.Field,frame.Seconds,eyeRecordUnits,
            camera.Orientation,frame.Projection,_ground);
        // The mesh is built before upload. If the upload fails, the sheet is skipped for this
        // frame and the ring slot has still moved on.
        MeshHandle mesh;
        try {
            mesh = sheet.NextMesh(_device);
            _device.UploadMeshRange(mesh,0,_tessellation.Vertices,0,_tessellation.Indices);
        } catch (Exception error) when (error is ArgumentException or GraphicsDeviceException) {
            _logger.Warning(LogCategory,$"A water sheet did not upload: {error.Message}");
            return;
        }

        // The eye is below the water when the surface under it stands higher.
        var submergence = sheet.Field.HeightAt(eyeRecordUnits.X,eyeRecordUnits.Y,frame.Seconds);
        var sightless = submergence < eyeRecordUnits.Z;

        var shading = new WaterShading(eye,_light.SunDirection,_light.SunColour,_light.Ambient,
            definition.Colour,definition.Specular,definition.MaxReflectionAngle,
            sightless);
        var modelView = camera.CreateModelView(sheetCentre,Matrix3f.Identity);
        _device.DrawWater(mesh,0,_tessellation.IndexCount,
            ref modelView,
            sheet.CubeFor(_envmapSlot(definition.TaskId)),
            ref shading);
    }

    // A ring of meshes per sheet: while one may still be in use by the GPU
    // the next is being filled, so a single mesh rebuilt every draw could be
    // overwritten before it is drawn.
    private sealed class Sheet(Igi2WaterSheet definition,Igi2WaterWaveField field,
        IReadOnlyList<TextureHandle> cubes)
    {
        private readonly TextureHandle[] _cubes = cubes.ToArray();
        private readonly MeshHandle[] _meshes = Enumerable.Repeat(MeshHandle.None,MeshRing).ToArray();
        private int _next;

        /// <summary>The sheet as the level names it.</summary>
        public Igi2WaterSheet Definition { get; } = definition;

        /// <summary>The motion this sheet is drawn with.</summary>
        public Igi2WaterWaveField Field { get; } = field;

        /// <summary>The first cube face, or none when the sheet has no cube.</summary>
        public TextureHandle Cube => _cubes.Length == 0 ? TextureHandle.None : _cubes[0];

        /// <summary>The cube face a slot names, or the first face if the slot is out of range or unbound.</summary>
        public TextureHandle CubeFor(int slot) =>
            slot >= 0 && slot < _cubes.Length && _cubes[slot].IsValid ? _cubes[slot] : Cube;


        /// <summary>The next frame's storage, created once and rebuilt by upload thereafter.</summary>
        public MeshHandle NextMesh(IGraphicsDevice device) {
            // Moving on before use makes each call hand out a different buffer from the last two,
            // so a buffer is refilled only every third frame.
            _next = (_next + 1) % MeshRing;
            // Storage is sized for the largest possible build and created the first time its slot
            // comes round; after that it is only overwritten.
            if (!_meshes[_next].IsValid)
                _meshes[_next] = device.CreateMeshStorage(Igi2WaterTessellation.MaximumVertices,
                    Igi2WaterTessellation.MaximumIndices);
            return _meshes[_next];
        }

        /// <summary>Frees every buffer this sheet allocated.</summary>
        public void Release(IGraphicsDevice device) {
            for (var i = 0; i < _meshes.Length; i++) {
                if (!_meshes[i].IsValid) continue;
                device.DestroyMesh(_meshes[i]);
                _meshes[i] = MeshHandle.None;
            }
        }
    }
}
