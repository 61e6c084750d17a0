/*
 * Supplies interpolated transforms for placements that movers drive, matched by the placement's
 * LevelId. If a part mover succeeds and a mover has the same id, a mid-tick frame re-expresses the
 * part relative to the mover's current pose. The part is then carried along the mover's blended
 * last-to-current pose. Otherwise the placement is taken relative to the mover's Built pose and
 * the blended pose is applied to it. Positions arrive and leave in metres but are combined in
 * world units.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>Level motion overriding scene door/part states between render samples.</summary>
public sealed class Igi2MoverMotions : IPlacementMotion
{
    private readonly Dictionary<int, IIgi2Mover> _movers = [];
    private readonly Dictionary<int, IIgi2PartMover> _parts = [];
    public Igi2MoverMotions(IEnumerable<IIgi2Mover> movers, IEnumerable<IIgi2PartMover>? parts = null)
    {
        ArgumentNullException.ThrowIfNull(movers);
        // A later entry with a duplicate Id replaces the earlier one.
        foreach (var mover in movers) _movers[mover.Id] = mover;
        foreach (var part in parts ?? []) _parts[part.Id] = part;
    }

    public bool TryGetTransform(WorldPlacement placement, float tickFraction, out Vector3d positionMetres,
        out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (placement.LevelId >= 0 && _parts.TryGetValue(placement.LevelId, out var partMover))
        {
            if (partMover.TryMovePart(placement, out positionMetres, out orientation))
            {
                // A tickFraction of 1 or more returns the part mover's result unchanged.
                if (_movers.TryGetValue(placement.LevelId, out var owner) && tickFraction < 1)
                {
                    // Blending the current orientation with itself at t=1 only converts it into a
                    // Matrix3f.
                    var current = Blend(owner.CurrentOrientation, owner.CurrentOrientation, 1);
                    var local = current.Transform(
                        WorldScene.ToUnits(positionMetres) - owner.CurrentPosition);
                    // The transpose is used to undo the owner's current orientation, leaving the
                    // part's orientation relative to the owner.
                    var arc = current.Transposed() * orientation;
                    var blend = Math.Clamp(tickFraction, 0f, 1f);
                    var previous = owner.LastPosition;
                    var now = owner.CurrentPosition;
                    // Example: a last X of 0, a current X of 100 and a blend of 0.25 give an X of
                    // 25.
                    var ownerPosition = new Vector3d(previous.X + (now.X - previous.X) * blend,
                        previous.Y + (now.Y - previous.Y) * blend, previous.Z + (now.Z - previous.Z) * blend);
                    var rotation = Blend(owner.LastOrientation, owner.CurrentOrientation, (float)blend);
                    orientation = rotation * arc;
                    positionMetres = WorldScene.ToMetres(rotation.Transposed().Transform(local) + ownerPosition);
                }
                return true;
            }

            // If TryMovePart fails, an id that also has a mover falls through to the whole-mover
            // path below.
            if (!_movers.ContainsKey(placement.LevelId)) return false;
        }

        if (placement.LevelId < 0 || !_movers.TryGetValue(placement.LevelId, out var mover))
        { positionMetres = default; orientation = default; return false; }
        var built = mover.Built;
        var t = Math.Clamp(tickFraction, 0f, 1f);
        var p = mover.LastPosition;
        var c = mover.CurrentPosition;
        var position = new Vector3d(p.X + (c.X - p.X) * t, p.Y + (c.Y - p.Y) * t, p.Z + (c.Z - p.Z) * t);
        var rot = Blend(mover.LastOrientation, mover.CurrentOrientation, (float)t);
        // The placement's position and orientation are made relative to the mover's Built pose
        // before the blended pose is applied.
        var rest = built.ToMatrix();
        var localPosition = rest.Transform(WorldScene.ToUnits(placement.Position) - built.Position);
        orientation = rot * (rest.Transposed() * placement.Orientation);
        positionMetres = WorldScene.ToMetres(rot.Transposed().Transform(localPosition) + position);
        return true;
    }

    /// <summary>
    /// Mixes the nine entries one by one, so t=0 gives from and t=1 gives to. Intermediate matrices
    /// need not be pure rotations.
    /// </summary>
    private static Matrix3f Blend(IReadOnlyList<float> from, IReadOnlyList<float> to, float t)
    {
        float Mix(int i) => from[i] + (to[i] - from[i]) * t;
        return new(Mix(0), Mix(1), Mix(2), Mix(3), Mix(4), Mix(5), Mix(6), Mix(7), Mix(8));
    }
}
