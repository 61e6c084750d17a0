/*
 * Reads a player's starting inventory out of a completed-task graph, or builds one from given
 * lists with Of. TryRead walks the tree depth-first to the first HumanPlayer task, then reads that
 * task's direct children. Declared children whose string ID starts with the ammo prefix become
 * ammunition, and WeaponsOf supplies the weapons. Integer parameters that are missing default to
 * 0. ToString strips the prefixes back off for display.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Player;

/// <summary>Weapon assignment inside a completed-task graph.</summary>
public readonly record struct LoadoutWeapon(string TaskType, string WeaponId, int Slot);

/// <summary>Ammunition stash inside a completed-task graph.</summary>
public readonly record struct LoadoutAmmo(string AmmoId, int Count);

/// <summary>The sealed player's starting inventory.</summary>
/// <remarks>
/// Reading it walks the player's children by declared parameters: <c>WEAPON_ID_*</c>
/// entries become weapons and <c>AMMO_ID_*</c> entries become ammunition.
/// </remarks>
public sealed class PlayerLoadout
{
    public const string WeaponIdPrefix = "WEAPON_ID_";
    public const string AmmoIdPrefix = "AMMO_ID_";
    public const string IdParameter = "ID";
    public const string SlotParameter = "Slot";
    public const string AmmoParameter = "Ammo";

    private PlayerLoadout(
        LoadoutWeapon[] weapons,
        LoadoutAmmo[] ammunition)
    {
        Weapons = weapons;
        Ammunition = ammunition;
    }

    public IReadOnlyList<LoadoutWeapon> Weapons { get; }

    public IReadOnlyList<LoadoutAmmo> Ammunition { get; }

    public static PlayerLoadout Of(
        IEnumerable<LoadoutWeapon> weapons,
        IEnumerable<LoadoutAmmo> ammunition)
    {
        ArgumentNullException.ThrowIfNull(weapons);
        ArgumentNullException.ThrowIfNull(ammunition);
        // ToArray copies both sequences, so later changes to the caller's collections do not reach
        // the loadout.
        return new PlayerLoadout(weapons.ToArray(), ammunition.ToArray());
    }

    /// <summary>Reads the sealed player's loadout; false when the root holds no player.</summary>
    public static bool TryRead(GameTask root, out PlayerLoadout? loadout)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Assigned before the player search so the out value is null on the false path.
        loadout = null;
        var player = FindPlayer(root);
        if (player is null)
            return false;

        var ammunition = new List<LoadoutAmmo>();
        foreach (var child in player.Children)
        {
            // Only direct children are read. Tasks that are not declared, or lack a string ID, are
            // skipped, and IDs with neither prefix are ignored.
            if (child is DeclaredTask declared &&
                declared.TryGetValue(IdParameter, out var value) &&
                value is string id)
            {
                if (id.StartsWith(AmmoIdPrefix, StringComparison.Ordinal))
                    ammunition.Add(new LoadoutAmmo(id, Integer(declared, AmmoParameter)));
            }
        }

        loadout = new PlayerLoadout(
            [.. WeaponsOf(player)],
            ammunition.ToArray());
        return true;
    }

    /// <summary>The weapons declared as direct children of one owner task.</summary>
    public static IReadOnlyList<LoadoutWeapon> WeaponsOf(GameTask owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var weapons = new List<LoadoutWeapon>();
        foreach (var child in owner.Children)
        {
            if (child is DeclaredTask declared &&
                declared.TryGetValue(IdParameter, out var value) &&
                value is string id &&
                id.StartsWith(WeaponIdPrefix, StringComparison.Ordinal))
            {
                // TaskType is the declared type's name, and Slot falls back to 0 when the Slot
                // parameter is absent.
                weapons.Add(new LoadoutWeapon(
                    declared.Type.Name,
                    id,
                    Integer(declared, SlotParameter)));
            }
        }
        return weapons;
    }

    /// <summary>True when the loadout carries the named weapon (<c>WEAPON_ID_*</c>).</summary>
    public bool Has(string weaponId)
    {
        // The match is exact, ordinal and case-sensitive against the full prefixed ID.
        return Weapons.Any(w => string.Equals(w.WeaponId, weaponId, StringComparison.Ordinal));
    }

    public override string ToString()
    {
        // Weapons come before ammunition, with prefixes sliced off. For example, weapon
        // "WEAPON_ID_X" and 3 of "AMMO_ID_Y" give "X, 3xY".
        return Weapons.Count == 0 && Ammunition.Count == 0
            ? "no loadout"
            : string.Join(", ",
                Weapons.Select(w => w.WeaponId[WeaponIdPrefix.Length..])
                    .Concat(Ammunition.Select(
                        a => $"{a.Count}x{a.AmmoId[AmmoIdPrefix.Length..]}")));
    }

    private static int Integer(DeclaredTask task, string parameter)
    {
        // A null provider means IConvertible uses the current culture. A string that does not
        // parse as a number throws rather than falling back to 0.
        return task.TryGetValue(parameter, out var value) && value is IConvertible convertible
            ? convertible.ToInt32(null)
            : 0;
    }

    /// <summary>The sealed <c>HumanPlayer</c> task inside a graph, at any depth.</summary>
    private static GameTask? FindPlayer(GameTask task)
    {
        // Pre-order search: each child is tested before its own descendants, and an earlier
        // sibling's whole subtree before later siblings. The root itself is never matched.
        foreach (var child in task.Children)
        {
            if (child is HumanPlayerTask ||
                (child is DeclaredTask declared && declared.Type.Name == "HumanPlayer"))
            {
                return child;
            }

            if (FindPlayer(child) is { } nested)
                return nested;
        }
        return null;
    }
}
