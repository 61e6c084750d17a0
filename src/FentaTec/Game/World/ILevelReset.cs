/*
 * Pairs marking the level start with resetting to it against a solids collision index.
 */
namespace FentaTec.Game.World;

public interface ILevelReset
{
    void MarkLevelStart();
    void ResetToLevelStart(ObjectCollisionIndex solids);
}
