namespace FentaTec.Game.Igi2.Player;

/// <summary>The player's action flags.</summary>
/// <remarks>
/// The flag names follow what the players do when each one is set.
/// </remarks>
[Flags]
public enum Igi2PlayerAction : ulong
{
    /// <summary>
    /// The flags reach bit 54, hence ulong. Bits 4 to 7, 29, 41, 43, 47, 48 and 51 to 53 are
    /// unused here; the buttons without an action of their own are named by their bit.
    /// </summary>
    None = 0,
    MoveLeft = 1L << 0,
    MoveRight = 1L << 1,
    MoveForwards = 1L << 2,
    MoveBackwards = 1L << 3,
    TurnLeft = 1L << 8,
    TurnRight = 1L << 9,
    Crouch = 1L << 10,
    Jump = 1L << 11,
    RaiseStance = 1L << 12,
    LowerStance = 1L << 13,
    ToggleWalkRun = 1L << 14,
    ModifyWalkRun = 1L << 15,
    Peek = 1L << 16,
    Activate = 1L << 17,
    Reload = 1L << 18,
    Fire = 1L << 19,
    AlternateFire = 1L << 20,
    NextWeapon = 1L << 21,
    PrevWeapon = 1L << 22,
    DropWeapon = 1L << 23,
    Binoculars = 1L << 24,
    ZoomIn = 1L << 25,
    ZoomOut = 1L << 26,
    Thermal = 1L << 27,
    ComputerMap = 1L << 28,
    Button30 = 1L << 30,
    Button31 = 1L << 31,
    WeaponCategory1 = 1L << 32,
    WeaponCategory2 = 1L << 33,
    WeaponCategory3 = 1L << 34,
    WeaponCategory4 = 1L << 35,
    WeaponCategory5 = 1L << 36,
    WeaponCategory6 = 1L << 37,
    WeaponCategory7 = 1L << 38,
    WeaponCategory8 = 1L << 39,
    WeaponCategory9 = 1L << 40,
    QuickLoad = 1L << 42,
    ComputerLog = 1L << 44,
    ComputerObjectives = 1L << 45,
    ComputerIgiHq = 1L << 46,
    Button49 = 1L << 49,
    Inventory = 1L << 50,
    ToggleStandLie = 1L << 54,
}
