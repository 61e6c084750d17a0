/*
 * Builds and walks a train's rail as a chain of polyline segments. FromTrain resolves the train's
 * rail task, turns each pair of consecutive positioned waypoints into a Segment of points with
 * per-piece lengths, and sums those into the loop length. TryWalk wraps a position into that
 * length, finds its segment and piece, then places each further point where a sphere of the step's
 * radius around the previous point crosses the rail, stepping piece by piece and across segments.
 * PlaceCar turns a front and rear point into a carriage position and orientation from the basis
 * that Frame builds.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// The polyline a train drives along: one segment per SplineObjWaypoint after the first, split into
/// the smaller of the waypoint's NumAreas and the rail's Number of Matrices / Segment pieces (at most
/// 20), or a single piece where the rail snaps or the waypoint aligns.
/// </summary>
public sealed class RailroadPath
{
    private const float Pi = MathF.PI;

    /// <summary>
    /// Segments are kept in the rail's child order; TryWalk indexes them forwards and backwards.
    /// </summary>
    private readonly Segment[] _segments;
    private readonly Vector3d _start;
    /// <summary>
    /// Sum of all segment lengths, used as the loop length that positions wrap into.
    /// </summary>
    private readonly float _length;

    private RailroadPath(Segment[] segments, Vector3d start, float length, bool flipped, float initialPosition)
    {
        _segments = segments;
        _start = start;
        _length = length;
        Flipped = flipped;
        InitialPosition = initialPosition;
    }

    /// <summary>The train's Flip Direction flag: retail drives the rail backwards.</summary>
    public bool Flipped { get; }

    /// <summary>The train's Position value, 0 when it has none.</summary>
    public float InitialPosition { get; }

    /// <summary>
    /// Resolves the rail path a retail train object's RailroadQTaskID refers to, or null when the
    /// reference does not resolve or the rail has no segments.
    /// </summary>
    public static RailroadPath? FromTrain(DeclaredTask train)
    {
        ArgumentNullException.ThrowIfNull(train);

        // The reference must be an int that the task tree resolves to a DeclaredTask; anything
        // else yields null.
        if (!train.TryGetValue("RailroadQTaskID", out object? reference)
            || reference is not int id
            || train.Tree.FromId(id) is not DeclaredTask rail)
        {
            return null;
        }

        // A missing or non-int value falls back to 20 pieces per segment.
        int matrices = rail.TryGetValue("Number of Matrices / Segment", out object? spans) && spans is int splits
            ? splits
            : 20;

        // Only a boolean true counts; it forces a single piece for every segment.
        bool snap = rail.TryGetValue("Snap Length", out object? snapValue) && snapValue is true;

        List<Segment> segments = [];
        DeclaredTask? previous = null;
        Vector3d previousPosition = default;
        float total = 0;
        Vector3d start = default;

        // Children without a Vector3d Position are skipped entirely, so a segment joins the
        // positioned waypoints on either side of them.
        foreach (GameTask child in rail.Children)
        {
            if (child is not DeclaredTask waypoint
                || !waypoint.TryGetValue("Position", out object? position)
                || position is not Vector3d destination)
            {
                continue;
            }

            // The first positioned waypoint only sets the rail start and the previous point; it
            // makes no segment.
            if (previous is null)
            {
                start = destination;
                previous = waypoint;
                previousPosition = destination;
                continue;
            }

            int spanCount = waypoint.TryGetValue("NumAreas", out object? perWaypoint) && perWaypoint is int count
                ? count
                : 1;

            bool align = snap || (waypoint.TryGetValue("Align", out object? aligned) && aligned is true);
            // NumAreas 8 with 5 matrices gives 5 pieces, NumAreas 30 with 25 matrices gives 20,
            // NumAreas 0 is raised to 1, and snapping or Align gives 1.
            int useSplits = align ? 1 : Math.Max(1, Math.Min(Math.Min(spanCount, matrices), 20));

            float[] points = RetailSplineSegment.Polyline(previousPosition, destination,
                RetailWorldObjects.WaypointOrientation(previous), RetailWorldObjects.WaypointOrientation(waypoint),
                useSplits, align, out Vector3d delta, out float[] lengths, out float length);

            segments.Add(new Segment(delta, points, lengths, useSplits, length));
            // The running total is added in extended precision and then stored back as a float.
            total = ((X87)length + (X87)total).F;
            previous = waypoint;
            previousPosition = destination;
        }

        // A rail with fewer than two positioned waypoints has no segments and gives no path.
        if (segments.Count == 0)
        {
            return null;
        }

        bool flipped = train.TryGetValue("Flip Direction", out object? flip) && flip is true;
        float initial = train.TryGetValue("Position", out object? cached) && cached is float cachedPosition ? cachedPosition : 0.0f;
        return new RailroadPath(segments.ToArray(), start, total, flipped, initial);
    }

    /// <summary>
    /// Walks the rail from a position: the first point lies at the position, each further point at its
    /// step's straight-line distance from the point before (a negative step walks backwards). Returns
    /// false when the position cannot be placed on the rail.
    /// </summary>
    public bool TryWalk(float position, ReadOnlySpan<float> steps, Span<Vector3d> points)
    {
        // Only the first steps+1 points are written; any extra entries are left untouched.
        if (points.Length < steps.Length + 1)
        {
            throw new ArgumentException("One more point than steps is needed.", nameof(points));
        }

        Span<Vector3d> retail = points[..(steps.Length + 1)];

        // The rail is a closed loop of _length: the position wraps into [0, _length).
        double q = position;
        // For a rail of length 100, -30 wraps to 70 and 250 wraps to 50; a zero-length rail is not
        // wrapped.
        if (_length != 0)
        {
            if (q < 0)
            {
                do
                {
                    q += _length;
                }
                while (q < 0);

                position = (float)q;
            }

            if (q >= _length)
            {
                do
                {
                    q -= _length;
                }
                while (q >= _length);

                position = (float)q;
            }
        }

        // A zero-length rail or a position at 0 fills every output point with the rail start and
        // ignores the steps.
        if (_length == 0 || q == 0)
        {
            retail.Fill(_start);
            return true;
        }

        if (q <= 0)
        {
            return false;
        }

        // Find the segment the position falls on.
        int index = -1;
        float end = 0;
        double rawEnd;
        // Accumulates segment ends until one reaches the position: with lengths 40 and 60,
        // position 70 passes end 40 and lands in segment 1 at end 100; running out of segments
        // returns false.
        do
        {
            if (++index >= _segments.Length)
            {
                return false;
            }

            rawEnd = (double)end + _segments[index].Length;

            // The end sum is compared at double precision before it is stored as a float.
            end = (float)rawEnd;
        } while (rawEnd < position);

        Segment current = _segments[index];
        double start = (double)end - current.Length;
        // A position exactly at the segment start fills every output with the segment's first
        // point.
        if (start == position)
        {
            retail.Fill(current.Point(0));
            return true;
        }

        // Find the piece of the segment the position falls on.
        int lead;
        float before;
        // Rounding can leave the float position just before the double start; it is then placed on
        // the first piece.
        if (start >= position)
        {
            lead = 0;
            before = (float)start;
        }
        else
        {
            // With start 40, piece lengths 20, 20, 20 and position 70, the sums 60 and 80 give
            // piece 1 with 60 before it; if the pieces run out, every output takes the segment's
            // last point.
            int p = 0;
            double through = start;
            do
            {
                if (p >= current.Count)
                {
                    retail.Fill(current.Point(current.Count));
                    return true;
                }

                through += current.Lengths[p++];
            }
            while (!(through >= position));

            lead = p - 1;
            before = (float)(through - current.Lengths[lead]);
        }

        // In that example the fraction along piece 1 is (70 - 60) / 20 = 0.5.
        float along = (float)(((double)position - before) / current.Lengths[lead]);
        retail[0] = current.Along(lead, along);

        // The arc-length target moves with each step; it is used when the step ends inside the
        // current piece.
        float accumulated = position;
        for (int step = 0; step < steps.Length; step++)
        {
            float distance = steps[step];
            // Compared against squared distances so that the straddle tests need no square roots.
            float squared = distance * distance;
            accumulated += distance;
            Vector3d reference = retail[step];
            float mu = 0;
            bool reached = false;

            if (distance < 0)
            {
                // When the start of the current piece is already within the step's radius, earlier
                // pieces are searched until one has an endpoint on each side of that radius.
                if (Vector3d.DistanceSquared(reference, current.Point(lead)) <= squared)
                {
                    do
                    {
                        // Moves back one piece, or to the last piece of the previous segment; at
                        // the first piece of the rail the point clamps to the rail start.
                        if (lead > 0)
                        {
                            before -= current.Lengths[--lead];
                        }
                        else if (index == 0)
                        {
                            retail[step + 1] = current.Point(0);
                            reached = true; // the start of the rail is reached
                            break;
                        }
                        else
                        {
                            current = _segments[--index];
                            lead = current.Count - 1;
                            before -= current.Lengths[lead];
                        }

                        float wasIn = (float)Vector3d.DistanceSquared(reference, current.Point(lead));
                        double isOut = Vector3d.DistanceSquared(reference, current.Point(lead + 1));
                        // Both endpoints inside or both outside the radius means the crossing lies
                        // further back.
                        if ((wasIn > squared) == (isOut > squared))
                        {
                            continue;
                        }

                        float tail = -distance;
                        float span = current.Lengths[lead];
                        float far = (float)Math.Sqrt(isOut);
                        // The law of cosines gives the angle at the piece's far end between the
                        // piece and the reference point, and the law of sines the angle at the
                        // reference; mu is then measured back from the piece end, with a near-zero
                        // angle falling back to a linear ratio of the endpoint distances.
                        double angle = Acos((float)((wasIn - isOut - span * (double)span) / ((double)far * span * -2.0)));
                        float sine = (float)Math.Sin(angle);
                        double towards = (float)(Pi - angle) - Asin(sine / tail * far);
                        mu = towards <= 0.001 ? (float)((tail - Math.Sqrt((double)wasIn)) / (far - Math.Sqrt((double)wasIn))) : (float)(1.0 - Math.Sin(towards) * tail / sine / span);
                        break;
                    } while (true);
                }
                else
                {
                    // The step ends inside this piece, so mu comes from the arc-length target
                    // instead of the radius.
                    mu = (float)(((double)accumulated - before) / current.Lengths[lead]);
                }
            }
            else
            {
                // The mirror of the backward case: if the end of the current piece is within the
                // radius, later pieces are searched for the crossing.
                if (Vector3d.DistanceSquared(reference, current.Point(lead + 1)) <= squared)
                {
                    do
                    {
                        if (lead >= current.Count - 1)
                        {
                            if (index + 1 >= _segments.Length)
                            {
                                retail[step + 1] = current.Point(current.Count);
                                reached = true; // the end of the rail is reached
                                break;
                            }
                            else
                            {
                                // The distance before the next segment is summed at double
                                // precision before it is stored as a float.
                                double carried = before + current.Lengths[lead];
                                current = _segments[++index];
                                lead = 0;
                                before = (float)carried;
                            }
                        }
                        else
                        {
                            before = (float)(before + current.Lengths[lead++]);
                        }

                        float wasIn = (float)Vector3d.DistanceSquared(reference, current.Point(lead));
                        float far = (float)Vector3d.DistanceSquared(reference, current.Point(lead + 1));
                        if ((wasIn > squared) == (far > squared))
                        {
                            continue;
                        }

                        float span = current.Lengths[lead];
                        float straight = (float)Math.Sqrt(wasIn);
                        // The same triangle is solved from the piece start, so mu here is measured
                        // forwards from Point(lead).
                        double angle = Acos((float)(((double)far - wasIn - span * (double)span) / ((double)straight * span * -2.0)));
                        float sine = (float)Math.Sin(angle);
                        double towards = (float)(Pi - angle) - Asin(sine / distance * straight);
                        mu = towards <= 0.001 ? (float)((distance - straight) / (Math.Sqrt((double)far) - straight)) : (float)(Math.Sin(towards) * distance / sine / span);
                        break;
                    } while (true);
                }
                else
                {
                    mu = (float)(((double)accumulated - before) / current.Lengths[lead]);
                }
            }

            // A point clamped to a rail end is already written; later steps start from it.
            if (reached)
            {
                continue;
            }

            // Linear interpolation across the chosen piece: mu 0 gives Point(lead) and mu 1 gives
            // Point(lead + 1).
            Vector3d at = current.Point(lead);
            Vector3d to = current.Point(lead + 1);
            retail[step + 1] = new Vector3d(
                (to.X - at.X) * mu + at.X,
                (to.Y - at.Y) * mu + at.Y,
                (to.Z - at.Z) * mu + at.Z);
        }

        return true;
    }

    /// <summary>
    /// Places a carriage between its front and rear rail points: at the pivot fraction from front to
    /// rear, oriented along the rail, and offset by its two displacements (in 4096-unit edges) along
    /// the second and third axes of its orientation.
    /// </summary>
    public static void PlaceCar(Vector3d front, Vector3d rear, float pivot, float displacementX, float displacementY,
        out Vector3d position, out Matrix3f orientation)
    {
        // Coincident front and rear points have no direction, so the car takes identity
        // orientation at the front point.
        if (front.X == rear.X && front.Y == rear.Y && front.Z == rear.Z)
        {
            orientation = Matrix3f.Identity;
            position = front;
        }
        else
        {
            Frame(new Vector3f((float)(rear.X - front.X), (float)(rear.Y - front.Y), (float)(rear.Z - front.Z)),
                out Vector3f right, out Vector3f upright, out Vector3f heading);

            // The columns are the negated direction of travel, the second Frame vector and the
            // first, so for a level rail the first displacement moves the car sideways and the
            // second moves it vertically.
            orientation = new Matrix3f(-heading.X, upright.X, right.X, -heading.Y, upright.Y, right.Y, -heading.Z, upright.Z, right.Z);
            // A pivot of 0.5 places the car midway between the front and rear points.
            position = new Vector3d((rear.X - front.X) * pivot + front.X, (rear.Y - front.Y) * pivot + front.Y, (rear.Z - front.Z) * pivot + front.Z);
        }

        // Displacements are in edges and are scaled to 4096 units before they are applied along
        // the orientation's second and third columns.
        float x = (float)(displacementX * 4096.0);
        float y = (float)(displacementY * 4096.0);
        position = new Vector3d(
            (double)y * orientation.M13 + (double)x * orientation.M12 + position.X,
            (double)x * orientation.M22 + (double)y * orientation.M23 + position.Y,
            (double)y * orientation.M33 + (double)x * orientation.M32 + position.Z);
    }

    /// <summary>
    /// r0 is the normalised cross of a horizontal perpendicular with d, r1 is d crossed with r0,
    /// and r2 comes out as d's own direction; for d = (1,0,0) they are (0,0,1), (0,-1,0) and
    /// (1,0,0).
    /// </summary>
    private static void Frame(Vector3f d, out Vector3f r0, out Vector3f r1, out Vector3f r2)
    {
        float rightX;
        float rightY;
        // A vertical d has no horizontal projection, so a fixed horizontal axis (0,1,0) is used.
        if (d.X == 0 && d.Y == 0)
        {
            rightX = 0;
            rightY = 1;
        }
        else
        {
            rightX = d.Y;
            rightY = -d.X;
            if (rightX != 0 || rightY != 0)
            {
                double length = 1.0 / Math.Sqrt((double)rightX * rightX + (double)rightY * rightY);
                rightX = (float)(rightX * length);
                rightY = (float)(rightY * length);
            }
        }

        float f4 = (float)(d.Z * (double)rightY);
        float f5 = (float)-(d.Z * (double)rightX);
        float f6 = (float)(rightX * (double)d.Y - rightY * (double)d.X);
        Vector3f first = Normalised(f4, f5, f6);
        float f2 = (float)(f6 * (double)d.Y - f5 * (double)d.Z);
        float f3 = (float)-(f6 * (double)d.X - f4 * (double)d.Z);
        float f16 = (float)(f5 * (double)d.X - f4 * (double)d.Y);
        float f9 = (float)(f16 * (double)first.Y - f3 * (double)first.Z);
        float f7 = (float)-(f16 * (double)first.X - f2 * (double)first.Z);
        float f15 = (float)(f3 * (double)first.X - f2 * (double)first.Y);

        r0 = first;
        r1 = Normalised(f2, f3, f16);
        r2 = Normalised(f9, f7, f15);
    }

    private static Vector3f Normalised(float x, float y, float z)
    {
        // A zero vector cannot be scaled and is returned unchanged.
        if (x == 0 && y == 0 && z == 0)
        {
            return new Vector3f(x, y, z);
        }

        double length = 1.0 / Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        return new Vector3f((float)(x * length), (float)(y * length), (float)(z * length));
    }

    /// <summary>
    /// Rounding can push a cosine slightly outside [-1, 1]; clamping keeps Math.Acos from returning
    /// NaN.
    /// </summary>
    private static double Acos(float value)
        => Math.Acos(Math.Clamp(value, -1.0f, 1.0f));

    private static double Asin(float value)
        => Math.Asin(Math.Clamp(value, -1.0f, 1.0f));

    // A polyline row is (x,y,z) relative to the segment's position.
    private sealed class Segment
    {
        private readonly Vector3d _position;
        private readonly float[] _points;

        public Segment(Vector3d position, float[] points, float[] lengths, int count, float length)
        {
            _position = position;
            _points = points;
            Count = count;
            Length = length;
            Lengths = lengths;
        }

        public int Count { get; }

        public float Length { get; }

        public float[] Lengths { get; }

        /// <summary>
        /// Row k of a segment's points, moved by the segment's position; rows 0 through Count are
        /// the ends of its pieces.
        /// </summary>
        public Vector3d Point(int k)
            => new(_points[3 * k] + _position.X, _points[(3 * k) + 1] + _position.Y, _points[(3 * k) + 2] + _position.Z);

        // Interpolated in extended precision, in this multiply/add order.
        public Vector3d Along(int piece, float t)
        {
            // Each piece uses the point row at its index and the row after it, three floats per
            // row.
            int row = piece * 3;
            return new Vector3d(
                ((_points[row + 3] - (X87)_points[row]) * (X87)t + (X87)_points[row]).Value + _position.X,
                ((_points[row + 4] - (X87)_points[row + 1]) * (X87)t + (X87)_points[row + 1]).Value + _position.Y,
                ((_points[row + 5] - (X87)_points[row + 2]) * (X87)t + (X87)_points[row + 2]).Value + _position.Z);
        }
    }
}
