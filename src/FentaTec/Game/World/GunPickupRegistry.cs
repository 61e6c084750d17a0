using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// The level's <see cref="GunPickup"/>s, and where one can take a
/// weapon from its owner.
/// </summary>
public sealed class GunPickupRegistry : ILevelReset
{
    /// <summary>
    /// Declared pickups come first in collection order, then spawned and laid ones in stamp order,
    /// so stamps rise along the list past the declared ones; RunMadeBefore relies on that to stop
    /// early.
    /// </summary>
    private readonly List<GunPickup> _items = [];

    /// <summary>The landings recorded during the current run of the pickups.</summary>
    private readonly List<GunPickupImpact> _impacts = [];

    /// <summary>How many <see cref="GunPickup"/>s have been spawned or laid, in all — the stamp each new one carries.</summary>
    private long _made;
    /// <summary>
    /// Index of the next pickup to run this tick; it only moves forward until BeginRun resets it to
    /// zero.
    /// </summary>
    private int _ran;
    private bool _levelCleared;
    /// <summary>
    /// Compared by reference, so two pickups that compare equal by value are still told apart.
    /// </summary>
    private readonly HashSet<GunPickup> _atStart = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Pickups that were present when the level was cleared; a reset marks them collected again.
    /// </summary>
    private readonly HashSet<GunPickup> _authored = new(ReferenceEqualityComparer.Instance);

    /// <summary>How many pickups have been spawned or laid, in all.</summary>
    public long MadeCount => _made;

    /// <summary>Whether walking over a pickup takes nothing.</summary>
    public bool Mirrored { get; set; }

    /// <summary>The ammunition types spawned pickups are loaded with.</summary>
    private readonly AmmoTypeRegistry _ammunition;
    /// <summary>The script vars the declared pickups export into, if any.</summary>
    private FentaTec.Engine.Tasks.ScriptVarRegistry? _variables;
    /// <summary>Whether the pickups' tasks are bound to a walk, which then withdraws taken ones itself.</summary>
    private bool _inWalk;

    /// <summary>Whether a taken pickup keeps its task node.</summary>
    public bool KeepsTakenTasks { get; set; }

    /// <summary>Whether a taken pickup's node is withdrawn only while no game is being saved.</summary>
    public bool WithdrawsTakenTasks { get; set; }

    /// <summary>The level's pickups, in the order they were collected and made.</summary>

    public IReadOnlyList<GunPickup> Items => _items;

    /// <summary>The landings recorded during the current run of the pickups.</summary>
    public IReadOnlyList<GunPickupImpact> Impacts => _impacts;

    /// <summary>Raised when a pickup is spawned.</summary>
    public event Action<GunPickup>? Spawned;

    /// <summary>Raised when a pickup is removed from the level.</summary>
    public event Action<GunPickup>? Removed;

    /// <summary>Called when a falling pickup lands.</summary>
    public Action<GunPickupImpact>? Landed { get; set; }

    /// <summary>Whether the level has been cleared; clearing it marks every current pickup as collected.</summary>
    public bool LevelCleared
    {
        get => _levelCleared;
        set
        {
            // Only a false-to-true change marks pickups, so setting true twice does not touch
            // pickups spawned in between.
            bool clearing = value && !_levelCleared;
            _levelCleared = value;

            if (clearing)
            {
                foreach (GunPickup pickup in _items)
                {
                    _authored.Add(pickup);
                    pickup.IsCollected = true;
                }
            }
        }
    }

    private GunPickupRegistry(AmmoTypeRegistry ammunition)
    {
        _ammunition = ammunition;
    }

    /// <summary>A registry with no pickups.</summary>

    public static GunPickupRegistry Empty(AmmoTypeRegistry ammunition)
    {
        ArgumentNullException.ThrowIfNull(ammunition);
        return new GunPickupRegistry(ammunition);
    }

    /// <summary>
    /// Collects the level's pickups out of the prepared script, resolving
    /// each one's ID to its <see cref="WeaponType"/>.
    /// </summary>
    /// <remarks>
    /// <c>variables</c>, when given, exports each declared pickup's
    /// <c>isCollected</c>, read live from the pickup.
    /// </remarks>
    public static GunPickupRegistry Build(
        GameTask root,
        WeaponTypeRegistry weapons,
        AmmoTypeRegistry ammunition,
        ScriptVarRegistry? variables = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(weapons);
        ArgumentNullException.ThrowIfNull(ammunition);

        GunPickupRegistry registry = new(ammunition) { _variables = variables };
        Collect(root, registry, weapons, ammunition);

        if (variables is not null)
        {
            foreach (GunPickup pickup in registry._items)
            {
                if (pickup.Task is not { } task)
                {
                    continue;
                }

                Export(variables, pickup, task);
            }
        }

        return registry;
    }

