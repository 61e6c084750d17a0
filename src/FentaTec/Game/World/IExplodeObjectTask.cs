/*
 * An interface for a task holding an explosion update that can be read and replaced.
 */
namespace FentaTec.Game.World;

public interface IExplodeObjectTask
{
    ExplodeObjectUpdate Explosion { get; set; }
}
