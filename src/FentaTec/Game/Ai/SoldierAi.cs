/*
 * Declares how a guard spawn is decided and the two members a guard's life is driven through.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

public enum GuardSpawnDecision
{
    None,
    FirstSpawn,
    Respawn
}

public interface IGuardLives
{
    bool IsDead { get; }

    void Spawn();
}
