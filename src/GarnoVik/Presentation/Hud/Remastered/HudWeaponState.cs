namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>The weapon panel's banner across its centre.</summary>
public enum HudWeaponState
{
    /// <summary>
    /// Ready is the default value, so an unset state shows no banner change.
    /// </summary>
    Ready,
    Reloading,
    Switching,
    Empty,
}
