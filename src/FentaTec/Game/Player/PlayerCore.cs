using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Config;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Formats.World;
using FentaTec.Input;

namespace FentaTec.Game.Player;

public enum BinocularMarkerColor
{
    Hostile,
    Team,
    Disabled
}

/// <summary>
/// Bits 6, 7 and 31 hold the multiplayer actions, which the retail layout leaves free. Bit 30 is
/// the highest bit that stays positive in an int, so DropWeapon reads negative.
/// </summary>
public enum PlayerAction
{
    None = 0,
    MoveLeft = 1 << 0,
    MoveRight = 1 << 1,
    MoveUp = 1 << 2,
    MoveDown = 1 << 3,
    Flashlight = 1 << 4,
    WeaponWheel = 1 << 5,
    Scoreboard = 1 << 6,
    BuyMenu = 1 << 7,
    Fire = 1 << 8,
    Reload = 1 << 9,
    Activate = 1 << 10,
    Crouch = 1 << 11,
    Jump = 1 << 12,
    NextWeapon = 1 << 13,
    AlternateFire = 1 << 14,
    Peek = 1 << 15,
    Binoculars = 1 << 16,
    MapComputer = 1 << 17,
    ToggleWalkRun = 1 << 18,
    PreviousWeapon = 1 << 19,
    ZoomIn = 1 << 20,
    ZoomOut = 1 << 21,
    WeaponCategory1 = 1 << 22,
    WeaponCategory2 = 1 << 23,
    WeaponCategory3 = 1 << 24,
    WeaponCategory4 = 1 << 25,
    WeaponCategory5 = 1 << 26,
    WeaponCategory6 = 1 << 27,
    WeaponCategory7 = 1 << 28,
    WeaponCategory8 = 1 << 29,
    WeaponCategory9 = 1 << 30,
    DropWeapon = 1 << 31,
}

/// <summary>
/// Slot numbers index the input array. Slots 37 to 39, past the retail 37, hold the multiplayer
/// actions and keep the layout at 40 entries.
/// </summary>
public enum PlayerInputSlot
{
    LookX = 0,
    LookY = 1,
    MoveLeft = 2,
    MoveRight = 3,
    MoveUp = 4,
    MoveDown = 5,
    Fire = 6,
    AlternateFire = 7,
    Reload = 8,
    Activate = 9,
    Crouch = 10,
    Jump = 11,
    Peek = 12,
    SelectedWeaponScratch = 13,
    ZoomIn = 14,
    ZoomOut = 15,
    DebugNumpadPlusHeld = 16,
    DebugNumpadMinusHeld = 17,
    DebugNumpadEnterPressed = 18,
    DebugNumpadStarPressed = 19,
    ToggleWalkRun = 20,
    NextWeapon = 21,
    PreviousWeapon = 22,
    WeaponCategory1 = 23,
    WeaponCategory2 = 24,
    WeaponCategory3 = 25,
    WeaponCategory4 = 26,
    WeaponCategory5 = 27,
    WeaponCategory6 = 28,
    WeaponCategory7 = 29,
    WeaponCategory8 = 30,
    WeaponCategory9 = 31,
    MapComputer = 32,
    DebugFlyPressed = 33,
    Binoculars = 34,
    Flashlight = 35,
    WeaponWheel = 36,
    Scoreboard = 37,
    BuyMenu = 38,
    DropWeapon = 39
}

public enum CrosshairShape
{
    None = 0,
    Pistol = 1,
    Rifle = 2,
    Smg = 3,
    MachineGun = 4,
    Shotgun = 5,
    Sniper = 6,
    Launcher = 7,
    Grenade = 8,
    Melee = 9,
    // The remastered HUD's own marks (HudCrosshairState, HudCrosshair): the circle shown before
    // any weapon is read, the ring, the dot, and the runway ticks with the scope's diagonals.
    Circle = 10,
    CircleDot = 11,
    Dot = 12,
    Scope = 13
}
