/*
 * Answers whether a given world placement is destroyed.
 */
namespace FentaTec.Game.World;

public interface IPlacementDestruction
{
    bool IsDestroyed(WorldPlacement placement);
}
