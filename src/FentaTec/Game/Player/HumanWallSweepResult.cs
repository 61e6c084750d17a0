using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// The human's sweep outputs: the position its refinement settled on, whether it slid along
/// a wall, how many casts that took, whether an airborne body was stopped below an overhang,
/// and whether that overhang also took over its horizontal position.
/// </summary>
public readonly record struct HumanWallSweepResult(
    Vector3d Destination,
    bool TouchedWall,
    int Checks)
{
    /// <summary>
    /// Whether an airborne body's high probe met something and the body was stopped below it.
    /// </summary>
    public bool StoppedByOverhang { get; init; }

    /// <summary>
    /// Whether the overhang stop also replaced the horizontal position with the high probe's
    /// hit, which happens unless the hit faces straight down.
    /// </summary>
    public bool CancelledHorizontalMotion { get; init; }
}
