using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// A CPU mirror of the terrain raster the shelter pass reads: the highest collidable surface over
/// each cell of the map, which can be packed as the "BGRA" raster the GPU samples, so the probe and the
/// shader agree on what is overhead. Cells with nothing above them carry
/// <see cref="float.NegativeInfinity"/> -- open sky.
/// </summary>
public sealed class ShelterHeightField
{
    /// <summary>The default size of one raster cell, in metres.</summary>
    public const double DefaultCellMetres = 0.5;

    /// <summary>An axis is never rastered finer than this many texels -- the pass's 2048² ceiling.</summary>
    public const int MaxTexelsPerAxis = 2048;

    /// <summary>
    /// Overhead cover at least this far above the point does not count as shelter.
    /// </summary>
    public const double MaxOverheadMetres = 100.0;

    /// <summary>
    /// The default clearance a surface needs above the point before it counts as overhead.
    /// </summary>
    public const double SurfaceHeadroomMetres = 0.75;

    /// <summary>
    /// The clearance a surface needs above the eye and its neighbouring probe points in
    /// <see cref="IsUnderCover"/>.
    /// </summary>
    public const double EyeHeadroomMetres = 0.5;

    /// <summary>"No surface overhead" -- open sky, or just outside the raster.</summary>
    public const float OpenSky = float.NegativeInfinity;

    private readonly float[] _height;

    private ShelterHeightField(
        float[] height,
        int width,
        int depth,
        double originX,
        double originY,
        double cellMetres,
        float lowestZ,
        float highestZ)
    {
        _height = height;

        Width = width;
        Depth = depth;

        OriginX = originX;
        OriginY = originY;

        CellMetres = cellMetres;

        LowestZ = lowestZ;
        HighestZ = highestZ;
    }

    /// <summary>Texels across.</summary>
    public int Width { get; }

    /// <summary>Texels down.</summary>
    public int Depth { get; }

    /// <summary>World X of the raster's corner (its low-X edge).</summary>
    public double OriginX { get; }

    /// <summary>World Y of the raster's corner (its low-Y edge).</summary>
    public double OriginY { get; }

    /// <summary>World metres per texel.</summary>
    public double CellMetres { get; }

    /// <summary>The lowest height in the raster, metres: the base the encoding starts from.</summary>
    public float LowestZ { get; }

    /// <summary>The highest height in the raster, metres.</summary>
    public float HighestZ { get; }

    /// <summary>True when there is nothing to sample.</summary>
    public bool IsEmpty => _height.Length == 0;

    /// <summary>A field with nothing in it: every overhead query answers open sky.</summary>
    public static ShelterHeightField Empty { get; } = new(
        [],
        0,
        0,
        0,
        0,
        DefaultCellMetres,
        0f,
        0f);

    /// <summary>
    /// Rasterise the collidable meshes of the placements; mesh vertices are in 1/4096 units
    /// and are scaled to metres.
    /// </summary>
    public static ShelterHeightField Build(
        IEnumerable<WorldPlacement> placements,
        double cellMetres = DefaultCellMetres,
        CollisionLayout? collision = null,
        Func<string, MefModel>? models = null)
    {
        ArgumentNullException.ThrowIfNull(placements);

        List<Solid> solids = CollectSolids(placements, collision, models);
        if (solids.Count == 0)
        {
            return Empty;
        }

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

        Vector3d[] world = [];
        foreach (Solid solid in solids)
        {
            MefCollisionMesh mesh = solid.Mesh;
            // The scratch buffer is reused across solids and may be longer than this mesh. Only
            // its first Vertices.Count entries belong to this solid.
            world = Transform(solid, world);

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Vector3d point = world[i];
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
                maxZ = Math.Max(maxZ, point.Z);
            }
        }

        // This only holds when every vertex coordinate compared false, as NaN does. The solids
        // themselves always have at least one vertex.
        if (minX > maxX)
        {
            return Empty;
        }

        // Cells are never smaller than 5 cm, and grow so that neither axis needs more than
        // MaxTexelsPerAxis texels.
        double cell = Math.Max(cellMetres, 0.05);
        // Spread over MaxTexelsPerAxis - 1 steps, the +1 texel below still fits the ceiling. For
        // example, 3000 m across at 0.5 m cells gives a cell of 3000 / 2047 ≈ 1.4656 m, so
        // ceil(2047) + 1 = 2048 columns.
        cell = Math.Max(cell, (maxX - minX) / (MaxTexelsPerAxis - 1));
        cell = Math.Max(cell, (maxY - minY) / (MaxTexelsPerAxis - 1));

        // The +1 keeps the max edge inside the raster, since cells are indexed from OriginX by
        // floor. The clamp only guards rounding at the ceiling.
        int width = Math.Clamp((int)Math.Ceiling((maxX - minX) / cell) + 1, 1, MaxTexelsPerAxis);
        int depth = Math.Clamp((int)Math.Ceiling((maxY - minY) / cell) + 1, 1, MaxTexelsPerAxis);

