namespace FentaTec.Game.Player;

/// <summary>The outcome of one pickup attempt.</summary>
public readonly record struct WeaponPickupResult(bool AddedWeapon, int AddedReserveRounds);