    /// <summary>Binds <paramref name="pickup"/>'s <c>isCollected</c> script var, read and written live.</summary>
    private static void Export(ScriptVarRegistry variables, GunPickup pickup, GameTask task)
    {
        TakenPickupTask.Export(variables, task, () => pickup.IsCollected, value => pickup.IsCollected = value);
    }

    /// <summary>Takes every uncollected walk-over pickup within reach of <paramref name="position"/> into
    /// <paramref name="inventory"/>; none while <see cref="Mirrored"/>. A pickup held off from the inventory is released once it
    /// is out of reach.</summary>
    public IReadOnlyList<GunPickup> CollectAt(Vector3d position, PlayerWeapons inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        if (Mirrored)
        {
            return [];
        }

        List<GunPickup>? taken = null;

        foreach (GunPickup pickup in _items)
        {
            // Reach is fixed here; a held-off pickup stays held for as long as the owner remains
            // within this distance.
            bool inRange = PickupReach.IsWithinRange(position, pickup.Position, 2867.2);

            // The owner that dropped the gun cannot retake it until it has once stepped out of
            // reach, which stops a dropped gun from being picked straight back up.
            if (ReferenceEquals(pickup.HeldOffFrom, inventory))
            {
                pickup.HeldOffFrom = inRange ? inventory : null;
                continue;
            }

            if (!pickup.IsCollected && pickup.WalkOverTakes && inRange && CollectInto(pickup, inventory))
            {
                (taken ??= []).Add(pickup);
            }
        }

        return taken ?? [];
    }

    /// <summary>Takes <paramref name="pickup"/> into <paramref name="inventory"/>, if it is still lying in the level and the
    /// inventory can carry it.</summary>
    public bool CollectInto(GunPickup pickup, PlayerWeapons inventory)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        ArgumentNullException.ThrowIfNull(inventory);

        // A pickup already taken, or one removed by a load or reset, yields false and the
        // inventory is left unchanged.
        if (pickup.IsCollected || !_items.Contains(pickup))
        {
            return false;
        }

        // Only a carry-limited inventory is checked; any other one takes every pickup.
        if (inventory.LimitsCarry && !CarrySlots.Admits(inventory, pickup.Weapon, pickup.Ammo))
        {
            return false;
        }

