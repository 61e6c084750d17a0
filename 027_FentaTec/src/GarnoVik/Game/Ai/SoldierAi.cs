using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Ai;
using GarnoVik.Game.Physics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Ai;

/// <summary>
/// None means no spawn this time; FirstSpawn and Respawn tell an initial spawn from a later one.
/// </summary>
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
