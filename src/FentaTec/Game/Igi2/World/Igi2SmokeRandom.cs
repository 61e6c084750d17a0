using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The random source smoke effects draw from.
/// </summary>
public sealed class Igi2SmokeRandom
{
    /// <summary>The engine machine every smoke volume is chosen by.</summary>
    public IgiRandom Random { get; private set; } = IgiRandom.Seeded();

    /// <summary>Restart the machine from its seeded state.</summary>
    public void Reseed() => Random = IgiRandom.Seeded();
}
