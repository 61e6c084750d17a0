using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// Extends the movement projection's answer the rest of the way around a wall.
/// </summary>
/// <remarks>
/// Sweeps from where the body is toward where it is going, and when the hit is a wall,
/// slides the destination along it and sweeps again. After more than ten slides the body
/// stays where it started. Zero displacement exits before the first cast.
/// </remarks>
public static class HumanWallSweep
{
    /// <summary>
    /// The length added to each cast beyond the movement.
    /// </summary>
    public const double SkinInUnits = 10.24;

    /// <summary>
    /// The human's sweep from <paramref name="start"/> toward <paramref name="destination"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="cast"/> answers one ray (origin, end, hit) and must be built with no
    /// wall skin: the skin is added here to each cast's length.
    /// </para>
    /// <para>
    /// An airborne body whose low probe meets a nearly flat floor lands on it. If its high
    /// probe meets something, the body is stopped below it and the sweep ends.
    /// </para>
    /// </remarks>
    public static HumanWallSweepResult Sweep(Vector3d start, Vector3d destination, bool grounded, bool crouching, WorldRayCast cast, double footOffset = 0.0)
    {
        ArgumentNullException.ThrowIfNull(cast);

        // The active probe range picks from this three-entry array; an index of 0 or 2 always
        // means the low or the high probe.
        var probe = HumanWallProbe.ProbeHeights(crouching);
        // Probe heights indexed by the probe's own index: low, middle, high, each less the
        // foot offset.
        Span<double> heights = [probe.Low - footOffset, probe.Middle - footOffset, probe.High - footOffset];
        (int first, int count) = HumanWallProbe.ActiveProbes(grounded);

        bool touchedWall = false;
        bool stoppedByOverhang = false;
        bool cancelledHorizontalMotion = false;
        int checks = 0;

        while (true)
        {
            var to = new Vector3d(destination.X - start.X, destination.Y - start.Y, destination.Z - start.Z);
            double length = Math.Sqrt(to.X * to.X + to.Y * to.Y + to.Z * to.Z);
            // Zero displacement, or a destination that slid back onto the start, leaves the loop
            // before any cast.
            if (length <= 0.0)
            {
                break;
            }

            checks++;
            // The cast runs one skin length past the movement, so a wall closer than the skin
            // beyond the destination is still found.
            double extended = length + SkinInUnits;
            var direction = new Vector3d(to.X / length, to.Y / length, to.Z / length);
            var displacement = new Vector3d(direction.X * extended, direction.Y * extended, direction.Z * extended);

            // Per probe: nearest wall-qualified hit, and the low and high probes' own hits.
            // Exits are ignored.
            bool hit = false;
            double nearest = double.MaxValue;
            var hitWorld = default(Vector3d);
            var hitNormal = default(Vector3f);
            WorldRayHit lowHit = default;
            WorldRayHit highHit = default;
            bool sawLow = false;
            bool sawHigh = false;
            // A grounded body skips index 0, so sawLow stays false and the landing branch is
            // skipped.
            for (int i = first; i < first + count; i++)
            {
                var begin = new Vector3d(start.X, start.Y, start.Z + heights[i]);
                var castEnd = new Vector3d(begin.X + displacement.X, begin.Y + displacement.Y, begin.Z + displacement.Z);

                // Exit hits are dropped; only surfaces entered from outside count.
                if (!cast(begin, castEnd, out WorldRayHit cell) || cell.IsExit)
                {
                    continue;
                }

                if (i == 0)
                {
                    lowHit = cell;
                    sawLow = true;
                }
                else if (i == 2)
                {
                    highHit = cell;
                    sawHigh = true;
                }

                // Only wall hits compete for the nearest; floor and ceiling hits just fill the low
                // and high slots.
                if (HumanWallProbe.IsWall(cell.Normal) && cell.Distance < nearest)
                {
                    nearest = cell.Distance;
                    hitWorld = cell.Position;
                    hitNormal = HumanWallProbe.Flatten(cell.Normal);
                    hit = true;
                }
            }

            // Nearly flat up-facing floor: the destination drops so the low probe's height sits on
            // the hit point.
            if (!grounded && !hit && sawLow && HumanWallProbe.UnitZ(lowHit.Normal) > 0.9999f)
            {
                destination = new Vector3d(lowHit.Position.X, lowHit.Position.Y, lowHit.Position.Z - heights[0]);
            }

            // An airborne body's overhang catch: the body is stopped below the high probe's
            // hit, taking its horizontal position unless the hit faces straight down.
            if (!grounded && !hit && sawHigh)
            {
                // Only a normal facing almost straight down keeps the body's own horizontal
                // position.
                cancelledHorizontalMotion = HumanWallProbe.UnitZ(highHit.Normal) >= -0.9999f;
                if (cancelledHorizontalMotion)
                {
                    destination = new Vector3d(highHit.Position.X, highHit.Position.Y, destination.Z);
                }

                // The skin keeps the top of the body just below the overhang.
                destination = new Vector3d(destination.X, destination.Y, highHit.Position.Z - heights[2] - SkinInUnits);
                stoppedByOverhang = true;
                break;
            }

            // No wall ahead: the destination stands.
            if (!hit || to.X * hitNormal.X + to.Y * hitNormal.Y + to.Z * hitNormal.Z >= 0.0)
            {
                break;
            }

            Vector3d next = HumanWallProbe.Slide(destination, hitWorld, hitNormal);
            touchedWall = true;
            // A slide that moves less than 0.001 on every axis would loop forever, so the sweep
            // stops there.
            bool unchanged = Math.Abs(next.X - destination.X) < 0.001 && Math.Abs(next.Y - destination.Y) < 0.001 && Math.Abs(next.Z - destination.Z) < 0.001;
            destination = next;
            if (unchanged)
            {
                break;
            }

            // The check comes after the slide, so the 11th cast returns the start rather than a
            // partly slid destination.
            if (checks > 10)
            {
                return new HumanWallSweepResult(start, touchedWall, checks)
                {
                    StoppedByOverhang = stoppedByOverhang,
                    CancelledHorizontalMotion = cancelledHorizontalMotion,
                };
            }
        }

        return new HumanWallSweepResult(destination, touchedWall, checks)
        {
            StoppedByOverhang = stoppedByOverhang,
            CancelledHorizontalMotion = cancelledHorizontalMotion,
        };
    }
}
