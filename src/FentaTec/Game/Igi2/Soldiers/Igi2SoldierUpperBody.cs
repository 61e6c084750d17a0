namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The soldier upper body clip slot numbers.</summary>
public enum Igi2SoldierUpperBody
{
    /// <summary>
    /// The values are clip slot numbers from 0, so keep this order.
    /// </summary>
    Idle = 0,
    Fire = 1,
    Aim = 2,
    Reload = 3,
    Tense = 4,
    Hit = 5,
    RaiseWeapon = 6,
}