        float[] height = new float[width * depth];
        // The fill is needed because Raise only ever lifts a cell. A default of zero would make
        // every untouched cell read as a surface at Z = 0.
        Array.Fill(height, OpenSky);

        var field = new ShelterHeightField(height, width, depth, minX, minY, cell, (float)minZ, (float)maxZ);

        foreach (Solid solid in solids)
        {
            MefCollisionMesh mesh = solid.Mesh;
            // Each solid is transformed a second time instead of keeping every world copy from the
            // first pass, so only one scratch buffer is held at a time.
            world = Transform(solid, world);

            int vertexCount = mesh.Vertices.Count;
            foreach (MefCollisionFace f in mesh.Faces)
            {
                // Faces with an out-of-range index are skipped. The uint cast also sends a
                // negative index above vertexCount.
                if ((uint)f.I0 >= (uint)vertexCount || (uint)f.I1 >= (uint)vertexCount || (uint)f.I2 >= (uint)vertexCount)
                {
                    continue;
                }

                field.Splat(world[f.I0], world[f.I1], world[f.I2]);
            }
        }

        return field;
    }

    /// <summary>
    /// Build a field straight from a raster of heights, for
    /// tests that want to drive the probe rather than render it.
    /// </summary>
    public static ShelterHeightField FromHeights(
        float[] height,
        int width,
        int depth,
        double originX,
        double originY,
        double cellMetres = DefaultCellMetres)
    {
        ArgumentNullException.ThrowIfNull(height);
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(depth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cellMetres);

        // The raster is row-major, with Width cells per row, as SurfaceOver and Splat index it.
        if (height.Length != width * depth)
        {
            throw new ArgumentException(
                $"A {width}x{depth} raster needs {width * depth} heights; got {height.Length}.",
                nameof(height));
        }

        if (height.Length == 0)
        {
            return Empty;
        }

        // Open-sky cells are left out so LowestZ and HighestZ describe real surfaces. Encode
        // measures its codes from LowestZ.
        float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
        foreach (float z in height)
        {
            if (!float.IsNegativeInfinity(z))
            {
                lowest = Math.Min(lowest, z);
                highest = Math.Max(highest, z);
            }
        }

        // When every cell is open sky, both bounds fall back to zero, so Encode still gets a
        // finite range.
        if (float.IsPositiveInfinity(lowest))
        {
            lowest = 0f;
            highest = 0f;
        }

        return new ShelterHeightField(height, width, depth, originX, originY, cellMetres, lowest, highest);
    }

    /// <summary>
    /// The highest surface in the cell containing the world point (x, y), or
    /// <see cref="float.NegativeInfinity"/> when the column is open sky -- or the point is off the
    /// raster entirely, which is open too.
    /// </summary>
    public float SurfaceOver(double x, double y)
    {
        if (_height.Length == 0)
        {
            return OpenSky;
        }

        // Floor rather than a cast, so points just below the origin land on column -1. The uint
        // check below then rejects them instead of folding them into column 0.
        int column = (int)Math.Floor((x - OriginX) / CellMetres);
        int row = (int)Math.Floor((y - OriginY) / CellMetres);

        if ((uint)column >= (uint)Width || (uint)row >= (uint)Depth)
        {
            return OpenSky;
        }

        return _height[row * Width + column];
    }

    /// <summary>
    /// True when the surface over (x, y) lies more than <paramref name="headroomMetres"/> and less
    /// than <paramref name="reachMetres"/> above <paramref name="z"/> (<see cref="OpenSky"/>
    /// reads false, NaN false).
    /// </summary>
    public bool IsSheltered(double x, double y, double z, double headroomMetres = SurfaceHeadroomMetres, double reachMetres = MaxOverheadMetres)
    {
        float surface = SurfaceOver(x, y);
        // NegativeInfinity and NaN both fail the first comparison, so open sky and NaN never
        // shelter. A surface exactly at z + reachMetres is not counted.
        return surface > z + headroomMetres && surface < z + reachMetres;
    }

    /// <summary>
    /// Whether the eye is under cover: <see cref="IsSheltered"/> at the eye itself and at no fewer
    /// than three of the four points one metre away along X and Y, each with
    /// <see cref="EyeHeadroomMetres"/> of clearance.
    /// </summary>
    public bool IsUnderCover(Vector3d eye)
    {
        if (_height.Length == 0 || !IsSheltered(eye.X, eye.Y, eye.Z, EyeHeadroomMetres))
        {
            return false;
        }

        // The eye point has already passed, so the count starts at one. Reaching four needs at
        // least three of the four neighbours.
        int covered = 1;

        if (IsSheltered(eye.X - 1.0, eye.Y, eye.Z, EyeHeadroomMetres))
        {
            covered++;
        }

        if (IsSheltered(eye.X + 1.0, eye.Y, eye.Z, EyeHeadroomMetres))
        {
            covered++;
        }

        if (IsSheltered(eye.X, eye.Y - 1.0, eye.Z, EyeHeadroomMetres))
        {
            covered++;
        }

        if (IsSheltered(eye.X, eye.Y + 1.0, eye.Z, EyeHeadroomMetres))
        {
            covered++;
        }

        return covered >= 4;
    }

    /// <summary>
    /// Pack the raster into texels: open sky is 0, any surface a 16-bit code from 1 upwards in
    /// blue (low byte) and green (high byte), each step <paramref name="scale"/> metres above
    /// <see cref="LowestZ"/>.
    /// </summary>
    public Bgra32[] Encode(out float scale)
    {
        scale = 1f;
        if (_height.Length == 0)
        {
            return [];
        }

        // The 0.001 m floor keeps scale above zero when the raster is flat, so the division below
        // cannot blow up.
        float range = Math.Max(HighestZ - LowestZ, 0.001f);
        // Code 0 is kept for open sky, so heights use codes 1 to 65535, which is 65534 steps over
        // the range. For example, a range of 65.534 m gives a scale of 0.001 m per code.
        scale = range / 65534f;

        var texels = new Bgra32[_height.Length];
        for (int i = 0; i < _height.Length; i++)
        {
            float z = _height[i];
            if (float.IsNegativeInfinity(z))
            {
                texels[i] = new Bgra32(0, 0, 0, 255);
            }
            else
            {
                // The clamp keeps the code within 1 to 65535, so it fits the 16 bits split across
                // blue and green.
                int code = 1 + (int)Math.Clamp(MathF.Round((z - LowestZ) / scale), 0f, 65534f);
                texels[i] = new Bgra32((byte)(code & 0xFF), (byte)((code >> 8) & 0xFF), 0, 255);
            }
        }

        return texels;
    }

    /// <summary>The height a texel written by <see cref="Encode"/> stands for, or <see cref="OpenSky"/>.</summary>
    public static float Decode(Bgra32 texel, float lowestZ, float scale)
    {
        int code = texel.B + texel.G * 256;
        if (code != 0)
        {
            // This is the inverse of Encode. It is exact up to half a scale step, from the
            // rounding.
            return lowestZ + (code - 1) * scale;
        }

        return OpenSky;
    }

    /// <summary>A mesh together with where it sits in the world.</summary>
    private readonly record struct Solid(MefCollisionMesh Mesh, Vector3d OriginMetres, Matrix3f Orientation);

    /// <summary>
    /// Every collidable mesh among the placements: bent segments as their own bodies at their
    /// origin, other models at their placement. Characters are skipped.
    /// </summary>
    private static List<Solid> CollectSolids(
        IEnumerable<WorldPlacement> placements,
        CollisionLayout? collision,
        Func<string, MefModel>? models)
    {
        // Meshes are cached per model, and a failed read is cached as null, so repeated placements
        // of one model read its container only once.
        var meshes = new Dictionary<MefModel, MefCollisionMesh?>();
        var solids = new List<Solid>();

        foreach (WorldPlacement placement in placements)
        {
            if (placement.Model.IsEmpty || IsCharacter(placement))
            {
                continue;
            }

            // A bent segment is handled here in full. It is never also read as a plain model mesh,
            // even when the segment yields nothing.
            if (ObjectCollisionIndex.TryBendSegment(placement, models, collision, out MefCollisionMesh? section, out Vector3d origin, out _, out _))
            {
                if (section is not null && section.Faces.Length > 0 && section.Vertices is { Count: > 0 })
                {
                    // The segment origin is divided by 4096 here, so it is in metres as Transform
                    // expects. Plain placements pass Position unscaled.
                    solids.Add(new(section, origin / 4096.0, Matrix3f.Identity));
                }

                continue;
            }

            if (!meshes.TryGetValue(placement.Model, out MefCollisionMesh? mesh))
            {
                mesh = MefCollisionMesh.TryRead(placement.Model.Container, 0, out MefCollisionMesh? primary, collision)
                    ? primary
                    : null;

                meshes[placement.Model] = mesh;
            }

            if (mesh is null || mesh.Faces.Length == 0 || mesh.Vertices is not { Count: > 0 })
            {
                continue;
            }

            solids.Add(new(mesh, placement.Position, placement.Orientation));
        }

        return solids;
    }

    /// <summary>True for the player and soldier types, which never count as cover.</summary>
    private static bool IsCharacter(WorldPlacement placement)
    {
        return placement.Owner.Type.Name is "HumanPlayer" or "HumanSoldier" or "HumanSoldierFemale";
    }

    /// <summary>
    /// World-space corners of the solid's local vertices, reusing the scratch buffer.
    /// Vertices are rotated by the transposed orientation, scaled by 1/4096 and moved to the
    /// solid's origin.
    /// </summary>
    private static Vector3d[] Transform(Solid solid, Vector3d[] scratch)
    {
        MefCollisionMesh mesh = solid.Mesh;
        int count = mesh.Vertices.Count;

        if (scratch.Length < count)
        {
            // At least doubling the buffer keeps reallocation rare as meshes of different sizes
            // pass through.
            scratch = new Vector3d[Math.Max(count, scratch.Length * 2)];
        }

        // Vertices are rotated by the transposed orientation. For a pure rotation, that transpose
        // is its inverse.
        Matrix3f inverse = solid.Orientation.Transposed();

        for (int i = 0; i < count; i++)
        {
            Vector3f local = inverse.Transform(mesh.Vertices[i]);

            scratch[i] = new Vector3d(
                local.X / 4096.0 + solid.OriginMetres.X,
                local.Y / 4096.0 + solid.OriginMetres.Y,
                local.Z / 4096.0 + solid.OriginMetres.Z);
        }

        return scratch;
    }

    /// <summary>
    /// Rasterise one triangle by barycentric point-in-footprint test over its XY box,
    /// keeping the highest plane sample per cell.
    /// </summary>
    private void Splat(Vector3d a, Vector3d b, Vector3d c)
    {
        // This is twice the signed XY area of the footprint. Its sign depends on winding, and
        // dividing by it keeps u, v and w positive inside either way.
        double area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        // A near-zero area means a footprint seen edge-on, such as a vertical wall. It covers no
        // cell centres and would overflow invArea.
        if (Math.Abs(area) < 1.0e-9)
        {
            return;
        }

        double minX = Math.Min(a.X, Math.Min(b.X, c.X));
        double maxX = Math.Max(a.X, Math.Max(b.X, c.X));
        double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
        double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));

        // Columns and rows are clamped to the raster, so triangles near the edges can't index out
        // of it.
        int columnFrom = Math.Max((int)Math.Floor((minX - OriginX) / CellMetres), 0);
        int columnTo = Math.Min((int)Math.Floor((maxX - OriginX) / CellMetres), Width - 1);
        int rowFrom = Math.Max((int)Math.Floor((minY - OriginY) / CellMetres), 0);
        int rowTo = Math.Min((int)Math.Floor((maxY - OriginY) / CellMetres), Depth - 1);

        double invArea = 1.0 / area;

        for (int row = rowFrom; row <= rowTo; row++)
        {
            double cy = OriginY + (row + 0.5) * CellMetres;

            for (int column = columnFrom; column <= columnTo; column++)
            {
                double cx = OriginX + (column + 0.5) * CellMetres;

                double u = ((b.X - cx) * (c.Y - cy) - (b.Y - cy) * (c.X - cx)) * invArea;
                double v = ((c.X - cx) * (a.Y - cy) - (c.Y - cy) * (a.X - cx)) * invArea;
                double w = 1.0 - u - v;

                // Cells are sampled at their centres. A centre exactly on an edge has a zero
                // weight and still counts.
                if (u < 0 || v < 0 || w < 0)
                {
                    continue;
                }

                Raise(row * Width + column, (float)(u * a.Z + v * b.Z + w * c.Z));
            }
        }

        // Faces that lie mostly flat also raise the cells under their corners, so small
        // faces that cover no cell centre still count; steep walls do not.
        var e1 = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var e2 = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);

        double nx = e1.Y * e2.Z - e1.Z * e2.Y;
        double ny = e1.Z * e2.X - e1.X * e2.Z;
        double nz = e1.X * e2.Y - e1.Y * e2.X;
        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);

        // Abs(nz) / length is the cosine of the face's tilt from vertical. Below 0.7, which is
        // about 45 degrees, the face is treated as a wall. Abs also lets downward-facing faces
        // pass.
        if (length <= 0 || Math.Abs(nz) / length < 0.7)
        {
            return;
        }

        Stamp(a);
        Stamp(b);
        Stamp(c);
    }

    /// <summary>Raise the cell under one point, when it lands inside the raster.</summary>
    private void Stamp(Vector3d point)
    {
        int column = (int)Math.Floor((point.X - OriginX) / CellMetres);
        int row = (int)Math.Floor((point.Y - OriginY) / CellMetres);

        if ((uint)column < (uint)Width && (uint)row < (uint)Depth)
        {
            Raise(row * Width + column, (float)point.Z);
        }
    }

    /// <summary>
    /// This keeps the maximum, so the order in which solids and faces are splatted does not change
    /// the result.
    /// </summary>
    private void Raise(int index, float z)
    {
        if (_height[index] < z)
        {
            _height[index] = z;
        }
    }
}
