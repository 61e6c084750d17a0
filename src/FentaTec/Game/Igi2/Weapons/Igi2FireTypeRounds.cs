namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A weapon fire type's loaded-magazine state.
/// </summary>
/// <param name="AmmoType">The fire type's full ammo type.</param>
/// <param name="Loaded">The rounds loaded in the weapon's magazine slot 0.</param>
/// <param name="Available">The spare rounds the owner holds of the type.</param>
/// <param name="BulletsPerRound">The rounds an ordinary shot spends.</param>
/// <param name="RoundsPerClip">The full magazine's capacity.</param>
public readonly record struct Igi2FireTypeRounds(
    Igi2AmmoTypeTask AmmoType, int Loaded, int Available, int BulletsPerRound, int RoundsPerClip);
