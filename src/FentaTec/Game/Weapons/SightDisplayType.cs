namespace FentaTec.Game.Weapons;

/// <summary>
/// How a weapon's sight is drawn: the "Sight Display Type" of its config, numbered as the
/// <c>SIGHTDISPLAYTYPE_*</c> constants the weapon scripts see.
/// </summary>
public enum SightDisplayType
{
    None = 0,
    Crosshair = 1,
}
