/*
 * Decides whether a world placement is destroyed. It first looks up the placement's level id among
 * the destructible tasks. If none matches, it asks the optional glass container about the
 * placement's position converted to world units.
 */
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>Routes placement destruction questions to the destructible tasks they belong to.</summary>
public sealed class Igi2PlacementDestruction : IPlacementDestruction
{
    private readonly Dictionary<int, IIgi2Destructible> _byId;

    public Igi2PlacementDestruction(IEnumerable<IIgi2Destructible> destructibles)
    {
        // Two destructibles with the same Id make ToDictionary throw.
        _byId = destructibles.ToDictionary(d => d.Id);
    }

    /// <summary>The cut windows; null until set.</summary>
    public Igi2GlassContainer Glass { get; set; }

    public bool IsDestroyed(WorldPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return IsDestroyed(placement.LevelId) || (Glass?.IsGone(placement.LevelId, WorldScene.ToUnits(placement.Position)) ?? false);
    }

    /// <summary>
    /// Negative ids and unknown ids both give false.
    /// </summary>
    public bool IsDestroyed(int levelId) => levelId >= 0 && _byId.TryGetValue(levelId, out IIgi2Destructible destructible) && destructible.IsDestroyed;
}
