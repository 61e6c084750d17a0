namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The elements of the remastered HUD</summary>
public enum HudElement
{
    /// <summary>
    /// One entry per element placed on the remastered HUD.
    /// </summary>
    Vitals,
    Stance,
    Visibility,
    Weapon,
    Ammo,
    Inventory,
    Actions,
    Progress,
    Timer,
    Messages,
    Objective,
    Compass,
}
