/*
 * Breaks a set of game polygons into fracture chunks around a struck point. Break groups the faces
 * into panels: first by shared plane, then by vertices that meet at rounded positions, joined with
 * a union-find. It then pairs panels that face away from each other a wall's thickness apart, so
 * the back panel's faces travel with its front. Each front is closed into a solid, from its
 * partner's faces or from a generated back sheet and edge strips. The solid gets a cell count
 * weighted by area and nearness to the strike, and VoronoiFracture cuts it with seeds pushed into
 * the panel's depth. Finally the largest pieces are chipped in two.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Fracture;

/// <summary>
/// Breaks an architectural surface composed of ordinary game polygons.
/// Connected coplanar polygons are treated as one panel. Facing panels a
/// wall's thickness apart become the front and back of one solid; a panel
/// without such a partner is closed with a thin back sheet.
/// </summary>
public static class PanelFracture
{
    /// <summary>
    /// Depth of the back sheet built for a panel with no partner; Seeds also uses it as that
    /// panel's width.
    /// </summary>
    public const float SheetThickness = 0.24f;
    /// <summary>
    /// Largest front-to-back gap that still counts as one wall.
    /// </summary>
    private const float MostWallThickness = 0.7f;
    /// <summary>
    /// Dot-product bound for two normals to count as parallel, about five degrees; Pair uses its
    /// negative for opposite normals.
    /// </summary>
    private const float SameFacing = 0.996f;
    private const float SamePlane = 0.04f;
    /// <summary>
    /// Panels smaller than this get zero weight, so they end with one cell and are kept whole.
    /// </summary>
    private const float LeastBrokenArea = 0.6f;

    public static List<FractureChunk> Break(
        IReadOnlyList<FracturePolygon> faces,
        Vector3f struck,
        IgiRandom random,
        PanelFractureOptions options)
    {
        ArgumentNullException.ThrowIfNull(faces);
        ArgumentNullException.ThrowIfNull(random);
        List<Panel> panels = Panels(faces);
        if (panels.Count == 0)
            return [];
        Pair(panels);

        // Starting at 1 keeps the divisor at least one metre. Otherwise the farthest panel centre
        // maps to distance 1; with centres 2 and 4 away, the distances are 0.5 and 1.
        float reach = 1f;
        foreach (Panel panel in panels)
            reach = MathF.Max(reach, (panel.Centre - struck).Length);

        float[] weights = new float[panels.Count];
        float weighted = 0f;
        for (int i = 0; i < panels.Count; i++)
        {
            Panel panel = panels[i];
            if (panel.Area < LeastBrokenArea || panel.IsBack)
                continue;
            float distance = Math.Clamp((panel.Centre - struck).Length / reach, 0f, 1f);
            // Cell size is interpolated between the near and far options. With near 0.5, far 2 and
            // distance 0.5 the cell is 1.25, so a 5 m² panel weighs 5 / 1.5625 = 3.2 cells.
            float cell = options.NearCellMetres
                + ((options.FarCellMetres - options.NearCellMetres) * distance);
            weights[i] = panel.Area / (cell * cell);
            weighted += weights[i];
        }

        int fronts = panels.Count(p => !p.IsBack);
        // Each front keeps one piece in reserve, and the rest of MostPieces is spread over the
        // total weight. The scale is capped at 1, so no panel gets more cells than its weight.
        // With MostPieces 40, 4 fronts and weight 72, density is 36 / 72 = 0.5.
        float density = weighted <= 0f
            ? 1f
            : MathF.Min(1f, Math.Max(1, options.MostPieces - fronts) / weighted);
        List<FractureChunk> pieces = [];
        for (int i = 0; i < panels.Count; i++)
        {
            Panel panel = panels[i];
            // A back panel's faces are already part of its front's solid through Close.
            if (panel.IsBack)
                continue;
            List<FracturePolygon> solid = Close(panel);
            // Zero-weight panels round to 0 and are raised to 1, which sends them to Whole instead
            // of a Voronoi split.
            int count = Math.Clamp((int)MathF.Round(weights[i] * density), 1, 24);
            Vector3f[] seeds = Seeds(panel, solid, struck, count, random);
            // Scales with panel area, with a floor; a 5 m² panel gives 0.0005.
            float minimum = MathF.Max(0.00001f, panel.Area * 0.0001f);
            List<FractureChunk> split = count > 1
                ? VoronoiFracture.Break(solid, seeds, default, minimum)
                : [Whole(solid)];
            pieces.AddRange(split);
        }
        // Runs once, after every panel has been split, so it can pick the largest pieces overall.
        Chip(pieces, struck, random, options.ChipLargest);
        return pieces;
    }

    private static List<Panel> Panels(IReadOnlyList<FracturePolygon> faces)
    {
        List<(FracturePolygon Face, Vector3f Normal, float Offset)> measured = [];
        foreach (FracturePolygon face in faces)
        {
            // Skips faces with fewer than three vertices or almost no area.
            if (face.Vertices.Count < 3 || face.Area() < 0.00001f)
                continue;
            Vector3f normal = Facing(face);
            // Offset is the plane's signed distance along the facing normal, taken at the first
            // vertex.
            measured.Add((face, normal, Vector3f.Dot(normal, face.Vertices[0].Position)));
        }

        // Group by plane first, then keep connected pieces. Small coplanar
        // islands must not recombine through nearby but unrelated triangles.
        List<List<int>> byPlane = [];
        List<(Vector3f Normal, float Offset)> planeFacts = [];
        for (int i = 0; i < measured.Count; i++)
        {
            int found = -1;
            // A face joins the first plane that matches. That plane keeps its first face's normal
            // and offset, so grouping depends on face order.
            for (int p = 0; p < planeFacts.Count; p++)
            {
                if (
                    Vector3f.Dot(planeFacts[p].Normal, measured[i].Normal) >= SameFacing
                    && MathF.Abs(planeFacts[p].Offset - measured[i].Offset) <= SamePlane
                )
                {
                    found = p;
                    break;
                }
            }
            if (found < 0)
            {
                byPlane.Add([]);
                planeFacts.Add((measured[i].Normal, measured[i].Offset));
                found = byPlane.Count - 1;
            }
            byPlane[found].Add(i);
        }

        List<Panel> panels = [];
        for (int p = 0; p < byPlane.Count; p++)
        {
            List<int> indices = byPlane[p];
            int[] parent = new int[indices.Count];
            for (int i = 0; i < parent.Length; i++)
                parent[i] = i;
            // Faces whose vertices round to the same key are unioned. The first face to reach a
            // key stands in for it.
            Dictionary<(int X, int Y, int Z), int> seen = [];
            for (int i = 0; i < indices.Count; i++)
            {
                foreach (Vertex3D vertex in measured[indices[i]].Face.Vertices)
                {
                    (int X, int Y, int Z) key = Key(vertex.Position);
                    if (seen.TryGetValue(key, out int other))
                        Union(parent, i, other);
                    else
                        seen[key] = i;
                }
            }
            Dictionary<int, Panel> groups = [];
            for (int i = 0; i < indices.Count; i++)
            {
                int root = Find(parent, i);
                if (!groups.TryGetValue(root, out Panel? panel))
                {
                    // Every connected island in this plane becomes its own panel with the plane's
                    // normal and offset.
                    panel = new Panel(planeFacts[p].Normal, planeFacts[p].Offset);
                    groups[root] = panel;
                    panels.Add(panel);
                }
                panel.Faces.Add(measured[indices[i]].Face);
            }
        }
        // Measured only after all faces are added, because Area, Centre and the box cover the
        // whole panel.
        foreach (Panel panel in panels)
            panel.Measure();
        return panels;
    }

    private static Vector3f Facing(FracturePolygon face)
    {
        Vector3f start = face.Vertices[0].Position;
        Vector3f sum = default;
        Vector3f advertised = default;
        // Fan cross products from the first vertex sum to a normal weighted by area, following the
        // winding.
        for (int i = 1; i + 1 < face.Vertices.Count; i++)
            sum += Vector3f.Cross(
                face.Vertices[i].Position - start,
                face.Vertices[i + 1].Position - start
            );
        foreach (Vertex3D vertex in face.Vertices)
            advertised += vertex.Normal;
        // A degenerate winding falls back to +Z.
        Vector3f winding = sum.LengthSquared > 0.00000000000000000001f
            ? sum.Normalized()
            : Vector3f.UnitZ;
        // Flips the winding normal to agree with the summed vertex normals. If those sum to zero,
        // the winding is kept.
        return Vector3f.Dot(winding, advertised) < 0f ? winding * -1f : winding;
    }

    private static void Pair(List<Panel> panels)
    {
        for (int a = 0; a < panels.Count; a++)
        {
            Panel front = panels[a];
            // Skips panels that are already someone's back or already have one.
            if (front.IsBack || front.Back is not null)
                continue;
            Panel? pair = null;
            float best = float.MaxValue;
            for (int b = 0; b < panels.Count; b++)
            {
                if (b == a)
                    continue;
                Panel back = panels[b];
                if (back.IsBack || back.Back is not null)
                    continue;
                if (Vector3f.Dot(front.Normal, back.Normal) > -SameFacing)
                    continue;
                // The normals are opposite, so this is the front plane minus the back plane along
                // the front normal. A front at 5 and a back at 4.8 give 5 + (-4.8) = 0.2, which is
                // positive when the back lies behind the front.
                float gap = front.Offset + back.Offset;
                if (
                    gap < 0.02f
                    || gap > MostWallThickness
                    || !front.Overlaps(back)
                    || gap >= best
                )
                    continue;
                // The nearest valid gap wins. Fronts claim backs greedily in list order, and a
                // claimed back is never offered again.
                best = gap;
                pair = back;
            }
            if (pair is null)
                continue;
            front.Back = pair;
            front.Thickness = best;
            pair.IsBack = true;
        }
    }

    private static List<FracturePolygon> Close(Panel panel)
    {
        List<FracturePolygon> solid = [.. panel.Faces];
        Panel? back = panel.Back;
        if (back is not null)
        {
            solid.AddRange(back.Faces);
            return solid;
        }
        Vector3f toBack = panel.Normal * -SheetThickness;
        // Counts how often each edge appears, keyed by its rounded ends in sorted order so
        // direction doesn't matter.
        Dictionary<((int X, int Y, int Z), (int X, int Y, int Z)), int> edges = [];
        foreach (FracturePolygon face in panel.Faces)
        {
            List<Vertex3D> vertices = new(face.Vertices.Count);
            // Reversed vertex order and a negated normal make each back copy face the other way.
            // Its UVs are kept and the two other texture values are zeroed.
            for (int i = face.Vertices.Count - 1; i >= 0; i--)
            {
                Vertex3D vertex = face.Vertices[i];
                vertices.Add(new(
                    vertex.Position + toBack, panel.Normal * -1f,
                    vertex.DiffuseU, vertex.DiffuseV, 0, 0, vertex.Colour
                ));
            }
            solid.Add(new FracturePolygon(vertices, face.Subset));
            for (int i = 0; i < face.Vertices.Count; i++)
            {
                (int X, int Y, int Z) a = Key(face.Vertices[i].Position);
                (int X, int Y, int Z) b = Key(face.Vertices[(i + 1) % face.Vertices.Count].Position);
                (int, int, int) low = a.CompareTo(b) < 0 ? a : b;
                (int, int, int) high = a.CompareTo(b) < 0 ? b : a;
                // Edges shared by two faces count 2. Only edges counted once form the panel's
                // outline and get a side strip.
                edges[(low, high)] = edges.GetValueOrDefault((low, high)) + 1;
            }
        }
        foreach (FracturePolygon face in panel.Faces)
        {
            Vector3f facade = default;
            foreach (Vertex3D vertex in face.Vertices)
                facade += vertex.Position;
            // Centroid of the face's vertices, used to tell which way an edge strip should face.
            facade *= 1f / face.Vertices.Count;
            for (int i = 0; i < face.Vertices.Count; i++)
            {
                Vector3f a = face.Vertices[i].Position;
                Vector3f b = face.Vertices[(i + 1) % face.Vertices.Count].Position;
                (int X, int Y, int Z) first = Key(a);
                (int X, int Y, int Z) second = Key(b);
                if (
                    edges[first.CompareTo(second) < 0 ? (first, second) : (second, first)]
                    != 1
                )
                    continue;
                Vector3f along = b - a;
                float length = along.Length;
                if (length < 0.0001f)
                    continue;
                // Lies in the panel plane at right angles to the edge; it is flipped below if it
                // points toward the face centroid.
                Vector3f normal = Vector3f.Cross(along, panel.Normal).Normalized();
                Vector3f outward = Vector3f.Dot(normal, (a + b) * 0.5f - facade) < 0f
                    ? normal * -1f
                    : normal;
                // The strip's texture runs along the edge to half its length and across the depth
                // to 0.12.
                float halfThickness = length * 0.5f;
                float depth = 0.12f;
                solid.Add(new FracturePolygon(
                [
                    new(a, outward, 0, 0, 0, 0),
                    new(a + toBack, outward, 0, depth, 0, 0),
                    new(b + toBack, outward, halfThickness, depth, 0, 0),
                    new(b, outward, halfThickness, 0, 0, 0)
                ], FracturePolygon.Interior));
            }
        }
        return solid;
    }

    private static Vector3f[] Seeds(
        Panel panel, List<FracturePolygon> solid, Vector3f struck, int cells, IgiRandom random
    )
    {
        (Vector3f low, Vector3f high) = Box(solid);
        // Seeds start inside the solid's bounding box, placed by VoronoiFracture toward the
        // strike.
        Vector3f[] seeds = VoronoiFracture.SeedsToward(low, high, struck, cells, random);
        float width = panel.Back is null ? SheetThickness : panel.Thickness;
        // The plane half a width behind the front surface, that is, mid-depth of the solid.
        float frontFace = panel.Offset - width * 0.5f;
        for (int i = 0; i < seeds.Length; i++)
        {
            float through = Vector3f.Dot(panel.Normal, seeds[i]) - frontFace;
            float depth = (random.NextSingle() - 0.5f) * width * 3f;
            // Moves each seed along the normal so that its depth is frontFace + depth, a random
            // offset within ±1.5 widths. For a sheet, 0.24 gives ±0.36.
            seeds[i] -= panel.Normal * (through - depth);
        }
        return seeds;
    }

    private static void Chip(
        List<FractureChunk> pieces, Vector3f struck, IgiRandom random, int count
    )
    {
        if (count <= 0 || pieces.Count == 0)
            return;
        // Indices of up to count largest pieces. They stay valid because pieces are replaced in
        // place and new ones appended only at the end.
        List<int> sizeOrder = Enumerable.Range(0, pieces.Count)
            .OrderByDescending(i => pieces[i].Volume)
            .Take(count)
            .ToList();
        List<FractureChunk> extra = [];
        foreach (int index in sizeOrder)
        {
            FractureChunk piece = pieces[index];
            if (piece.Radius < 0.6f)
                continue;
            Vector3f inner = piece.Faces[0].Vertices[0].Position;
            float best = float.MaxValue;
            // In 60% of cases the corner is the vertex nearest the strike. Otherwise each vertex
            // gets a random key and the smallest key wins.
            bool struckPiece = random.NextSingle() < 0.6f;
            foreach (FracturePolygon face in piece.Faces)
            foreach (Vertex3D vertex in face.Vertices)
            {
                float distance = struckPiece
                    ? (vertex.Position - struck).LengthSquared
                    : random.NextSingle();
                if (distance < best)
                {
                    best = distance;
                    inner = vertex.Position;
                }
            }
            float fraction = 0.22f + (random.NextSingle() * 0.18f);
            Vector3f midpoint = inner + ((piece.Centre - inner) * fraction);
            // Seeds sit at fraction 0.22–0.40 from the corner toward the centre and 0.3 past the
            // centre. Two Voronoi cells meet at their bisector, so with 0.3 the cut lies 0.8 of
            // the way from corner to centre.
            Vector3f outer = piece.Centre + ((piece.Centre - inner) * 0.3f);
            List<FractureChunk> chipped = VoronoiFracture.Break(
                piece.Faces,
                [outer, midpoint],
                default,
                0.00001f
            );
            // The chip is kept only when the split yields exactly two pieces.
            if (chipped.Count != 2)
                continue;
            pieces[index] = chipped[0];
            extra.Add(chipped[1]);
        }
        pieces.AddRange(extra);
    }

    private static FractureChunk Whole(List<FracturePolygon> faces)
    {
        (Vector3f low, Vector3f high) = Box(faces);
        Vector3f centre = (low + high) * 0.5f;
        Vector3f extent = high - low;
        // The radius is half the box diagonal. Each side counts as at least 0.02, so a flat 2×1×0
        // sheet has volume 0.04.
        return new FractureChunk(
            faces,
            centre,
            extent.Length * 0.5f,
            MathF.Max(extent.X, 0.02f) * MathF.Max(extent.Y, 0.02f) * MathF.Max(extent.Z, 0.02f)
        );
    }

    /// <summary>
    /// Returns an inverted box, MaxValue low and MinValue high, when given no vertices.
    /// </summary>
    private static (Vector3f Low, Vector3f High) Box(IEnumerable<FracturePolygon> faces)
    {
        Vector3f low = new(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3f high = new(float.MinValue, float.MinValue, float.MinValue);
        foreach (FracturePolygon face in faces)
        foreach (Vertex3D vertex in face.Vertices)
        {
            Vector3f p = vertex.Position;
            low = new(MathF.Min(low.X, p.X), MathF.Min(low.Y, p.Y), MathF.Min(low.Z, p.Z));
            high = new(MathF.Max(high.X, p.X), MathF.Max(high.Y, p.Y), MathF.Max(high.Z, p.Z));
        }
        return (low, high);
    }

    /// <summary>
    /// Rounds to hundredths, so 1.234 becomes 123 and points closer than about half a hundredth
    /// share a key.
    /// </summary>
    private static (int, int, int) Key(Vector3f p) => (
        (int)MathF.Round(p.X * 100),
        (int)MathF.Round(p.Y * 100),
        (int)MathF.Round(p.Z * 100)
    );

    /// <summary>
    /// Path halving: each step links a node to its grandparent, which shortens later searches.
    /// </summary>
    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        int left = Find(parent, a);
        int right = Find(parent, b);
        if (left != right)
            parent[Math.Max(left, right)] = Math.Min(left, right);
    }

    /// <summary>
    /// One connected, coplanar group of faces. Pair sets Back, Thickness and IsBack after Measure
    /// has filled the size fields.
    /// </summary>
    private sealed class Panel(Vector3f normal, float offset)
    {
        public Vector3f Normal { get; } = normal;
        public float Offset { get; } = offset;
        public List<FracturePolygon> Faces { get; } = [];
        public float Area { get; private set; }
        public Vector3f Centre { get; private set; }
        public Vector3f Low { get; private set; }
        public Vector3f High { get; private set; }
        public Panel? Back { get; set; }
        public float Thickness { get; set; }
        public bool IsBack { get; set; }

        public void Measure()
        {
            Area = Faces.Sum(f => f.Area());
            (Low, High) = PanelFracture.Box(Faces);
            // The centre of the bounding box, not the area-weighted centroid.
            Centre = (Low + High) * 0.5f;
        }

        public bool Overlaps(Panel other)
        {
            // Builds two in-plane axes from this panel's normal. The helper axis switches to X
            // when the normal is near Z, so the cross product never vanishes.
            Vector3f across = Vector3f.Cross(
                MathF.Abs(Normal.Z) < 0.9f ? Vector3f.UnitZ : Vector3f.UnitX,
                Normal).Normalized();
            Vector3f up = Vector3f.Cross(Normal, across);
            // Seen along the normal, the two panels must overlap by at least
            // half the area of the smaller one.
            (float Left, float Bottom, float Right, float Top) first = Flat(Faces, across, up);
            (float Left, float Bottom, float Right, float Top) second = Flat(other.Faces, across, up);
            // The test compares projected bounding rectangles, not the polygons themselves. A 2×2
            // and a 1×1 rectangle fully overlapping give 1 ≥ 0.5.
            float width = MathF.Min(first.Right, second.Right)
                - MathF.Max(first.Left, second.Left);
            float height = MathF.Min(first.Top, second.Top)
                - MathF.Max(first.Bottom, second.Bottom);
            if (width <= 0 || height <= 0)
                return false;
            float smaller = MathF.Min(
                (first.Right - first.Left) * (first.Top - first.Bottom),
                (second.Right - second.Left) * (second.Top - second.Bottom));
            return width * height >= smaller * 0.5f;
        }

        private static (float Left, float Bottom, float Right, float Top) Flat(
            List<FracturePolygon> faces, Vector3f across, Vector3f up
        )
        {
            float left = float.MaxValue, bottom = float.MaxValue;
            float right = float.MinValue, top = float.MinValue;
            foreach (FracturePolygon face in faces)
            foreach (Vertex3D vertex in face.Vertices)
            {
                float x = Vector3f.Dot(vertex.Position, across);
                float y = Vector3f.Dot(vertex.Position, up);
                left = MathF.Min(left, x);
                right = MathF.Max(right, x);
                bottom = MathF.Min(bottom, y);
                top = MathF.Max(top, y);
            }
            return (left, bottom, right, top);
        }
    }
}

public sealed record FractureChunk(
    IReadOnlyList<FracturePolygon> Faces,
    Vector3f Centre,
    float Radius,
    float Volume
);
