namespace FentaTec.Game.Igi2.Player;

/// <summary>The weapon status values the human's HUD watches.</summary>
public enum Igi2PlayerWeaponStatus
{
    /// <summary>
    /// The values start at 0 with None as the default.
    /// </summary>
    None = 0,
    Requested = 1,
    Allowed = 2,
    Denied = 3,
    Activated = 4,
}
