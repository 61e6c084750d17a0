namespace FentaTec.Game.Player;

/// <summary>
/// One weapon category: the list of weapon IDs it holds.
/// </summary>
public sealed class HumanPlayerWeaponCategory
{
    /// <summary>Entries in the category table.</summary>
    public const int CategoryCount = 9;

    /// <summary>Weapon IDs one category record holds.</summary>
    public const int MaximumMembers = 8;

    /// <summary>
    /// The list is copied on construction, so later changes to the caller's list are not seen.
    /// </summary>
    private readonly int[] _weaponIds;

    /// <summary>
    /// Build one category from its weapon list, in order.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// The list is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// More members than a record holds.
    /// </exception>
    public HumanPlayerWeaponCategory(IReadOnlyList<int> weaponIds)
    {
        ArgumentNullException.ThrowIfNull(weaponIds);
        // Fewer than eight members is accepted, and so is an empty list; only a count above the
        // eight-entry record size throws.
        if (weaponIds.Count > MaximumMembers)
            throw new ArgumentException(
                $"A category record holds at most {MaximumMembers} weapons.",
                nameof(weaponIds));
        _weaponIds = weaponIds.ToArray();
    }

    /// <summary>The weapon IDs in order.</summary>
    public IReadOnlyList<int> WeaponIds => _weaponIds;

    /// <summary>Number of members.</summary>
    public int Count => _weaponIds.Length;
}
