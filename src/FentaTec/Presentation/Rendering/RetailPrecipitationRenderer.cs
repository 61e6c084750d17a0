using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Retail rain and snow: a 12x12 grid of drop cells, re-cast as the camera moves and fitted over
/// the local ground. The placement and velocity of the drops live in
/// <see cref="RetailPrecipitation"/>; this class only draws what it reports.
/// </summary>
public sealed partial class RetailPrecipitationRenderer : IDisposable
{
    public const int MaximumQuads = 16000;

    private const int Wide = 12;
    private const int Ring = Wide;
    private const int Layers = 3;
    private const int Drawn = 9;
    private const double Spacing = 10895.3603515625;
    /// <summary>The grid's origin in game units.</summary>
    private const double GridOrigin = 59924.48193359375;
    /// <summary>The base height of the drop layers.</summary>
    private const double LayerOrigin = 36864;
    /// <summary>top = base above the eye.</summary>
    private const double Top = 0x12000;
    private const float Pitch = 8192;
    /// <summary>A rain streak's length in game units.</summary>
    private const float StreakUnits = 2048;
    private const float FlakeUnits = 81.92f;
    private const int FirstBudget = 10000;

    private readonly IGraphicsDevice _device;
    private readonly PrecipitationStyle _style;
    private readonly Cell[] _cells = new Cell[Wide * Wide];
    private readonly List<int>[] _groups =
    [
        [], [], [], []
    ];
    private readonly List<float>[] _groupHeights = [[], [], [], []];
    private readonly List<(double Distance, int I, int J)> _blocks = [];
    private readonly WeatherDrop[] _placed = new WeatherDrop[80];
    private readonly Vertex3D[] _vertices = new Vertex3D[MaximumQuads * 4];
    private readonly ushort[] _indices = QuadIndices.Build(MaximumQuads);
    private Vector3f[] _offsets = [Vector3f.Zero];

    private MeshHandle _mesh = MeshHandle.None;
    private bool _hasLast;
    private Vector3d _last;
    private bool _disposed;

