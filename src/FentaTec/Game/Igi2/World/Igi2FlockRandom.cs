using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The flock's shared random number generator, with its fixed seed.
/// </summary>
public sealed class Igi2FlockRandom
{
    /// <summary>The flock's random-number generator.</summary>
    public IgiRandom Random { get; } = new(4067872088u, 630847318u, 1682079437u);
}