        // With no round count given, the gun is counted as a full clip.
        inventory.PickUp(pickup.Weapon, pickup.Ammo, pickup.Rounds ?? pickup.Weapon.RoundsPerClip);
        Take(pickup);
        return true;
    }

    /// <summary>Marks <paramref name="pickup"/> as taken without putting it into any inventory.</summary>
    public void Withdraw(GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);

        if (pickup.IsCollected || !_items.Contains(pickup))
        {
            return;
        }

        Take(pickup);
    }



    /// <summary>Binds each declared pickup's task to <paramref name="walker"/>, which then withdraws a taken one itself and
    /// re-exports its script var.</summary>
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull(walker);
        // From here on Take never deletes nodes itself; the walk withdraws them through the
        // binding below.
        _inWalk = true;

        foreach (GunPickup pickup in _items)
        {
            if (pickup.Task is not { } task)
            {
                continue;
            }

            // Copied into a local so the closures keep the registry that was current when they
            // were bound.
            ScriptVarRegistry? variables = _variables;
            TakenPickupTask.BindUpdate(walker, task, () => pickup.IsCollected && !KeepsTakenTasks,
                () => WithdrawsTakenTasks && !SaveGameLock.IsHeld, variables,
                variables is null ? null : () => Export(variables, pickup, task));
        }
    }

    /// <summary>Marks <paramref name="pickup"/> as collected and, outside a walk, deletes its task node unless taken tasks are
    /// kept or are withdrawn only while no game is being saved.</summary>
    private void Take(GunPickup pickup)
    {
        pickup.IsCollected = true;

        // Outside a walk the node is deleted now, unless taken tasks are kept, or they are
        // withdrawn only when no save is running and no save is in progress at this moment.
        if (!_inWalk && !KeepsTakenTasks && (!WithdrawsTakenTasks || SaveGameLock.IsHeld) && pickup.Task is { } task)
        {
            TakenPickupTask.Delete(task, _variables);
        }
    }

    /// <summary>Spawns a dropped gun that falls from <paramref name="position"/> with <paramref name="velocity"/>;
    /// <paramref name="droppedBy"/> holds its walk-over against its owner (<c>HeldOffFrom</c>).</summary>
    public GunPickup Spawn(Vector3d position, Matrix3f orientation, WeaponType weapon, Vector3d velocity = default,
        int? rounds = null, PlayerWeapons? droppedBy = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        bool hasAmmo = _ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);

        GunPickup pickup = new(null, position, orientation, weapon, hasAmmo ? ammo : null)
        {
            Rounds = rounds,
            HeldOffFrom = droppedBy
        };

        // A dropped gun falls realistically only when the setting is on, while a thrown one always
        // does.
        pickup.StartFalling(GameplayCVars.RealisticDrops.Value, velocity);
        // The stamp is assigned before the pickup is added to the list, so the list stays ordered
        // by stamp.
        pickup.Made = ++_made;
        _items.Add(pickup);
        Spawned?.Invoke(pickup);
        return pickup;
    }

    /// <summary>Spawns a thrown gun, launched from <paramref name="position"/> with <paramref name="velocity"/>;
    /// <paramref name="droppedBy"/> holds its walk-over against its owner.</summary>
    public GunPickup Throw(Vector3d position, Matrix3f orientation, WeaponType weapon, Vector3d velocity, int? rounds,
        PlayerWeapons? droppedBy = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        bool hasAmmo = _ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);

        GunPickup pickup = new(null, position, orientation, weapon, hasAmmo ? ammo : null)
        {
            Rounds = rounds,
            HeldOffFrom = droppedBy,
            Launch = (position, orientation, velocity)
        };

        // Thrown guns always use the realistic fall, whatever the setting.
        pickup.StartFalling(true, velocity);
        pickup.Made = ++_made;
        _items.Add(pickup);
        Spawned?.Invoke(pickup);
        return pickup;
    }

    /// <summary>Spawns a resting gun holding <paramref name="rounds"/> rounds, or a full clip when none are given.</summary>
    public GunPickup SpawnResting(Vector3d position, Matrix3f orientation, WeaponType weapon, int? rounds = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        bool hasAmmo = _ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);

        GunPickup pickup = new(null, position, orientation, weapon, hasAmmo ? ammo : null)
        {
            Rounds = rounds
        };

        pickup.Made = ++_made;
        _items.Add(pickup);
        Spawned?.Invoke(pickup);
        return pickup;
    }

    /// <summary>The save section holding the pickups: each declared one's state and placement, then every uncollected spawned
    /// one. Reading, spawned pickups are replaced by those in the save.
    /// </summary>
    public ISaveSection SaveSection(Func<int, WeaponType?> weaponAt)
    {
        ArgumentNullException.ThrowIfNull(weaponAt);

        return new ExchangedSection("Igi1GunPickups", exchange =>
        {
            // A declared pickup is restored in place; a spawned one is made anew from what it carries.
            GunPickup[] owned = [.. _items.Where(p => p.Task is not null)];
            // On read the saved count is what matters; if it exceeds the declared pickups here,
            // the extra entries are read and thrown away so the stream stays aligned.
            int count = exchange.Int(owned.Length);

            for (int i = 0; i < count; i++)
            {
                GunPickup? pickup = i < owned.Length ? owned[i] : null;
                // Entries with no pickup are written as taken and at the default placement.
                bool taken = exchange.Bool(pickup?.IsCollected ?? true);
                Vector3d position = exchange.Position(pickup?.Position ?? default);
                Matrix3f orientation = exchange.Frame(pickup?.Orientation ?? default);
                int? rounds = exchange.Int(pickup?.Rounds);

                if (exchange.IsReading && pickup is not null)
                {
                    pickup.Rest(position, orientation);
                    pickup.Rounds = rounds;

                    // Going through Take means the task node is deleted just as it would be for a
                    // live pickup; an already collected one is left alone.
                    if (taken && !pickup.IsCollected)
                    {
                        Take(pickup);
                    }
                    else if (!taken)
                    {
                        pickup.IsCollected = false;
                    }
                }
            }

            if (exchange.IsReading)
            {
                // Every spawned pickup is dropped before the saved ones are made, and the loop
                // runs backwards so RemoveAt does not skip any items.
                for (int i = _items.Count - 1; i >= 0; i--)
                {
                    if (_items[i] is { Task: null } pickup)
                    {
                        _items.RemoveAt(i);
                        Removed?.Invoke(pickup);
                    }
                }
            }

            // A collected spawned pickup is not saved; an uncollected one carries what made it.
            GunPickup[] spawned = [.. _items.Where(p => p.Task is null && !p.IsCollected)];
            int made = exchange.Int(spawned.Length);

            for (int i = 0; i < made; i++)
            {
                GunPickup? pickup = i < spawned.Length ? spawned[i] : null;
                // Reading an index that weaponAt does not resolve leaves that gun out.
                int index = exchange.Int(pickup?.Weapon.Index ?? -1);
                Vector3d position = exchange.Position(pickup?.Position ?? default);
                Matrix3f orientation = exchange.Frame(pickup?.Orientation ?? default);
                int? rounds = exchange.Int(pickup?.Rounds);

                if (exchange.IsReading && weaponAt(index) is { } weapon)
                {
                    // Restored guns come back at rest and get fresh stamps, since their motion and
                    // stamp are not saved.
                    SpawnResting(position, orientation, weapon, rounds);
                }
            }
        }, null);
    }

    /// <summary>Places a gun of <paramref name="weapon"/>'s kind at <paramref name="position"/>, resting and uncollected, added
    /// to the level's pickups.</summary>
    public GunPickup Lay(Vector3d position, Matrix3f orientation, WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        bool hasAmmo = _ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);

        // A laid pickup raises no Spawned event.
        GunPickup pickup = new(null, position, orientation, weapon, hasAmmo ? ammo : null);

        pickup.Made = ++_made;
        _items.Add(pickup);
        return pickup;
    }

    /// <summary>Records the current pickups as the ones the level starts with.</summary>
    public void MarkLevelStart()
    {
        // Replaces the earlier record, so only the pickups present at the latest call survive a
        // reset.
        _atStart.Clear();

        foreach (GunPickup pickup in _items)
        {
            pickup.MarkLevelStart();
            _atStart.Add(pickup);
        }
    }

    /// <summary>Removes every pickup made since the level started and restores the rest.</summary>
    public void ResetToLevelStart(ObjectCollisionIndex solids)
    {
        // The loop runs backwards so removal keeps the unvisited indices intact.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            GunPickup pickup = _items[i];

            if (!_atStart.Contains(pickup))
            {
                _items.RemoveAt(i);
                Removed?.Invoke(pickup);
            }
            else
            {
                pickup.ResetToLevelStart();

                // If the level has been cleared, pickups that were taken by the clear stay
                // collected after a reset.
                if (_levelCleared && _authored.Contains(pickup))
                {
                    pickup.IsCollected = true;
                }
            }
        }

        _impacts.Clear();
    }

    /// <summary>Runs every pickup for one tick.</summary>
    public void Tick(RagdollWorld world)
    {
        BeginRun();
        // The maximum stamp lets every remaining pickup run.
        RunMadeBefore(world, long.MaxValue);
    }

    /// <summary>Starts a new run of the pickups, forgetting the last one's landings.</summary>
    public void BeginRun()
    {
        _impacts.Clear();
        _ran = 0;
    }

    /// <summary>Runs the uncollected pickups not yet run this tick whose stamp is below <paramref name="made"/>, recording
    /// each landing.</summary>
    public void RunMadeBefore(RagdollWorld world, long made)
    {
        ArgumentNullException.ThrowIfNull(world);
        Vector3d position = default;
        double speed = default;

        // The loop stops at the first pickup whose stamp is not below the limit; later calls with
        // a higher limit carry on from this point within the same tick.
        while (_ran < _items.Count && _items[_ran].Made < made)
        {
            GunPickup pickup = _items[_ran++];

            // A collected pickup still counts as run, so the cursor moves past it.
            if (pickup.IsCollected)
            {
                continue;
            }

            pickup.Tick(world);

            if (pickup.TryTakeImpact(ref position, ref speed))
            {
                GunPickupImpact impact = new(pickup, position, speed);
                _impacts.Add(impact);
                Landed?.Invoke(impact);
            }
        }
    }

    /// <summary>Adds every <c>GunPickup</c> task under <paramref name="task"/> whose ID names a known weapon.</summary>
    private static void Collect(GameTask task, GunPickupRegistry registry, WeaponTypeRegistry weapons,
        AmmoTypeRegistry ammunition)
    {
        Vector3d position = default;

        // A GunPickup task needs a position, a string ID and a known weapon; one that lacks any of
        // them is skipped silently, though its children are still searched.
        if (task is DeclaredTask declared
            && string.Equals(declared.Type.Name, "GunPickup", StringComparison.Ordinal)
            && declared.TryGet("Position", out position)
            && declared.TryGetValue("ID", out object? id)
            && id is string scriptId
            && weapons.TryGetByScriptId(scriptId, out WeaponType? weapon))
        {
            bool hasAmmo = ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);
            registry._items.Add(new GunPickup(declared, position, OrientationOf(declared), weapon, hasAmmo ? ammo : null));
        }

        foreach (GameTask child in task.Children)
        {
            Collect(child, registry, weapons, ammunition);
        }
    }

    /// <summary>The task's authored orientation, or the identity when it has none.</summary>
    private static Matrix3f OrientationOf(DeclaredTask task)
    {
        // An orientation of any type other than Vector3f is treated as absent.
        if (!task.TryGetValue("Orientation", out object? value) || value is not Vector3f angles)
        {
            return Matrix3f.Identity;
        }

        return Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z);
    }
}
