/*
 * Owns the live gun pickups of a level. Build walks the level tree, matches each placed pickup
 * task to a weapon type by exact id, creates a pickup per match and links task and list both ways.
 * Step advances one pickup and removes it once it is deleted, raising Deleted. A pickup is stepped
 * by its task, by a Driver queued on Dynamic through Add, or by the Run loop when neither marked
 * it driven. Recreate rebuilds a pickup from saved state and registers it through Add.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Pickups;

public sealed partial class Igi2PickupList
{
    private readonly List<Igi2GunPickup> _items;

    public Igi2PickupList(IEnumerable<Igi2GunPickup> items, IIgi2SightQuery sight, Igi2GameMaterials materials)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(sight);
        ArgumentNullException.ThrowIfNull(materials);

        // Copies the sequence into a list the class owns, so Step and Add change only this list.
        _items = [.. items];
        Sight = sight;
        Materials = materials;
    }

    public Igi2WeaponTables? Tables { get; set; }

    public Func<string, MefModel?>? Models { get; set; }

    public IReadOnlyList<Igi2GunPickup> Items => _items;

    public IIgi2SightQuery Sight { get; }

    public Igi2GameMaterials Materials { get; }

    public IIgi2CollisionQuery? Collision { get; set; }

    public IgiRandom? Random { get; set; }

    public Action<string, Vector3d>? PlaySound { get; set; }

    public DynamicTasks? Dynamic { get; set; }

    /// <summary>Raised when a deleted item is removed from the list.</summary>
    public event Action<Igi2GunPickup>? Deleted;

    /// <summary>One step. True while still listening.</summary>
    public bool Step(Igi2GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);

        // Falling needs both Collision and Random; without them a moving pickup stays put, and a
        // missing PlaySound becomes a no-op delegate.
        if (pickup.IsMoving && Collision is { } collision && Random is { } random)
        {
            pickup.Fall(collision, random, PlaySound ?? delegate { });
        }

        // Returning true keeps whichever driver called this stepping it next time.
        if (!pickup.IsDelete)
        {
            return true;
        }

        // The Remove guard makes Deleted fire once even if a removed pickup is stepped again.
        if (_items.Remove(pickup))
        {
            Deleted?.Invoke(pickup);
        }

        return false;
    }

    public void Add(Igi2GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);

        _items.Add(pickup);
        // Without Dynamic the pickup is stepped only by its task or by Run.
        if (Dynamic is { } dynamic)
        {
            pickup.IsDriven = true;
            dynamic.Add(new Driver(this, pickup));
        }
    }

    public static Igi2PickupList Build(
        GameTask levelRoot,
        Igi2WeaponTables tables,
        Func<string, MefModel?> models,
        IIgi2SightQuery sight,
        Igi2GameMaterials materials
    )
    {
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(models);

        List<Igi2GunPickup> items = [];
        foreach (GameTask node in levelRoot.Descendants())
        {
            if (node is not Igi2GunPickupTask placed)
            {
                continue;
            }

            // The first weapon type whose id matches exactly is used; unknown ids are skipped, so
            // that task keeps Pickup null and its Run does nothing.
            Igi2WeaponTypeTask? weapon = tables.WeaponTypes.FirstOrDefault(w =>
                string.Equals(w.WeaponId, placed.WeaponId, StringComparison.Ordinal)
            );
            if (weapon is null)
            {
                continue;
            }

            // An empty FixedModel, or a lookup that returns null, gives a sphere of 1.
            MefModel? model = weapon.FixedModel.Length > 0 ? models(weapon.FixedModel) : null;
            float modelSphere = model is null ? 1f : model.NativeMarkerBound;
            Igi2Pose pose = Igi2Pose.FromAngles(placed.Position, placed.Orientation);
            Igi2GunPickup pickup = new(
                placed,
                weapon,
                tables,
                placed.Position,
                pose.Orientation,
                modelSphere
            );
            placed.Pickup = pickup;
            items.Add(pickup);
        }

        // Only Tables and Models are set here; Collision, Random, PlaySound and Dynamic are left
        // null.
        Igi2PickupList list = new(items, sight, materials) { Tables = tables, Models = models };
        foreach (Igi2GunPickup pickup in items)
        {
            // Pickups built here always carry their task, but recreated ones have none.
            if (pickup.Task is { } task)
            {
                task.Pickups = list;
            }
        }

        return list;
    }

    // The natural driver: turns the list into a running thing.

    public void Run()
    {
        // The index advances only when the item stays. For example, with [A, B] where A is
        // finished and removed, B moves to slot 0 and is checked on the next pass with i still 0.
        for (int i = 0; i < _items.Count; )
        {
            Igi2GunPickup pickup = _items[i];
            if (pickup.IsDriven || Step(pickup))
            {
                i++; // driven by something else, or still listening
            }
            // else: finished and removed — the next item slid into slot i
        }
    }

    /// <summary>Delete every item.</summary>
    public void DeleteAll()
    {
        // Iterates over a snapshot because Remove changes _items during the loop.
        foreach (Igi2GunPickup pickup in _items.ToArray())
        {
            pickup.Delete();
            if (_items.Remove(pickup))
            {
                Deleted?.Invoke(pickup);
            }
        }
    }

    public Igi2GunPickup? Recreate(GameTask holder, in Igi2GunPickup.Saved saved)
    {
        // Copied into a local because a lambda cannot capture an in parameter.
        string weaponId = saved.WeaponId;
        // A null Tables or an unknown id yields null and nothing is added.
        Igi2WeaponTypeTask? weapon = Tables?.WeaponTypes.FirstOrDefault(w => string.Equals(w.WeaponId, weaponId, StringComparison.Ordinal)
        );
        if (weapon is null)
        {
            return null;
        }

        MefModel? model = weapon.FixedModel.Length > 0 ? Models?.Invoke(weapon.FixedModel) : null;
        // Has no placed task, since it was rebuilt from a save, and is tied to the given holder
        // instead.
        Igi2GunPickup gun = new(null, weapon, Tables, saved.Position, saved.Orientation, model is null ? 1f : model.NativeMarkerBound
        )
        { Holder = holder };
        // Applied after construction so the saved values override the constructor's defaults.
        gun.Apply(in saved);
        Add(gun);
        return gun;
    }

    /// <summary>
    /// Steps one pickup of the list on every dynamic tick while it still listens.
    /// </summary>
    private sealed class Driver(Igi2PickupList list, Igi2GunPickup pickup) : IDynamicTask
    {
        /// <summary>
        /// Returns false once the pickup is deleted and removed.
        /// </summary>
        public bool Run()
        {
            return list.Step(pickup);
        }
    }
}
