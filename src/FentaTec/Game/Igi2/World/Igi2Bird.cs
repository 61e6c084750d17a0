using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One flock bird: its count and period tables, position and direction.
/// </summary>
public sealed class Igi2Bird
{
    /// <summary>The bird's count table.</summary>
    public int[] Counts { get; } = new int[3];

    /// <summary>The bird's period table.</summary>
    public int[] Periods { get; } = new int[3];

    /// <summary>The bird's position.</summary>
    public Vector3f Position { get; internal set; }

    /// <summary>The bird's direction.</summary>
    public Vector3f Direction { get; internal set; }
}
