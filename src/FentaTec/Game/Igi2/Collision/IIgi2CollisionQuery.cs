using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>The collision queries the weapon code asks of the world.</summary>
public interface IIgi2CollisionQuery
{
    /// <summary>
    /// The distance tests in decreasing order, stopping at the first ground
    /// hit or clear line.
    /// </summary>
    void NextZ(WorldLineTrace trace, ReadOnlySpan<double> distances, uint groups);

    /// <summary>Traces the game-chosen segment set; the best primitive hit is returned.</summary>
    void TraceLines(WorldLineTrace trace, uint groups);
}

/// <summary>The query the sight checks the world through.</summary>
public interface IIgi2SightQuery
{
    /// <summary>Whether the segment reaches its end.</summary>
    bool LineOfSight(WorldLineOfSight sight, uint groups);
}
