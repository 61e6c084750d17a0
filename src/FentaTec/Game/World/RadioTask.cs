/*
 * Each run executes the radio's child tasks, then its explosion update, then ticks the radio with
 * the registry's sound player; the radio ticks only when the registry exists and reports that it
 * runs in the walk.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

public sealed class RadioTask : DeclaredLevelTask, IExplodeObjectTask
{
  public const string TypeName = "Radio";

  public ExplodeObjectUpdate? Explosion { get; set; }
  internal RadioRuntime? Radio { get; set; }
  internal WorldInteractionRegistry? Interactions { get; set; }

  public override void Run(LevelRun level)
  {
    ArgumentNullException.ThrowIfNull(level);
    level.RunChildren(this);
    Explosion?.Run();
    if (Radio is not null && Interactions?.RunsInWalk == true)
    {
      Radio.Tick(Interactions.RadioSounds);
    }
  }
}
