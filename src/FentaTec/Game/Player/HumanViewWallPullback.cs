using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The mission camera's wall pull-back: how far the eye stops behind the wall it would
/// otherwise walk through.
/// </summary>
/// <remarks>
/// The camera casts a probe ahead, <see cref="ProbeDistanceInUnits"/> long, and eases its
/// offset by a step per frame: <see cref="PullInStepInUnits"/> toward a wall,
/// <see cref="ReturnStepInUnits"/> back out. The target is -(ProbeDistance - hitDistance),
/// zero on a miss.
/// </remarks>
public static class HumanViewWallPullback
{
    /// <summary>
    /// How far the probe reaches.
    /// </summary>
    public const double ProbeDistanceInUnits = 2048.0;

    /// <summary>
    /// Units closed per frame toward a wall.
    /// </summary>
    public const double PullInStepInUnits = 113.77778;

    /// <summary>
    /// Units opened per frame back toward zero.
    /// </summary>
    public const double ReturnStepInUnits = 75.851852;

    /// <summary>
    /// The view offset for a probe hit <paramref name="hitDistance"/> along the probe.
    /// </summary>
    public static double TargetForHit(double hitDistance)
    {
        // For example, a hit at 2000 gives -48; a hit at 0 gives -2048, the full probe length.
        return -(ProbeDistanceInUnits - hitDistance);
    }

    /// <summary>
    /// Eases <paramref name="current"/> one frame's step toward <paramref name="target"/>,
    /// and stops exactly on it.
    /// </summary>
    public static double Advance(double current, double target)
    {
        if (current == target)
        {
            return current;
        }

        // Any nonzero target, even one farther out than now, uses the pull-in step; only a miss
        // uses the slower return step.
        double step = target == 0.0 ? ReturnStepInUnits : PullInStepInUnits;
        // Min and Max land exactly on the target, so a later equality test ends the easing.
        return current < target
            ? Math.Min(current + step, target)
            : Math.Max(current - step, target);
    }
}
