namespace FentaTec.Game.Weapons;

/// <summary>
/// The missile family a launcher flies (<see cref="MissileFlight.TypeForLauncher"/>), which picks
/// its <see cref="MissileConfig"/> tuning and how it is aimed and steered.
/// </summary>
public enum MissileType
{
    MissileDirect,
    MissileKeyboard,
    MissileBallistic,
    MissileAntiTank,
    HindHelicopter,
    /// <summary>Unpowered and unsteered: only gravity moves it.</summary>
    Bomb,
    /// <summary>The guided kinds, which revalidate their target ray every tick.</summary>
    HeatSeeker,
    RadioGuided,
    LaserGuided,
}
