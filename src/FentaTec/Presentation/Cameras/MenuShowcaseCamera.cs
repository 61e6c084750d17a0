using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// The camera behind the main menu. It watches a live mission level from a sequence of
/// showcase points.
///
/// A point either orbits its centre, or walks a recorded rail at the rail's own speed and
/// looks the way the path goes. An orbit may be wall-aware: the eye is then pulled in and
/// down wherever the geometry would come between it and the centre it is spinning about.
///
/// <para>Orbiting points are held for <see cref="DwellSeconds"/> and rails are walked to
/// their end; the host then hides the scene and calls <see cref="CommitCut"/> to move on to
/// the next point.</para>
/// </summary>
public sealed class MenuShowcaseCamera
{
    /// <summary>
    /// How long the camera holds one orbiting viewpoint before the next cuts in.
    /// </summary>
    public const float DwellSeconds = 20f;

    /// <summary>How far ahead along a rail the camera looks, in metres.</summary>
    public const double RailLookAheadMetres = 8d;

    /// <summary>
    /// Bounds the rail pitch to about 17 degrees either way, so a steep climb or drop along the
    /// path is watched rather than loomed at.
    /// </summary>
    private const double RailPitchLimit = 0.3;

    /// <summary>How far the eye stands off from any wall it finds, in metres.</summary>
    public const double WallMargin = 1.5;

    /// <summary>
    /// The arc ahead that a wall-aware orbit samples, in radians, measured from the eye's angle in
    /// the direction of travel.
    /// </summary>
    private const double LookAheadRadians = 0.45;

    /// <summary>
    /// Must stay at least 2: the sample spacing divides by one less than this, so a value of 1
    /// would divide by zero.
    /// </summary>
    private const int LookAheadRays = 4;

    /// <summary>
    /// The time constant of the reach's settling. After 1.2 s about 63% of the gap to a new reading
    /// is closed, whatever the frame rate.
    /// </summary>
    private const double ReachSettleSeconds = 1.2;

    private readonly IReadOnlyList<ShowcasePoint> _points;
    private readonly WorldRayCast? _walls;
    private int _index;
    private double _angle;
    private float _held;

    /// <summary>
    /// How far the rail has been walked at the point it has reached, in metres. Only used
    /// while that point is a walk; the dwell counter serves the points that have no rail.
    /// </summary>
    private double _travelled;

    /// <summary>
    /// How far out a wall-aware orbit may go, in metres. Unset until the first reading after
    /// each cut; thereafter it settles toward the free distance the walls allow along the arc
    /// ahead, and never stands out past what is free at the eye's own angle.
    /// </summary>
    private double _reach = -1d;

    public MenuShowcaseCamera(IReadOnlyList<ShowcasePoint> points, Vector3d fallbackCentre, MenuCameraSpec fallbackOrbit, WorldRayCast? walls = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        _walls = walls;
        // An empty list becomes one orbiting point at the fallback centre, so Current always has
        // something to index.
        _points = points.Count > 0 ? points : [new ShowcasePoint(fallbackCentre, fallbackOrbit)];
        // Current is read here, so _points has to be assigned first.
        _angle = Current.Orbit.StartAngleRadians;
    }

    public int PointIndex => _index;

    public int PointCount => _points.Count;

    /// <summary>
    /// Whether the current point is done with and the next one should be cut in — a change of
    /// scene rather than motion, so the host hides the scene while <see cref="CommitCut"/>
    /// runs. A rail is due once walked to its end; a single orbiting point never cuts.
    /// </summary>
    public bool IsCutDue => Current.Rail is not null
        ? _travelled >= Current.Rail.Length
        : _points.Count > 1 && _held >= DwellSeconds;

    /// <summary>
    /// Moves to the next viewpoint and starts it from the start of its own arc or rail — what
    /// a cut does, and is expected to be performed while the scene is hidden.
    /// </summary>
    public void CommitCut()
    {
        // A lone orbit has nowhere to cut to. A lone rail still restarts, and with a count of 1
        // the modulo brings it back to index 0.
        if (_points.Count <= 1 && Current.Rail is null)
        {
            return;
        }

        _index = (_index + 1) % _points.Count;
        _held = 0f;
        _angle = Current.Orbit.StartAngleRadians;
        // A negative value marks the reach as unset, so the first reading after a cut is taken as
        // it is rather than eased from the last point's distance.
        _reach = -1d;
        _travelled = 0d;
    }

