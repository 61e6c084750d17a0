using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The weapon and ammo tables every inventory, pickup and fire type reads: the
/// <see cref="Igi2AmmoTypeTask"/> and <see cref="Igi2WeaponTypeTask"/> rows the title's scripts
/// declared, in declaration order. A row's index is its number — the number saves, ammo limits,
/// <c>AmmoType ID</c> parameters and <see cref="Igi2Inventory.WeaponByNumber"/> use.
/// </summary>
public sealed class Igi2WeaponTables
{
    private const string LogCategory = "Weapons";

    private readonly IFentaTecLogger _logger;
    private readonly List<Igi2AmmoTypeTask> _ammoTypes = [];
    private readonly List<Igi2WeaponTypeTask> _weaponTypes = [];

    /// <summary>Creates empty tables; <see cref="Load"/> fills them.</summary>
    /// <param name="logger">Receives the load note, or null.</param>
    public Igi2WeaponTables(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>Every ammo type, in number order.</summary>
    public IReadOnlyList<Igi2AmmoTypeTask> AmmoTypes => _ammoTypes;

    /// <summary>Every weapon type, in number order.</summary>
    public IReadOnlyList<Igi2WeaponTypeTask> WeaponTypes => _weaponTypes;

    /// <summary>The ammo type with this number, <see langword="null"/> when there is no such row.</summary>
    public Igi2AmmoTypeTask? Ammo(int number)
        => (uint)number < (uint)_ammoTypes.Count ? _ammoTypes[number] : null;

    /// <summary>The weapon type with this number, <see langword="null"/> when there is no such row.</summary>
    public Igi2WeaponTypeTask? Weapon(int number)
        => (uint)number < (uint)_weaponTypes.Count ? _weaponTypes[number] : null;

    /// <summary>
    /// Reads the rows out of <paramref name="tree"/>: every ammo and weapon type declared so far,
    /// depth first. Each row's id (<c>AMMO_ID_…</c>, <c>WEAPON_ID_…</c>) becomes a script constant
    /// for its number, unless a script already declared that name, so line scripts that name a
    /// weapon or an ammo type resolve to its row.
    /// </summary>
    public void Load(ResourceRegistry resources, NativeRegistry natives, TaskTree tree)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(tree);

        // A second load starts over, so the numbers always follow the tree as it now stands.
        _ammoTypes.Clear();
        _weaponTypes.Clear();
        foreach (GameTask task in tree.Root.Descendants())
        {
            if (task is Igi2AmmoTypeTask ammo)
            {
                _ammoTypes.Add(ammo);
            }
            else if (task is Igi2WeaponTypeTask weapon)
            {
                _weaponTypes.Add(weapon);
            }
        }

        for (int number = 0; number < _ammoTypes.Count; number++)
        {
            Declare(natives, _ammoTypes[number].AmmoId, number);
        }

        for (int number = 0; number < _weaponTypes.Count; number++)
        {
            Declare(natives, _weaponTypes[number].WeaponId, number);
        }

        _logger.Information(LogCategory, $"Weapon tables: {_weaponTypes.Count} weapon type(s), {_ammoTypes.Count} ammo type(s).");
    }

    private static void Declare(NativeRegistry natives, string id, int number)
    {
        // An empty id names nothing; a name already declared keeps its value.
        if (id.Length != 0 && !natives.Contains(id))
        {
            natives.RegisterConstant(id, number);
        }
    }
}
