using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// IGI1 MineField task. When <see cref="Explode"/> is called, the explosion
/// is handed to the assigned <see cref="Igi1Blasts"/>. The task itself has
/// no timer.
/// </summary>
public sealed class Igi1MineFieldTask : MineFieldTask
{
    /// <summary>
    /// While Blasts is unassigned, Explode does nothing, since the null-conditional call skips it.
    /// </summary>
    internal Igi1Blasts? Blasts { get; set; }

    public override void Explode()
        => Blasts?.ExplodeMineField(this);
}
