using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.ViewModel;
using FentaTec.Game.Level;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>A hosted level's game step: squads and the bodies standing in for host humans, alarms,
///   stationary guns, pickups, gun casings, sounds and the level's script hooks.</summary>
public sealed class Igi2HostedLevel : ITaskRun<HumanTask> {
    private readonly TaskTree _tasks;
    private readonly Igi2LevelRun _run;
    private readonly Igi2Sounds _sounds;
    private readonly Dictionary<HumanTask, Igi2AiSquadTask> _squads = [];
    private readonly Dictionary<HumanTask, Igi2HumanSoldier> _standIns = [];
    private readonly Dictionary<HumanTask, bool> _inWorld = [];
    private readonly HashSet<Igi2AiSquadTask> _squadsRun = [];
    private readonly HostedLevelHooks _hooks = new();
    private MissionState? _mission;
    private HumanTask? _hostPlayer;
    private bool _bound;

    internal Igi2HostedLevel(TaskTree tasks, LevelTask root, Igi2LevelRun run, Igi2Sounds sounds,
        Igi2Soldiers soldiers, Igi2DetectionWorld detection, Igi2AiWorld ai, Igi2HostPlayerVisibility? visibility) {
        _tasks = tasks;
        Root = root;
        _run = run;
        _sounds = sounds;
        Soldiers = soldiers;
        Detection = detection;
        Ai = ai;
        Visibility = visibility;
    }

    public LevelTask Root { get; }
    public Igi2Soldiers Soldiers { get; }
    public Igi2DetectionWorld Detection { get; }
    public Igi2AiWorld Ai { get; }
    public Igi2HostPlayerVisibility? Visibility { get; }
    public IReadOnlyList<Igi2AlarmControlTask> Alarms { get; init; } = [];
    public IReadOnlyList<Igi2StationaryGunTask> Guns { get; init; } = [];
    public Igi2PickupList? Pickups { get; init; }
    public Particle2DModule? Particles { get; init; }
    public Igi2Grenades? Grenades { get; init; }
    public Igi2ExplosionWorld? Explosions { get; init; }
    public Igi2TitlePlayer? Player { get; init; }
    public Igi2WeaponTables? WeaponTables { get; init; }
    /// <summary>Loads a pickup model by resource name.</summary>
    public Func<string, MefModel?>? PickupModels { get; init; }
    /// <summary>Drops a gun at a place as a falling pickup. True when the gun was in the tables and put.</summary>
    public bool DropGun(string weaponId, Vector3d position, Matrix3f orientation) {
        ArgumentException.ThrowIfNullOrEmpty(weaponId);
        // Returns false without throwing when there is no pickup list or the weapon id is not in
        // the tables; the id is matched by exact ordinal comparison.
        if (Pickups is not { } pickups || WeaponTables?.WeaponTypes.FirstOrDefault(
                w => string.Equals(w.WeaponId, weaponId, StringComparison.Ordinal)) is not { } type)
            return false;
        // Falls back to a marker bound of 1 when the type has no fixed model or the model cannot
        // be loaded.
        float markerBound = 1f;
        if (type.FixedModel.Length > 0 && PickupModels?.Invoke(type.FixedModel) is { } model)
            markerBound = model.NativeMarkerBound;
        // The pickup takes the orientation as nine floats in row order, M11 through M33; Rows
        // turns such an array back into a matrix.
        float[] matrix = [orientation.M11, orientation.M12, orientation.M13, orientation.M21, orientation.M22,
            orientation.M23, orientation.M31, orientation.M32, orientation.M33];
        // The dropped gun carries one full clip of its first ammo type.
        int rounds = type.AmmoInfo(0, WeaponTables).RoundsPerClip;
        pickups.Add(Igi2GunPickup.Thrown(type, WeaponTables, position, matrix, 0f,
            true, true, rounds, null, markerBound));
        return true;
    }
    public Igi2GunCasings? Casings { get; init; }
    /// <summary>The host humans with the bodies that stand in for them.</summary>
    public IReadOnlyDictionary<HumanTask, Igi2HumanSoldier> HandedOver => _standIns;
    /// <summary>Ticks run for this level.</summary>
    public int Ticks { get; private set; }

    /// <summary>A squad's soldier stands in for a host human.</summary>
    public void StandFor(HumanTask host, Igi2AiSquadTask squad, Igi2HumanSoldierTask soldier) {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(soldier);
        _squads[host] = squad;
        if (soldier.Body is { } doll)
            _standIns[host] = doll;
    }

    /// <summary>A host human's spare lives, in order: each spawn puts the next body in its place.
    ///   Null when no soldier has a body.</summary>
    public IGuardLives? AddLives(HumanTask template,
        IEnumerable<(Igi2AiSquadTask Squad, Igi2HumanSoldierTask Soldier)> lives) {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(lives);
        var standing = new List<(Igi2AiSquadTask Squad, Igi2HumanSoldier Body)>();
        foreach (var (squad, soldier) in lives)
            if (soldier.Body is { } body) {
                standing.Add((squad, body));
                // Spare bodies start inactive so none acts or is hit until Spawn wears it.
                body.IsActive = false;
            }
        return standing.Count > 0 ? new GuardLives(this, template, standing) : null;
    }

