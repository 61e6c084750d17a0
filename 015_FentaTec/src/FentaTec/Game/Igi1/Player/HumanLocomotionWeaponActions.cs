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
        Dictionary<int, WeaponAction> table = new() { [0] = WeaponAction.Stage0 };
        for (int state = 1; state <= 8; state++)
        {
            table[state] = WeaponAction.Stage2;
            // State n (1..8) maps to Stage2 and state n + 8 (9..16) to Stage1.
            table[state + 8] = WeaponAction.Stage1;
        }
        table[19] = WeaponAction.Stage3;
        for (int state = 20; state <= 27; state++) table[state] = WeaponAction.InAir;
        table[45] = WeaponAction.Stage3;
        return table;
    }
}
