/*
 * Pairs named input slots with the player actions they drive, in one fixed read-only table of 32
 * pairs. Lookups in either direction scan that table in order. Slots missing from it, such as
 * LookX, LookY and the debug slots, have no action, so TryGetAction returns false for them.
 * ConfigName returns the action's enum name, except "PrevWeapon" for PreviousWeapon.
 */
using System.Collections.ObjectModel;

namespace FentaTec.Game.Player;

public static class PlayerInputBindings
{
    /// <summary>
    /// Each slot and each action appears once here, so the first match a scan finds is the only
    /// one. ReadOnlyCollection keeps callers from casting back to a mutable list.
    /// </summary>
    public static IReadOnlyList<(PlayerInputSlot Slot, PlayerAction Action)> All { get; } = new ReadOnlyCollection<(PlayerInputSlot, PlayerAction)>(
    [
        (PlayerInputSlot.MoveLeft, PlayerAction.MoveLeft),
        (PlayerInputSlot.MoveRight, PlayerAction.MoveRight),
        (PlayerInputSlot.MoveUp, PlayerAction.MoveUp),
        (PlayerInputSlot.MoveDown, PlayerAction.MoveDown),
        (PlayerInputSlot.Fire, PlayerAction.Fire),
        (PlayerInputSlot.AlternateFire, PlayerAction.AlternateFire),
        (PlayerInputSlot.Reload, PlayerAction.Reload),
        (PlayerInputSlot.Activate, PlayerAction.Activate),
        (PlayerInputSlot.Crouch, PlayerAction.Crouch),
        (PlayerInputSlot.Jump, PlayerAction.Jump),
        (PlayerInputSlot.Peek, PlayerAction.Peek),
        (PlayerInputSlot.ZoomIn, PlayerAction.ZoomIn),
        (PlayerInputSlot.ZoomOut, PlayerAction.ZoomOut),
        (PlayerInputSlot.ToggleWalkRun, PlayerAction.ToggleWalkRun),
        (PlayerInputSlot.NextWeapon, PlayerAction.NextWeapon),
        (PlayerInputSlot.PreviousWeapon, PlayerAction.PreviousWeapon),
        (PlayerInputSlot.WeaponCategory1, PlayerAction.WeaponCategory1),
        (PlayerInputSlot.WeaponCategory2, PlayerAction.WeaponCategory2),
        (PlayerInputSlot.WeaponCategory3, PlayerAction.WeaponCategory3),
        (PlayerInputSlot.WeaponCategory4, PlayerAction.WeaponCategory4),
        (PlayerInputSlot.WeaponCategory5, PlayerAction.WeaponCategory5),
        (PlayerInputSlot.WeaponCategory6, PlayerAction.WeaponCategory6),
        (PlayerInputSlot.WeaponCategory7, PlayerAction.WeaponCategory7),
        (PlayerInputSlot.WeaponCategory8, PlayerAction.WeaponCategory8),
        (PlayerInputSlot.WeaponCategory9, PlayerAction.WeaponCategory9),
        (PlayerInputSlot.MapComputer, PlayerAction.MapComputer),
        (PlayerInputSlot.Binoculars, PlayerAction.Binoculars),
        (PlayerInputSlot.Flashlight, PlayerAction.Flashlight),
        (PlayerInputSlot.WeaponWheel, PlayerAction.WeaponWheel),
        (PlayerInputSlot.Scoreboard, PlayerAction.Scoreboard),
        (PlayerInputSlot.BuyMenu, PlayerAction.BuyMenu),
        (PlayerInputSlot.DropWeapon, PlayerAction.DropWeapon),
    ]);

    /// <summary>
    /// Example: PreviousWeapon gives "PrevWeapon", and NextWeapon gives "NextWeapon". A value
    /// outside the enum falls through to ToString and comes back as its number in text.
    /// </summary>
    public static string ConfigName(PlayerAction action) => action switch
    {
        PlayerAction.PreviousWeapon => "PrevWeapon",
        _ => action.ToString(),
    };

    /// <summary>
    /// Linear scan over the 32 pairs. On a miss, action is set to default(PlayerAction) and the
    /// result is false, so callers must check the return.
    /// </summary>
    public static bool TryGetAction(PlayerInputSlot slot, out PlayerAction action)
    {
        foreach ((var candidate, var bound) in All)
        {
            if (candidate != slot) continue;
            action = bound;
            return true;
        }

        action = default;
        return false;
    }

    /// <summary>
    /// Reverse of TryGetAction over the same table. On a miss, slot is default(PlayerInputSlot),
    /// and only the returned bool tells whether a binding exists.
    /// </summary>
    public static bool TryGetSlot(PlayerAction action, out PlayerInputSlot slot)
    {
        foreach ((var candidate, var bound) in All)
        {
            if (bound != action) continue;
            slot = candidate;
            return true;
        }

        slot = default;
        return false;
    }
}
