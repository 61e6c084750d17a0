using FentaTec.Game.Level;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// LWO type <c>Gun</c>. Each tick it invokes the optional <see cref="Clock"/> and then runs
/// its children.
/// </summary>
public sealed class Igi1GunTask : DeclaredLevelTask
{
    public const string TypeName = "Gun";

    /// <summary>
    /// Invoked at the start of each run, before the children; <b>null</b> when not set.
    /// </summary>
    internal Action? Clock
    {
        get;
        set;
    }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // The clock fires before the children on every run. A null clock goes straight to the
        // children.
        Clock?.Invoke();
        level.RunChildren(this);
    }
}
