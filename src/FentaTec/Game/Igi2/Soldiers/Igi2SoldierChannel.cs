/*
 * Names soldier actions as human channel values. Most reuse an existing channel member, so the
 * soldier action shares that channel's number. Activate, Tense, Aim, SelectWeapon, ThrowGrenade,
 * CloseCombat and RollLeft are cast from the raw numbers 27, 29 to 33 and 36.
 */
using Channel = FentaTec.Game.Igi2.Humans.Igi2HumanChannel;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>The soldier channel numbers.</summary>
public static class Igi2SoldierChannel
{
    public const Channel StrafeLeft = Channel.MoveLeft;
    public const Channel StrafeRight = Channel.MoveRight;
    public const Channel Forward = Channel.MoveForwards;
    public const Channel Backward = Channel.MoveBackwards;
    public const Channel Fire = Channel.Fire;
    public const Channel Channel7 = Channel.AlternateFire;
    public const Channel Reload = Channel.Reload;
    /// <summary>
    /// Channel9 holds Channel.Activate, while this class's own Activate is raw channel 27.
    /// </summary>
    public const Channel Channel9 = Channel.Activate;
    public const Channel ToggleWalk = Channel.ToggleWalkRun;
    /// <summary>
    /// Kneel and LieDown share their numbers with the NextWeapon and PrevWeapon channels.
    /// </summary>
    public const Channel Kneel = Channel.NextWeapon;
    public const Channel LieDown = Channel.PrevWeapon;
    public const Channel StandAction = Channel.WeaponCategory1;
    public const Channel Activate = (Channel)27;
    public const Channel Tense = (Channel)29;
    public const Channel Aim = (Channel)30;
    public const Channel SelectWeapon = (Channel)31;
    public const Channel ThrowGrenade = (Channel)32;
    public const Channel CloseCombat = (Channel)33;
    public const Channel Turn = Channel.WeaponCategory9;
    public const Channel PressSwitch = Channel.ComputerMap;
    public const Channel RollLeft = (Channel)36;
    public const Channel RollRight = Channel.Binoculars;
}
