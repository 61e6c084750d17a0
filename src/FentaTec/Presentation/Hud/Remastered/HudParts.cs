/*
 * Bit flags that choose which remastered HUD parts draw; each part is its own power of two, so
 * parts combine with bitwise OR.
 */
namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>Which parts of the remastered HUD are drawn</summary>
[Flags]
public enum HudParts
{
    None = 0,
    Status = 1,
    Weapon = 2,
    Inventory = 4,
    Actions = 8,
    Messages = 16,
    Crosshair = 32,
    Timer = 64,
    Progress = 128,
    Objective = 256,
    Compass = 512,
    /// <summary>
    /// A newly added part must be ORed into All as well.
    /// </summary>
    All = Status | Weapon | Inventory | Actions | Messages | Crosshair | Timer | Progress | Objective | Compass,
}
