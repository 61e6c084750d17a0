using System;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Adapters that combine the player's object collision index and terrain into
/// base Game's <see cref="WorldTrace"/> composition helpers.
/// </summary>
internal static class PlayerWorldTraces
{
    /// <summary>
    /// The player's surface probe: the nearest hit of the object collision index
    /// and terrain, whichever of them exist; null when neither does.
    /// </summary>
    internal static WorldTraceCast? Plant(ObjectCollisionIndex? walls, WorldTraceCast? terrain)
        => (walls, terrain) switch
        {
            (not null, not null) => WorldTrace.Nearest(walls.Tracer(), terrain),
            (not null, null) => walls.Tracer(),
            (null, not null) => terrain,
            _ => null
        };

    /// <summary>
    /// The view-model ray cast over the object collision index and terrain,
    /// whichever of them exist.
    /// </summary>
    /// <exception cref="InvalidOperationException">Neither terrain nor object collision exists.</exception>
    internal static WorldRayCast ViewModel(ObjectCollisionIndex? walls, WorldTraceCast? terrain)
        => (walls, terrain) switch
        {
            (not null, not null) => WorldTrace.AsRayCast(WorldTrace.Nearest(walls.Tracer(), terrain), WorldTraceMask.All, false),
            (not null, null) => WorldTrace.AsRayCast(walls.Tracer(), WorldTraceMask.All, false),
            (null, not null) => WorldTrace.AsRayCast(terrain, WorldTraceMask.All, false),
            _ => throw new InvalidOperationException("The player has neither terrain nor object collision.")
        };
}
