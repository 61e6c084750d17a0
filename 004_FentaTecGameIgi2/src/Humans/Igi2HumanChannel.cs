namespace FentaTec.Game.Igi2.Humans;

/// <summary>The human's input channels, from its channel arrays.</summary>
public enum Igi2HumanChannel
{
    /// <summary>
    /// The values index the channel arrays and have gaps: 22, 27 to 33, 36, 41 and 42 have no name
    /// here. Renumbering shifts every array slot.
    /// </summary>
    LookX = 0,
    LookY = 1,
    MoveLeft = 2,
    MoveRight = 3,
    MoveForwards = 4,
    MoveBackwards = 5,
    Fire = 6,
    AlternateFire = 7,
    Reload = 8,
    Activate = 9,
    Crouch = 10,
    Jump = 11,
    Peek = 12,
    SelectWeapon = 13,
    ZoomIn = 14,
    ZoomOut = 15,
    DropWeapon = 16,
    Button30 = 17,
    Button31 = 18,
    FieldOfViewNarrow = 19,
    FieldOfViewWiden = 20,
    FieldOfViewReset = 21,
    ToggleWalkRun = 23,
    NextWeapon = 24,
    PrevWeapon = 25,
    WeaponCategory1 = 26,
    WeaponCategory9 = 34,
    ComputerMap = 35,
    Binoculars = 37,
    LowerStance = 38,
    RaiseStance = 39,
    ModifyWalkRun = 40,
    Thermal = 43,
    ComputerLog = 44,
    ComputerObjectives = 45,
    ComputerIgiHq = 46,
    Inventory = 47,
    Button49 = 48,
    ToggleStandLie = 49,
}
