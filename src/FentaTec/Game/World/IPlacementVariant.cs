/*
 * Maps a world placement to an integer variant number.
 */
namespace FentaTec.Game.World;

public interface IPlacementVariant
{
    int VariantOf(WorldPlacement placement);
}
