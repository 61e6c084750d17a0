namespace FentaTec.Game.Level;

/// <summary>A task that runs itself when the level reaches it (<see cref="LevelRun.Run"/>).</summary>
public interface ILevelTicked
{
    void Run(LevelRun level);
}
