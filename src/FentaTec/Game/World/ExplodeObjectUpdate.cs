namespace FentaTec.Game.World;

using FentaTec.Engine.Tasks;
using FentaTec.Game.Level;

/// <summary>
/// The per-frame ExplodeObject detonation cell. Each tick it settles one held detonation through
/// <see cref="DestructibleObjectRegistry.RunFromWalk"/>. Bound by <see cref="ExplodeObjectTask"/>.
/// </summary>
public sealed class ExplodeObjectUpdate
{
    private readonly DestructibleObjectRegistry _registry;
    private readonly DestructibleObject _item;

    /// <summary>
    /// Both references are stored as given and never checked here; the registry and item must
    /// already be non-null when the task binds this cell.
    /// </summary>
    internal ExplodeObjectUpdate(DestructibleObjectRegistry registry, DestructibleObject item)
    {
        _registry = registry;
        _item = item;
    }

    /// <summary>Settle one held detonation - <see cref="DestructibleObjectRegistry.RunFromWalk"/>.</summary>
    public void Run() => _registry.RunFromWalk(_item);
}
