using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// Indexes <c>GunPickup</c> tasks in a tree and collects them when the local
/// avatar walks over one.
///
/// <para>
/// Reach is a point test at the walker's current position against the
/// pickup's position (see <see cref="PickupReach"/>).
/// </para>
///
/// <para>
/// Carrying loads the weapon and its rounds into the avatar's inventory. When
/// the inventory limits what it carries and no slot admits the weapon or its
/// stock, the avatar takes nothing and the pickup stays in the world, whole.
/// A collected pickup stops drawing; outside a live walk, and unless taken
/// tasks are kept, its task is deleted as well.
/// </para>
/// </summary>
public sealed class GunPickupRegistry : ILevelReset
{
    private readonly AmmoTypeRegistry _ammunition;
    private ScriptVarRegistry? _variables;
    /// <summary>
    /// Set for good by AttachTo. From then on, Take leaves task deletion to the walk's bound update
    /// and no longer deletes the task itself.
    /// </summary>
    private bool _inWalk;
    private bool _levelCleared;

    /// <summary>When set, a taken pickup's task stays in the scene.</summary>
    public bool KeepsTakenTasks { get; set; }

    private readonly List<GunPickup> _items = new();
    private readonly List<GunPickupImpact> _impacts = new();
    /// <summary>
    /// Compared by reference, so two pickups that are equal by value still count as separate items.
    /// </summary>
    private readonly HashSet<GunPickup> _atStart = new( ReferenceEqualityComparer.Instance );
    /// <summary>
    /// Pickups that were present when the level was cleared. A reset keeps these taken while the
    /// level stays cleared.
    /// </summary>
    private readonly HashSet<GunPickup> _authored = new( ReferenceEqualityComparer.Instance );

    private GunPickupRegistry( AmmoTypeRegistry ammunition )
    {
        _ammunition = ammunition;
    }

    /// <summary>Build-order list, including spawned pickups.</summary>
    public IReadOnlyList<GunPickup> Items => _items;

    public static GunPickupRegistry Build( GameTask root,
        WeaponTypeRegistry weapons, AmmoTypeRegistry ammunition,
        ScriptVarRegistry? variables = null )
    {
        ArgumentNullException.ThrowIfNull( root );
        ArgumentNullException.ThrowIfNull( weapons );
        ArgumentNullException.ThrowIfNull( ammunition );

        GunPickupRegistry registry = new( ammunition ) { _variables = variables };
        Collect( root, registry, weapons, ammunition );
        if( variables is not null )
        {
            foreach( GunPickup pickup in registry._items )
            {
                // Spawned pickups have no task, so they export no variable. Build runs before any
                // spawn.
                if( pickup.Task is not { } task )
                {
                    continue;
                }
                TakenPickupTask.Export( variables, task,
                    () => pickup.IsCollected,
                    value => pickup.IsCollected = value );
            }
        }
        return registry;
    }

    /// <summary>
    /// Set by the network client, like the mirrored avatar: a replayed frame
    /// can slide the avatar to a place the host never reached, and the
    /// walk-over must not take a pickup (and queue a message back).
    /// </summary>
    public bool Mirrored { get; set; }

    /// <summary>
    /// Collects every uncollected pickup the point touches; returns those
    /// collected this call, in build order (empty when none — the per-frame
    /// case).
    /// </summary>
    public IReadOnlyList<GunPickup> CollectAt( Vector3d position, PlayerWeapons inventory )
    {
        ArgumentNullException.ThrowIfNull( inventory );
        if( Mirrored )
        {
            return [];
        }
        List<GunPickup>? collected = null;
        foreach( GunPickup pickup in _items )
        {
            // The walk-over reach is a fixed 2867.2 for every weapon pickup. Unlike generic
            // pickups, no marker bound widens it.
            bool inReach = PickupReach.IsWithinRange( position, pickup.Position, 2867.2 );
            // A hold-off lasts until the dropper is out of reach on some call. Only that same
            // inventory is affected; another avatar can take the weapon straight away.
            if( pickup.HeldOffFrom == inventory )
            {
                // A dropped weapon is not taken back by the one who dropped it
                // until that avatar has left its reach.
                pickup.HeldOffFrom = inReach ? inventory : null;
            }
            else if( !pickup.IsCollected && pickup.WalkOverTakes
                && inReach
                && CollectInto( pickup, inventory ) )
            {
                (collected ??= new List<GunPickup>()).Add( pickup );
            }
        }
        return collected ?? [];
    }

