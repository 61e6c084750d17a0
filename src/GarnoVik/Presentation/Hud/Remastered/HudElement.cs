namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>
/// What each panel is showing. Part of the snapshot rather than the theme
/// because it depends on the weapon, the selection and the stance, which the
/// theme never sees.
/// </summary>
public enum HudElement
{
    /// <summary>
    /// The elements below have no flag values, so they cannot be combined; compare with HudParts,
    /// which can.
    /// </summary>
    Vitals,
    Stance,
    Visibility,
    Weapon,
    Ammo,
    Inventory,
    Actions,
    Progress,
    /// <summary>
    /// A 00:00 countdown made of the retail clock's own seven segments, which
    /// is why the timer was the one element this set had to keep as retail
    /// while everything around it changed.
    /// </summary>
    Timer,
    /// <summary>
    /// Messages, Objective and Compass each have a matching HudParts flag that can hide them.
    /// </summary>
    Messages,
    Objective,
    Compass,
}
