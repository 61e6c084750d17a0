/*
 * Owns one IgiRandom, created through IgiRandom.Seeded when the object is built.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Weapons;

public sealed class MissileRandom
{
    public IgiRandom Random { get; } = IgiRandom.Seeded();
}
