/*
 * Maps an interaction activation type code to the action to perform and the locomotion state to
 * enter; the enum overload casts to int and defers to the integer overload, which holds the whole
 * table.
 */
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// LocomotionState is -1 when the action enters no locomotion state.
/// </summary>
public readonly record struct InteractionDispatchResult(InteractionAction Action,
    int LocomotionState);

/// <summary>
/// Retail semantic interaction map: turns an interaction activation type into the action to perform
/// and the locomotion state to enter. Locked doors route to lock picking.
/// </summary>
public static class HumanInteractionDispatch
{
    public const int PickLockState = 30;
    public const int ComputerState = 32;
    public const int CabinetState = 31;
    public const int StationaryGunState = 33;
    public const int MountedGunTransitionState = 34;
    public const int GenericState = 35;
    public const int PlaceExplosiveState = 36;

    public static InteractionDispatchResult Dispatch(InteractionActivateType type, bool doorLocked = false)
        => Dispatch((int)type, doorLocked);

    /// <summary>
    /// Only door type 3 reads doorLocked, so the flag is ignored elsewhere; codes not listed, such
    /// as 0, 1 or 8, give None with -1, and fence climbing (11) enters state 41 directly.
    /// </summary>
    public static InteractionDispatchResult Dispatch(int type, bool doorLocked = false) => type switch
    {
        3 => doorLocked
            ? new(InteractionAction.PickLock, PickLockState)
            : new(InteractionAction.OpenDoor, -1),
        10 => new(InteractionAction.ClimbLadder, -1),
        11 => new(InteractionAction.ClimbFence, 41),
        9 => new(InteractionAction.MountWire, -1),
        2 => new(InteractionAction.PressSwitch, -1),
        4 => new(InteractionAction.EnterState, CabinetState),
        5 => new(InteractionAction.EnterState, ComputerState),
        6 => new(InteractionAction.EnterState, StationaryGunState),
        7 => new(InteractionAction.EnterState, MountedGunTransitionState),
        12 => new(InteractionAction.EnterState, GenericState),
        13 => new(InteractionAction.EnterState, PlaceExplosiveState),
        _ => new(InteractionAction.None, -1)
    };
}