    private sealed class GuardLives : IGuardLives {
        private Igi2HostedLevel _level;
        private HumanTask _template;
        private List<(Igi2AiSquadTask Squad, Igi2HumanSoldier Body)> _lives;
        private int _current;

        public GuardLives(Igi2HostedLevel level, HumanTask template,
            List<(Igi2AiSquadTask Squad, Igi2HumanSoldier Body)> lives) {
            _level = level;
            _template = template;
            _lives = lives;
            _current = -1;
        }

        /// <summary>
        /// Dead only after a life has been worn and its body has both died and finished the death
        /// animation; before the first Spawn it is never dead.
        /// </summary>
        public bool IsDead => _current >= 0
                              && _lives[_current].Body is { IsDead: true, IsDeathAnimationDone: true };

        /// <summary>
        /// The first call wears the first life; each later call retires the current body and wears
        /// the next. When the lives run out, the last body is left inactive and the index stays on
        /// it, so IsDead keeps reporting that body.
        /// </summary>
        public void Spawn() {
            if (_current >= 0)
                _lives[_current].Body.IsActive = false;
            if (_current + 1 >= _lives.Count)
                return;
            _current++;
            _level.Wear(_template, _lives[_current].Squad, _lives[_current].Body);
        }
    }

    private sealed class InWorld : IExplosionHitTarget {
        private readonly Igi2HumanSoldierTask _soldier;

        public InWorld(Igi2HumanSoldierTask soldier) {
            _soldier = soldier;
        }

        /// <summary>
        /// Explosions are joined for every soldier once, up front, so this gate keeps inactive
        /// spare bodies and bodies out of the world from taking blast damage.
        /// </summary>
        public void ExplosionHit(in ExplosionHit hit) {
            if (_soldier.Body is { IsActive: true })
                _soldier.ExplosionHit(in hit);
        }
    }

    /// <summary>
    /// Puts a spare life's body in place of the host human: the host is revived, and the body is
    /// active only while the host is in the world. Resetting the drawn tick forces the next Models
    /// call to rebuild, so the new body shows on the same tick.
    /// </summary>
    private void Wear(HumanTask host, Igi2AiSquadTask squad, Igi2HumanSoldier body) {
        _squads[host] = squad;
        _standIns[host] = body;
        if (_bound)
            host.Runner = this;
        host.IsDead = false;
        bool inWorld = ConditionalContainerGate.IsTaskActive(host);
        _inWorld[host] = inWorld;
        body.IsActive = inWorld;
        _drawnTick = -1;
    }

    public void EachTick(Action action) => _hooks.EachTick(action);
    public void OnLeave(Action action) => _hooks.OnLeave(action);

    /// <summary>Sets each stand-in active as its host human is in the world.</summary>
    public void Begin() => FollowWorld(initial: true);

    /// <summary>Join a host mission: its shots and explosions reach the level's guards and, when there
    ///   is one, the level's player.</summary>
    public void JoinTo(MissionState mission, GameTask levelRoot, float damageScale = 1f) {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(levelRoot);
        // The squads' eyes also see the host level's humans.
        Ai.OtherHumans = [.. levelRoot.DescendantsAndSelf().OfType<IHumanAiEventTarget>()];
        mission.Bodies.Add(new Igi2ShootableSoldiers(
            Root.Descendants().OfType<Igi2HumanSoldierTask>()) { DamageScale = damageScale });
        mission.Joined.ExplosionDamageScale = damageScale;
        // A soldier is hit by explosions only while its body is in the world.
        foreach (var soldier in Root.Descendants().OfType<Igi2HumanSoldierTask>()) {
            mission.Joined.JoinExplosions(new InWorld(soldier));
            mission.Joined.JoinHumans(soldier);
        }
        foreach (var body in Soldiers.Bodies)
            mission.Joined.JoinSeen(body);
        // The level's player is shot and blasted as the host's gameplay player.
        if (Player is { } titlePlayer && PlayerSpawn.FindGameplayTask(levelRoot) is { } host) {
            mission.Bodies.Add(new Igi2ShootablePlayer(host, titlePlayer.Human) { DamageScale = damageScale });
            mission.Joined.JoinExplosions(host);
            _hostPlayer = host;
            _mission = mission;
        }
        if (Visibility is not null)
            mission.Joined.JoinHumans(Visibility);
    }

