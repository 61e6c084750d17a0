namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>
/// The parts of the chrome that reach the composite.
/// </summary>
[Flags]
public enum HudParts
{
    /// <summary>
    /// Flags combine, so any subset of the chrome can reach the composite; None hides all of it.
    /// </summary>
    None = 0,
    Status = 1 << 0,
    Weapon = 1 << 1,
    Inventory = 1 << 2,
    Actions = 1 << 3,
    Messages = 1 << 4,
    Crosshair = 1 << 5,
    Timer = 1 << 6,
    Progress = 1 << 7,
    Objective = 1 << 8,
    Compass = 1 << 9,
    /// <summary>
    /// All must list every flag above; a new part left out of it is never drawn under All.
    /// </summary>
    All = Status | Weapon | Inventory | Actions | Messages | Crosshair | Timer | Progress | Objective | Compass,
}
