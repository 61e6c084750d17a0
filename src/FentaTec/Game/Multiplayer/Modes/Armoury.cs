using System.Linq;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// What a versus break sells, and what it costs.
///
/// A buy is a gun, or the ammunition for a gun a man is already carrying.
/// </summary>
public static class Armoury
{
    public const string AmmoWord = "ammo";

    /// <summary>What is on sale for a title, or nothing for a title with no armoury.</summary>
    public static IReadOnlyList<ArmouryItem> For(string title)
        => title == "igi1" ? Igi1 : Array.Empty<ArmouryItem>();

    /// <summary>
    /// The ammunition row for a gun: a magazine at the gun's ammunition price, or the
    /// whole supply when <paramref name="full"/> is set.
    /// </summary>
    public static ArmouryItem AmmoRow(ArmouryItem gun, bool full)
    {
        ArgumentNullException.ThrowIfNull(gun);
        // The row keeps the gun's weapon and rounds but costs the gun's ammunition price, with no
        // ammunition price of its own; its id is prefixed with "ammo" so it does not clash with
        // the gun's id.
        return new(AmmoWord + " " + gun.Id, gun.Name + " ammo", gun.Weapon, gun.Rounds, gun.AmmoPrice, 0) { IsAmmo = true, Full = full };
    }

    /// <summary>
    /// How much more ammunition of a carried weapon a man may take, up to
    /// <paramref name="upTo"/> and within the limit of what he may carry. Null when he
    /// carries no such weapon with ammunition.
    /// </summary>
    public static int? AmmoRoom(PlayerWeapons weapons, string weapon, int upTo)
    {
        ArgumentNullException.ThrowIfNull(weapons);
        foreach (var slot in weapons.Carried)
        {
            // Only the first carried slot with this weapon and ammunition counts. Weapons without
            // ammunition, such as grenades, are passed over, so the result can still be null even
            // when the weapon is carried.
            if (!string.Equals(slot.Weapon.ScriptId, weapon, StringComparison.OrdinalIgnoreCase))
                continue;
            var ammo = slot.Gun.Ammo;
            if (ammo is null)
                continue;
            var limit = weapons.Ammunition.Limit(ammo.AmmoId);
            // A negative limit means there is no cap, and then only upTo applies. For example, a
            // limit of 300, upTo 320 and 250 carried leaves room for 50.
            var allowed = limit < 0 ? upTo : Math.Min(limit, upTo);
            // Already holding more than allowed gives 0, not a negative number.
            return Math.Max(0, allowed - weapons.Ammunition.Count(ammo.AmmoId));
        }
        return null;
    }

    /// <summary>The row an operator asked for, by number or by id, or nothing.</summary>
    public static ArmouryItem? Find(IReadOnlyList<ArmouryItem> items, string asked)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A number is read as a 1-based position in the list, never as an id. An out-of-range
        // number gives null rather than falling back to an id lookup.
        if (int.TryParse(asked, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number))
            return number >= 1 && number <= items.Count ? items[number - 1] : null;
        return items.FirstOrDefault(i => string.Equals(i.Id, asked, StringComparison.OrdinalIgnoreCase));
    }


	/// <summary>
	/// IGI-1 rows: the gun's price, and a flat fee per magazine of its ammunition.
	/// Grenades, flashbangs and medipacks have no ammunition price.
	/// </summary> 
	public static IReadOnlyList<ArmouryItem> Igi1 { get; } =
    [
        new("colt",      "Colt Anaconda", "WEAPON_ID_COLT",      64, 300,  40),
        new("uzi",       "Uzi",           "WEAPON_ID_UZI",      320, 900,  60),
        new("mp5sd",     "MP5 SD",        "WEAPON_ID_MP5SD",    300, 1500, 60),
        new("spas",      "SPAS-12",       "WEAPON_ID_SPAS12",   100, 1700, 20),
        new("ak47",      "AK-47",         "WEAPON_ID_AK47",     300, 2500, 80),
        new("m16",       "M16A2",         "WEAPON_ID_M16A2",    300, 2700, 80),
        new("dragunov",  "Dragunov",      "WEAPON_ID_DRAGUNOV",  20, 4000, 50),
        new("minimi",    "Minimi",        "WEAPON_ID_MINIMI",   400, 4500, 200),
        new("grenade",   "Grenade",       "WEAPON_ID_GRENADE",    3,  300),
        new("flashbang", "Flashbang",     "WEAPON_ID_FLASHBANG",  3,  200),
        new("medipack",  "Medipack",      "WEAPON_ID_MEDIPACK",   1,  500),
    ];
}

/// <summary>What a break offers to sell, by weapon.</summary>
public sealed record ArmouryItem(string Id, string Name, string Weapon, int Rounds, int Price, int AmmoPrice = 0)
{
    /// <summary>
    /// Whether this row sells ammunition for its weapon rather than the weapon itself.
    /// </summary>
    public bool IsAmmo { get; init; }

    /// <summary>
    /// Whether an ammunition row sells the whole supply instead of one magazine.
    /// </summary>
    public bool Full { get; init; }
}
