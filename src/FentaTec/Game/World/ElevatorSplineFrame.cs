/*
 * Builds one heading rotation per spline segment from consecutive waypoint positions and picks one
 * by the elevator's floor position. For returns null unless the spline is a DeclaredTask with
 * "Linear Segments" set and the elevator has neither "Linear" nor "Force orientation" set; it also
 * returns null when no waypoints exist. Each segment frame turns about Z by the horizontal
 * direction from one waypoint to the next. At zero or negative floor positions, and when there is
 * only one waypoint, the first waypoint's authored orientation is used instead.
 */
using System.Linq;
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Follow Spline orientation for the segment the elevator currently travels. Only splines with
/// linear segments produce a frame; before the first segment the first waypoint's orientation
/// applies.
/// </summary>
public sealed class ElevatorSplineFrame
{
    private readonly Matrix3f _start;
    private readonly Matrix3f[] _segments;

    private ElevatorSplineFrame(Matrix3f start, Matrix3f[] segments)
    {
        _start = start;
        _segments = segments;
    }

    public Matrix3f At(double floorPosition)
    {
        if (floorPosition <= 0 || _segments.Length == 0)
            return _start;

        // Position 1.0 maps to segment 0 and 1.2 to segment 1; anything past the last segment
        // clamps to it.
        var segment = Math.Clamp((int)Math.Ceiling(floorPosition) - 1, 0, _segments.Length - 1);
        return _segments[segment];
    }

    public static ElevatorSplineFrame? For(DeclaredTask elevator, GameTask? spline)
    {
        ArgumentNullException.ThrowIfNull(elevator);
        if (spline is not DeclaredTask curve
            || DeclaredTaskValues.BoolStrict(elevator, "Linear")
            || DeclaredTaskValues.BoolStrict(elevator, "Force orientation")
            || !DeclaredTaskValues.BoolStrict(curve, "Linear Segments"))
        {
            return null;
        }

        // Only children whose type name is exactly SplineObjWaypoint count, kept in child order.
        var waypoints = curve.Children.OfType<DeclaredTask>()
            .Where(child => string.Equals(child.Type.Name, "SplineObjWaypoint", StringComparison.Ordinal))
            .ToList();
        if (waypoints.Count == 0)
            return null;

        var segments = new Matrix3f[waypoints.Count - 1];
        for (var index = 1; index < waypoints.Count; index++)
        {
            var from = DeclaredTaskValues.Vector(waypoints[index - 1], "Position", default);
            var to = DeclaredTaskValues.Vector(waypoints[index], "Position", default);
            // The vertical difference is ignored; only the X/Y direction sets the heading.
            segments[index - 1] = HeadingFrame((float)(to.X - from.X), (float)(to.Y - from.Y));
        }

        var authored = RetailWorldObjects.WaypointOrientation(waypoints[0]);
        return new ElevatorSplineFrame(
            new Matrix3f(
                authored[0], authored[1], authored[2],
                authored[3], authored[4], authored[5],
                authored[6], authored[7], authored[8]),
            segments);
    }

    internal static Matrix3f HeadingFrame(float x, float y)
    {
        // A zero X difference gives heading 0 and the identity frame, whatever Y is; for example,
        // x = 1, y = 1 gives 45 degrees.
        var heading = x == 0 ? 0 : MathF.Atan2(y, x);
        var sine = MathF.Sin(heading);
        var cosine = MathF.Cos(heading);
        return new Matrix3f(
            cosine, -sine, 0,
            sine, cosine, 0,
            0, 0, 1);
    }
}
