/*
 * Drives a smoke plume from the level walk: the task always runs its children, and when it holds a
 * plume and the module is bound, it then makes that plume emit.
 */
using FentaTec.Game.Level;

namespace FentaTec.Game.Igi1.World;

public sealed class Igi1SmokeTask : DeclaredLevelTask
{
    public const string TypeName = "Smoke";
    internal Igi1SmokePlume? Plume { get; set; }
    internal Igi1SmokePlumes? Plumes { get; set; }

    public override void Run(LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (Plume is not { } plume || Plumes is not { } plumes ||
            !plumes.Prepare(plume)) level.RunChildren(this);
        else
        {
            level.RunChildren(this);
            plumes.Emit(plume);
        }
    }
}