    /// <summary>
    /// Loads the weapon and its rounds (the pickup's own count, otherwise one
    /// clip) into the avatar and marks the pickup taken. Returns false, taking
    /// nothing, when the pickup is already collected, not registered here, or
    /// refused by an inventory that limits what it carries.
    /// </summary>
    public bool CollectInto( GunPickup pickup, PlayerWeapons inventory )
    {
        ArgumentNullException.ThrowIfNull( pickup );
        ArgumentNullException.ThrowIfNull( inventory );
        if( pickup.IsCollected || !_items.Contains( pickup ) )
        {
            return false;
        }
        // An inventory without carry limits always accepts, so the pickup is always taken.
        if( inventory.LimitsCarry
            && !CarrySlots.Admits( inventory, pickup.Weapon, pickup.Ammo ) )
        {
            // No slot carries it and none accepts the stock: the Pickup gate
            // refuses, the avatar takes nothing and the pickup stays, whole.
            return false;
        }

        // PlayerWeapons::Pickup: add to the carrying slot when held, otherwise
        // adopt the weapon into the first empty slot (its rounds arrive through
        // this same add), or — with none empty — trade onto the line that carries
        // the stock and holster what it replaces.
        inventory.PickUp( pickup.Weapon, pickup.Ammo, pickup.Rounds ?? pickup.Weapon.RoundsPerClip );
        // Marked taken only after PickUp returns. If PickUp throws, the pickup stays untaken.
        Take( pickup );
        return true;
    }

    /// <summary>
    /// Marks a registered, uncollected pickup taken without carrying it.
    /// </summary>
    public void Withdraw( GunPickup pickup )
    {
        ArgumentNullException.ThrowIfNull( pickup );
        if( pickup.IsCollected || !_items.Contains( pickup ) )
        {
            return;
        }
        Take( pickup );
    }

    /// <summary>
    /// Binds each pickup's task to the live walk, which takes a collected
    /// pickup's task out of the scene unless taken tasks are kept.
    /// </summary>
    public void AttachTo( LevelRun walker )
    {
        ArgumentNullException.ThrowIfNull( walker );
        _inWalk = true;
        foreach( GunPickup pickup in _items )
        {
            if( pickup.Task is not { } task )
            {
                continue;
            }
            TakenPickupTask.BindUpdate( walker, task,
                () => pickup.IsCollected && !KeepsTakenTasks, _variables );
        }
    }

    private void Take( GunPickup pickup )
    {
        pickup.IsCollected = true;
        // Before AttachTo runs, a taken pickup's task is deleted right here, because no walk
        // update exists yet to remove it.
        if( !_inWalk && !KeepsTakenTasks && pickup.Task is { } task )
        {
            TakenPickupTask.Delete( task, _variables );
        }
    }

    /// <summary>
    /// Creates a dropped pickup that falls from <paramref name="position"/> with
    /// <paramref name="velocity"/>; the realistic-drops setting decides how it falls.
    /// </summary>
    public GunPickup Spawn( Vector3d position, Matrix3f orientation, WeaponType weapon,
        Vector3d velocity = default, int? rounds = null,
        PlayerWeapons? droppedBy = null )
    {
        ArgumentNullException.ThrowIfNull( weapon );
        // A calibre with no registered ammo gives a pickup with null Ammo. CarrySlots.Admits then
        // sees null stock.
        bool hasAmmo = _ammunition.TryGetByCalibre( weapon.CalibreId, out AmmoType? ammo );
        GunPickup pickup = new( null, position, orientation, weapon, hasAmmo ? ammo : null )
        {
            Rounds = rounds,
            HeldOffFrom = droppedBy,
        };
        // Unlike Throw, Spawn sets no Launch, and the drop setting decides how the pickup falls.
        pickup.StartFalling( GameplayCVars.RealisticDrops.Value, velocity );
        _items.Add( pickup );
        Spawned?.Invoke( pickup );
        return pickup;
    }

    public GunPickup Throw( Vector3d position, Matrix3f orientation, WeaponType weapon,
        Vector3d velocity, int? rounds, PlayerWeapons? droppedBy = null )
    {
        ArgumentNullException.ThrowIfNull( weapon );
        bool hasAmmo = _ammunition.TryGetByCalibre( weapon.CalibreId, out AmmoType? ammo );
        GunPickup pickup = new( null, position, orientation, weapon, hasAmmo ? ammo : null )
        {
            Rounds = rounds,
            HeldOffFrom = droppedBy,
            Launch = (position, orientation, velocity),
        };
        // A thrown weapon always falls; the drop toggle does not apply.
        pickup.StartFalling( true, velocity );
        _items.Add( pickup );
        Spawned?.Invoke( pickup );
        return pickup;
    }

    /// <summary>
    /// Creates a pickup already at rest at <paramref name="position"/>.
    /// </summary>
    public GunPickup SpawnResting( Vector3d position, Matrix3f orientation, WeaponType weapon,
        int? rounds = null )
    {
        ArgumentNullException.ThrowIfNull( weapon );
        bool hasAmmo = _ammunition.TryGetByCalibre( weapon.CalibreId, out AmmoType? ammo );
        GunPickup pickup = new( null, position, orientation, weapon, hasAmmo ? ammo : null )
        {
            Rounds = rounds,
        };
        // A resting pickup never calls StartFalling, so Tick should report no impact for it unless
        // GunPickup does something else.
        _items.Add( pickup );
        Spawned?.Invoke( pickup );
        return pickup;
    }

