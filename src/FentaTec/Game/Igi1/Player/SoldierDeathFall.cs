using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Ai;
namespace FentaTec.Game.Igi1.Player;
/// <summary>
/// The slide of a dying body along its death clip's travel, held against the level's surfaces.
/// </summary>
/// <remarks>
/// Rays are cast at three heights, each fanned to either side of the fall direction by
/// rotating it about the Z-axis. The nearest surface any of them meets decides how far the
/// body may still travel.
/// </remarks>
public static partial class SoldierDeathFall
{
    /// Map units of one fall extension.
    public const double ExtensionInUnits = 4096;
    #region Engine symbols
    /// Where the lowest fan's origins start, below where the body stands.
    public const float LowestRayHeight = -3276.8f;
    /// <summary>
    /// Each fan sits this far above the last, so the three heights are -3276.8, -1638.4 and 0.
    /// </summary>
    public const float RayHeightStep = 1638.4f;
    public const int RayHeights = 3;
    public const double RaySpreadInDegrees = 22;
    /// Degrees to radians.
    public const float DegreesToRadians = MathF.PI / 180;
    /// <summary>
    /// Three rays per height (sides -1, 0 and +1), nine in all. Fan sizes its list by this.
    /// </summary>
    public const int RayCount = RayHeights * 3;
    /// Turns a clip duration into seconds.
    public const float SecondsPerDurationUnit = 0.00020833334f;
    public const double TicksPerSecond = 30;
    #endregion
    /// The body's aim lifted to each ray height and fanned about its own Z-axis.
    public static IReadOnlyList<(Vector3d Origin, Vector3d Target)> Fan(Vector3d body, Vector3d direction)
    {
        var rays = new List<(Vector3d, Vector3d)>(RayCount);
        for (int height = 0; height < RayHeights; height++)
        {
            var lift = LowestRayHeight + RayHeightStep * height;
            for (int side = -1; side <= 1; side++)
            {
                // Sides -1, 0 and +1 give -22, 0 and +22 degrees about Z.
                var angle = (float)(side * RaySpreadInDegrees) * DegreesToRadians;
                var cast = RotateAboutZ(direction, angle);
                var origin = new Vector3d(body.X, body.Y, body.Z + lift);
                // The target is the origin plus the turned direction, so every ray is as long as
                // the direction.
                rays.Add((origin, new Vector3d(origin.X + cast.X, origin.Y + cast.Y, origin.Z + cast.Z)));
            }
        }
        return rays;
    }
    /// Ray-cast against the map's floors and static placements.
    public delegate SoldierDeathRay Cast(Vector3d from, Vector3d to);
    /// The body's drift per tick along its fall, or default when there is none: a clip with no
    ///  root motion, nothing hit, or a hit farther off than the clip travels.
    public static Vector3d Solve(BoneAnimation clip, Vector3d body, float facing,
        Cast cast)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(cast);
        var direction = Direction(clip, facing, out var extensionInUnits);
        if (direction.X == 0 && direction.Y == 0 && direction.Z == 0) return default;  // A clip with no root motion: nothing moves the body along.
        var fan = Fan(body, direction);
        // The nearest surface across every ray. A fixed priority over the rays would miss a far
        // wall whenever a near ray found nothing at all.
        var found = -1;
        var nearest = 0.0;
        var firstHit = default(Vector3d);
        for (int index = 0; index < fan.Count; index++)
        {
            var surface = cast(fan[index].Origin, fan[index].Target);
            // A strict less-than keeps the earlier ray when two hits are equally near.
            if (surface.Hit && (found < 0 || surface.Distance < nearest))
            {
                found = index;
                nearest = surface.Distance;
                firstHit = surface.Position;
            }
        }
        if (found < 0) return default;    // Nothing for the body to land on: a void below.
        var origin = fan[found].Origin;
        // Horizontal offset from the ray's origin to the hit.
        var horizontal = origin.X - firstHit.X;
        var vertical = origin.Y - firstHit.Y;
        // The clip's length in ticks. For example, a duration of 4800 gives 4800 * 0.00020833334 *
        // 30, about 30 ticks.
        var duration = clip.Duration * SecondsPerDurationUnit * TicksPerSecond;
        // A zero-length clip would divide by zero below, so it gets no drift.
        if (duration == 0) return default;
        // Straight above the hit: the full drift.
        if (horizontal == 0 && vertical == 0) return Scale(direction, -(1 / duration));
        // Only X and Y count, so a hit straight below the origin reads as no travel.
        var travelled = Math.Sqrt(horizontal * horizontal + vertical * vertical);
        // A hit farther off than the clip travels: the fall ends here.
        if (travelled > extensionInUnits) return default;
        // Scaled by the share of the extension left between the ray's origin and the hit.
        var needed = 1 - travelled / extensionInUnits;
        // For example, with an extension of 4096 and 1024 travelled, needed is 0.75. That share is
        // spread over the clip's ticks, pointing opposite the direction.
        return Scale(Scale(direction, needed), -(1 / duration));
    }
    /// The death clip's root travel from its first key to its last, turned to the body's facing;
    /// the extension is that travel's reach across the ground. A clip with fewer than two root
    /// keys travels nowhere.
    public static Vector3d Direction(BoneAnimation clip, float facing, out double extensionInUnits)
    {
        ReadOnlySpan<BoneTranslationKey> keys = clip.Translation;
        extensionInUnits = 0;
        if (keys.Length < 2) return default;
        var travel = keys[^1].Position - keys[0].Position;
        var direction = RotateAboutZ(new Vector3d(travel.X, travel.Y, travel.Z), facing);
        extensionInUnits = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        return direction;
    }
    /// Turns a direction about +Z.
    public static Vector3d RotateAboutZ(Vector3d v, float radians)
    {
        var s = MathF.Sin(radians);
        var c = MathF.Cos(radians);
        // The usual 2D rotation in the XY plane. Z passes through unchanged.
        return new(c * v.X - s * v.Y, s * v.X + c * v.Y, v.Z);
    }
    /// Where the ground sits under the body, or the last height when the probe finds none.
    public static double SettleOnGround(Igi1HumanAi.GroundQuery? ground, double x, double y, double movedZ, double lastZ,
        double probeAboveUnits) => ground is null
        ? movedZ
        : ground(x, y, movedZ + probeAboveUnits, out var surface)
            ? surface
            : lastZ;
    static Vector3d Scale(Vector3d v, double by) => new(v.X * by, v.Y * by, v.Z * by);
}
