using FentaTec.Core.Titles;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Systems;

// IGI-1: An IGI-1 level a host's visit joined: its task, its soldiers, its
// walker to drive, and a stand-in for each soldier the host's humans fight.
public sealed class Igi1HostedLevel
{
    private readonly TaskTree _tasks;
    private readonly LevelUpdateWalker _walker;
    private readonly IReadOnlyDictionary<HumanSoldierTask, Igi1StandIn> _standIns;
    private readonly System.Collections.Generic.IReadOnlyList<Igi1HumanLineCollider> _colliders;
    private readonly IHostCollisionWorld _world;
    private readonly IAiPlayer _player;
    private bool _left;

    internal Igi1HostedLevel(TaskTree tasks, LevelTask root, SoldierSimulation soldiers, LevelUpdateWalker walker, System.Collections.Generic.IReadOnlyList<SoldierLoadedGroup> groups, IReadOnlyDictionary<HumanSoldierTask, Igi1StandIn> standIns, System.Collections.Generic.IReadOnlyList<Igi1HumanLineCollider> colliders, IHostCollisionWorld world, IAiPlayer player, GunPickupRegistry gunPickups)
    {
        _tasks = tasks;
        GunPickups = gunPickups;
        Root = root;
        Soldiers = soldiers;
        _walker = walker;
        Groups = groups;
        _standIns = standIns;
        _colliders = colliders;
        _world = world;
        _player = player;
    }

    public LevelTask Root { get; }

    public GunPickupRegistry GunPickups { get; }

    public SoldierSimulation Soldiers { get; }

    public System.Collections.Generic.IReadOnlyList<SoldierLoadedGroup> Groups { get; }

    // IGI-1 stand-ins, one per soldier: each a hostile a visiting hunter fights.
    public System.Collections.Generic.IReadOnlyCollection<Igi1StandIn> StandIns
    {
        // Copies the values on each read, so callers cannot change the map and a held result does
        // not track it.
        get
        {
            System.Collections.Generic.List<Igi1StandIn> stand = new System.Collections.Generic.List<Igi1StandIn>();
            stand.AddRange(_standIns.Values);
            return new System.Collections.ObjectModel.ReadOnlyCollection<Igi1StandIn>(stand);
        }
    }

    // How many of this level's soldiers have a brain.
    public int Thinking => Soldiers.Brains.Count;

    // The ticks this level has executed in the visit.
    public int Ticks { get; private set; }

    // Hands the host's human the stand-in of one of this level's soldiers,
    // driven under the IGI-1 title.
    public void StandFor(IHostedHuman host, HumanSoldierTask soldier)
    {
        System.ArgumentNullException.ThrowIfNull(host);
        System.ArgumentNullException.ThrowIfNull(soldier);
        if (!_standIns.TryGetValue(soldier, out Igi1StandIn? stand))
        {
            throw new System.ArgumentException("The soldier is not this level's.", nameof(soldier));
        }
        host.Driver = GameTitle.Igi1;
        host.StandIn = stand;
    }

    // Joins the stand-ins to the host's explosions, humans and sightings, and
    // the host's humans to this level's soldiers.
    public void JoinTo(LevelJoiners joined, System.Collections.Generic.IEnumerable<IHumanAiEventTarget> hostHumans)
    {
        System.ArgumentNullException.ThrowIfNull(joined);
        System.ArgumentNullException.ThrowIfNull(hostHumans);
        foreach (Igi1StandIn stand in _standIns.Values)
        {
            joined.JoinExplosions(stand);
            joined.JoinHumans(stand);
            joined.JoinSeen(stand);
        }
        // Adds without checking for duplicates, so calling this twice makes each host human appear
        // twice.
        Soldiers.Humans.AddRange(hostHumans);
    }

    private readonly HostedLevelHooks _hooks = new();

    // Runs the action at the end of every tick.
    public void EachTick(System.Action action) => _hooks.EachTick(action);

    // Runs the action the moment the host hands the level over.
    public void OnLeave(System.Action action) => _hooks.OnLeave(action);

    // Steps the level once: the soldiers think against the host's player, the
    // walker updates the level, and the tick hooks run.
    public void Tick()
    {
        // After Leave the level stays frozen: no thinking, no walker step, and Ticks stops
        // counting.
        if (_left)
        {
            return;
        }
        // The enemy is sampled once per tick, so every soldier thinks against the same player
        // snapshot.
        Soldiers.BeginTick(Enemy);
        _walker.Tick();
        Soldiers.FinishTick();
        // Bodies are published after the walker and FinishTick, so host traces in this tick see where
        // the soldiers ended up.
        Soldiers.PublishCollisionBodies();
        Ticks++;
        // Hooks run last, so they see the finished tick and the already raised Ticks count.
        _hooks.RunTick();
    }

    public void Leave()
    {
        // A second Leave does nothing, so the leave hooks and collider removal run only once.
        if (_left)
        {
            return;
        }
        _left = true;
        // Leave hooks run before the colliders and soldiers go, while the level is still whole.
        _hooks.RunLeave();
        foreach (Igi1HumanLineCollider line in _colliders)
        {
            _world.RemoveCollider(line);
        }
        Soldiers.Retire();
        // A root with no parent is not deleted from the task tree.
        if (Root.Parent is not null)
        {
            _tasks.Delete(Root);
        }
    }

    private SoldierEnemy Enemy()
        => new(_player.OriginalViewPosition, !_player.IsDead, _player.Position, _player.IsKeepingLow);
}
