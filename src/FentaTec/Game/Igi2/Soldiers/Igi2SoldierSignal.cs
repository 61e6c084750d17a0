/*
 * Soldier signal flags as bits of a uint, with every bit from 0 to 31 named. KeptMask groups
 * Grounded, Hit, Dead and the Kept bits.
 */
namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The soldier signal flags.</summary>
[Flags]
public enum Igi2SoldierSignal : uint
{
    None = 0u,
    MainEnded = 0x00000001u,
    Grounded = 0x00000002u,
    Kept4 = 0x00000004u,
    Kept8 = 0x00000008u,
    UpperBodyEnded = 0x00000010u,
    StrafeLeft = 0x00000020u,
    StrafeRight = 0x00000040u,
    Forward = 0x00000080u,
    Backward = 0x00000100u,
    Fire = 0x00000200u,
    Channel7 = 0x00000400u,
    Reload = 0x00000800u,
    Channel9 = 0x00001000u,
    Kneel = 0x00002000u,
    Kept4000 = 0x00004000u,
    Kept8000 = 0x00008000u,
    Hit = 0x00010000u,
    Dead = 0x00020000u,
    Walk = 0x00040000u,
    PressSwitch = 0x00080000u,
    LieDown = 0x00100000u,
    StandAction = 0x00200000u,
    Activate = 0x00400000u,
    Tense = 0x00800000u,
    Aim = 0x01000000u,
    ThrowGrenade = 0x02000000u,
    CloseCombat = 0x04000000u,
    Kept8000000 = 0x08000000u,
    /// <summary>
    /// GrenadeReleased and BlowLanded are aliases of Kept8000000 and Kept10000000, so they share
    /// those bits and fall inside KeptMask.
    /// </summary>
    GrenadeReleased = Kept8000000,
    Kept10000000 = 0x10000000u,
    BlowLanded = Kept10000000,
    Turn = 0x20000000u,
    RollLeft = 0x40000000u,
    RollRight = 0x80000000u,
    /// <summary>
    /// The value is 0x1803C00E: 0x2, 0x4 and 0x8 give 0xE, Kept4000 and Kept8000 give 0xC000, Hit
    /// and Dead give 0x30000, and the last two Kept bits give 0x18000000.
    /// </summary>
    KeptMask = Grounded | Kept4 | Kept8 | Kept4000 | Kept8000 | Hit | Dead | Kept8000000 | Kept10000000,
}
