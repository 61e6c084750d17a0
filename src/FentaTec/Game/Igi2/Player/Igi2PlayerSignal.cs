namespace FentaTec.Game.Igi2.Player;

/// <summary>The signal flags the player's action states wait on.</summary>
[Flags]
public enum Igi2PlayerSignal : uint
{
    /// <summary>
    /// The flags are bits of a uint. Bits 3, 4, 30 and 31 have no name.
    /// </summary>
    None = 0,
    AnimationEnded = 1u << 0,
    Grounded = 1u << 1,
    /// <summary>Holds for one frame of the locomotion, action and climb handlers; cleared after them.</summary>
    Lock = 1u << 2,
    Left = 1u << 5,
    Right = 1u << 6,
    Forward = 1u << 7,
    Backward = 1u << 8,
    Fire = 1u << 9,
    AlternateFire = 1u << 10,
    Reload = 1u << 11,
    Activate = 1u << 12,
    Crouch = 1u << 13,
    Jump = 1u << 14,
    Peek = 1u << 15,
    Hit = 1u << 16,
    Dead = 1u << 17,
    Walking = 1u << 18,
    NextWeapon = 1u << 19,
    StopAnimation = 1u << 20,
    OpenDrawer = 1u << 21,
    CloseDrawer = 1u << 22,
    Swimming = 1u << 23,
    LowerStance = 1u << 24,
    RaiseStance = 1u << 25,
    ModifyWalkRun = 1u << 26,
    Turning = 1u << 27,
    StandUp = 1u << 28,
    LieDown = 1u << 29,
    /// <summary>
    /// Carried is 0xC0F7001E: Grounded, Lock, Hit, Dead, Walking, StopAnimation, OpenDrawer,
    /// CloseDrawer, Swimming and the unnamed bits 3, 4, 30 and 31. NextWeapon (bit 19) is not in it.
    /// </summary>
    Carried = 0xC0F7001Eu,
}
