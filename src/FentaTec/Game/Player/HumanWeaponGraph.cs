/*
 * Encodes which weapon state may follow which as a fixed lookup that is built once, when the type
 * is initialised. Build fills a dictionary keyed by source state with read-only target lists.
 * TargetsOf and States then read that shared table. Nothing changes the table after it is built,
 * and callers only receive read-only views of it.
 */
namespace FentaTec.Game.Player;

/// <summary>
/// The human weapon finite-state graph: 13 states, no triggers, and
/// <see cref="HumanWeaponState.Ready"/> as the initial state.
/// </summary>
public static class HumanWeaponGraph
{
    public const int StateCount = 13;
    public const HumanWeaponState InitialState = HumanWeaponState.Ready;
    public const int TriggerCount = 0;

    /// <summary>
    /// As a static field initialiser, this runs Build before any static member can read Table.
    /// </summary>
    private static readonly System.Collections.ObjectModel.ReadOnlyDictionary<
        HumanWeaponState,
        System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState>
    > Table = Build();

    public static System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState> TargetsOf(
        HumanWeaponState state
    )
    {
        // A state with no entry throws instead of returning an empty list, so an unknown value is
        // never mistaken for a state without exits.
        if (!Table.TryGetValue(state, out System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState>? targets))
            throw new System.ArgumentOutOfRangeException(nameof(state), state, "Not a weapon state.");
        return targets;
    }

    /// <summary>
    /// These are the table's keys, which are the 13 states that Build assigns.
    /// </summary>
    public static IEnumerable<HumanWeaponState> States => Table.Keys;

    private static System.Collections.ObjectModel.ReadOnlyDictionary<
        HumanWeaponState,
        System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState>
    > Build()
    {
        Dictionary<
            HumanWeaponState,
            System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState>
        > raw = [];
        // The indexer is used here rather than Add, so assigning a key a second time would
        // silently replace its earlier list instead of throwing.
        raw[HumanWeaponState.Suspended] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.Ready] = Targets(
            HumanWeaponState.Suspended,
            HumanWeaponState.Striking,
            HumanWeaponState.Throwing,
            HumanWeaponState.Medipack,
            HumanWeaponState.Placing,
            HumanWeaponState.Firing,
            HumanWeaponState.DryFire,
            HumanWeaponState.AlternateFire,
            HumanWeaponState.Placing,
            HumanWeaponState.Reloading,
            HumanWeaponState.Peeking,
            HumanWeaponState.ChangingWeapon,
            HumanWeaponState.MapComputer
        );
        raw[HumanWeaponState.Firing] = Targets(
            HumanWeaponState.Suspended,
            HumanWeaponState.DryFire,
            HumanWeaponState.Reloading,
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.Reloading] = Targets(
            HumanWeaponState.Ready
        );
        // ChangingWeapon lists itself as a target, so it may follow itself before returning to
        // Ready.
        raw[HumanWeaponState.ChangingWeapon] = Targets(
            HumanWeaponState.Ready,
            HumanWeaponState.ChangingWeapon
        );
        raw[HumanWeaponState.Peeking] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.AlternateFire] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.Throwing] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.Placing] = Targets(
            HumanWeaponState.Ready,
            HumanWeaponState.ChangingWeapon
        );
        raw[HumanWeaponState.Striking] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.Medipack] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.MapComputer] = Targets(
            HumanWeaponState.Ready
        );
        raw[HumanWeaponState.DryFire] = Targets(
            HumanWeaponState.Suspended,
            HumanWeaponState.Ready
        );
        // AsReadOnly wraps raw without copying it, and raw never leaves this method, so the table
        // stays fixed.
        return raw.AsReadOnly();
    }

    /// <summary>
    /// The params array keeps its argument order, so TargetsOf returns targets in the order they
    /// are listed here.
    /// </summary>
    private static System.Collections.ObjectModel.ReadOnlyCollection<HumanWeaponState> Targets(
        params HumanWeaponState[] states
    ) => states.AsReadOnly();
}
