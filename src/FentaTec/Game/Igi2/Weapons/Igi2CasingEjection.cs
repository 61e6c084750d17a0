namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One spent hulk flying out of its weapon — the primitive the ejector shares between the
/// carried weapon and a defensive gun (<c>CWeaponObject::CreateHulk</c>, activated by
/// <c>WeaponObject_EjectCartridge</c>).
/// </summary>
/// <param name="WeaponObject">who drops it.</param>
/// <param name="Model">the hulk family resolved from the weapon resource.</param>
/// <param name="Angle">the throw angle about the weapon's own pitch (<c>+X</c>), radians.</param>
/// <param name="IsGun">whether the ejector is a gun rather than a carried weapon.</param>
/// <param name="Spin">the random throw spin, degrees per second per axis, in
/// <c>CHulkObject::CHulkObject</c>'s order — <c>X : Y : Z</c>.</param>
public readonly record struct Igi2CasingEjection(int WeaponObject, string Model, float Angle, bool IsGun, (int X, int Y, int Z) Spin);
