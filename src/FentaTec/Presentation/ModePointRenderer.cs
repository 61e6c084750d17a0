/*
 * Stages up to eight objective beacons per frame in one reusable vertex array and draws each
 * beacon as its own slice of one animated mesh. BombSites turns a layout and a mode report into
 * beacon marks. Draw builds each mark's camera-relative geometry with Build, creates the mesh on
 * first use with the fixed index list from Indices, uploads the vertices, then issues one
 * DrawModePoint per beacon. Dispose releases the mesh, and Draw throws after that.
 */
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Draws the animated objective beacons: a ground quad and a 2.2 m cylinder wall per
/// point, at most eight per frame. All beacons are staged in ONE preallocated animated mesh
/// and drawn as consecutive slices of its index buffer, so no mesh is created per frame.</summary>
public sealed class ModePointRenderer : IDisposable
{
    public const int MaximumPoints = 8;
    private const int Segments = 40;
    private const double WallMetres = 2.2;
    private const double LiftMetres = 0.06;
    /// <summary>
    /// Four ground-quad corners, plus a bottom and a top vertex for each of the 41 ring positions;
    /// the last ring position repeats the first at angle 2π so the wall's s coordinate can reach 1.
    /// </summary>
    private const int VerticesPerPoint = 4 + 2 * (Segments + 1);   // 86
    /// <summary>
    /// Two ground triangles plus two triangles per wall segment; with eight beacons the largest
    /// index is 687, which fits in a ushort.
    /// </summary>
    private const int IndicesPerPoint = 6 + 6 * Segments;          // 246

    private readonly IGraphicsDevice _device;
    private readonly Vertex3D[] _vertices = new Vertex3D[VerticesPerPoint * MaximumPoints];
    private MeshHandle _mesh = MeshHandle.None;
    private bool _disposed;

    public ModePointRenderer(IGraphicsDevice device) { _device = device; }

    /// <summary>Draws up to <see cref="MaximumPoints"/> beacons relative to the camera in the
    /// given projection, depth-tested but not writing depth.</summary>
    public void Draw(IReadOnlyList<ModePointMark> points, in Camera3D camera, in Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(points);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reset first so the count stays 0 when nothing is drawn or the device calls fail.
        LastDrawCount = 0;
        int count = Math.Min(points.Count, MaximumPoints);
        if (count == 0) return;
        var view = camera.Position;
        Array.Clear(_vertices);
        for (int i = 0; i < count; ++i)
            Build(points[i], view, i * VerticesPerPoint);
        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        Matrix4f modelView = camera.CreateModelView(camera.Position, Matrix3f.Identity);
        try
        {
            // The mesh is created once, with indices for all eight slots, and later frames only
            // re-upload vertices, so the index layout must match Build's vertex offsets.
            if (!_mesh.IsValid)
                _mesh = _device.CreateAnimatedMesh(_vertices, Indices());
            _device.UpdateAnimatedMesh(_mesh, _vertices);   // once per frame, whatever the batching
            _device.ClearPoseInterpolation();               // world-space: no bone lerp on this mesh
            for (int i = 0; i < count; ++i)
            {
                var mark = points[i];
                // The mark's own letter overrides whatever letter the look carried.
                var look = mark.Look with { Letter = mark.Letter };
                _device.DrawModePoint(_mesh, i * IndicesPerPoint, IndicesPerPoint, in modelView, in look);
            }
            LastDrawCount = count;
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
        {
        }
        finally { _device.SetDepthState(DepthState.TestAndWrite); }
    }

    /// <summary>Beacons actually drawn last frame.</summary>
    public int LastDrawCount { get; private set; }

    /// <summary>Marks for this frame from the mode report and layout: every bomb-site point as
    /// a ground cylinder (the planted site in its armed colours), and the armed bomb at its
    /// position.</summary>
    public static IReadOnlyList<ModePointMark> BombSites(Game.Multiplayer.Modes.MpLayout layout,
        Game.Multiplayer.Modes.ModeReport report, float seconds)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var beacons = new List<ModePointMark>();
        string planted = report?.Planted ?? string.Empty;
        foreach (var point in layout.Points)
        {
            if (point.Kind != Game.Multiplayer.Modes.MpPointKind.BombSite) continue;
            // An empty planted id never arms a site, even a site whose own id is empty.
            bool armed = planted.Length > 0 && point.Id == planted;
            // The first character of the id picks the letter: "b" gives 'B'-'A'+1 = 2, "Z" gives
            // 26 clamped to 3, and "1" gives a negative value clamped to 0; an empty id also gives
            // 0.
            int letter = point.Id.Length > 0
                ? Math.Clamp(char.ToUpperInvariant(point.Id[0]) - 'A' + 1, 0, 3) : 0;
            var look = armed
                ? new ModePointLook(1f, 0.16f, 0.08f, 2.4f, letter, seconds, Alarm: 1.0f)
                : new ModePointLook(1f, 0.62f, 0.14f, 1.8f, letter, seconds, Alarm: 0.0f);
            // The centre stays in layout units for Build to convert, while the radius is converted
            // here, so a radius of 8192 units gives 2 m.
            beacons.Add(new ModePointMark(new Vector3d(point.Position[0], point.Position[1], point.Position[2]),
                point.Radius / 4096.0, letter, look));
        }
        // The armed bomb gets an extra beacon with letter 0 and the default defuse distance as its
        // radius.
        if (report?.BombAt is { } bombAt)
            beacons.Add(new ModePointMark(bombAt,
                new Game.Multiplayer.Modes.BombSettings().DefuseMetres, 0,
                new ModePointLook(1f, 0.1f, 0.06f, 3f, 0, seconds, 1.0f)));
        return beacons;
    }

