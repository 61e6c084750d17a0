using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Level;

namespace FentaTec.Game.World;

/// <summary>
/// Indexes the pickup tasks the level scripts declare (<c>_generic_pickup</c> and
/// <c>_ammo_pickup</c>, both pulled in by stock <c>pickups.igg</c>) and collects
/// them when the local avatar walks over one.
///
/// The walk-over reach is widened to the marker bound of the pickup's placement
/// model where that is larger.
///
/// <para>
/// Each pickup's taken state is exported to the variable registry, so the
/// generated script can ask for it later; ammo pickups also leave the scene once
/// taken.
/// </para>
/// </summary>
public sealed class GenericPickupRegistry : ILevelReset
{
    private readonly ScriptVarRegistry _variables;
    private readonly List<GenericPickup> _items = new();
    private readonly Dictionary<GameTask, GenericPickup> _byTask = new();
    /// <summary>
    /// One flag for each entry of _items, by index. Empty until MarkLevelStart runs, so an earlier
    /// reset treats every pickup as not taken, unless the level is cleared.
    /// </summary>
    private bool[] _startCollected = Array.Empty<bool>();
    private bool _levelCleared;

    private GenericPickupRegistry( ScriptVarRegistry variables )
    {
        _variables = variables;
    }

    public IReadOnlyList<GenericPickup> Items => _items;

    public static GenericPickupRegistry Build( GameTask root, ScriptVarRegistry variables,
        IEnumerable<WorldPlacement>? placements = null )
    {
        ArgumentNullException.ThrowIfNull( root );
        ArgumentNullException.ThrowIfNull( variables );
        GenericPickupRegistry registry = new( variables );
        registry.Collect( root, variables );
        // The placements are optional. Only placements that have an owner, belong to a registered
        // pickup, and have a finite positive marker bound change the reach.
        foreach( WorldPlacement world in placements ?? [] )
        {
            // A pickup expands to spawned weapon tasks, so its WORLDBOUND marker
            // reaches the placement rather than an annotation on the task.
            if( world.Owner is not { } owner
                || !registry._byTask.TryGetValue( owner, out GenericPickup? pickup )
                || world.Model is not { NativeMarkerBound: > 0 and var bound }
                || !float.IsFinite( bound ) )
            {
                continue;
            }
            // The reach only grows. If several placements share one owner, the largest bound wins.
            pickup.ReachRadius = Math.Max( pickup.ReachRadius, bound );
        }
        return registry;
    }

    /// <returns>The pickups walked over this call, in build order (empty when
    /// none — the per-frame case). Each gets collected once.</returns>
    public IReadOnlyList<GenericPickup> CollectAt( Vector3d origin )
    {
        // The client never collects and always gets an empty list. The host's snapshot sets the
        // taken state instead.
        if( Mirrored )
        {
            return [];
        }
        List<GenericPickup>? collected = null;
        foreach( GenericPickup pickup in _items )
        {
            // A pickup whose task is gated inactive is skipped but stays untaken, so it can be
            // collected once its container becomes active.
            if( pickup.IsCollected
                || !ConditionalContainerGate.IsTaskActive( pickup.Task )
                || !PickupReach.IsWithinRange( origin, pickup.Position, pickup.ReachRadius ) )
            {
                continue;
            }
            pickup.IsCollected = true;
            (collected ??= new List<GenericPickup>()).Add( pickup );
        }
        return collected ?? [];
    }

    /// <summary>
    /// Set by the network client (the pickup counters ride the spawn snapshot,
    /// and the host owns collection): nothing is within reach on this side, so
    /// the walk-over must not take a pickup and queue a message back.
    /// </summary>
    public bool Mirrored { get; set; }

    /// <summary>
    /// Mirrors <c>m_keepTakenTasks != 0</c> in <c>_ammo_pickup::Localize</c>.
    /// Collection still marks the ammo pickup taken; only the scene deletion is
    /// skipped, leaving the pickup stocked and reusable.
    /// </summary>
    public bool KeepsTakenTasks { get; set; }