    /// <summary>The walk runs the host humans through this level, and ends each of its ticks here.</summary>
    public void BindTo(LevelRun walk) {
        ArgumentNullException.ThrowIfNull(walk);
        // Only hosts given through StandFor before this call are routed here; hosts worn later by
        // spare lives are set when worn.
        foreach (var squad in _squads.Keys)
            squad.Runner = this;
        _bound = true;
        walk.AddTickEnd(EndTick);
    }

    /// <summary>A host human runs the squad standing in for it, once a tick.</summary>
    void ITaskRun<HumanTask>.Run(HumanTask task, LevelRun level) {
        if (_squads.TryGetValue(task, out var squad))
            RunSquadOnce(squad);
    }

    /// <summary>
    /// Several host humans can share one squad, and each asks for it in the same tick; the set
    /// makes the squad run at most once per tick however many hosts point to it.
    /// </summary>
    private void RunSquadOnce(Igi2AiSquadTask squad) {
        if (_squadsRun.Add(squad))
            _run.Run(squad);
    }

    /// <summary>Runs the level's own step, then finishes the tick.</summary>
    public void Tick() {
        _run.Tick();
        Finish();
    }

    private int _drawnTick = -1;
    private TitleWorldModel[] _drawn = [];

    /// <summary>
    /// Builds the model list at most once per tick and hands back the same array for repeated calls
    /// within that tick.
    /// </summary>
    public IReadOnlyList<TitleWorldModel> Models() {
        if (_drawnTick != Ticks) {
            var result = new List<TitleWorldModel>();
            if (Pickups is { } pickups)
                result.AddRange(pickups.Items.Select(p => new TitleWorldModel(
                    p.WeaponType.FixedModel, p.Position, Rows(p.Orientation))));
            if (Grenades is { } grenades) {
                result.AddRange(grenades.Flying.Select(g => new TitleWorldModel(
                    g.Model, g.Position, Rows(g.Orientation))));
                result.AddRange(grenades.Dynamic.Tasks.OfType<Igi2ImpactGrenade>()
                    .Where(g => g.Parameters.Model.Length != 0)
                    .Select(g => new TitleWorldModel(g.Parameters.Model, g.Position, Rows(g.Orientation))));
                result.AddRange(grenades.Dynamic.Tasks.OfType<Igi2Missile>()
                    .Select(m => new TitleWorldModel(m.Model, m.Position, Rows(m.Body.Orientation))));
            }
            foreach (var (host, body) in _standIns)
                if (_inWorld.GetValueOrDefault(host) && body.Model is { } frozen)
                    result.AddRange(Igi2BodyFrame.Build(body, body.BodyPose(), frozen.Name,
                        body.Weapon.Inventory?.Current?.WeaponType.FixedModel, Ticks,
                        body.Weapon.Firing?.Flashes));
            if (Casings is { } casings)
                result.AddRange(casings.Models());
            if (Explosions is { } explosions)
                result.AddRange(ExplosionPieceModels.Of(explosions, Ticks));
            _drawn = result.ToArray();
            _drawnTick = Ticks;
        }
        return _drawn;
    }

    /// <summary>Runs the leave hooks, resets the visibility and deletes the level from the host's tree.</summary>
    public void Leave() {
        _hooks.RunLeave();
        Visibility?.Reset();
        // A level already taken out of the tree is not deleted a second time.
        if (Root.Parent is not null)
            _tasks.Delete(Root);
    }

    /// <summary>
    /// Runs once per host tick through the walk's tick end, so the set of squads run this tick is
    /// cleared here; without the clear no squad would run again after its first tick.
    /// </summary>
    private void EndTick() {
        _run.EndHostedTick();
        _squadsRun.Clear();
        Finish();
    }

    private void FollowWorld(bool initial) {
        foreach (var (host, body) in _standIns) {
            bool inWorld = ConditionalContainerGate.IsTaskActive(host);
            // On the first call every body is set, even one whose state matches the default of
            // false; after that a body is touched only when its host's presence changes, so states
            // set elsewhere between changes are left alone.
            if (initial || _inWorld.GetValueOrDefault(host) != inWorld) {
                _inWorld[host] = inWorld;
                body.IsActive = inWorld;
            }
        }
    }

    private void Finish() {
        foreach (var alarm in Alarms)
            _run.Run(alarm);
        foreach (var gun in Guns)
            _run.Run(gun);
        _hooks.RunTick();
        FollowWorld(initial: false);
        Visibility?.Update();
        Pickups?.Run();
        Casings?.Run();
        _sounds.Run();
        Ticks++;
        // The level player's death is the host player's.
        if (Player?.Human is { IsDead: true } && _hostPlayer is { IsDead: false } player) {
            player.IsDead = true;
            if (_mission is not null)
                _mission.IsPlayerDead = true;
        }
        // Deaths pass one way: a dead body kills its host, but a live body never revives a host;
        // only Wear does that.
        foreach (var (host, body) in _standIns)
            if (body.IsDead && !host.IsDead)
                host.IsDead = true;
    }

    private static Matrix3f Rows(float[] m) => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
}
