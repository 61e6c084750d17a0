/*
 * Builds collision pieces for spline roads from a model's level-of-detail meshes, in one of two
 * ways. Straight keeps the meshes as given and derives a row-major 3x3 that stretches the model's
 * X range between two endpoints, plus a ToMesh matrix and a bounding radius. Bent instead rewrites
 * every vertex and sphere centre through a Bender that walks the sweep's frames, regrows each bent
 * mesh's sphere radii with GrowSphere, and stores identity matrices. Both measure the X range on
 * level 0 alone, starting from zero, and both place Position midway between the ends. NextZ hands
 * traces to Igi2SplineSegmentTrace.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// A spline road piece as a world collider. Straight pieces are the model
/// stretched between the endpoints; bent pieces are every level of detail
/// warped along the spline frames.
/// </summary>
public sealed partial class Igi2SplineSegment : IWorldCollider
{
    /// <summary>
    /// Meshes indexed by level of detail; only level 0 is checked on creation, so later entries may
    /// be null.
    /// </summary>
    private readonly IReadOnlyList<Igi2CollisionMesh> _meshes;

    private Igi2SplineSegment(
        object owner,
        IReadOnlyList<Igi2CollisionMesh> meshes,
        Vector3d position,
        float[] orientation,
        float[] toMesh,
        float middle,
        float radius,
        bool isFlipped)
    {
        Group = 0x1000_0000u;
        Owner = owner;
        _meshes = meshes;
        Position = position;
        Orientation = orientation;
        ToMesh = toMesh;
        Middle = middle;
        Radius = radius;
        IsFlipped = isFlipped;
    }

    /// <summary>The collision group of spline pieces.</summary>
    public uint Group { get; }

    /// <summary>The piece's middle, between its two endpoints.</summary>
    public Vector3d Position { get; }

    /// <summary>The row-major 3x3 taking the mesh's frame (centred on <see cref="Middle"/>) to the world.</summary>
    public float[] Orientation { get; }

    /// <summary>The row-major 3x3 taking world offsets from <see cref="Position"/> back into the mesh's frame.</summary>
    public float[] ToMesh { get; }

    /// <summary>The centre of the model's X range, the mesh X that lands on <see cref="Position"/>.</summary>
    public float Middle { get; }

    /// <summary>The radius around <see cref="Position"/> that holds the whole piece.</summary>
    public float Radius { get; }

    /// <summary>Whether the piece runs the model backwards.</summary>
    public bool IsFlipped { get; }

    /// <summary>Whether the meshes are warped along the spline frames rather than stretched.</summary>
    public bool IsBent { get; private init; }

    /// <summary>Spline pieces are never a building's mesh, so their faces take no lightmap light.</summary>
    public bool IsBuildingMesh => false;

    /// <summary>Whether the piece is lightmapped.</summary>
    public bool IsLightmapped { get; set; }

    /// <summary>
    /// Yields null both for a level outside the list and for a level whose mesh is null, so callers
    /// need only one check.
    /// </summary>
    public Igi2CollisionMesh? Mesh(int level) =>
        level >= 0 && level < _meshes.Count ? _meshes[level] : null;

    /// <summary>md7_makeModelStraight.</summary>
    public static Igi2SplineSegment? Straight(
        object owner,
        Vector3d start,
        Vector3d stop,
        bool isFlipped,
        IReadOnlyList<Igi2CollisionMesh> meshes,
        float modelRadius)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(meshes);
        // Level 0 must be present because the model's X range is measured on it; without it no
        // piece is made.
        if (meshes.Count == 0 || meshes[0] is null)
        {
            return null;
        }

        // Equal endpoints give no direction to stretch the model along, so no piece is made.
        if (start == stop)
        {
            return null;
        }

        // Position is the per-axis midpoint of the two endpoints.
        var middle = new Vector3d(
            (((X87Single)start.X + (X87Single)stop.X) * (X87Single)0.5).Value,
            (((X87Single)stop.Y + (X87Single)start.Y) * (X87Single)0.5).Value,
            (((X87Single)stop.Z + (X87Single)start.Z) * (X87Single)0.5).Value);
        // The whole start-to-stop offset as floats; scaled by the model length below, it becomes
        // the first column of the matrix.
        var direction = new Vector3f(
            (float)(stop.X - start.X),
            (float)(stop.Y - start.Y),
            (float)(stop.Z - start.Z));
        // If the float offset is all zero, gamma is taken as 0 and the axis is replaced by unit X
        // only after sine and cosine are found.
        var vertical = direction.X == 0f && direction.Y == 0f && direction.Z == 0f;
        var gamma = vertical ? 0f : Igi2Pose.DirectionGamma(direction);
        // Sine and cosine of gamma give the second column (-sin, cos, 0), a horizontal axis at
        // that angle; the third column is world up.
        var sine = X87Single.Sin(gamma);
        var cosine = (float)X87Single.Cos(gamma);
        var negSine = (float)(-sine);
        if (vertical)
        {
            direction = new Vector3f(1f, 0f, 0f);
        }

        // low and high start at zero, so the measured range always contains X = 0: a model
        // spanning 2 to 6 is measured as 0 to 6.
        var low = 0f;
        var high = 0f;
        var vertices = meshes[0]!.Arrays.Vertices;
        // Only every third float, the X of each vertex, is read.
        for (var i = 0; i < vertices.Length; i += 3)
        {
            var value = vertices[i];
            if (value < low)
            {
                low = value;
            }

            if (value > high)
            {
                high = value;
            }
        }

        // Dividing the offset by the model length makes the X span cover start to stop exactly: X
        // from -4 to 4 with an offset of (16, 0, 0) gives scale 1/8 and a first column of (2, 0,
        // 0), so X = -4..4 lands at -8..8 around Position.
        var scale = (X87Single)1f / ((X87Single)high - low);
        var dx = (float)(scale * (X87Single)direction.X);
        var dy = (float)(scale * (X87Single)direction.Y);
        var dz = (float)(scale * (X87Single)direction.Z);
        // Negating the first column runs the model from stop back to start.
        if (isFlipped)
        {
            dx = -dx;
            dy = -dy;
            dz = -dz;
        }

        // Row-major: the first column is the scaled direction, the second the horizontal axis from
        // gamma, the third (0, 0, 1).
        var toWorld = new float[]
        {
            dx, negSine, 0f,
            dy, cosine, 0f,
            dz, 0f, 1f,
        };
        // Length of the three floats starting at offset, which in this row-major layout is one
        // row.
        X87Single Column(int offset) => X87Single.Sqrt(
            (X87Single)toWorld[offset] * toWorld[offset] +
            (X87Single)toWorld[offset + 1] * toWorld[offset + 1] +
            (X87Single)toWorld[offset + 2] * toWorld[offset + 2]);
        var ex = Column(0).F;
        var ey = Column(3).F;
        var ez = Column(6).F;
        // The largest of the three lengths is kept as the widest stretch applied to the model.
        if (ex < ey)
        {
            ex = ey;
        }

        if (ex < ez)
        {
            ex = ez;
        }

        // The centre of the X range, stored as Middle: low -4 and high 4 give 0, low 0 and high 10
        // give 5.
        var middleZ = ((X87Single)high + (X87Single)low) * (X87Single)0.5f;
        // ToMesh is made by handing this transpose of toWorld to Igi2Pose.InverseTranspose.
        var transposed = new float[]
        {
            toWorld[0], toWorld[3], toWorld[6],
            toWorld[1], toWorld[4], toWorld[7],
            toWorld[2], toWorld[5], toWorld[8],
        };

        // Radius is the model radius times the widest stretch with a ten percent margin: model
        // radius 5 and widest length 2 give 11.
        var result = new Igi2SplineSegment(
            owner,
            meshes,
            middle,
            toWorld,
            Igi2Pose.InverseTranspose(transposed),
            middleZ.F,
            ((X87Single)modelRadius * ex * 1.1f).F,
            isFlipped);
        return result;
    }

    /// <summary>md7_makeModelBend.</summary>
    public static Igi2SplineSegment? Bent(
        object owner,
        Igi2SplineSweep sweep,
        IReadOnlyList<Igi2CollisionMesh> meshes)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(sweep);
        ArgumentNullException.ThrowIfNull(meshes);
        // At least two frames are needed to form one area between them.
        if (meshes.Count == 0 || meshes[0] is null || sweep.Frames.Count < 2)
        {
            return null;
        }

        // As in Straight, Position is the midpoint of the sweep's start and stop.
        var middle = new Vector3d(
            (((X87Single)sweep.Start.X + (X87Single)sweep.Stop.X) * (X87Single)0.5).Value,
            (((X87Single)sweep.Stop.Y + (X87Single)sweep.Start.Y) * (X87Single)0.5).Value,
            (((X87Single)sweep.Stop.Z + (X87Single)sweep.Start.Z) * (X87Single)0.5).Value);

        // The X range again starts from zero and is read from level 0 alone.
        var minX = 0f;
        var maxX = 0f;
        var firstVertices = meshes[0]!.Arrays.Vertices;
        for (var i = 0; i < firstVertices.Length; i += 3)
        {
            var x = firstVertices[i];
            if (x < minX)
            {
                minX = x;
            }

            if (x > maxX)
            {
                maxX = x;
            }
        }

        // One Bender, built from the level-0 range, bends every level, so all levels map the same
        // X to the same place along the sweep; null levels stay null.
        var bender = new Bender(sweep, minX, maxX);
        var bent = new Igi2CollisionMesh[meshes.Count];
        for (var level = 0; level < meshes.Count; level++)
        {
            var mesh = meshes[level];
            if (mesh is not null)
            {
                bent[level] = Bend(mesh, bender);
            }
        }

        // The radius reaches over the first two levels of detail.
        var relativeX = middle.X - sweep.Start.X;
        // Each vertex is measured as the length of this middle-minus-start offset plus the bent
        // vertex, and the largest such length becomes Radius.
        var relativeY = middle.Y - sweep.Start.Y;
        var relativeZ = middle.Z - sweep.Start.Z;
        double diameter = 0;
        for (var level = 0; level < 2 && level < bent.Length; level++)
        {
            var mesh = bent[level];
            if (mesh is null)
            {
                continue;
            }

            var vertices = mesh.Arrays.Vertices;
            for (var i = 0; i < vertices.Length; i += 3)
            {
                var vx = relativeX + vertices[i];
                var vy = relativeY + vertices[i + 1];
                var vz = relativeZ + vertices[i + 2];
                var reach = Math.Sqrt((vx * vx) + (vy * vy) + (vz * vz));
                // Ties also replace, so the result is the plain maximum.
                if (diameter <= reach)
                {
                    diameter = reach;
                }
            }

            // The floor of 1.0 is applied after each level present; level 0 always is, so Radius
            // is never below 1.
            if (diameter <= 1.0)
            {
                diameter = 1.0;
            }
        }

        // The bent vertices already hold the piece's final shape, so both matrices are identity
        // and Middle is 0.
        var identity = new[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f };
        return new Igi2SplineSegment(
            owner,
            bent,
            middle,
            identity,
            identity,
            0f,
            (float)diameter,
            sweep.IsFlipped)
        {
            IsBent = true,
        };
    }

    /// <summary>Bends one mesh along the sweep; the sphere hierarchy is
    /// re-grown from the root.</summary>
    private static Igi2CollisionMesh Bend(Igi2CollisionMesh mesh, Bender bender)
    {
        var source = mesh.Arrays;
        // Bent vertices go into a new array, so the source arrays are only read.
        var vertices = new float[source.Vertices.Length];
        for (var i = 0; i < vertices.Length; i += 3)
        {
            var point = bender.Transform(source.Vertices[i], source.Vertices[i + 1], source.Vertices[i + 2]);
            vertices[i] = point.X;
            vertices[i + 1] = point.Y;
            vertices[i + 2] = point.Z;
        }

        var spheres = new float[source.Spheres.Length];
        // Spheres are four floats, centre X, Y, Z and radius; centres are bent like vertices and
        // the radius is copied, then regrown below for every sphere reachable from the root.
        for (var i = 0; i < spheres.Length; i += 4)
        {
            var point = bender.Transform(source.Spheres[i], source.Spheres[i + 1], source.Spheres[i + 2]);
            spheres[i] = point.X;
            spheres[i + 1] = point.Y;
            spheres[i + 2] = point.Z;
            spheres[i + 3] = source.Spheres[i + 3];
        }

        var working = new RetailRayMesh(source, vertices, spheres);
        // With no spheres there is no root to grow from, and the copied radii stay.
        if (working.SphereCount > 0)
        {
            var stack = new List<int>();
            GrowSphere(working, 0, stack);
        }

        return new Igi2CollisionMesh(mesh, working);
    }

    /// <summary>md7_growInSphere.</summary>
    private static void GrowSphere(RetailRayMesh mesh, int sphere, List<int> stack)
    {
        // Links hold four ints per sphere: first face, face count, first child and next sibling; 0
        // as child or sibling means none, so sphere 0 can only be the root.
        var spheres = mesh.Spheres;
        var links = mesh.Links;
        // The radius is zeroed and the sphere pushed before its children run, so their vertices
        // already widen it.
        spheres[(4 * sphere) + 3] = 0f;
        stack.Add(sphere);
        var firstChild = links[(4 * sphere) + 2];
        // Children are visited depth-first, the first child and then each sibling along the
        // sibling links.
        if (firstChild != 0)
        {
            GrowSphere(mesh, firstChild, stack);
            var sibling = links[(4 * firstChild) + 3];
            while (sibling != 0)
            {
                GrowSphere(mesh, sibling, stack);
                sibling = links[(4 * sibling) + 3];
            }
        }

        var first = links[4 * sphere];
        var count = links[(4 * sphere) + 1];
        var vertices = mesh.Vertices;
        var faces = mesh.Faces;
        for (var face = first; face < first + count; face++)
        {
            for (var corner = 0; corner < 3; corner++)
            {
                // Faces are four ints whose first three are vertex indices; times 3 gives the X
                // slot in the vertex array.
                var vertex = 3 * faces[(4 * face) + corner];
                // Every sphere on the stack, this one and all its ancestors, grows to reach the
                // vertex, so on return each radius is the farthest distance from its centre to any
                // corner of its own or its descendants' faces.
                foreach (var ancestor in stack)
                {
                    var offset = 4 * ancestor;
                    var dy = (X87Single)vertices[vertex + 1] - (X87Single)spheres[offset + 1];
                    var dx = (X87Single)vertices[vertex] - (X87Single)spheres[offset];
                    var dz = (X87Single)vertices[vertex + 2] - (X87Single)spheres[offset + 2];
                    var reach = X87Single.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                    // Keeps the larger of the new distance and the current radius.
                    if (reach.Value < spheres[offset + 3])
                    {
                        reach = spheres[offset + 3];
                    }

                    spheres[offset + 3] = reach.F;
                }
            }
        }

        // Popping this sphere keeps its siblings' vertices from growing it.
        stack.RemoveAt(stack.Count - 1);
    }

    /// <summary>md7_bendPoint together with md7_bend_pointPosition and
    /// md7_bend_twistAround_radZ.</summary>
    private sealed class Bender
    {
        private readonly float _startX;
        private readonly float _endX;
        private readonly IReadOnlyList<Igi2SplineFrame> _frames;
        /// <summary>
        /// The number of spans between frames, one less than the frame count.
        /// </summary>
        private readonly int _areas;
        private readonly bool _flip;

        public Bender(Igi2SplineSweep sweep, float startX, float endX)
        {
            _startX = startX;
            _endX = endX;
            _frames = sweep.Frames;
            _areas = sweep.Frames.Count - 1;
            _flip = sweep.IsFlipped;
        }

        /// <summary>
        /// Mesh X picks a place along the sweep; Y and Z offset the point within that place's
        /// cross-section.
        /// </summary>
        public Vector3f Transform(float x, float y, float z)
        {
            // md7_bend_twistAround_radZ.
            var scale = (float)((X87Single)1.0 / ((X87Single)_endX - _startX));
            var offset = -(X87Single)(_flip ? _endX : _startX);
            // exactArea runs from 0 to _areas over the X range: _areas*(x - startX)/(endX -
            // startX), or with flip _areas*(endX - x)/(endX - startX). With 4 frames and X from -4
            // to 4, x = 2 gives 2.25 (area 2, alpha 0.25); flipped it gives 0.75 (area 0, alpha
            // 0.75).
            var scaled = (X87Single)_areas * scale;
            if (_flip)
            {
                scaled = -scaled;
            }

            var exactArea = scaled * (offset + x);
            var area = (int)Math.Truncate(exactArea.Value);
            // x at the far end gives exactly _areas; stepping back makes it the end of the last
            // area with alpha 1, not an area past the last frame.
            if (area == _areas)
            {
                area--;
            }

            // Points past the measured range, which other levels may reach, pin to the first or
            // last frame: -0.375 truncates to area 0 with alpha clamped to 0, and 3.5 clamps to
            // area 2 with alpha clamped to 1.
            area = Math.Clamp(area, 0, _areas - 1);
            var alpha = exactArea - (X87Single)(double)area;
            alpha = alpha.Value >= 0
                ? alpha.Value > 1 ? (X87Single)1.0 : alpha
                : (X87Single)0.0;

            var frame = _frames[area];
            var next = _frames[area + 1];
            // Each frame's cross-section point is its Position plus y times the second orientation
            // column and z times the third; the first column is unused because X was spent
            // choosing the frames.
            var sectionX = ((X87Single)frame.Orientation.M13 * (X87Single)z + (X87Single)frame.Orientation.M12 * (X87Single)y + (X87Single)frame.Position.X).F;
            var sectionY = (X87Single)frame.Orientation.M23 * (X87Single)z + (X87Single)frame.Orientation.M22 * (X87Single)y + (X87Single)frame.Position.Y;
            var sectionZ = ((X87Single)((X87Single)frame.Orientation.M33 * (X87Single)z + (X87Single)frame.Orientation.M32 * (X87Single)y).F + (X87Single)frame.Position.Z).F;
            var nextTurnZ = ((X87Single)next.Orientation.M33 * (X87Single)z + (X87Single)next.Orientation.M32 * (X87Single)y).F;
            var nextX = ((X87Single)next.Orientation.M13 * (X87Single)z + (X87Single)next.Orientation.M12 * (X87Single)y + (X87Single)next.Position.X).F;
            var nextY = (X87Single)next.Orientation.M23 * (X87Single)z + (X87Single)next.Orientation.M22 * (X87Single)y + (X87Single)next.Position.Y;
            var nextZ = ((X87Single)nextTurnZ + (X87Single)next.Position.Z).F;
            // A linear blend by alpha between the points on the two frames.
            return new Vector3f(
                ((((X87Single)nextX - (X87Single)sectionX) * alpha) + (X87Single)sectionX).F,
                (((nextY - sectionY) * alpha) + sectionY).F,
                ((((X87Single)nextZ - (X87Single)sectionZ) * alpha) + (X87Single)sectionZ).F);
        }
    }

    /// <summary>
    /// Euclidean length of the three floats starting at index at.
    /// </summary>
    internal static X87Single RowLength(float[] m, int at) =>
        X87Single.Sqrt(
            (X87Single)m[at] * (X87Single)m[at] +
            (X87Single)m[at + 1] * (X87Single)m[at + 1] +
            (X87Single)m[at + 2] * (X87Single)m[at + 2]);

    /// <summary>The model name, then up to four more levels of detail named
    /// by stepping its last character, for as long as each one exists
    /// (e.g. ga_cn_road_f2_16_a_l1, _l2...).</summary>
    public static IEnumerable<string> LevelsOfDetail(string model, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(exists);
        // An empty name has no last character to step, so it yields nothing.
        if (model.Length == 0)
        {
            yield break;
        }

        var name = model.ToCharArray();
        // At most five names, ending at the first one that does not exist; the model itself must
        // exist or nothing is yielded. If road_a and road_b exist but road_c does not, it yields
        // road_a and road_b.
        for (var level = 0; level < 5 && exists(new string(name)); level++)
        {
            yield return new string(name);
            // Steps the final character, so a name ending in 1 is followed by one ending in 2.
            name[^1]++;
        }
    }

    /// <inheritdoc />
    public object Owner { get; set; }

    /// <inheritdoc />
    public void NextZ(WorldLineTrace trace) => Igi2SplineSegmentTrace.Trace(this, trace);
}
