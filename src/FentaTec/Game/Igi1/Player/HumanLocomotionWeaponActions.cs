using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The settled-locomotion-state to weapon-action table: 0 idle, 1..8 and 9..16 the two
/// posture blocks, 19 landing, 20..27 in the air, 45 its own entry.
/// </summary>
public static class HumanLocomotionWeaponActions
{
    private static readonly Dictionary<int, WeaponAction> Table = Build();

    public static bool TryGet(int state, out WeaponAction action) =>
        Table.TryGetValue(state, out action);

    public static IReadOnlyDictionary<int, WeaponAction> All => Table;

    private static Dictionary<int, WeaponAction> Build()
    {
        // States 17, 18 and 28..44 have no entry, and TryGet returns false for them.
        Dictionary<int, WeaponAction> table = new() { [0] = WeaponAction.Stand };
        for (int state = 1; state <= 8; state++)
        {
            table[state] = WeaponAction.Run;
            // State n (1..8) maps to Run and state n + 8 (9..16) to Walk.
            table[state + 8] = WeaponAction.Walk;
        }
        table[19] = WeaponAction.Crouch;
        for (int state = 20; state <= 27; state++) table[state] = WeaponAction.CrouchRun;
        table[45] = WeaponAction.Crouch;
        return table;
    }
}
