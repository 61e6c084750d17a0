/*
 * Gives a cutscene scene an integer Id and an integer Ticks count.
 */
namespace FentaTec.Game.World;

public interface ICutsceneScene
{
    int Id { get; }
    int Ticks { get; }
}
