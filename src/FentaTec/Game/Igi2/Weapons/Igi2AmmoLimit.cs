namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One model ammo limit &#8212; a row of the model script's <c>AccessAmmo</c> task.
/// </summary>
/// <param name="AmmoNumber">The ammo family the limit applies to.</param>
/// <param name="Max">The declared maximum.</param>
public readonly record struct Igi2AmmoLimit(int AmmoNumber, int Max);
