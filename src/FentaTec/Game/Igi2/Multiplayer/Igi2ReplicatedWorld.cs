/*
 * Connects the IGI 2 level player to the generic multiplayer replication interface. The host's own
 * human is entity 0, and each remote slot gets a network human spawned into the level, keyed by
 * slot, with entity id slot + 1. Capture packs these humans into a snapshot sorted by id,
 * TakeDeaths reports each death once, and Respawn and RemovePlayer take humans out and place them
 * again. The constructor hooks RewindFor into the level so that, with lag compensation set, the
 * other humans are moved to where a shooter saw them until the returned scope is disposed.
 * Igi2RoundObjective evaluates a network objective task's completion and failure expressions
 * against the level run.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Player;
using FentaTec.Net;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Multiplayer;

/// <summary>
/// IGI 2's replicated world. Entity 0 is the host operator; 1 + slot is a client.
/// </summary>
public sealed class Igi2ReplicatedWorld : IReplicatedWorld
{
    public const int HostEntity = 0;
    /// <summary>
    /// Gap along x between fallback spawn positions. For example, slot 2 starts 3 × 8192 = 24576
    /// units from the host.
    /// </summary>
    private const double SpawnSpacing = 8192.0;

    private readonly Igi2TitlePlayer _level;
    /// <summary>
    /// Sorted, so every loop over players runs in ascending slot order.
    /// </summary>
    private readonly SortedDictionary<int, Igi2NetworkHuman> _bySlot = new();
    /// <summary>
    /// Reused by each Capture call. ToArray copies it, so the snapshot does not share the list.
    /// </summary>
    private readonly List<ReplicatedHuman> _scratch = new();
    /// <summary>
    /// Entities already reported as dead. An entity leaves the set when it is seen alive again or
    /// is respawned.
    /// </summary>
    private readonly HashSet<int> _dead = new();

    public Igi2ReplicatedWorld(Igi2TitlePlayer level)
    {
        _level = level ?? throw new ArgumentNullException(nameof(level));
        // Gives the level a way to get a rewind scope for a shooter.
        _level.NetworkRewind = RewindFor;
    }

    public TeamRoster Teams { get; } = new(625341585u);

    /// <summary>Picks the spawn point a remote player starts out on.</summary>
    public Igi2SpawnSelector Spawns { get; } = new();

    /// <summary>Whether the host's operator plays. False makes the host a watcher.</summary>
    public bool IncludesHost { get; set; } = true;

    /// <summary>
    /// When set, shots are judged against where the shooter saw the other humans.
    /// </summary>
    public LagCompensation? LagCompensation { get; set; }

    public int ChannelCount => 63;

    public long CurrentTick => _level.TickCount;

    public Igi2NetworkHuman? PlayerOf(int slot)
        => _bySlot.GetValueOrDefault(slot);

    public int? AddPlayer(int slot, string name)
        => Place(slot, null);

    public int TeamOf(int slot)
        => Teams.TeamOf(slot);

    /// <summary>The level's network objective tasks as round objectives.</summary>
    public IReadOnlyList<IRoundObjective> RoundObjectives
        => _level.Level is null
            ? Array.Empty<IRoundObjective>()
            : _objectives ??= new List<IRoundObjective>(
                from task in _level.LevelTasks().OfType<Igi2NetworkObjectiveTask>()
                select (IRoundObjective)new Igi2RoundObjective(task, _level.Level));

    /// <summary>
    /// Filled on the first read of RoundObjectives while a level is loaded. While Level is null, an
    /// empty array is returned and nothing is cached.
    /// </summary>
    private IReadOnlyList<IRoundObjective>? _objectives;

    /// <summary>The objective being carried out. Spawn areas under it are preferred.</summary>
    public int CurrentObjective { get; set; }

    public IReadOnlyList<WorldDeath> TakeDeaths()
    {
        var deaths = new List<WorldDeath>();
        // A death is reported only on the change from alive to dead. If entity 3 is dead on two
        // calls in a row, only the first call reports it.
        void Check(int entity, Igi2HumanPlayer human)
        {
            if (!human.IsDead)
            {
                _dead.Remove(entity);
                return;
            }

            if (_dead.Add(entity))
            {
                // The killer is mapped to an entity id, which is -1 when there is no killer or the
                // killer is not a tracked human.
                deaths.Add(new WorldDeath(entity, EntityOf(human.Killer)));
            }
        }

        if (IncludesHost)
        {
            Check(HostEntity, _level.Human);
        }

        foreach (var (slot, human) in _bySlot)
        {
            Check(slot + 1, human.Human);
        }

        return deaths;
    }

    public void Respawn(int slot)
    {
        // Slot 1000 is left as it is: nothing is removed and nothing is placed.
        if (slot == 1000)
        {
            return;
        }

        // The team is read before the old human is removed, so the respawn keeps its side. A
        // negative team is passed as null, so Place picks one.
        var side = Teams.TeamOf(slot);
        if (_bySlot.Remove(slot, out var old))
        {
            _level.RemoveNetworkHuman(old);
        }

        // Cleared so that the new human's next death is reported.
        _dead.Remove(slot + 1);
        Place(slot, side >= 0 ? side : null);
    }

    /// <summary>The entity that killed a human, or -1 when there is none.</summary>
    private int EntityOf(object? killer)
    {
        if (killer is null)
        {
            return -1;
        }

        if (killer == _level.Human)
        {
            // The host counts as a killer only while it is replicated as entity 0.
            return IncludesHost ? HostEntity : -1;
        }

        foreach (var (slot, human) in _bySlot)
        {
            if (killer == human.Human)
            {
                return slot + 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns null when the host has no model or the level refuses the human. Without spawn areas,
    /// the human starts offset along x from the host, facing the host's way.
    /// </summary>
    private int? Place(int slot, int? team)
    {
        var host = _level.Human;
        if (host.Model is null)
        {
            return null;
        }

        var position = host.Position + new Vector3d(SpawnSpacing * (slot + 1), 0, 0);
        var gamma = host.Gamma;
        var side = team ?? host.Team;

        var areas = _level.LevelTasks().OfType<Igi2SpawnAreaTask>().ToArray();
        if (areas.Length != 0)
        {
            // When spawn areas exist and no team is given, the fair team decides the side. An area
            // under the current objective for that side with points wins, then any area for that
            // side.
            side = team ?? Teams.FairTeam(-1);
            var current = _level.LevelTasks().OfType<Igi2NetworkObjectiveTask>()
                .FirstOrDefault(o => o.Order == CurrentObjective);
            var area = current?.Children.OfType<Igi2SpawnAreaTask>()
                           .FirstOrDefault(a => a.Team == side && a.Points().Any())
                       ?? Array.Find(areas, a => a.Team == side && a.Points().Any());
            if (area is not null)
            {
                var point = Spawns.Pick(area);
                // If the picker returns no point, the offset fallback position is kept.
                if (point is not null)
                {
                    position = point.Position;
                    gamma = point.Gamma;
                }
            }
        }

        // The team model from the spawn kit is used only when spawn areas and a kit both exist.
        // Otherwise the host's model name is used.
        string? task = areas.Length == 0
            ? null
            : _level.SpawnKit is { } kit ? Igi2Gameplay.TeamModel(side, kit.Models) : null;
        var model = task ?? host.Model.Name;
        var added = _level.AddNetworkHuman(model, position, gamma, side);
        if (added is null)
        {
            return null;
        }

        // The team and slot are recorded only after the level has accepted the human.
        Teams.Assign(slot, side);
        _bySlot[slot] = added;
        return slot + 1;
    }

    public void RemovePlayer(int slot)
    {
        // The team assignment is dropped even when the slot has no human.
        Teams.Remove(slot);
        if (_bySlot.Remove(slot, out var human))
        {
            _level.RemoveNetworkHuman(human);
        }
    }

    /// <summary>
    /// Null for a slot that has no human.
    /// </summary>
    public UserCommandBuffer? CommandsFor(int slot) => _bySlot.GetValueOrDefault(slot)?.Commands;

    public Snapshot Capture(long tick)
    {
        _scratch.Clear();
        if (IncludesHost)
        {
            _scratch.Add(Replicate(HostEntity, _level.Human));
        }

        foreach (var (slot, human) in _bySlot)
        {
            _scratch.Add(Replicate(slot + 1, human.Human));
        }

        // Sorting by id puts the host (0) first and the clients in entity order.
        _scratch.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        return new Snapshot(tick, _scratch.ToArray());
    }

    /// <summary>
    /// Puts every other human where this player saw it, and back when the scope is disposed.
    /// </summary>
    private RewindScope? RewindFor(Igi2NetworkHuman shooter)
    {
        // long.MinValue means no command has been taken yet, so there is no view to rewind to.
        var at = shooter.Commands.LastTakenTick;
        var lag = LagCompensation;
        if (lag is null || at == long.MinValue)
        {
            return null;
        }

        // Where the shooter actually saw: the last drawn tick, plus how far through the recorded
        // span the picture stood.
        var aimed = lag.AimedAt(CurrentTick, shooter.Commands.LastViewTick, shooter.Commands.LastViewFraction);

        var moved = new List<(Igi2HumanPlayer Human, Vector3d Position, Matrix3f Orientation)>();
        void Rewind(int id, Igi2HumanPlayer human)
        {
            ReplicatedHuman then = default;
            // The shooter, dead humans, and humans with no history sample at the aimed time stay
            // where they are.
            if (human == shooter.Human || human.IsDead
                || !lag.History.Sample(aimed, id, out then))
            {
                return;
            }

            // The current pose is saved before it changes, so that RewindScope.Dispose can restore
            // it.
            moved.Add((human, human.Position, human.Orientation));
            human.Position = then.Position.ToVector();
            // Only the orientation is turned, by the gap between the recorded yaw and the current
            // gamma. A recorded 30° against a gamma of 10° rotates it by 20°. Gamma itself is not
            // changed.
            var yaw = Quantize.AngleFromBits(then.Yaw) - human.Gamma;
            human.Orientation *= Matrix3f.RotationZ(yaw);
        }

        if (IncludesHost)
        {
            Rewind(HostEntity, _level.Human);
        }

        foreach (var (slot, human) in _bySlot)
        {
            Rewind(slot + 1, human.Human);
        }

        // Null when nobody moved, so the caller has nothing to undo.
        return moved.Count == 0 ? null : new RewindScope(moved);
    }

    private sealed class RewindScope(
        List<(Igi2HumanPlayer Human, Vector3d Position, Matrix3f Orientation)> moved) : IDisposable
    {
        public void Dispose()
        {
            foreach (var (human, position, orientation) in moved)
            {
                human.Position = position;
                human.Orientation = orientation;
            }
        }
    }

    public static ReplicatedHuman Replicate(int id, Igi2HumanPlayer human)
    {
        ArgumentNullException.ThrowIfNull(human);
        var maxHealth = human.Damage.MaxDamage;
        // Health is the remaining share scaled to 0–255. For example, damage 25 of 100 gives 0.75
        // × 255 = 191.25, which rounds to 191. A maximum of 0 or less reports full health, 255.
        var health = maxHealth > 0
            ? (byte)Math.Round(Math.Clamp(1f - human.Damage.Damage / maxHealth, 0f, 1f) * 255f)
            : (byte)255;
        var condition = ReplicatedHumanCondition.None;
        if (!human.IsDead)
        {
            condition |= ReplicatedHumanCondition.Alive;
        }

        if (human.IsKeepingLow)
        {
            condition |= ReplicatedHumanCondition.KeepingLow;
        }

        // States and the weapon id are clamped into ushort and the team into a byte. A missing
        // inventory or weapon sends 0.
        return new ReplicatedHuman(
            id,
            Int3.From(human.Position),
            human.Speed,
            Quantize.AngleToBits(human.Gamma),
            Quantize.AngleToBits(human.View.Pitch),
            (ushort)Math.Clamp(human.Locomotion.CurrentState, 0, ushort.MaxValue),
            (ushort)Math.Clamp(human.ActionState, 0, ushort.MaxValue),
            (ushort)Math.Clamp(human.Weapon.Inventory?.Current?.WeaponType.Id ?? 0, 0, ushort.MaxValue),
            health,
            (byte)Math.Clamp(human.Team, 0, 255),
            condition);
    }
}

/// <summary>One <c>&lt;Objective&gt;</c>: the task plus the campaign variables the flow judges it by.</summary>
public sealed class Igi2RoundObjective(Igi2NetworkObjectiveTask task, Igi2LevelRun level) : IRoundObjective
{
    /// <summary>
    /// A null task throws. The level is stored without a check.
    /// </summary>
    public Igi2NetworkObjectiveTask Task { get; } = task ?? throw new ArgumentNullException(nameof(task));

    public int Order => Task.Order;

    public int Team => Task.Team;

    /// <summary>
    /// An expression that is missing or empty never counts as completed, and likewise never counts
    /// as failed.
    /// </summary>
    public bool IsCompleted()
        => CompletedExpression is { IsEmpty: false } e && level.Evaluate(e) != 0;

    public bool IsFailed()
        => FailedExpression is { IsEmpty: false } e && level.Evaluate(e) != 0;

    /// <summary>
    /// Each expression is built on first use and cached. If Create returns null, it is tried again
    /// on the next call.
    /// </summary>
    private LevelExpression? _completed, _failed;

    private LevelExpression? CompletedExpression
        => _completed ??= Igi2LevelExpressions.Create(Task.ObjectiveExpression, Task.Name, level.Natives);

    private LevelExpression? FailedExpression
        => _failed ??= Igi2LevelExpressions.Create(Task.FailedExpression, Task.Name, level.Natives);
}