    public bool LevelCleared
    {
        get => _levelCleared;
        set
        {
            // Only a false-to-true change marks everything taken. Setting it to false later does
            // not restore the pickups; that happens only on ResetToLevelStart.
            bool cleared = value && !_levelCleared;
            _levelCleared = value;
            if( cleared )
            {
                foreach( GenericPickup pickup in _items )
                {
                    pickup.IsCollected = true;
                }
            }
        }
    }

    public void MarkLevelStart()
    {
        _startCollected = _items.Select( p => p.IsCollected ).ToArray();
    }

    public void ResetToLevelStart( ObjectCollisionIndex solids )
    {
        for( int index = 0; index < _items.Count; index++ )
        {
            // A cleared level wins over the snapshot, so a reset never brings back pickups that a
            // level clear took.
            _items[ index ].IsCollected = _levelCleared
                || ( index < _startCollected.Length && _startCollected[ index ] );
        }
    }

    public bool Take(GenericPickup pickup)
    {
        ArgumentNullException.ThrowIfNull( pickup );
        // Already taken, or not in this registry: returns false and changes nothing.
        if( pickup.IsCollected || !_items.Contains( pickup ) )
        {
            return false;
        }
        pickup.IsCollected = true;
        return true;
    }

    /// <summary>
    /// Binds each ammo pickup's task to the coming walk, so a taken ammo pickup
    /// leaves the scene unless taken tasks are kept.
    /// </summary>
    public void AttachTo(LevelRun walker)
    {
        ArgumentNullException.ThrowIfNull( walker );
        foreach( GenericPickup pickup in _items )
        {
            // Only ammo pickups leave the scene. A taken generic pickup keeps its task, and only
            // the exported variable shows it was taken.
            if( !string.Equals( pickup.Task.Type.Name, "AmmoPickup", StringComparison.Ordinal ) )
            {
                continue;
            }

            TakenPickupTask.BindUpdate( walker, pickup.Task,
                () => pickup.IsCollected && !KeepsTakenTasks, _variables );
        }
    }

    public bool IsCollected( GameTask? owner ) =>
        owner is not null && _byTask.TryGetValue( owner, out GenericPickup? pickup ) && pickup.IsCollected;

    private void Collect( GameTask task, ScriptVarRegistry variables )
    {
        if( task is DeclaredTask declared )
        {
            if( ( string.Equals( declared.Type.Name, "GenericPickup", StringComparison.Ordinal )
                || string.Equals( declared.Type.Name, "AmmoPickup", StringComparison.Ordinal ) )
                && declared.TryGet<Vector3d>( "Position", out Vector3d position ) )
            {
                // Model name priority: a Model string, run through the ammo catalogue so that a
                // script id also resolves; then the catalogue model for an ID string; otherwise
                // empty.
                string model = declared.TryGetValue( "Model", out object? o1 ) && o1 is string n1
                    ? ResolveModelName( n1 )
                    : declared.TryGetValue( "ID", out object? o2 ) && o2 is string n2
                        ? AmmoPickupCatalog.ModelNameForScriptId( n2 ) ?? string.Empty
                        : string.Empty;
                Matrix3f orientation = declared.TryGetValue( "Orientation", out object? o3 ) && o3 is Vector3f angles
                    ? Matrix3f.FromEngineEulerAngles( angles.X, angles.Y, angles.Z )
                    : Matrix3f.Identity;
                GenericPickup pickup = new( declared, position, orientation, model );
                _items.Add( pickup );
                // Dictionary.Add throws if the same task object is reached twice in the tree.
                _byTask.Add( declared, pickup );
                // The getter and setter capture this pickup, so a script write to the variable
                // changes the registry's taken state directly.
                TakenPickupTask.Export( variables, declared,
                    () => pickup.IsCollected, value => pickup.IsCollected = value );
            }
        }
        foreach( GameTask child in task.Children )
        {
            Collect( child, variables );
        }
    }

    private static string ResolveModelName( string model )
    {
        // A name the catalogue does not know, or maps to empty, is used as it is.
        string? fromId = AmmoPickupCatalog.ModelNameForScriptId( model );
        return string.IsNullOrEmpty( fromId ) ? model : fromId;
    }
}