    private void Build(ModePointMark point, Vector3d eyeMetres, int first)
    {
        // The centre is in metres relative to the eye and raised slightly off the ground, so the
        // float vertex positions stay small near the camera.
        var centre = point.CentreUnits / 4096.0 - eyeMetres + new Vector3d(0, 0, LiftMetres);
        Vector3f At(double x, double y, double z) =>
            new((float)(centre.X + x), (float)(centre.Y + y), (float)(centre.Z + z));
        double r = point.RadiusMetres;
        var up = new Vector3f(0, 0, 1);
        // Ground-quad corners carry texture coordinates from -1 to 1 across the footprint.
        _vertices[first + 0] = new Vertex3D(At(-r, -r, 0), up, -1, -1, 0, 0, default, default);
        _vertices[first + 1] = new Vertex3D(At(r, -r, 0), up, 1, -1, 0, 0, default, default);
        _vertices[first + 2] = new Vertex3D(At(r, r, 0), up, 1, 1, 0, 0, default, default);
        _vertices[first + 3] = new Vertex3D(At(-r, r, 0), up, -1, 1, 0, 0, default, default);
        double wrap = r * 0.97;   // ring slightly inside the footprint
        for (int i = 0; i <= Segments; ++i)
        {
            double angle = 2 * Math.PI * i / Segments;
            double x = Math.Cos(angle) * wrap, y = Math.Sin(angle) * wrap;
            var side = new Vector3f((float)Math.Cos(angle), (float)Math.Sin(angle), 0);
            // s runs from 0 to 1 around the ring, and v is 0 at the base and 1 at the 2.2 m top.
            float s = (float)i / Segments;
            _vertices[first + 4 + i * 2] =
                new Vertex3D(At(x, y, 0), side, s, 0, 1, 0, default, default);
            _vertices[first + 4 + i * 2 + 1] =
                new Vertex3D(At(x, y, WallMetres), side, s, 1, 1, 0, default, default);
        }
    }

    private static ushort[] Indices()
    {
        var indices = new ushort[IndicesPerPoint * MaximumPoints];
        int o = 0;
        for (int point = 0; point < MaximumPoints; ++point)
        {
            int b = point * VerticesPerPoint;
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) indices[o++] = (ushort)(b + i);
            for (int i = 0; i < Segments; ++i)
            {
                int bottom = b + 4 + i * 2, top = bottom + 1;
                // After the ground quad's two triangles, each wall segment joins this bottom/top
                // pair to the next pair, which starts two vertices further on.
                foreach (int index in new[] { bottom, top, top + 2, bottom, top + 2, bottom + 2 })
                    indices[o++] = (ushort)index;
            }
        }
        return indices;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and the mesh is destroyed only if Draw ever created it.
        if (_disposed) return;
        _disposed = true;
        if (_mesh.IsValid) { _device.DestroyMesh(_mesh); _mesh = MeshHandle.None; }
    }
}
