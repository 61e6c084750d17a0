using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Saves;

/// <summary>
/// A world feature that keeps saved state against the tasks it runs: each pair is a task and one
/// state stored under it.
/// </summary>
public interface ISavedStateSource
{
    IEnumerable<KeyValuePair<GameTask, ISavedState>> SavedStates(ObjectCollisionIndex solids);
}
