using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.World;

/// <summary>
/// Places the level's dropped guns from <c>tasks.dat</c>. <c>SGunPickUp</c> (8a6b70) is a weapon
/// with its ammunition, left lying where it was found.
/// </summary>
/// <remarks>
/// The fields a drop carries live where <c>TaskLoadData</c> put them: <c>Position</c> and
/// <c>Orientation</c> in the block's variable store, the class in the block name and <c>ID</c> in
/// the script head. <see cref="Build"/> keeps the drops whose class is a gun pickup, whose
/// position is set and whose <c>ID</c> names a known weapon.
/// </remarks>
public sealed class GunPickupRegistry
{
    /// <summary>
    /// Resolves ammunition for drops made later by Spawn, since Build's calibre lookup only covers
    /// the placed drops.
    /// </summary>
    private readonly AmmoTypeRegistry _ammunition;
    private readonly List<GunPickup> _items = new();

    private GunPickupRegistry(AmmoTypeRegistry ammunition)
    {
        _ammunition = ammunition;
    }

    /// <summary>The gun pickups, in task order.</summary>
    public IReadOnlyList<GunPickup> Items => _items;

    /// <summary>
    /// Builds the registry for one level. <paramref name="ammunition"/> completes each drop with
    /// the ammunition matching its weapon's calibre.
    /// </summary>
    /// <remarks>
    /// <paramref name="variables"/> lets the script flip <c>isPickedUp</c>, as
    /// <c>SGunPickUp_PickUpWeapon</c> (8a6da4) does; without it the flag is this registry's.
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
        var registry = new GunPickupRegistry(ammunition);
        // Depth-first walk, so Items follows task order: a parent drop comes before its children.
        Collect(root, registry, weapons, ammunition);
        if (variables != null)
        {
            // Only placed drops exist at this point. Drops from Spawn never get a script binding.
            foreach (var pickup in registry._items)
            {
                if (pickup.Task is { } task)
                {
                    // The getter and setter close over this pickup, so a script write to
                    // isPickedUp and the registry's own collection share one flag.
                    variables.BindBool(task, "isPickedUp",
                        () => pickup.IsCollected, value => pickup.IsCollected = value);
                }
            }
        }
        return registry;
    }

    /// <summary>
    /// The uncollected drops within reach of <paramref name="position"/>, handed to
    /// <paramref name="inventory"/> — <c>SGunPickUp_Scan</c> (8a6cd8) checks
    /// <c>IsWithinRange(player+0xfc, drop+0xfc, 2867.2)</c>.
    /// </summary>
    public IReadOnlyList<GunPickup> CollectAt(Vector3d position, PlayerWeapons inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        // Stays null unless something is picked up, so a scan that finds nothing allocates nothing
        // until the final empty list.
        List<GunPickup>? collected = null;
        foreach (var pickup in _items)
        {
            // Collected drops are skipped before the range test. A drop can therefore be handed
            // out only once, even though it stays in _items.
            if (pickup.IsCollected || !PickupReach.IsWithinRange(position, pickup.Position, 2867.2))
            {
                continue;
            }
            // Always passes one full clip of the weapon's rounds, whatever the drop held.
            inventory.PickUp(pickup.Weapon, pickup.Ammo, pickup.Weapon.RoundsPerClip);
            // Set before the task is deleted, so a bound isPickedUp already reads true.
            pickup.IsCollected = true;
            if (pickup.Task is { } task)
            {
                // The retail script collects with 0x006167b0 (Delete); once collected the drop
                // stops placing and stops ticking.
                task.Tree.Delete(task);
            }
            (collected ??= new List<GunPickup>()).Add(pickup);
        }
        return collected ?? new List<GunPickup>();
    }

    /// <summary>
    /// Takes <paramref name="pickup"/> out of the level without giving anything to anyone, the way
    /// the elevator ride does it: <c>SGunPickUp_Message</c> 8a6e9a hands a store-and-forward drop
    /// its weapon and ammo, then calls 0x006167b0 to delete its task.
    /// </summary>
    /// <remarks>
    /// Idempotent: withdrawing a drop already collected, or one this registry doesn't hold, does
    /// nothing.
    /// </remarks>
    public void Withdraw(GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        // Contains is a linear scan of _items. The IsCollected test comes first and makes a repeat
        // withdraw return at once.
        if (pickup.IsCollected || !_items.Contains(pickup))
        {
            return;
        }
        pickup.IsCollected = true;
        if (pickup.Task is { } task)
        {
            task.Tree.Delete(task);
        }
    }

    /// <summary>
    /// Drops a gun where nothing was placed — the held weapon, when someone dies.
    /// </summary>
    /// <remarks>
    /// <c>SFreeRunner_Dead</c> (8a8884) calls <c>SGunPickUp_Spawn</c> (8a734c) with the held
    /// weapon: the drop is bound to no task, starts falling from its position, and is collected
    /// like any other. The ammunition is resolved from the weapon's calibre, as for the placed
    /// drops.
    /// </remarks>
    public GunPickup Spawn(Vector3d position, Matrix3f orientation, WeaponType weapon, Vector3d velocity = default)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // A weapon whose calibre has no ammunition type still drops, with Ammo null, exactly as
        // Collect does for placed drops.
        var ammo = _ammunition.TryGetByCalibre(weapon.CalibreId, out var loader) ? loader : null;
        var pickup = new GunPickup(null, position, orientation, weapon, ammo);
        // The cast reads the live value of the RealisticDrops setting at spawn time. Changing the
        // setting later does not affect drops already falling.
        pickup.StartFalling(((CVar<bool>)GameplayCVars.RealisticDrops).Value, velocity);
        _items.Add(pickup);
        // Raised only after the drop is in _items, so handlers already see it in Items.
        Spawned?.Invoke(pickup);
        return pickup;
    }

    /// <summary>Raised when <see cref="Spawn"/> places a new drop, which soldiers can see.</summary>
    public event Action<GunPickup>? Spawned;

    /// <summary>
    /// Advances the uncollected drops by one tick on <paramref name="world"/> —
    /// <c>SGunPickUp_Place</c> (8a736c). A drop that struck a surface this tick is added to
    /// <see cref="Impacts"/> and raises <see cref="Landed"/>.
    /// </summary>
    public void Tick(RagdollWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Cleared first so Impacts only ever holds this tick's strikes. A caller that reads it
        // after the next Tick loses the earlier ones.
        _impacts.Clear();
        foreach (var pickup in _items)
        {
            // Collected drops are neither moved nor able to report an impact.
            if (pickup.IsCollected)
            {
                continue;
            }
            pickup.Tick(world);
            // Tick runs before TryTakeImpact so a strike in this same step is reported now, not
            // one tick late.
            if (pickup.TryTakeImpact(out var position, out var speed))
            {
                var impact = new GunPickupImpact(pickup, position, speed);
                _impacts.Add(impact);
                Landed?.Invoke(impact);
            }
        }
    }

    private readonly List<GunPickupImpact> _impacts = new();

    /// <summary>
    /// The drops that struck this tick — <c>SGunPickUp_Falling</c> (8a7455). Read it after
    /// <see cref="Tick"/>; the next call clears it.
    /// </summary>
    public IReadOnlyList<GunPickupImpact> Impacts => _impacts;

    /// <summary>
    /// A drop reached a surface. What the throw does with it — the gun pose, the throw effect at
    /// the contact — is the caller's.
    /// </summary>
    public Action<GunPickupImpact>? Landed { get; set; }

    private static void Collect(
        GameTask task,
        GunPickupRegistry registry,
        WeaponTypeRegistry weapons,
        AmmoTypeRegistry ammunition)
    {
        var position = default(Vector3d);
        // Every condition must hold. A gun pickup with no Position, no ID, an ID that is not a
        // string or an unknown script ID is skipped without an error, though its children are
        // still visited.
        if (task is DeclaredTask declared
            && string.Equals(declared.Type.Name, "GunPickup", StringComparison.Ordinal)
            && declared.TryGet<Vector3d>("Position", ref position)
            && declared.TryGetValue("ID", out var id)
            && id is string name
            && weapons.TryGetByScriptId(name, out var weapon))
        {
            registry._items.Add(new GunPickup(
                declared,
                position,
                OrientationOf(declared),
                weapon,
                ammunition.TryGetByCalibre(weapon.CalibreId, out var ammo) ? ammo : null));
        }
        foreach (var child in task.Children)
        {
            Collect(child, registry, weapons, ammunition);
        }
    }

    // The drops keep their orientation as the Vector3f table angles; a drop whose task carries
    // none keeps the level's facing (the identity).
    private static Matrix3f OrientationOf(DeclaredTask task)
    {
        // Only a Vector3f value counts. Any other stored type falls back to the identity, the same
        // as a missing Orientation.
        if (task.TryGetValue("Orientation", out var raw) && raw is Vector3f angles)
        {
            return Matrix3f.FromEngineEulerAngles(angles.X, angles.Y, angles.Z);
        }
        return Matrix3f.Identity;
    }
}

/// <summary>
/// A drop coming to rest — what <see cref="GunPickupRegistry.Landed"/> reports.
/// </summary>
/// <param name="Pickup">The drop that landed.</param>
/// <param name="Position">Where the drop struck.</param>
/// <param name="Speed">The speed the drop struck with.</param>
public readonly record struct GunPickupImpact(GunPickup Pickup, Vector3d Position, double Speed);
