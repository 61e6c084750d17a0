using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// What blast debris lands on: the level's collision geometry, less what the blasts have taken out
/// of it (the holes breached through walls, the boxes of placements blown away, whose collision
/// still stands in the physics world), plus the rubble heaps of collapsed walls. All in world units.
/// </summary>
internal sealed class DebrisCollision
{
    /// <summary>How far below a point the ground is looked for.</summary>
    private const double SearchBelowUnits = 40960d;

    /// <summary>How many removed surfaces one ground search steps through before it gives up.</summary>
    private const int MostSkips = 8;

    private readonly RagdollWorld? _physics;
    private readonly double _floorUnits;
    private readonly List<(Vector3d Centre, double Radius)> _holes = [];
    private readonly List<(Vector3d Origin, Matrix3f Orientation, Vector3d Low, Vector3d High)> _gone = [];
    private readonly List<RubbleMound> _mounds = [];

    /// <param name="physics">The level's collision; null where there is none.</param>
    /// <param name="floorUnits">The height debris comes to rest at where nothing else is found beneath it.</param>
    public DebrisCollision(RagdollWorld? physics, double floorUnits)
    {
        _physics = physics;
        _floorUnits = floorUnits;
    }

    /// <summary>A sphere breached through a wall: surfaces inside it no longer hold debris.</summary>
    public void AddHole(Vector3d centre, double radius) => _holes.Add((centre, Math.Max(radius, 0d)));

    /// <summary>
    /// A placement blown away: its local box from <paramref name="low"/> to <paramref name="high"/>,
    /// placed at <paramref name="origin"/> by <paramref name="orientation"/> (world to local).
    /// </summary>
    public void AddGone(Vector3d origin, Matrix3f orientation, Vector3d low, Vector3d high)
        => _gone.Add((origin, orientation, low, high));

    /// <summary>A rubble heap debris can come to rest on.</summary>
    public void AddMound(RubbleMound mound)
    {
        ArgumentNullException.ThrowIfNull(mound);
        _mounds.Add(mound);
    }

    /// <summary>Forgets every hole, blown box and heap.</summary>
    public void Clear()
    {
        _holes.Clear();
        _gone.Clear();
        _mounds.Clear();
    }

    /// <summary>The height of what stands beneath <paramref name="point"/>, false where nothing does.</summary>
    public bool TryGroundUnder(Vector3d point, out double groundZ)
    {
        bool found = TryGround(point, out Vector3d surface, out _);
        groundZ = surface.Z;
        return found;
    }

    /// <summary>
    /// The surface beneath <paramref name="point"/> and its upward normal: the highest of the
    /// level's remaining geometry and the heaps. Where nothing is found, the floor height (and
    /// false).
    /// </summary>
    public bool TryGround(Vector3d point, out Vector3d surface, out Vector3d normal)
    {
        bool found = TryLevel(point, out double height, out normal);
        foreach (RubbleMound mound in _mounds)
        {
            double dx = point.X - mound.GroundUnits.X, dy = point.Y - mound.GroundUnits.Y;
            double top = mound.GroundUnits.Z + (mound.HeightAt(dx, dy) * mound.Risen(1f));
            if (top > mound.GroundUnits.Z && top <= point.Z + RagdollWorld.GroundSearchAboveInUnits && (!found || top > height))
            {
                // The heap's slope from its height either side.
                double slopeX = (mound.HeightAt(dx + 48d, dy) - mound.HeightAt(dx - 48d, dy)) / 96d;
                double slopeY = (mound.HeightAt(dx, dy + 48d) - mound.HeightAt(dx, dy - 48d)) / 96d;
                normal = new Vector3d(-slopeX, -slopeY, 1d).Normalized();
                height = top;
                found = true;
            }
        }

        surface = new Vector3d(point.X, point.Y, found ? height : _floorUnits);
        if (!found)
        {
            normal = Vector3d.UnitZ;
        }

        return found;
    }

    /// <summary>The level's own surface beneath the point, stepping past what the blasts removed.</summary>
    private bool TryLevel(Vector3d point, out double height, out Vector3d normal)
    {
        height = 0d;
        normal = Vector3d.UnitZ;
        if (_physics is null)
        {
            return false;
        }

        if (_physics.Cast is { } cast)
        {
            var from = new Vector3d(point.X, point.Y, point.Z + RagdollWorld.GroundSearchAboveInUnits);
            var end = new Vector3d(point.X, point.Y, point.Z - SearchBelowUnits);
            for (int skip = 0; skip < MostSkips && from.Z > end.Z; skip++)
            {
                if (!cast(from, end, out WorldRayHit hit))
                {
                    return false;
                }

                if (!Removed(hit.Position))
                {
                    height = hit.Position.Z;
                    var up = new Vector3d(hit.Normal.X, hit.Normal.Y, hit.Normal.Z);
                    normal = up.LengthSquared > 0d ? (up.Z < 0d ? -up : up).Normalized() : Vector3d.UnitZ;
                    return true;
                }

                // A surface the blast took away: carry on from just beneath it.
                from = new Vector3d(point.X, point.Y, hit.Position.Z - 1d);
            }

            return false;
        }

        return _physics.TryGround(point, out height) && !Removed(new Vector3d(point.X, point.Y, height));
    }

    /// <summary>Whether a point lies in a breached hole or a blown-away box.</summary>
    private bool Removed(Vector3d point)
    {
        foreach ((Vector3d centre, double radius) in _holes)
        {
            if (Vector3d.DistanceSquared(point, centre) <= radius * radius)
            {
                return true;
            }
        }

        foreach ((Vector3d origin, Matrix3f orientation, Vector3d low, Vector3d high) in _gone)
        {
            Vector3d local = orientation.Transform(point - origin);
            if (local.X >= low.X && local.X <= high.X && local.Y >= low.Y && local.Y <= high.Y
                && local.Z >= low.Z && local.Z <= high.Z)
            {
                return true;
            }
        }

        return false;
    }
}
