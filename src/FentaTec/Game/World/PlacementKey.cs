using System;
using System.Runtime.CompilerServices;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// Identifies which site (<see cref="GameTask"/>) a <see cref="WorldPlacement"/> belongs to on
/// which level. Owners are compared by reference.
/// </summary>
public readonly record struct PlacementKey(GameTask Owner, int LevelId)
{
    /// <summary>The cache key for <paramref name="placement"/>.</summary>
    public static PlacementKey Of(WorldPlacement placement)
    {
        // Throws on a null placement rather than making a key with a null owner, which would then
        // pass the reference check against every other null-owned key.
        ArgumentNullException.ThrowIfNull(placement);
        // The same task placed on two levels gives two different keys, so a cache keyed this way
        // never shares an entry between levels.
        return new(placement.Owner, placement.LevelId);
    }

    /// <summary>
    /// Replaces the record's generated equality so the owner is matched by reference only. Two
    /// distinct task objects with equal values still count as different sites, even if GameTask
    /// overrides Equals.
    /// </summary>
    public bool Equals(PlacementKey other) =>
        ReferenceEquals(Owner, other.Owner) && LevelId == other.LevelId;

    /// <summary>
    /// Must stay consistent with Equals. RuntimeHelpers.GetHashCode gives the identity hash and
    /// ignores any GetHashCode override on GameTask, so equal keys always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(RuntimeHelpers.GetHashCode(Owner), LevelId);
}
