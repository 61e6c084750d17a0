using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// One mine's authored settings: its task, trigger condition, blast radius,
/// damage, delay, projectiles and sound, with its own pause state.
/// </summary>
public sealed record Igi1MineField(
    DeclaredTask Task, string Condition, float RadiusUnits, float FalloffUnits,
    float Damage, int DelayTicks, int Fragments, int Fireballs, string Sound,
    int TargetId, float WaitSeconds, bool SnapsToGround)
{
    /// <summary>
    /// The mine's pause state.
    /// </summary>
    public MineFieldPause Pause { get; } = new();
}
