
/*
 * Lists ammo display styles, reasons a gun cannot fire, and grenade explosion kinds, all numbered
 * by their order.
 */
namespace FentaTec.Game.Weapons;

public enum AmmoDisplayType
{
    None,
    Normal,
    Clip,
    Barrel,
    Shell,
    Grenade
}

public enum GunFireBlock
{
    None,
    TriggerReleased,
    BurstComplete,
    Cooling,
    Empty
}

public enum GrenadeExplosionType
{
    Normal,
    Flashbang
}
