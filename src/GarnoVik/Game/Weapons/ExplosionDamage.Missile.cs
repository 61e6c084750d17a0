/*
 * Fixed numbers for missile explosions and the smoke choice. FalloffUnits is seven tenths of
 * RadiusUnits, 7,168 of 10,240, and as consts they are copied into the code that uses them.
 */
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Ai;
using GarnoVik.Formats.Weapons;
using GarnoVik.Game.Ai;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Weapons;

public static class MissileExplosion
{
    public const float DamageFactor = 5f;
    public const float RadiusUnits = 10_240f;
    public const float FalloffUnits = 7_168f;
    public const int Fragments = 10;
    public const int Fireballs = 5;
}

public enum MissileSmoke
{
    None,
    Normal
}