    public Camera3D Update(float elapsedSeconds)
    {
        var point = Current;
        var spec = point.Orbit;
        var rail = point.Rail;
        if (rail is not null)
        {
            // Negative frame times are clamped to zero, so the rail never walks backwards.
            return Travel(rail, spec, MathF.Max(0f, elapsedSeconds));
        }

        // Stops counting once the cut is due, so _held does not keep growing while the host has
        // not yet committed the cut.
        if (!IsCutDue)
        {
            _held += MathF.Max(0f, elapsedSeconds);
        }

        // The elapsed time is not clamped here, so a negative frame time turns the orbit back.
        _angle += spec.SpeedRadiansPerSecond * elapsedSeconds;

        double radius = spec.Radius;
        double height = spec.Height;
        if (spec.WallAware && _walls is not null)
        {
            (radius, height) = Enclosed(point.Centre, spec, MathF.Max(0f, elapsedSeconds));
        }

        double x = point.Centre.X + Math.Cos(_angle) * radius;
        double y = point.Centre.Y + Math.Sin(_angle) * radius;
        double z = point.Centre.Z + height;
        var position = new Vector3d(x, y, z);

        // Look at the centre from the eye: yaw about +Z, and downward pitch from the height
        // over the horizontal run.
        double dx = point.Centre.X - x;
        double dy = point.Centre.Y - y;
        // Yaw is zero looking along +Y and grows toward -X. For example, a centre straight along
        // +X from the eye gives -π/2.
        float yaw = (float)Math.Atan2(-dx, dy);
        // The run is floored at 1 m, so a radius that walls have pulled to zero still gives a
        // finite, steep pitch rather than a singular one.
        float pitch = (float)-Math.Atan2(height, Math.Max(1.0, radius)) + spec.PitchBiasRadians;

        return new Camera3D(position, Camera3D.LookRotation(yaw, pitch));
    }

    /// <summary>
    /// Advances along the rail and points the camera the way it is going: at where the path
    /// will be <see cref="RailLookAheadMetres"/> further on. Near the rail's end that point is
    /// carried on past the end along the rail's last direction. The world is Z-up, so the
    /// pitch follows the climb and is clamped so a steep stretch is watched rather than loomed at.
    /// </summary>
    private Camera3D Travel(CameraRail rail, MenuCameraSpec spec, float elapsedSeconds)
    {
        // The distance travelled is capped at the rail's length, so IsCutDue turns true exactly at
        // the end and the eye parks there.
        _travelled = Math.Min(rail.Length, _travelled + rail.Speed * elapsedSeconds);
        var position = rail.At(_travelled);

        var ahead = rail.At(_travelled + RailLookAheadMetres);
        double overrun = _travelled + RailLookAheadMetres - rail.Length;
        if (overrun > 0.0)
        {
            // The rail's last direction is taken from its final metre and used to carry the
            // look-ahead point on past the end.
            var end = rail.At(rail.Length - 1.0);
            var goingTo = rail.At(rail.Length);
            var direction = goingTo - end;
            // A floor of 1e-6 keeps a zero-length final metre from dividing by zero. With no
            // direction, the look-ahead collapses onto the end point.
            double along = Math.Max(1e-6, direction.Length);
            ahead = new Vector3d(
                goingTo.X + direction.X / along * overrun,
                goingTo.Y + direction.Y / along * overrun,
                goingTo.Z + direction.Z / along * overrun);
        }

        double dx = ahead.X - position.X;
        double dy = ahead.Y - position.Y;
        double dz = ahead.Z - position.Z;
        float yaw = (float)Math.Atan2(-dx, dy);
        // The horizontal run is floored at 0.5 m, so a near-vertical step cannot swing the pitch
        // wildly before it is clamped.
        double run = Math.Max(0.5, Math.Sqrt(dx * dx + dy * dy));
        float pitch = (float)(Math.Clamp(Math.Atan2(dz, run), -RailPitchLimit, RailPitchLimit) + spec.PitchBiasRadians);

        return new Camera3D(position, Camera3D.LookRotation(yaw, pitch));
    }

