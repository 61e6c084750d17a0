/*
 * Answers whether a given world placement is currently in the world.
 */
namespace FentaTec.Game.World;

public interface IPlacementPresence
{
    bool IsInWorld(WorldPlacement placement);
}
