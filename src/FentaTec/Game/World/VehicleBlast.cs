using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// A vehicle detonating: centre of mass, blast power, radius/falloff, fuel burn, fragment and fireball counts.
/// </summary>
/// <param name="Source">The destroyed vehicle.</param>
public sealed record VehicleBlast(DestructibleObject Source, Vector3d PositionUnits, float DamageFactor,
                                  float RadiusUnits, float FalloffUnits, float BurnUnits,
                                  int Fragments, int Fireballs)
{
    /// <summary>The sound played for a vehicle blast.</summary>
    public const string Sound = "explo_03_l";

    /// <summary>Queued ticks until the explosion fires.</summary>
    public int DelayTicks { get; set; }
}