    public RetailPrecipitationRenderer(IGraphicsDevice device, PrecipitationStyle style)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _style = style;
    }

    /// <summary>The precipitation texture.</summary>
    public TextureHandle Texture { get; set; } = TextureHandle.None;
    /// <summary>The colour of the rain streaks.</summary>
    public Bgra32 Colour { get; set; } = new Bgra32(255, 255, 255, 80);

    /// <summary>How far above the eye a cell's ground cast starts.</summary>
    public double HeightUnits { get; set; } = 204800;
    /// <summary>How far below its start a cell's ground is cast.</summary>
    public double FallUnits { get; set; } = 7 * 40960;
    /// <summary>The offsets at which every flake is repeated.</summary>
    public IReadOnlyList<Vector3f> Copies
    {
        get => _offsets;
        // An empty or null list falls back to a single zero offset so flakes are always drawn at
        // least once.
        set => _offsets = value is { Count: > 0 } ? [.. value] : [Vector3f.Zero];
    }

    /// <summary>Forgets every cell, so the next draw fills the grid anew.</summary>
    public void Reset()
    {
        Array.Clear(_cells);
        _hasLast = false;
    }

    /// <summary>Draws the field.</summary>
    /// <param name="projection">The view's projection, which fixes the streak width.</param>
    /// <param name="viewportHeight">The viewport height that seeds the pixel factor.</param>
    public void Draw(RetailPrecipitation weather, in Camera3D camera, in Matrix4f projection,
        int viewportHeight, WorldRayCast ground, float blend = 1)
    {
        ArgumentNullException.ThrowIfNull(weather);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Clearing _hasLast makes the next visible frame refill with the full first budget instead
        // of a movement-based one.
        if (weather.Fade is 0 || weather.Count is 0) { _hasLast = false; return; }

        // Camera positions are in world units scaled by 4096 to game units; emitted vertices
        // divide back by 4096.
        var eye = camera.Position * 4096d;
        var (ci, cj) = UpdateRing(eye, ground);
        var drops = Placed(weather, blend);
        BuildGroups(drops);

        // The layer floor is snapped to whole multiples of the 3 * Pitch layer height, so layers
        // stay fixed in the world as the eye moves vertically.
        var floor = Math.Floor((eye.Z - LayerOrigin) / (3 * Pitch) + 0.5) * (3 * Pitch);
        // the camera basis
        var orientation = camera.Orientation;
        var right = new Vector3f(orientation.M11, orientation.M12, orientation.M13);
        var up = new Vector3f(orientation.M21, orientation.M22, orientation.M23);
        var forward = new Vector3f(orientation.M31, orientation.M32, orientation.M33);

        _blocks.Clear();
        for (var i = 0; i < Drawn; i++)
        {
            for (var j = 0; j < Drawn; j++)
            {
                // Blocks start one past the camera's ring index and take corner cells up to +1
                // further, so the 9x9 drawn blocks use ring cells ci+1 through ci+10 and never
                // span the seam at ci.
                var wi = (ci + 1 + i) % Ring; var wj = (cj + 1 + j) % Ring;
                if (!Known(wi, wj) || !Known(wi, wj + 1) || !Known(wi + 1, wj) || !Known(wi + 1, wj + 1))
                    continue;
                var nearest = Math.Max(Math.Max(Depth(wi, wj, eye, forward, floor),
                    Depth(wi, wj + 1, eye, forward, floor)),
                    Math.Max(Depth(wi + 1, wj, eye, forward, floor),
                        Depth(wi + 1, wj + 1, eye, forward, floor)));
                _blocks.Add((nearest, wi, wj));
            }
        }
        // Blocks are drawn deepest first so alpha-blended drops behind are laid down before nearer
        // ones.
        _blocks.Sort((x, y) => y.Distance.CompareTo(x.Distance));

        // One pixel's height at unit depth in view space; multiplied by depth later, it keeps
        // streaks about one pixel wide on screen.
        var pixel = 2f / Math.Max(viewportHeight, 1) / Math.Max(MathF.Abs(projection.M22), 1e-6f);
        int quads = 0;
        var lines = (int)_style is 0 && !weather.IsSnow;

        foreach (var block in _blocks)
        {
            ref var corner = ref At(block.I, block.J);
            var nearestGround = Math.Max(Math.Max(At(block.I, block.J).Z, At(block.I, block.J + 1).Z),
                Math.Max(At(block.I + 1, block.J).Z, At(block.I + 1, block.J + 1).Z));
            // The cell's parity in X and Y picks one of four drop groups (0 to 3), so neighbouring
            // blocks show different drop patterns.
            var cell = ((int)Math.Floor(corner.Y / Spacing) & 1) << 1
                | (int)Math.Floor(corner.X / Spacing) & 1;
            var localFloor = nearestGround - floor - Top;

            for (var offset = 1; offset <= Layers; offset++)
            {
                var layerFloor = floor + Top - offset * 3 * Pitch;
                // Height of the ground above this layer's floor; Showing uses it to hide drops
                // that would sit below the ground.
                var inTunnel = localFloor + offset * 3 * Pitch;
                var count = Showing(cell, inTunnel);
                if (lines)
                {
                    quads = EmitLines(weather, cell, count, corner.X, corner.Y,
                        layerFloor, eye, quads, forward, pixel);
                    // A full buffer ends the layers of this block only; later blocks still call
                    // EmitLines, which emits nothing once the limit is reached.
                    if (quads == MaximumQuads) break;
                    continue;
                }

                for (var slot = 0; slot < count && quads < MaximumQuads; slot++)
                {
                    var drop = drops[_groups[cell][slot]];
                    var position = new Vector3d(corner.X + drop.X,
                        corner.Y + drop.Y, layerFloor + drop.Z);
                    quads = Emit(weather, position - eye, quads, right, up, forward, pixel);
                }
            }
        }

        if (quads is 0) return;
        if (!_mesh.IsValid)
            _mesh = _device.CreateAnimatedMesh(_vertices, _indices);
        _device.ClearPoseInterpolation();
        _device.UpdateAnimatedMesh(_mesh, _vertices.AsSpan(0, quads * 4));

        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(Unlit);
        // The finally restores the default material and depth writes even if drawing throws, so
        // later draws are not left unlit or without depth writes.
        try
        {
            var texture = (int)_style is 0 && !weather.IsSnow ? TextureHandle.None : Texture;
            _device.DrawMesh(_mesh, 0, quads * 6, camera.CreateModelView(camera.Position), texture,
                TextureHandle.None, BlendMode.AlphaBlend);
        }
        finally
        {
            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.SetDepthState(DepthState.TestAndWrite);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }
    }

    private (int I, int J) UpdateRing(Vector3d eye, WorldRayCast ground)
    {
        var gx = (int)Math.Floor((eye.X - GridOrigin) / Spacing + 0.5);
        var gy = (int)Math.Floor((eye.Y - GridOrigin) / Spacing + 0.5);
        var si = ((gx % Ring) + Ring) % Ring;
        var sj = ((gy % Ring) + Ring) % Ring;

        // the refill budget grows with how far the camera moved since the last frame
        var budget = _hasLast
            ? (int)Math.Ceiling(Math.Abs(eye.X - _last.X) / Spacing * 12)
                + (int)Math.Ceiling(Math.Abs(eye.Y - _last.Y) / Spacing * 12)
            : FirstBudget;
        _last = eye;
        _hasLast = true;

        var baseX = (gx - si) * Spacing;
        var baseY = (gy - sj) * Spacing;
        // cells before the ring's seam belong to the next lap of the grid
        const double Wrap = Ring * Spacing;
        WorldRayHit hit = default;
        for (var i = 0; i < Ring; i++)
        {
            // Cells before the seam sit one full lap (12 * Spacing) further along, so the ring
            // always covers the 12 cells starting at the camera's snapped cell.
            var x = baseX + i * Spacing + (i < si ? Wrap : 0);
            for (var j = 0; j < Ring; j++)
            {
                var y = baseY + j * Spacing + (j < sj ? Wrap : 0);
                ref var cell = ref At(i, j);
                // a cell whose stored place no longer matches is cast again
                if (cell.Known && (cell.X != x || cell.Y != y))
                    cell.Known = false;
                // The budget caps ground casts per frame; once it runs out the remaining unknown
                // cells wait for later frames, and blocks touching them are skipped when drawing.
                if (cell.Known || --budget < 0) continue;
                var start = new Vector3d(x, y, eye.Z + HeightUnits);
                var end = new Vector3d(x, y, start.Z - FallUnits);
                cell = new Cell(x, y,
                    ground is not null && ground(start, end, out hit) ? hit.Position.Z : end.Z, true);
            }
        }

        return (si, sj);
    }

    private ReadOnlySpan<WeatherDrop> Placed(RetailPrecipitation weather, float blend)
    {
        // Throws if weather.Count exceeds the 80 preallocated slots.
        var drops = _placed.AsSpan(0, weather.Count);
        Interpolate(weather.Drops, weather.IsSnow, weather.FallUnits, blend, drops);
        return drops;
    }

    /// <summary>
    /// The mid-tick cosmetic reconstruction: displace each drop by the un-committed
    /// fall/drift over the remaining time. A <paramref name="blend"/> of 0 gives the previous
    /// tick's positions, 1 the current one's.
    /// </summary>
    internal static void Interpolate(ReadOnlySpan<WeatherDrop> drops, bool snow, float fall,
        float blend, Span<WeatherDrop> into)
    {
        // backward is the untaken part of the tick, clamped to 0..1; at blend 1 drops are copied
        // unchanged.
        var backward = 1 - Math.Clamp(blend, 0, 1);
        for (var slot = 0; slot < drops.Length; slot++)
        {
            var drop = drops[slot];
            if (backward > 0)
            {
                drop.Z += fall * backward;
                // Moving a drop back by its fall can push it past the layer top; wrapping by 3 *
                // Pitch keeps it inside its layer, mirroring how drops recycle.
                if (drop.Z >= 3 * Pitch) drop.Z -= 3 * Pitch;
                if (snow) { drop.X -= drop.DriftX * backward; drop.Y -= drop.DriftY * backward; }
            }
            into[slot] = drop;
        }
    }

    /// <summary>
    /// Sorts the placed drops into their four groups, each highest first, and records the heights
    /// in the same order, so <see cref="Showing"/> can count a group's drops down to its ground.
    /// </summary>
    private void BuildGroups(ReadOnlySpan<WeatherDrop> drops)
    {
        for (var group = 0; group < _groups.Length; group++)
        {
            _groups[group].Clear();
            _groupHeights[group].Clear();
        }

        for (var slot = 0; slot < drops.Length; slot++)
        {
            _groups[drops[slot].Group & 3].Add(slot);
        }

        // The placed drops live in _placed, which the span covers from its start.
        var placed = _placed;
        for (var group = 0; group < _groups.Length; group++)
        {
            _groups[group].Sort((a, b) => placed[b].Z.CompareTo(placed[a].Z));
            foreach (var slot in _groups[group])
            {
                _groupHeights[group].Add(placed[slot].Z);
            }
        }
    }

    /// <summary>How many of a cell's sorted drops stand above its in-tunnel floor, so are drawn.</summary>
    private int Showing(int group, double ground)
    {
        var heights = _groupHeights[group];
        // Ground below the layer shows every drop; ground above its 3 * Pitch top shows none.
        if (ground < 0) return heights.Count;
        if (ground > 3 * Pitch) return 0;
        int shown = 0;
        while (shown < heights.Count && heights[shown] > ground) shown++;
        return shown;
    }

    private int EmitLines(RetailPrecipitation weather, int group, int count, double cornerX, double cornerY,
        double layerFloor, Vector3d eye, int quads, Vector3f forward, float pixel)
    {
        var fade = weather.Fade;
        var length = fade * StreakUnits / 4096;
        var offset = 0.5f * pixel;
        var bright = Colour;
        // The far end uses alpha 0 so each streak fades out along its length.
        var clear = new Bgra32(bright.B, bright.G, bright.R, 0);
        var normal = Vector3f.UnitZ;
        var drops = weather.Drops;
        var order = _groups[group];
        var vertices = _vertices;

        for (var slot = 0; slot < count && quads < MaximumQuads; quads++, slot++)
        {
            var drop = drops[order[slot]];
            var x = (float)((cornerX + drop.X - eye.X) / 4096);
            var y = (float)((cornerY + drop.Y - eye.Y) / 4096);
            var z = (float)((layerFloor + drop.Z - eye.Z) / 4096);
            var farZ = z + length;
            // the width grows with the drop's depth ahead of the camera
            var depth = MathF.Max(x * forward.X + y * forward.Y + z * forward.Z, 0.05f);
            // This is the cross product of UnitZ with the drop position, written out; it gives a
            // horizontal width direction perpendicular to the line of sight.
            var u = 0 * z - 1 * y;
            var v = 1 * x - 0 * z;
            var w = 0 * y - 0 * x;
            var planar = MathF.Sqrt(u * u + v * v + w * w);
            if (planar > 0) { u /= planar; v /= planar; w /= planar; }
            var scale = offset * depth;
            u *= scale; v *= scale; w *= scale;

            var at = quads * 4;
            vertices[at] = new Vertex3D(new Vector3f(x - u, y - v, z - w), normal, 0, 1, 0, 0, bright, default);
            vertices[at + 1] = new Vertex3D(new Vector3f(x + u, y + v, z + w), normal, 1, 1, 0, 0, bright, default);
            vertices[at + 2] = new Vertex3D(new Vector3f(x + 0 + u, y + 0 + v, farZ + w), normal, 1, 0, 0, 0, clear, default);
            vertices[at + 3] = new Vertex3D(new Vector3f(x + 0 - u, y + 0 - v, farZ - w), normal, 0, 0, 0, 0, clear, default);
        }
        return quads;
    }

    private int Emit(RetailPrecipitation weather, Vector3d fromEye, int quads,
        Vector3f right, Vector3f up, Vector3f forward, float pixel)
    {
        var fade = weather.Fade;
        var at = new Vector3f((float)(fromEye.X / 4096),
            (float)(fromEye.Y / 4096),
            (float)(fromEye.Z / 4096));
        if ((int) _style is 0 && !weather.IsSnow)
        {
            var length = fade * StreakUnits / 4096;
            var farEnd = at + new Vector3f(0, 0, length);
            var depth = MathF.Max(Vector3f.Dot(at, forward), 0.05f);
            // NormalizedOrSelf(0) is used so a drop straight above or below the eye does not
            // divide by zero.
            var along = Vector3f.Cross(Vector3f.UnitZ, at).NormalizedOrSelf(0) * (0.5f * pixel * depth);
            var bright = Colour;
            var clear = new Bgra32(bright.B, bright.G, bright.R, 0);
            return Quad(quads, at - along, at + along, farEnd + along, farEnd - along,
                bright, bright, clear, clear);
        }
        else
        {
            // flakes are camera-facing squares, drawn in white so the texture itself shows
            var size = fade * FlakeUnits / 4096;
            var horizontal = size;
            var vertical = size;
            var tint = new Bgra32(255, 255, 255, 255);
            if (_style == PrecipitationStyle.Igi2 && !weather.IsSnow)
            {
                horizontal = 3 * size; vertical = 10 * size; tint = Colour;
            }
            // Each flake is repeated at every offset in Copies; the setter guarantees at least the
            // zero offset.
            foreach (var centre in _offsets)
            {
                if (quads == MaximumQuads) break;
                var a = at + centre / 4096f;
                var across = right * horizontal;
                var down = up * vertical;
                quads = Quad(quads, a - across - down, a + across - down,
                    a + across + down, a - across + down, tint, tint, tint, tint);
            }
            return quads;
        }
    }

    private int Quad(int quads, Vector3f a, Vector3f b, Vector3f c, Vector3f d,
        Bgra32 ca, Bgra32 cb, Bgra32 cc, Bgra32 cd)
    {
        var normal = Vector3f.UnitZ;
        var at = quads * 4;
        _vertices[at] = new Vertex3D(a, normal, 0, 1, 0, 0, ca, default);
        _vertices[at + 1] = new Vertex3D(b, normal, 1, 1, 0, 0, cb, default);
        _vertices[at + 2] = new Vertex3D(c, normal, 1, 0, 0, 0, cc, default);
        _vertices[at + 3] = new Vertex3D(d, normal, 0, 0, 0, 0, cd, default);
        return quads + 1;
    }

    /// <summary>
    /// Indices wrap modulo Ring so callers may pass i + 1 or j + 1 past the last ring cell.
    /// </summary>
    private ref Cell At(int i, int j) => ref _cells[(i % Ring) * Ring + (j % Ring)];
    private bool Known(int i, int j) => At(i, j).Known;

    /// <summary>A cell's distance ahead of the camera.</summary>
    private double Depth(int i, int j, Vector3d eye, Vector3f forward, double floor)
    {
        ref var cell = ref At(i, j);
        return (cell.X - eye.X) * forward.X + (cell.Y - eye.Y) * forward.Y
            + (floor + LayerOrigin - eye.Z) * forward.Z;
    }

    private static readonly SurfaceMaterial Unlit = new(1, 0, 1, false, true, false, false, false);

    /// <summary>A grid cell: where its ground was cast, the ground height found, and whether it is filled.</summary>
    private record struct Cell(double X, double Y, double Z, bool Known);
}
