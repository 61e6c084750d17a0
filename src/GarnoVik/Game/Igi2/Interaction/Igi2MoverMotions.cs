/*
 * Lets the world drawer move placements that belong to mover tasks, keyed by each placement's
 * LevelId. Part movers are tried first; when a whole mover with the same id also exists, the
 * part's pose is re-blended between that mover's last and current frames. Otherwise the placement
 * is taken relative to the mover's built pose and carried into a pose interpolated by
 * tickFraction.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi2.World;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi2.Interaction;

/// <summary>
/// IGI-2's mover task bridged into the generic world drawer: keyed by the task's #mNN id, it
/// supplies interpolated transforms, falling back silently for tasks without a mover driver.
/// </summary>
public sealed class Igi2MoverMotions : IPlacementMotion
{
    private readonly Dictionary<int, IIgi2Mover> _movers = new();
    private readonly Dictionary<int, IIgi2PartMover> _parts = new();

    /// <summary>
    /// Ids are keys, so a later mover or part with a repeated id replaces the earlier one; parts
    /// may be null.
    /// </summary>
    public Igi2MoverMotions(IEnumerable<IIgi2Mover> movers, IEnumerable<IIgi2PartMover> parts = null)
    {
        ArgumentNullException.ThrowIfNull(movers);
        foreach (var mover in movers)
            _movers[mover.Id] = mover;
        foreach (var part in parts ?? Array.Empty<IIgi2PartMover>())
            _parts[part.Id] = part;
    }

    public bool TryGetTransform(WorldPlacement placement, float tickFraction,
        out Vector3d positionMetres, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (placement.LevelId >= 0 && _parts.TryGetValue(placement.LevelId, out var part))
        {
            if (part.TryMovePart(placement, out positionMetres, out orientation))
            {
                // At tickFraction 1 or above the part pose is used as it stands. Below that, it is
                // expressed in the mover's current frame and then rebuilt in the blended frame.
                if (_movers.TryGetValue(placement.LevelId, out var frame) && tickFraction < 1f)
                {
                    // Blending the current orientation with itself at 1 just turns it into a
                    // Matrix3f.
                    var container = Blend(frame.CurrentOrientation, frame.CurrentOrientation, 1f);
                    var delta = container.Transform(WorldScene.ToUnits(positionMetres) - frame.CurrentPosition);
                    var local = container.Transposed() * orientation;
                    double fraction = Math.Clamp(tickFraction, 0, 1);
                    var from = frame.LastPosition;
                    var to = frame.CurrentPosition;
                    var origin = new Vector3d(from.X + (to.X - from.X) * fraction,
                        from.Y + (to.Y - from.Y) * fraction,
                        from.Z + (to.Z - from.Z) * fraction);
                    var basis = Blend(frame.LastOrientation, frame.CurrentOrientation, (float)fraction);
                    orientation = basis * local;
                    positionMetres = WorldScene.ToMetres(basis.Transposed().Transform(delta) + origin);
                }
                return true;
            }
            // TryMovePart has already filled the outputs; without a matching mover the result is
            // false. With one, the code falls through to the whole-mover path.
            if (!_movers.ContainsKey(placement.LevelId))
                return false;
        }
        if (placement.LevelId < 0 || !_movers.TryGetValue(placement.LevelId, out var mover))
        {
            positionMetres = default;
            orientation = default;
            return false;
        }
        var built = mover.Built;
        // Example: with last X = 0, current X = 10 and tickFraction 0.5, the origin X is 5;
        // fractions outside 0..1 are clamped.
        double time = Math.Clamp(tickFraction, 0, 1);
        var from2 = mover.LastPosition;
        var to2 = mover.CurrentPosition;
        var origin2 = new Vector3d(from2.X + (to2.X - from2.X) * time,
            from2.Y + (to2.Y - from2.Y) * time,
            from2.Z + (to2.Z - from2.Z) * time);
        var basis2 = Blend(mover.LastOrientation, mover.CurrentOrientation, (float)time);
        var container2 = built.ToMatrix();
        var delta2 = container2.Transform(WorldScene.ToUnits(placement.Position) - built.Position);
        orientation = basis2 * (container2.Transposed() * placement.Orientation);
        positionMetres = WorldScene.ToMetres(basis2.Transposed().Transform(delta2) + origin2);
        return true;
    }

    /// <summary>
    /// Mixes the nine components linearly without renormalising, so a blend between two different
    /// rotations may not be orthonormal.
    /// </summary>
    private static Matrix3f Blend(IReadOnlyList<float> from, IReadOnlyList<float> to, float t)
    {
        float Mix(int i) => from[i] + (to[i] - from[i]) * t;
        return new Matrix3f(Mix(0), Mix(1), Mix(2), Mix(3), Mix(4), Mix(5), Mix(6), Mix(7), Mix(8));
    }
}