    /// <summary>
    /// How far out from <paramref name="centre"/>, and how high above it, the orbit can go
    /// without a wall being put between the camera and what it is spinning about.
    ///
    /// The height comes down under any ceiling over the centre, less <see cref="WallMargin"/>.
    /// The radius is measured on the plane of the eye: the free distance at the eye's own angle,
    /// and the least free distance over a short arc ahead in the direction of travel. The reach
    /// settles toward the latter and is kept within the former.
    /// </summary>
    private (double Radius, double Height) Enclosed(Vector3d centre, MenuCameraSpec spec, float elapsedSeconds)
    {
        const double unitsPerMetre = 4096.0;
        // The ray cast works in map units while the camera works in metres, so the centre is
        // scaled by 4096 before any trace.
        var probe = new Vector3d(centre.X * unitsPerMetre, centre.Y * unitsPerMetre, centre.Z * unitsPerMetre);

        // The highest the camera can go: under the ceiling over the centre, else the spec's height.
        double height = spec.Height;
        // The trace reaches the margin past the spec's height. A hit any further up leaves the
        // spec's height untouched.
        if (Free(probe, new Vector3d(0, 0, 1), spec.Height + WallMargin) is { } above)
        {
            // A ceiling closer than the margin gives a height of zero, which puts the eye level
            // with the centre.
            height = Math.Max(0d, above - WallMargin);
        }

        // Sideways probes start from the eye's own height, because clearance there is what matters
        // for the orbit.
        var eye = new Vector3d(probe.X, probe.Y, probe.Z + (height * unitsPerMetre));

        // The radius free at the eye's own angle, and the least free radius over the arc the
        // eye is about to fly, sampled from its angle onward in the direction of travel.
        double radius = spec.Radius;
        double reach = spec.Radius;
        // A stationary orbit (speed 0) samples toward increasing angle.
        double sign = spec.SpeedRadiansPerSecond < 0 ? -1d : 1d;
        for (int sample = 0; sample < LookAheadRays; sample++)
        {
            // Samples run evenly from the eye's angle out to LookAheadRadians. With 4 rays they
            // fall at 0, 0.15, 0.3 and 0.45 rad.
            double angle = _angle + (sign * LookAheadRadians * sample / (LookAheadRays - 1));
            var direction = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0d);
            double free = Free(eye, direction, spec.Radius + WallMargin) is { } hit
                ? Math.Max(0d, hit - WallMargin)
                : spec.Radius;
            reach = Math.Min(reach, free);
            if (sample == 0)
            {
                radius = free;
            }
        }

        // Settle the reach toward that reading, then keep it inside what is free right now.
        _reach = _reach < 0 ? reach : _reach + ((reach - _reach) * (1.0 - Math.Exp(-elapsedSeconds / ReachSettleSeconds)));
        // Settling may lag behind a wall that has just come closer; this clamp keeps the eye
        // inside the wall at its current angle anyway.
        _reach = Math.Min(_reach, radius);

        return (_reach, height);
    }

    /// <summary>
    /// The distance to the first wall along <paramref name="direction"/>, in metres, or null
    /// when nothing is hit within <paramref name="lengthMetres"/>. The trace runs in map units,
    /// 4096 to a metre.
    /// </summary>
    private double? Free(Vector3d originUnits, Vector3d direction, double lengthMetres)
    {
        const double unitsPerMetre = 4096.0;
        // Callers only trace when _walls is non-null.
        var walls = _walls!;
        double lengthUnits = lengthMetres * unitsPerMetre;
        var end = new Vector3d(
            originUnits.X + (direction.X * lengthUnits),
            originUnits.Y + (direction.Y * lengthUnits),
            originUnits.Z + (direction.Z * lengthUnits));
        WorldRayHit hit = default;
        // The hit distance comes back in map units and is converted to metres. For example, 8192
        // units becomes 2 m.
        return walls(originUnits, end, out hit) ? hit.Distance / unitsPerMetre : null;
    }

    /// <summary>
    /// The clamp is defensive; _index is already kept in range by the modulo in CommitCut.
    /// </summary>
    private ShowcasePoint Current => _points[Math.Clamp(_index, 0, _points.Count - 1)];
}

public record struct ShowcasePoint(
    Vector3d Centre,
    MenuCameraSpec Orbit,
    CameraRail? Rail = null);
