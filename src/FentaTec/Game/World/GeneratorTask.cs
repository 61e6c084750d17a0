/*
 * Reads a generator task's sounds, its on expression and its backup timer settings from declared
 * values, and advances its power state during the level walk. HasUpdate is true only once Power is
 * assigned. RunInWalk runs the children, then any explosion, then ticks Power.
 */
using FentaTec.Engine.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

public sealed class GeneratorTask : WorldInteractionTask
{
    public const string TypeName = "Generator";
    internal GeneratorPowerState? Power { get; set; }
    public string RunSound
        => DeclaredTaskValues.TextOrFallback(this, "Run sound");

    public string ShutdownSound
        => DeclaredTaskValues.TextOrFallback(this, "Shutdown sound");

    /// <summary>
    /// Reads the "On expression" key first and falls back to the capitalised "On Expression" key.
    /// </summary>
    public override string? OnExpression
        => DeclaredTaskValues.TextOrFallback(
               this,
               "On expression",
               DeclaredTaskValues.TextOrFallback(this, "On Expression"));

    public bool UsesBackupTimer => DeclaredTaskValues.BoolStrict(this, "Use backup timer");
    /// <summary>
    /// Defaults to 10 seconds when no value is declared.
    /// </summary>
    public float BackupSeconds => DeclaredTaskValues.RealFromNumber(this, "Seconds until power backup", 10F);
    private protected override bool HasUpdate => this.Power is not null;
    private protected override void RunInWalk(LevelRun level, int now)
    {
        level.RunChildren(this);
        this.Explosion?.Run();
        this.Power!.Tick();
    }

    /// <summary>
    /// Items get no per-item work here; all the behaviour is in RunInWalk.
    /// </summary>
    private protected override void RunItem(WorldInteraction item, int now)
    {
    }
}