    /// <summary>
    /// A weapon pickup has been placed and is in the world (the game object now draws).
    /// </summary>
    public event Action<GunPickup>? Spawned;

    /// <summary>A spawned pickup was dropped by a reset to the level start.</summary>
    public event Action<GunPickup>? Removed;

    public bool LevelCleared
    {
        get => _levelCleared;
        set
        {
            bool newlyCleared = value && !_levelCleared;
            _levelCleared = value;
            if( newlyCleared )
            {
                foreach( GunPickup pickup in _items )
                {
                    // Only pickups present at the moment of clearing are recorded. A weapon
                    // spawned later stays collectable even though the level is cleared.
                    _ = _authored.Add( pickup );
                    pickup.IsCollected = true;
                }
            }
        }
    }

    public void MarkLevelStart()
    {
        _atStart.Clear();
        foreach( GunPickup pickup in _items )
        {
            pickup.MarkLevelStart();
            // Spawns made after this call are not in _atStart, so the next reset removes them.
            _ = _atStart.Add( pickup );
        }
    }

    public void ResetToLevelStart( ObjectCollisionIndex solids )
    {
        // Goes backwards so that RemoveAt does not shift entries that have not been visited yet.
        for( int i = _items.Count - 1; i >= 0; i-- )
        {
            GunPickup pickup = _items[ i ];
            if( !_atStart.Contains( pickup ) )
            {
                // Scripted spawns (dropped weapons) come back only by being spawned.
                _items.RemoveAt( i );
                Removed?.Invoke( pickup );
            }
            else
            {
                pickup.ResetToLevelStart();
                if( _levelCleared && _authored.Contains( pickup ) )
                {
                    // Applied after the pickup's own reset, so the pickup's restored state cannot
                    // bring back a pickup that the level clear took.
                    pickup.IsCollected = true;
                }
            }
        }
        // Impacts left from before the reset would point to pickups that may just have been
        // removed.
        _impacts.Clear();
    }

    public void Tick(RagdollWorld world)
    {
        ArgumentNullException.ThrowIfNull( world );
        // Cleared every call, so Impacts only holds landings from this Tick. Taken pickups are
        // neither ticked nor reported.
        _impacts.Clear();
        foreach( GunPickup pickup in _items )
        {
            if( pickup.IsCollected )
            {
                continue;
            }
            pickup.Tick(world);
            if( pickup.TryTakeImpact(out Vector3d position, out double fallSeconds) )
            {
                GunPickupImpact impact = new(pickup, position, fallSeconds);
                _impacts.Add(impact);
                // Landed is invoked while the loop runs over _items. A handler that spawns a
                // pickup there would change the list during the loop.
                Landed?.Invoke(impact);
            }
        }
    }

    /// <summary>
    /// Raised when a falling pickup lands during <see cref="Tick"/>.
    /// </summary>
    public Action<GunPickupImpact>? Landed { get; set; }

    /// <summary>Impacts raised by the last <see cref="Tick"/> call.</summary>
    public IReadOnlyList<GunPickupImpact> Impacts => _impacts;

    private static void Collect(GameTask task, GunPickupRegistry registry,
        WeaponTypeRegistry weapons, AmmoTypeRegistry ammunition )
    {
        if( task is DeclaredTask declared
            && string.Equals( declared.Type.Name, "GunPickup", StringComparison.Ordinal )
            && declared.TryGet<Vector3d>("Position", out Vector3d position)
            && declared.TryGetValue("ID", out object? idValue) )
        {
            string? scriptId = idValue as string;
            // A non-string ID, or one the weapon registry does not know, is skipped and never
            // indexed. Its children are still searched.
            if( scriptId is not null && weapons.TryGetByScriptId(scriptId, out WeaponType? weapon) )
            {
                bool hasAmmo = ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo);
                registry._items.Add( new GunPickup( declared, position, OrientationOf( declared ),
                    weapon, hasAmmo ? ammo : null ) );
            }
        }
        foreach (GameTask child in task.Children)
        {
            Collect(child, registry, weapons, ammunition);
        }
    }

    /// <summary>
    /// The orientation a weapon placement authors: its <c>Orientation</c> euler triple in
    /// radians (levels author most weapons sitting on the floor, so the roll is the whole
    /// difference). A placement without one mounts upright.
    /// </summary>
    private static Matrix3f OrientationOf( DeclaredTask task )
    {
        return task.TryGetValue( "Orientation", out object? value ) && value is Vector3f angles
            ? Matrix3f.FromEngineEulerAngles( angles.X, angles.Y, angles.Z )
            : Matrix3f.Identity;
    }

}
