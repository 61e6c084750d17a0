namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The weapon state the HUD shows</summary>
public enum HudWeaponState
{
    /// <summary>
    /// The state drawn beside the weapon.
    /// </summary>
    Ready,
    Reloading,
    Switching,
    Empty,
}
