namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// An owned weapon &#8212; one <see cref="Igi2Inventory"/> entry.
/// </summary>
/// <param name="weaponType">The weapon's <c>TYPE</c> token, which keys the INI game list.
/// </param>
/// <param name="number">The owner's slot number for this weapon.</param>
public sealed class Igi2WeaponItem
{
    internal Igi2WeaponItem(Igi2WeaponTypeTask weaponType, int number)
    {
        WeaponType = weaponType;
        Number = number;
    }

    /// <summary>The <c>TYPE</c> token, which keys the INI game list.</summary>
    public Igi2WeaponTypeTask WeaponType { get; }

    /// <summary>The owner's slot number for this weapon.</summary>
    public int Number { get; }

    /// <summary>
    /// Whether this weapon is the owner's active one.
    /// </summary>
    public bool IsActive { get; internal set; }

    /// <summary>
    /// The last-performed fire mode.
    /// </summary>
    public int ActiveFireMode { get; internal set; }

    /// <summary>
    /// Whether the laser dot is on.
    /// </summary>
    public bool IsLaserDotOn { get; set; }

    /// <summary>
    /// A weapon has exactly two magazine slots, 0 and 1; any other slot index throws
    /// IndexOutOfRangeException.
    /// </summary>
    private readonly int[] _loaded = new int[2];

    /// <summary>Rounds loaded in magazine slot 0 or 1.</summary>
    public int Loaded(int slot) => _loaded[slot];

    /// <summary>
    /// The value is stored as given, with no check against the magazine's capacity or the owner's
    /// pool.
    /// </summary>
    internal void SetLoaded(int slot, int rounds) => _loaded[slot] = rounds;
}
