/*
 * Finds where each segment of a line-trace batch crosses a tiled heightfield and stores the
 * nearest crossing in that segment's intersection. Trace pairs every tile with every segment. A
 * Tile maps the segment into its sample grid (column, row, height above base), clips it to the
 * grid and lets a Search walk the cells along the dominant axis. Each cell splits into two
 * triangles tested by LineVsTriangle, and one nearest distance shared by the walk lets only closer
 * crossings through. Record maps a crossing back to world space and keeps it only if it beats the
 * stored hit and the tile owns that spot. It then adds material and normal from a terrain sample.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

internal static partial class Igi2TerrainLineTrace
{
    /// <summary>
    /// A dot product of ray direction and plane normal whose magnitude is at or below this counts
    /// as parallel, so no crossing is reported.
    /// </summary>
    private const float ParallelTolerance = 1e-5f;
    /// <summary>
    /// Half a sample: grid coordinates are shifted by it so that column 0 sits half a cell inside a
    /// tile's left edge, and Owns also uses it to turn a cell size into a half-cell margin.
    /// </summary>
    private const float HalfSample = 0.5f;

    /// <summary>
    /// Tiles form the outer loop and segments the inner one; because Record compares against the
    /// distance already stored in each intersection, the closest crossing over all tiles wins
    /// whatever the tile order, and an equal distance keeps the earlier hit.
    /// </summary>
    public static void Trace(Igi2TerrainCollider ground,
        Igi2TerrainSurface surface, WorldLineTrace trace)
    {
        for (int tileIndex = 0; tileIndex < surface.Tiles.Count; tileIndex++) {
            Tile tile = new(surface.Tiles[tileIndex], surface.Origin);
            for (int line = 0; line < trace.Count; line++) {
                // local is in the tile's grid space: X is a column, Y a row, Z a height above the
                // tile's base height.
                if (tile.Trace(surface, trace.Starts[line], trace.Ends[line],
                    out Vector3f local)) {
                    Record(ground, surface, tileIndex, in tile, local,
                        trace.Starts[line], trace.Intersections[line]);
                }
            }
        }
    }

    private static void Record(Igi2TerrainCollider ground,
        Igi2TerrainSurface surface, int tile, in Tile frame, Vector3f local,
        Vector3d start, WorldIntersection hit)
    {
        Vector3d origin = surface.Origin;
        // This is the inverse of Tile.ToColumn and ToRow: with Centre.X 1000, HalfWidth 2048 and
        // ScaleX 0.25, column 0 gives (0 + 0.5) / 0.25 + 1000 - 2048 = -1046.
        double worldX = (local.X + HalfSample) / frame.ScaleX +
            frame.Source.Centre.X - frame.HalfWidth;
        double worldY = (local.Y + HalfSample) / frame.ScaleY +
            frame.Source.Centre.Y - frame.HalfHeight;
        // The hit Z is measured relative to the tile's base height, so only Z adds that base
        // directly.
        double worldZ = local.Z + frame.Source.BaseHeight;
        // Distance is recomputed in world units from the segment start, so it can be compared with
        // distances stored by other tiles; the grid-space distance used during the cell walk is
        // not reused.
        float dx = (float)worldX - (float)start.X;
        float dy = (float)worldY - (float)start.Y;
        float dz = (float)worldZ - (float)start.Z;
        float distance = MathF.Sqrt(dy * dy + dx * dx + dz * dz);
        // An existing hit at the same or a shorter distance is kept, while an intersection with
        // IsHit false is always overwritten.
        if (hit.IsHit && !(distance < hit.Distance)) {
            return;
        }
        // Rejects points in a region where a later-indexed tile overlaps this one, so overlapping
        // tiles do not both report the same spot.
        if (!Owns(surface, tile, worldX, worldY)) {
            return;
        }
        hit.HitObject = ground;
        hit.Position = new Vector3d(worldX, worldY, worldZ);
        hit.IsHit = true;
        hit.LocalPosition = new((float)(worldX - origin.X),
            (float)(worldY - origin.Y), (float)(worldZ - origin.Z));
        hit.IsDoubleFace = false;
        // Materials are cleared first so that, if sampling fails below, the hit stays recorded
        // with no material.
        hit.EnterMaterial = null;
        hit.LeaveMaterial = null;
        hit.Distance = distance;
        // Sampling uses the origin-relative position, the same frame as LocalPosition.
        if (!Igi2TerrainVertex.TrySample(surface.Tiles, (float)(worldX - origin.X),
            (float)(worldY - origin.Y), out Igi2TerrainSample sample)) {
            return;
        }
        hit.EnterMaterial = ground.LevelMaterial(sample.Material);
        Vector3f normal = sample.Normal;
        // A zero normal is left as it is instead of being divided by a zero length.
        if (normal.X != 0f || normal.Y != 0f || normal.Z != 0f) {
            float normalLength =
                1f / MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y +
                    normal.Z * normal.Z);
            normal = new(normal.X * normalLength, normal.Y * normalLength,
                normal.Z * normalLength);
        }
        hit.Normal = normal;
        hit.LocalNormal = normal;
    }

    /// <summary>
    /// Returns whether tile is the highest-indexed tile containing the origin-relative point; a
    /// point inside no tile counts as owned, since selected starts true.
    /// </summary>
    private static bool Owns(Igi2TerrainSurface surface, int tile, double x,
        double y)
    {
        Vector3d origin = surface.Origin;
        float localX = (float)(x - origin.X);
        bool selected = true;
        for (int t = 0; t < surface.Tiles.Count; t++) {
            Igi2TerrainTile candidate = surface.Tiles[t];
            float candidateX = (float)(candidate.Centre.X - origin.X);
            float candidateY = (float)(candidate.Centre.Y - origin.Y);
            // WorldWidth * 2048 is half a tile's span, as the containment test below uses
            // candidateX plus or minus worldWidth; Tile stores the same value as HalfWidth.
            float worldWidth = candidate.WorldWidth * 2048f;
            float worldHeight = candidate.WorldHeight * 2048f;
            // This works out to one cell's size, the span 2 * worldWidth over Width samples: with
            // WorldWidth 1 and Width 1024, worldWidth is 2048 and halfCell is 1 / (1024 / 2048 *
            // 0.5) = 4, so the margin is 2 and a point must lie more than half a cell inside each
            // edge.
            float halfCell = 1f / ((float)candidate.Width / worldWidth * HalfSample);
            float halfCellY = 1f / ((float)candidate.Height / worldHeight * HalfSample);
            float margin = halfCell * HalfSample;
            if (localX <= candidateX - worldWidth + margin
                || localX >= worldWidth + candidateX - margin) {
                continue;
            }
            float localY = (float)(y - origin.Y);
            float yMargin = halfCellY * HalfSample;
            if (localY <= candidateY - worldHeight + yMargin
                || localY >= worldHeight + candidateY - yMargin) {
                continue;
            }
            // Overlapping tiles select the highest containing index as the
            // owner.
            selected = t == tile;
        }
        return selected;
    }

    /// <summary>
    /// Intersects the infinite line through start and end with the triangle's plane, then accepts
    /// the point only if it lies between the endpoints on every axis and strictly inside the
    /// triangle.
    /// </summary>
    private static bool LineVsTriangle(Vector3f v0, Vector3f v1, Vector3f v2,
        Vector3f start, Vector3f end, out Vector3f point)
    {
        point = default;
        Vector3f edge1 = Difference(v1, v0);
        Vector3f edge2 = Difference(v2, v0);
        // Cross product edge1 x edge2, normalised below unless zero; a zero normal gives
        // ProjectToPlane a zero denominator, so degenerate triangles report no crossing.
        Vector3f normal = new(edge2.Z * edge1.Y - edge2.Y * edge1.Z,
            -(edge2.Z * edge1.X - edge2.X * edge1.Z),
            edge2.Y * edge1.X - edge2.X * edge1.Y);
        Vector3f unitNormal = normal;
        if (normal.X != 0f || normal.Y != 0f || normal.Z != 0f) {
            float length = 1f / MathF.Sqrt(normal.X * normal.X +
                normal.Y * normal.Y + normal.Z * normal.Z);
            unitNormal = new(normal.X * length, normal.Y * length,
                normal.Z * length);
        }
        Vector3f rayDirection = Difference(end, start);
        if (!ProjectToPlane(Difference(start, v0), rayDirection, unitNormal,
            out Vector3f onPlane)) {
            return false;
        }
        point = new(onPlane.X + v0.X, onPlane.Y + v0.Y, onPlane.Z + v0.Z);
        // Per axis, (point > start) != (point >= end) passes a point strictly between the ends
        // when the axis increases, between them with both ends included when it decreases, and
        // equal to the shared value when start and end match, as on X and Y of a vertical segment.
        return point.X > start.X != point.X >= end.X &&
               point.Y > start.Y != point.Y >= end.Y &&
               point.Z > start.Z != point.Z >= end.Z &&
               OnTriangle(onPlane, edge2, edge1);
    }

    /// <summary>
    /// Solves for relative - scale * delta lying on the plane through the origin with this normal,
    /// so scale = (relative . normal) / (delta . normal); the result is the crossing relative to
    /// the triangle's first vertex.
    /// </summary>
    private static bool ProjectToPlane(Vector3f relative, Vector3f delta,
        Vector3f normal, out Vector3f onPlane)
    {
        onPlane = default;
        float denominator = delta.Y * normal.Y + delta.X * normal.X +
            normal.Z * delta.Z;
        // Rejects denominators whose magnitude is within the tolerance, which includes zero and
        // NaN.
        if (denominator is not (> ParallelTolerance or < -ParallelTolerance)) {
            return false;
        }
        float scale = (relative.Z * normal.Z + relative.X * normal.X +
                       relative.Y * normal.Y) / denominator;
        onPlane = new(relative.X - scale * delta.X, relative.Y - scale * delta.Y,
            relative.Z - scale * delta.Z);
        return true;
    }

    /// <summary>
    /// Recomputes the normal from the two edges and drops its largest component's axis, so the 2D
    /// test runs on the projection with the largest area.
    /// </summary>
    private static bool OnTriangle(Vector3f point, Vector3f a, Vector3f b)
    {
        float nx = a.Z * b.Y - b.Z * a.Y;
        float ny = -(b.X * a.Z - b.Z * a.X);
        float nz = b.X * a.Y - a.X * b.Y;
        float ax = nx < 0f ? -nx : nx;
        float ay = ny < 0f ? -ny : ny;
        float az = nz < 0f ? -nz : nz;
        // Ties fall through: ax equal to ay and above az picks the XZ plane, and an all-zero
        // normal fails the az != 0 check.
        return ax > ay && ax > az
            ? OnTriangle(point.Y, point.Z, b.Y, b.Z, a.Y, a.Z)
            : ay > az
                ? OnTriangle(point.X, point.Z, b.X, b.Z, a.X, a.Z)
                : az != 0f && OnTriangle(point.X, point.Y, b.X, b.Y, a.X, a.Y);
    }

    /// <summary>
    /// Solves point = a1 * b + a2 * a by inverting the 2x2 matrix with columns b and a, then
    /// requires a1 &gt; 0, a2 &gt; 0 and a1 + a2 &lt; 1. With b = (1, 0), a = (0, 1) and point
    /// (0.25, 0.25), the determinant is 1 and a1 = a2 = 0.25, so the point is inside; a point
    /// exactly on an edge fails the strict tests.
    /// </summary>
    private static bool OnTriangle(float px, float py, float bx, float by,
        float ax, float ay)
    {
        // Collinear projected edges give a zero determinant and no hit.
        float denominator = ay * bx - ax * by;
        if (denominator == 0d) {
            return false;
        }
        float invDeterminant = 1f / denominator;
        float yy = ay * invDeterminant;
        float xy = -by * invDeterminant;
        float yx = -ax * invDeterminant;
        float xx = bx * invDeterminant;
        float a1 = yy * px + yx * py;
        float a2 = xy * px + xx * py;
        return a1 > 0f && a2 > 0f && a1 + a2 < 1d;
    }

    private static Vector3f Difference(Vector3f a, Vector3f b)
        => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>
    /// Per-tile mapping between world coordinates and the tile's sample grid, whose columns and
    /// rows run from 0 to Width - 1 and Height - 1, with heights relative to BaseHeight.
    /// </summary>
    private readonly struct Tile
    {
        public Tile(Igi2TerrainTile tile, Vector3d origin)
        {
            Source = tile;
            double width = tile.WorldWidth * 2048f;
            HalfWidth = width;
            HalfHeight = tile.WorldHeight * 2048f;
            // ScaleX is samples per world unit across the full span of twice HalfWidth: with Width
            // 1024 and WorldWidth 1 it is 1024 / 4096 = 0.25.
            ScaleX = (float)(tile.Width / (width + width));
            ScaleY = (float)(tile.Height / (HalfHeight + HalfHeight));
            // MapX and MapY are the tile's lower edges relative to the surface origin; Cell uses
            // them to turn a grid point into an origin-relative position for the discard-box
            // check.
            MapX = (float)(tile.Centre.X - origin.X - width);
            MapY = (float)(tile.Centre.Y - origin.Y - HalfHeight);
        }

        public Igi2TerrainTile Source { get; }
        public double HalfWidth { get; }
        public float HalfHeight { get; }
        public float ScaleX { get; }
        public float ScaleY { get; }
        public float MapX { get; }
        public float MapY { get; }

        /// <summary>
        /// Returns false when the segment misses the grid after clipping or crosses no triangle;
        /// otherwise hit is the nearest grid-space crossing the walk found in this tile.
        /// </summary>
        public bool Trace(Igi2TerrainSurface surface, Vector3d lineStart,
            Vector3d lineEnd, out Vector3f hit)
        {
            hit = default;
            float imageStartX = ToColumn(lineStart.X);
            float imageStartY = ToRow(lineStart.Y);
            // Grid heights are relative to the tile's base, so the segment's Z is shifted to match
            // before clipping.
            float imageStartZ = (float)(lineStart.Z - Source.BaseHeight);
            float imageEndX = ToColumn(lineEnd.X);
            float imageEndY = ToRow(lineEnd.Y);
            float imageEndZ = (float)(lineEnd.Z - Source.BaseHeight);
            float lastX = Source.Width - 1;
            float lastY = Source.Height - 1;
            // Clips the start against the column range and then the row range, then clips the end
            // against the same bounds using the already clipped start as its far point. A step
            // fails when both points lie beyond the same bound, and the row steps swap the
            // arguments so the same helpers clip Y.
            if (!ClipBelow(ref imageStartX, ref imageStartY, ref imageStartZ,
                imageEndX, imageEndY, imageEndZ) ||
                !ClipAbove(ref imageStartX, ref imageStartY, ref imageStartZ,
                    imageEndX, imageEndY, imageEndZ, lastX) ||
                !ClipBelow(ref imageStartY, ref imageStartX, ref imageStartZ,
                    imageEndY, imageEndX, imageEndZ) ||
                !ClipAbove(ref imageStartY, ref imageStartX, ref imageStartZ,
                    imageEndY, imageEndX, imageEndZ, lastY) ||
                !ClipBelow(ref imageEndX, ref imageEndY, ref imageEndZ,
                    imageStartX, imageStartY, imageStartZ) ||
                !ClipAbove(ref imageEndX, ref imageEndY, ref imageEndZ,
                    imageStartX, imageStartY, imageStartZ, lastX) ||
                !ClipBelow(ref imageEndY, ref imageEndX, ref imageEndZ,
                    imageStartY, imageStartX, imageStartZ) ||
                !ClipAbove(ref imageEndY, ref imageEndX, ref imageEndZ,
                    imageStartY, imageStartX, imageStartZ, lastY)) {
                return false;
            }
            Vector3f start = new(imageStartX, imageStartY, imageStartZ);
            Vector3f end = new(imageEndX, imageEndY, imageEndZ);
            Search search = new(this, surface, start, end);
            float dx = imageEndX - imageStartX;
            float dy = imageEndY - imageStartY;
            // The walk runs along whichever of columns or rows the segment spans more of; ties go
            // to rows.
            if ((dx < 0f ? -dx : dx) > (dy < 0f ? -dy : dy)) {
                search.AlongColumns(dx, dy);
            } else {
                search.AlongRows(dx, dy);
            }
            hit = search.Hit;
            return search.IsHit;
        }

        /// <summary>
        /// Accepts a triangle crossing only if its grid-space distance from start is below nearest
        /// and its origin-relative position lies in no discard box. On acceptance it lowers
        /// nearest, so later cells in the same walk must be closer still, and it returns without
        /// testing the remaining triangle.
        /// </summary>
        public bool Cell(Igi2TerrainSurface surface, int column, int row,
            Vector3f start, Vector3f end, ref float nearest, out Vector3f hit)
        {
            hit = default;
            int last = Source.Width - 1;
            int lastRow = Source.Height - 1;
            // Indices are clamped to the last column and row, so a cell past the grid's far edge
            // collapses into degenerate triangles that report no crossing.
            int c0 = Math.Min(column, last);
            int c1 = Math.Min(column + 1, last);
            int r0 = Math.Min(row, lastRow);
            int r1 = Math.Min(row + 1, lastRow);
            // Corners are ordered (c0, r0), (c1, r0), (c0, r1), (c1, r1), with X a column, Y a row
            // and Z the stored height.
            Span<Vector3f> corners = stackalloc Vector3f[4] {
                new(c0, r0, Source.Heights.GetHeight(c0, r0)),
                new(c1, r0, Source.Heights.GetHeight(c1, r0)),
                new(c0, r1, Source.Heights.GetHeight(c0, r1)),
                new(c1, r1, Source.Heights.GetHeight(c1, r1))
            };
            float northeast = corners[0].Z - corners[3].Z;
            float northwest = corners[1].Z - corners[2].Z;
            // Splits the cell along the diagonal whose corner heights differ less, ties taking the
            // 0-3 diagonal. With heights 0, 0, 0, 4 the 0-3 difference is 4 and the 1-2 difference
            // is 0, so the triangles are (0, 1, 2) and (2, 1, 3).
            ReadOnlySpan<int> indices = (northeast < 0f ? -northeast : northeast) <=
                (northwest < 0f ? -northwest : northwest)
                ? [0, 1, 3, 0, 3, 2]
                : [0, 1, 2, 2, 1, 3];
            for (int tri = 0; tri < indices.Length; tri += 3) {
                if (!LineVsTriangle(corners[indices[tri]], corners[indices[tri + 1]],
                    corners[indices[tri + 2]], start, end, out Vector3f p)) {
                    continue;
                }
                // The distance is in grid units, mixing columns, rows and height, and only ranks
                // crossings within this tile's walk.
                float distance = MathF.Sqrt((p.X - start.X) * (p.X - start.X) +
                    (p.Y - start.Y) * (p.Y - start.Y) +
                    (p.Z - start.Z) * (p.Z - start.Z));
                if (distance >= nearest) {
                    continue;
                }
                // The same inverse mapping as Record, but relative to the surface origin through
                // MapX and MapY.
                float x = ((p.X + HalfSample) / ScaleX) + MapX;
                float y = ((p.Y + HalfSample) / ScaleY) + MapY;
                if (Igi2DiscardBox.AnyContains(surface.DiscardBoxes, x, y)) {
                    continue;
                }
                nearest = distance;
                hit = p;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps world X to a fractional column: the tile's left edge gives -0.5. With Centre.X
        /// 1000, HalfWidth 2048 and ScaleX 0.25, x = -1046 maps to (2 * 0.25) - 0.5 = 0.
        /// </summary>
        private float ToColumn(double x)
            => (float)(((x - Source.Centre.X + HalfWidth) * ScaleX) - HalfSample);

        private float ToRow(double y)
            => (float)(((y - Source.Centre.Y + HalfHeight) * ScaleY) -
                HalfSample);

        /// <summary>
        /// Moves a point lying below 0 on axis to where the segment reaches 0, carrying the other
        /// coordinates along linearly. It returns false when the far point is also below 0. With
        /// axis -2 and farAxis 6, blend is 0.25, so other and z move a quarter of the way to the
        /// far point.
        /// </summary>
        private static bool ClipBelow(ref float axis, ref float other, ref float z,
            float farAxis, float farOther, float farZ)
        {
            if (axis >= 0f) {
                return true;
            }
            if (farAxis < 0f) {
                return false;
            }
            float blend = -axis / (farAxis - axis);
            axis = 0f;
            other = (farOther - other) * blend + other;
            z = (farZ - z) * blend + z;
            return true;
        }

        /// <summary>
        /// The mirror of ClipBelow for the upper bound last; a point already at or below last is
        /// left unchanged.
        /// </summary>
        private static bool ClipAbove(ref float axis, ref float other,
            ref float z, float farAxis, float farOther, float farZ, float last)
        {
            if (axis <= last) {
                return true;
            }
            if (farAxis > last) {
                return false;
            }
            float blend = (last - axis) / (farAxis - axis);
            axis = last;
            other = (farOther - other) * blend + other;
            z = (farZ - z) * blend + z;
            return true;
        }
    }

    private ref partial struct Search
    {
        private readonly Tile _tile;
        private readonly Igi2TerrainSurface _surface;
        private readonly Vector3f _start;
        private readonly Vector3f _end;
        /// <summary>
        /// The grid-space distance of the nearest accepted crossing, lowered by Cell through a ref,
        /// so each accepted crossing beats every earlier one in this walk.
        /// </summary>
        private float _nearest;

        public Search(Tile tile, Igi2TerrainSurface surface, Vector3f start,
            Vector3f end)
        {
            _tile = tile;
            _surface = surface;
            _start = start;
            _end = end;
            _nearest = float.MaxValue;
        }

        /// <summary>
        /// Hit holds the most recently accepted crossing, which is also the nearest because
        /// acceptance requires beating _nearest.
        /// </summary>
        public bool IsHit { get; private set; }
        public Vector3f Hit { get; private set; }

        /// <summary>
        /// Steps column by column from the start towards the end, testing in each column the rows
        /// the line covers there. A column holding a crossing ends the walk: every later column
        /// lies further along the line.
        /// </summary>
        public void AlongColumns(float dx, float dy)
            => Walk(_start.X, _start.Y, _end.X, dx, dy, columns: true);

        /// <summary>
        /// Steps row by row from the start towards the end, testing in each row the columns the
        /// line covers there; a row holding a crossing ends the walk.
        /// </summary>
        public void AlongRows(float dx, float dy)
            => Walk(_start.Y, _start.X, _end.Y, dy, dx, columns: false);

        /// <summary>
        /// major is the walked axis and minor the other; AlongRows swaps the roles, and columns
        /// tells Test which value is the column.
        /// </summary>
        private void Walk(float major, float minor, float majorEnd, float along, float across, bool columns)
        {
            // Bands are the integer cells crossed on the major axis, and step is -1 for a segment
            // running backwards, so bands are visited from start to end.
            int first = (int)MathF.Floor(major);
            int last = (int)MathF.Floor(majorEnd);
            // A line that keeps to one cell on its major axis (a vertical line among them) tests
            // the cells its minor span covers in that one band.
            float slope = along == 0f ? 0f : across / along;
            float low = MathF.Min(major, majorEnd);
            float high = MathF.Max(major, majorEnd);
            int step = last >= first ? 1 : -1;
            for (int band = first; ; band += step)
            {
                // The part of the line inside this band, measured on the major axis.
                float from = Math.Clamp(band, low, high);
                float to = Math.Clamp(band + 1f, low, high);
                // With along zero there is no slope, so the minor span is taken straight from
                // across.
                float minorFrom = along == 0f ? minor : minor + (from - major) * slope;
                float minorTo = along == 0f ? minor + across : minor + (to - major) * slope;
                // Every minor cell that the band's piece touches is tested in ascending order; the
                // shared nearest distance decides the winner whatever that order.
                int cellFrom = (int)MathF.Floor(MathF.Min(minorFrom, minorTo));
                int cellTo = (int)MathF.Floor(MathF.Max(minorFrom, minorTo));
                for (int cell = cellFrom; cell <= cellTo; cell++)
                {
                    if (columns)
                    {
                        Test(band, cell);
                    }
                    else
                    {
                        Test(cell, band);
                    }
                }
                // The band loop has no condition of its own, so it ends on a hit or after the band
                // holding the end point.
                if (IsHit || band == last)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Cell clamps column and row to the last valid index before reading heights.
        /// </summary>
        private void Test(int column, int row)
        {
            if (_tile.Cell(_surface, column, row, _start, _end, ref _nearest,
                out Vector3f hit)) {
                IsHit = true;
                Hit = hit;
            }
        }
    }
}
