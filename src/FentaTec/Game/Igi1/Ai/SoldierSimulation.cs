using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace FentaTec.Game.Igi1.Ai
{
    // Coordinator only: construction, lifecycle and cross-collaborator
    // wiring.  All mechanics live in the collaborators, which share
    // `_context`.
    /// <summary>Per-tick AI soldier simulation and its collaborators.</summary>
    public sealed class SoldierSimulation : IHumanEvents
    {
        private const string LogCategory = "Soldier";

        private readonly SoldierPlayerBody _playerBody = new SoldierPlayerBody();
        // The partners' own stand-in bodies, by partner; a partner without one casts the player's.
        private readonly Dictionary<object, SoldierPlayerBody> _partnerBodies = new();
        private readonly IFentaTecLogger _logger;
        private bool _disposed;
        private bool _alarmWasOn;
        private GameTask _levelRoot;
        private IReadOnlyDictionary<int, GraphFile> _graphs;
        private LevelUpdateWalker _walker;
        public const float KnifeUnawareDamageFactor = 1000f;
        public const int GeneratedBodyLingerTicks = 300;
        private readonly SoldierContext _context;
        private readonly SoldierNoiseBroadcaster _noise;
        private readonly SoldierSightQueries _sight;
        private readonly SoldierBinocularScan _binoculars;
        private readonly SoldierBodyQueries _bodies;
        private readonly SoldierCutsceneStaging _staging;
        private readonly SoldierFootsteps _footsteps;
        private readonly SoldierDamage _damage;
        private readonly SoldierGunShotRounds _rounds;
        private readonly SoldierWeaponFire _fire;
        private readonly GuardGeneratorSpawner _generators;
        private readonly SoldierBrainBinder _brains;
        private readonly SoldierRagdolls _ragdolls;
        private readonly SoldierDiagnostics _diagnostics;

        private readonly HashSet<SoldierView> _combatClipMissing =
            new HashSet<SoldierView>();
        private readonly HashSet<GameTask> _unwalkedSoldiers =
            new HashSet<GameTask>(ReferenceEqualityComparer.Instance);

        internal HashSet<SoldierView> Ticked { get; } =
            new HashSet<SoldierView>(ReferenceEqualityComparer.Instance);

        internal int LastDetectionShoutTick { get; set; } = -1;

        /// <summary>Id of the soldier being ticked, exposed for diagnostics.</summary>
        public static int TickingSoldierId { get; set; } = -1;

        // Clip events that release a grenade throw and a close-combat strike.
        private const int ThrowReleaseEvent = 11;
        private const int CloseCombatHitEvent = 12;
        /// <summary>Ticks a hostile must keep the player in sight before its
        /// threat urgency reaches its peak.</summary>
        public const int SureTicks = 45;
        public const double AimReachUnits = 1.2288e+06;
        internal const double ProbeAboveInUnits = 2048d;
        internal const double PickChestUnits = 3686d;
        internal const double PickCullRadiusUnits = 8192d;
        private readonly HashSet<SoldierView> _releasedThisEntry =
            new HashSet<SoldierView>();
        private readonly Dictionary<SoldierView, int> _releasedState =
            new Dictionary<SoldierView, int>();
        internal System.Action<string, Vector3d, Func<Vector3d>> ScriptSound;
        internal Action<int, bool, WeaponType, Vector3d> WeaponSound;
        internal Action<Vector3d, float> MeleeStrikeSink;
        internal AnimTriggerRegistry AnimationTriggers;
        /// <summary>Optional per-tick scale applied to animation-driven actor motion.</summary>
        internal Func<float> PlayerDeltaTranslationScale;
        internal GrenadeSimulation Grenades;
        internal DoorRegistry Doors;
        internal AiAlarmControlRegistry AlarmControls;
        internal GunPickupRegistry DroppedWeaponPickups;
        internal ScriptVarRegistry ScriptVariables;
        private ElevatorRegistry _elevators;

        private readonly List<(Vector3d Where, float Urgency)> _threats =
            new List<(Vector3d, float)>();
        /// <summary>The tick at which each brain first saw the player.</summary>
        private readonly Dictionary<Igi1HumanAi, int> _seenSince =
            new Dictionary<Igi1HumanAi, int>();

        /// <summary>Scope glints: every hostile that sees the player while
        /// carrying a scoped weapon.</summary>
        private readonly List<(Vector3d Origin, float Urgency)> _glints =
            new List<(Vector3d, float)>();

        public SoldierSimulation(IFentaTecLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _context = new SoldierContext(_logger);
            Action<string, Vector3d, Func<Vector3d>> scriptSound =
                (name, at, follow) => ScriptSound?.Invoke(name, at, follow);
            _noise = new SoldierNoiseBroadcaster(_context);
            _sight = new SoldierSightQueries(_context, scriptSound);
            _binoculars = new SoldierBinocularScan(_context);
            _bodies = new SoldierBodyQueries(_context);
            _staging = new SoldierCutsceneStaging(_context);
            _footsteps = new SoldierFootsteps(_context);
            _damage = new SoldierDamage(_context, _footsteps, scriptSound);
            _footsteps.LandSound = (sound, at) => scriptSound(sound, at, null);
            _rounds = new SoldierGunShotRounds(_context, _sight, _noise);
            _rounds.PickupsMade = () => DroppedWeaponPickups?.MadeCount ?? 0L;
            _fire = new SoldierWeaponFire(_context, _rounds, _noise);
            _generators = new GuardGeneratorSpawner(_context, _sight, Enlist);
            _brains = new SoldierBrainBinder(_context, _sight, Enlist);
            _ragdolls = new SoldierRagdolls(_context);
            _diagnostics = new SoldierDiagnostics(_context);
        }

        internal Func<SoldierEnemy> Enemy { get; set; }

        internal bool CollectDiagnostics { get; set; }

        internal void Retire() => _disposed = true;
        /// <summary>
        /// Runs one soldier's frame. The order matters: clip events fire on the clip that just
        /// ended, the brain thinks before damage can end the tick, combat state is set before the
        /// clip is chosen, and placement comes last.
        /// </summary>
        internal void TickSoldier(SoldierView view, Igi1HumanAi brain)
        {
            // An inactive task, or a soldier already ticked this frame, is
            // left alone.
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier) ||
                !Ticked.Add(view)) return;
            // The id stays set after this method returns; FinishTick sets it back to -1 once every
            // soldier has run.
            TickingSoldierId = view.Soldier.Id;
            bool collectDiagnostics = CollectDiagnostics;
            // With no enemy source, default gives a dead enemy, so no soldier can see a target.
            SoldierEnemy enemy = Enemy?.Invoke() ?? default;
            bool enemyAlive = enemy.Alive;
            bool enemyCrouching = enemy.Crouching;
            /*  With known feet, the detection mark sits a stance-dependent
                height above them; otherwise the eye is used as is.        */
            Vector3d enemyFeet = enemy.Feet ?? enemy.Eye;
            Vector3d enemyEye = enemy.Feet != null
                ? new Vector3d(
                    enemyFeet.X,
                    enemyFeet.Y,
                    enemyFeet.Z + Igi1HumanAi.DetectionMarkAboveFeet(
                        enemyCrouching))
                : enemy.Eye;

            // The origin is stored before view.Tick moves the body, so code that runs later can
            // compare this position with the one after the tick.
            var position = _context.FindAgent(view);
            if (position != null)
                position.OriginBeforeTick = SoldierContext.OccupantOrigin(view);

            view.Tick();
            // The bone-0 clip is taken before any state change this tick. The release and footstep
            // checks below use it to tell whether the clip was replaced since then.
            BoneClip idleClip = view.Bones.SourceOf(0);
            int animationBeforeTick = view.CurrentAnimation;
            // A dead body plays no clip sounds; TickCorpse handles it further down.
            if (!view.IsDead &&
                view.Bones.SourceOf(0) is { } completedBody) PlayClipEvents(
                view,
                brain,
                completedBody);

            var agent = _context.FindAgent(view);
            if (agent is { IsCutsceneActor: true })
                _staging.AttachStagedActor(agent);
            // This flag is read before the combat state picks a new clip, because the clip that is
            // still ending belongs to the animation the brain asked for. The brain is told only
            // after the fire step.
            bool requestedAnimationFinished =
                brain.RequestedAnimation >= 0 &&
                view.Bones.SourceOf(0) is { EndedThisTick: true };
            if (agent is { IsCutsceneActor: true }) RideStagedGround(
                view,
                brain,
                agent);

            // A corpse returns before the brain, combat and fire steps run, so a dead soldier
            // never thinks or shoots.
            if (view.IsDead) { TickCorpse(view, brain); return; }

            (double travel, double sideTravel) = ClipTravel(view, brain,
                collectDiagnostics);
            bool buttonDown = false;
            bool buttonWasDown = false;
            // Id -1 means the soldier has no alarm control. A missing registry or an unknown id
            // leaves both button flags false.
            if (brain.AlarmControlId != -1 &&
                (AlarmControls?.TryGet(brain.AlarmControlId,
                    out AiAlarmControlState alarmControl) ?? false))
            {
                buttonDown = alarmControl.IsOn;
                buttonWasDown = alarmControl.WasOn;
            }
            brain.HumanDead = _context.HealthOf(view).IsDead;
            // The brain gets TickCount - 1. BeginTick has already advanced the counter, so this is
            // the number of the tick that just finished.
            brain.TickAmong(
                TickCount - 1,
                _sight.CandidatesFor(
                    view,
                    brain,
                    enemyFeet,
                    enemyEye,
                    enemyAlive,
                    enemyCrouching),
                travel,
                buttonDown,
                buttonWasDown,
                sideTravel);

            // The aim is copied now, after the brain has picked its target. Damage and the combat
            // step below can change the brain, and the shot must still use this aim.
            Vector3d aimFeet = brain.TargetFeet;
            bool aimCrouching = brain.TargetCrouching;

            /*  A round that killed him while pending ends his tick here.  */
            if (_damage.TryDieOfPendingRound(view))
            {
                // The dying soldier is placed and his weapon sound is sent with fired = false, so
                // any loop that was playing stops. The tick ends here without combat or fire.
                view.PlaceAt(brain.Position, view.Orientation);
                if (_context.FindAgent(view) is { } dead)
                {
                    dead.FiredThisTick = false;
                    WeaponSound?.Invoke(
                        brain.RuntimeId,
                        false,
                        dead.WeaponType,
                        brain.Position);
                }
                return;
            }

            if (agent != null && collectDiagnostics &&
                brain.Arm == AiCombatArm.Gunner)
                _diagnostics.ReportGunner(brain, ScriptVariables);

            if (collectDiagnostics) _diagnostics.ReportDrained(brain);

            // The fire flag is cleared before TickBody and FireAndSound, so only a round fired in
            // this tick sets it again.
            if (agent != null) agent.FiredThisTick = false;

            int? combatState = TickBody(view, brain, collectDiagnostics);

            // Releases run before SoldierClipSelection.Play, which can swap the bone-0 clip. After
            // the swap, the identity check in ReleaseOnClipEvents would reject the event.
            ReleaseOnClipEvents(view, brain, agent, idleClip, combatState);

            SoldierClipSelection.Play(
                view,
                brain,
                combatState,
                _combatClipMissing);
            SoldierClipSelection.StepBody(
                view,
                brain,
                idleClip,
                animationBeforeTick,
                travel,
                sideTravel);

            FireAndSound(view, brain, agent, aimFeet, aimCrouching);
            if (requestedAnimationFinished)
                brain.ReportAnimationFinished();
            if (!view.IsDead)
            {
                BoneClip footstepBone = view.Bones.SourceOf(0);
                /*  A footstep on the current clip, or one at the current
                    time of a clip that replaced the one ticked earlier.  */
                if (footstepBone is not null &&
                    (footstepBone.UpcomingEvent(1010) ||
                    !ReferenceEquals(footstepBone, idleClip) &&
                    footstepBone.HasEventAtCurrentTime(1010)))
                    _footsteps.ReportFootstep(
                        view,
                        brain.Body.CrouchByte);
            }
            if (brain.Body.LandedThisTick) _footsteps.ReportLanding(view);
            // The body is placed last, so the render sees every move made this tick: root motion,
            // separation, platforms and recoil.
            view.PlaceAt(brain.Position, brain.Orientation);
            // Recoil is added to the pitch only while the body looks along the view; otherwise the
            // view is held level.
            view.LookAlong(
                brain.Body.LooksAlongView
                    ? brain.ViewPitch + brain.RecoilPitch
                    : 0f);
        }

        /// <summary>
        /// Binds a brain to every soldier of the level and resets the
        /// per-level state. Returns the number of brains bound.
        /// </summary>
        public int Animate(
            IReadOnlyDictionary<int, GraphFile> graphs,
            WorldTraceCast sight = null,
            ResourceRegistry scripts = null,
            NativeRegistry natives = null,
            GameTask levelRoot = null,
            HumanAiConfigRegistry config = null,
            AiDifficulty difficulty = AiDifficulty.Normal,
            ScriptVarRegistry variables = null,
            LevelExpressionRuntime expressions = null)
        {
            ArgumentNullException.ThrowIfNull(graphs);
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Sight traces block on solids and terrain only. Triggers are left out so that trigger
            // volumes do not block a soldier's view.
            _context.Sight = sight == null
                ? null
                : WorldTrace.AsRayCast(
                    sight,
                    WorldTraceMask.World);
            _context.SightTrace = sight;
            _sight.SightTraceForTesting = sight;
            // Every per-level table is cleared before BindBrains runs, so nothing from the
            // previous level remains. This includes the alarm-control registry, which is rebuilt
            // below.
            Brains.Clear();
            _rounds.Clear();
            _damage.ClearForLevel();
            BrainsByRuntimeId.Clear();
            _generators.GuardGenerators.Clear();
            _generators.GuardExpressions = expressions ?? (variables == null
                ? null
                : new LevelExpressionRuntime(variables));
            ScriptVariables = variables;
            // -1 means no shout yet, so the first detection of the level can shout at once.
            LastDetectionShoutTick = -1;
            _context.ForgetCombat();
            _context.ForgetHealth();
            _brains.ClearActivations();
            _context.PlayerTarget =
                new AiCombatTarget("HumanPlayer");
            _levelRoot = levelRoot;
            _graphs = graphs;
            // With no level root, the phase map is empty and nothing gets a vision phase.
            IReadOnlyDictionary<GameTask, int> phases = levelRoot == null
                ? new Dictionary<GameTask, int>()
                : AiVisionPhases.Assign(levelRoot).Phases;
            _context.PlayerTeam = levelRoot != null &&
                PlayerSpawn.TryFindGameplay(levelRoot, out PlayerSpawnPoint playerSpawn)
                ? playerSpawn.Team : 0;
            _context.PlayerTask = levelRoot is null
                ? null
                : PlayerSpawn.FindGameplayTask(levelRoot);
            Humans.Clear();
            if (levelRoot != null)
                Humans.AddRange(levelRoot.DescendantsAndSelf()
                    .OfType<IHumanAiEventTarget>());
            AlarmControls = levelRoot != null && variables != null
                ? AiAlarmControlRegistry.Build(levelRoot, variables)
                : null;
            (int attached, int staticMissions, int standingByRequest,
                Dictionary<int, int> parked) =
                _brains.BindBrains(
                    graphs,
                    sight,
                    scripts,
                    natives,
                    levelRoot,
                    phases,
                    config,
                    difficulty,
                    Doors,
                    AlarmControls);
            _generators.PrepareGuardGenerators(levelRoot);
            _brains.LogCensus((attached, staticMissions, standingByRequest, parked));
            // Returns the brains bound by BindBrains plus any registered through Enlist while
            // binding.
            return Brains.Count;
        }

        /// <summary>
        /// Loads the mission's soldiers into the roster: every soldier under
        /// <paramref name="levelRoot"/> gets a body posed by his skeleton's clips, in one group
        /// per model he names, standing on the ground below his declared place. Returns the
        /// groups, ready to draw. A soldier whose clips or model do not resolve is left out, and
        /// logged.
        /// </summary>
        public IReadOnlyList<SoldierLoadedGroup> Load(
            LoadedMission mission,
            GameTask levelRoot,
            IGroundHeightField terrain = null,
            WorldRayCast cast = null)
        {
            ArgumentNullException.ThrowIfNull(mission);
            ArgumentNullException.ThrowIfNull(levelRoot);
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A load replaces the soldiers of whatever mission was loaded before.
            Clear();
            _context.Terrain = terrain;
            _context.Cast = cast;
            _levelRoot = levelRoot;
            var loaded = new List<SoldierLoadedGroup>();
            var byModel = new Dictionary<string, SoldierLoadedGroup>(
                StringComparer.OrdinalIgnoreCase);
            // A model that could not be posed once is not tried again for the next soldier.
            var unposed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int skipped = 0;
            foreach (HumanSoldierTask soldier in levelRoot.Descendants()
                .OfType<HumanSoldierTask>())
            {
                string model = soldier.SoldierModel;
                if (string.IsNullOrEmpty(model) || unposed.Contains(model))
                {
                    skipped++;
                    continue;
                }
                if (!mission.TryGetAnimationSet(soldier.BoneHierarchy,
                    out BoneAnimationSet set))
                {
                    _logger.Warning(LogCategory,
                        $"'{soldier.Name}' names skeleton {soldier.BoneHierarchy}, which no pack animates.");
                    skipped++;
                    continue;
                }
                SoldierView view = new SoldierView(soldier, set);
                // The group's first soldier poses the model; the others share its mesh.
                if (!byModel.TryGetValue(model, out SoldierLoadedGroup group))
                {
                    if (!SoldierBodyModel.TryPose(mission, model, view, _logger,
                        out SoldierBodyModel body, out MeshGeometry geometry,
                        out Vertex3D[] standSkin))
                    {
                        unposed.Add(model);
                        skipped++;
                        continue;
                    }
                    group = new SoldierLoadedGroup(new SoldierModelGroup(body), model,
                        view, geometry, standSkin);
                    byModel[model] = group;
                    loaded.Add(group);
                    Roster.Add(group.Roster);
                }
                group.Roster.Add(new SoldierAgent(view,
                    Stand(soldier, group.Roster, terrain, cast))
                {
                    IsCutsceneActor = CinematicActor.IsStaged(soldier)
                });
            }
            _logger.Information(LogCategory,
                $"{loaded.Sum(static g => g.Roster.Agents.Count)} soldier(s) loaded in {loaded.Count} group(s)"
                + (skipped > 0 ? $", {skipped} left out." : "."));
            return loaded;
        }

        /// <summary>
        /// Puts each loaded soldier's weapon in his hand, with a full clip: the <c>Gun</c> of his
        /// inventory in the lowest slot whose ID the roster knows. A soldier with none is left
        /// unarmed. Returns how many soldiers were armed.
        /// </summary>
        public int Arm(LoadedMission mission, WeaponTypeRegistry roster)
        {
            ArgumentNullException.ThrowIfNull(mission);
            ArgumentNullException.ThrowIfNull(roster);
            ObjectDisposedException.ThrowIf(_disposed, this);
            int armed = 0;
            foreach (SoldierModelGroup group in Roster)
            {
                foreach (SoldierAgent agent in group.Agents)
                {
                    WeaponType weapon = null;
                    int lowest = int.MaxValue;
                    foreach (GameTask child in agent.View.Soldier.Children)
                    {
                        if (child is not DeclaredTask gun
                            || !string.Equals(gun.Type.Name, Igi1GunTask.TypeName, StringComparison.Ordinal)
                            || !gun.TryGetValue("ID", out object id) || id is not string scriptId
                            || !roster.TryGetByScriptId(scriptId, out WeaponType found))
                            continue;
                        // A gun without a slot counts as slot 0; the first of equal slots wins.
                        int slot = gun.TryGetValue("Slot", out object declared) && declared is int n ? n : 0;
                        if (slot < lowest)
                        {
                            weapon = found;
                            lowest = slot;
                        }
                    }
                    agent.WeaponType = weapon;
                    agent.CarriedWeaponType = weapon;
                    agent.AmmoInClip = weapon?.RoundsPerClip ?? 0;
                    if (weapon != null) armed++;
                }
            }
            _logger.Information(LogCategory, $"{armed} soldier(s) armed.");
            return armed;
        }

        /// <summary>
        /// Forgets the loaded soldiers and what is kept about them: the roster, the brains, the
        /// bodies' state, the rounds and the per-level tables, so the next mission loads afresh.
        /// A retired simulation may still be cleared.
        /// </summary>
        public void Clear()
        {
            _context.ForgetBodyState();
            _context.ClearBrains();
            _context.ViewsByTask.Clear();
            _context.ForgetGroundSnaps();
            Roster.Clear();
            Humans.Clear();
            Ticked.Clear();
            _rounds.Clear();
            _damage.ClearForLevel();
            _footsteps.Clear();
            _generators.GuardGenerators.Clear();
            _brains.ClearActivations();
            _ragdolls.ForgetRigs();
            _combatClipMissing.Clear();
            _unwalkedSoldiers.Clear();
            _releasedThisEntry.Clear();
            _releasedState.Clear();
            _seenSince.Clear();
            _threats.Clear();
            _glints.Clear();
            _puppetShotsSeen.Clear();
            _puppetShots.Clear();
        }

        public void LogAiSummary()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _diagnostics.LogAiSummary();
        }

        public void BeginTick(Func<SoldierEnemy> enemy)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(enemy);
            // The counter advances once per frame, before any soldier ticks. This tick's soldiers
            // and ThreatTimes all read the new value.
            _context.TickCount++;
            Enemy = enemy;
            // Clearing Ticked here lets every soldier tick once again in the new frame.
            Ticked.Clear();
            // The empty category asks whether debug logging is on at all. Diagnostics cost
            // something in each soldier's tick, so they run only when that output would be
            // written.
            CollectDiagnostics = _logger.IsEnabled(LogLevel.Debug, "");
            if (CollectDiagnostics) _diagnostics.Heartbeat();
        }

        public void PublishCollisionBodies()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _bodies.SyncCollisionBodies();
        }

        public void AttachTo(LevelUpdateWalker walker)
        {
            ArgumentNullException.ThrowIfNull(walker);
            ObjectDisposedException.ThrowIf(_disposed, this);
            _walker = walker;
            // Several brains can share one soldier task. Distinct binds each task once, and
            // TickSoldierTask then runs every brain on it.
            foreach (HumanTask task in Brains.Keys
                .Select(view => view.Soldier)
                .Distinct(ReferenceEqualityComparer.Instance)
                .Cast<HumanTask>())
            {
                task.Runner = new WalkedTask<HumanTask>((soldierTask, level) =>
                {
                    // The soldier ticks before its children, so a task nested under a soldier sees
                    // him already moved for this frame.
                    TickSoldierTask(soldierTask);
                    level.RunChildren(soldierTask);
                });
            }
            /*  A placed generator ticks where the walk reaches it.  */
            foreach (GuardGeneratorTask generator in _generators.AllGenerators)
                generator.Runner = new WalkedTask<GuardGeneratorTask>((task, level) =>
                {
                    _generators.TickGuardGenerator(task);
                    level.RunChildren(task);
                });
            Doors?.AttachTo(walker, DoorTicked);
            AlarmControls?.AttachTo(walker, () => TickCount,
                _ => AlarmControlTicked());
        }

        /// <summary>
        /// Drive the brains from a standalone tick clock, without a level
        /// walk: generators, doors and alarm controls tick first, then every
        /// soldier with a brain.
        /// </summary>
        internal void TickStandalone(SoldierEnemy enemy)
        {
            BeginTick(() => enemy);
            // ToArray takes a copy of the list, so a generator can add to the generators while
            // this loop runs.
            foreach (GuardGeneratorTask generator in
                _generators.AllGenerators.ToArray())
                _generators.TickGuardGenerator(generator);
            if (Doors is { } doors)
                foreach (PlacedDoor door in doors.Doors)
                {
                    doors.Tick(door);
                    DoorTicked(door);
                }
            if (AlarmControls is { } controls)
            {
                controls.Tick(TickCount);
                AlarmControlTicked();
            }

            // Soldiers tick after generators, doors and alarms. A guard spawned this tick, or a
            // door that opened, is seen in the same frame.
            foreach (var (view, brain) in Brains)
                TickSoldier(view, brain);
        }

        /// <summary>
        /// Phase two of a soldier frame, after the level walk: ticks every
        /// live soldier the walk did not reach, marches the rounds in flight,
        /// stages cutscene actors onto vehicles and republishes the
        /// collision bodies.
        /// </summary>
        internal void FinishTick()
        {
            bool collectDiagnostics = CollectDiagnostics;
            // This sweep runs only with a walker. In standalone mode TickStandalone already ticked
            // every brain.
            if (_walker != null)
                foreach (var (view, brain) in Brains)
                {
                    if (Ticked.Contains(view) ||
                        !ConditionalContainerGate.IsTaskActive(view.Soldier))
                        continue;
                    // The warning is logged once per soldier task. Later ticks of the same task
                    // still run, but without logging again.
                    if (_unwalkedSoldiers.Add(view.Soldier))
                        _logger.Warning(
                            LogCategory,
                            $"{view.Soldier.Name} is live but the level walk did not reach it; ticking it after the walk.");
                    TickSoldier(view, brain);
                }
            // The id is reset before the shared passes that follow, so they are not credited to
            // the last soldier ticked.
            TickingSoldierId = -1;
            // Rounds move after every soldier has fired, so a round fired this frame is moved in
            // this same pass.
            _rounds.MarchRounds();
            _staging.AttachStagedActorsToVehicles();
            // Bodies are published after staging moves the cutscene actors, so hit tests use where
            // the actors really are.
            _bodies.SyncCollisionBodies();
            if (collectDiagnostics) _diagnostics.ReportCombat(RoundsFired);
        }

        /// <summary>
        /// Phase three: ticks the dropped-weapon pickups and advances the
        /// bodies that have no brain of their own.
        /// </summary>
        internal void TickAfterCorpses()
        {
            DroppedWeaponPickups?.Tick(RagdollWorldForCorpses());
            /*  A soldier with a brain is ticked through TickSoldier; only
                the others are advanced here.                               */
            foreach (SoldierModelGroup group in Roster)
                if (group.Body is { Model: not null })
                    foreach (SoldierAgent agent in group.Agents)
                        if (!Brains.ContainsKey(agent.View))
                            agent.View.Tick();
        }

        /// <summary>
        /// Mirrors a door's state into the collision index: passability,
        /// transform (including an elevator's displacement) and sight opening.
        /// </summary>
        internal void DoorTicked(PlacedDoor door)
        {
            ObjectCollisionIndex solids = _context.Solids;
            // Without a collision index a door changes nothing that soldiers can sense.
            if (solids == null) return;
            solids.SetPassable(door.Task, door.State.IsFullyOpen);
            Vector3d displacement = _elevators?.GetCurrentDisplacement(door.Task)
                ?? default;
            // A transform update runs only on a change: a door that moved, or an elevator that is
            // away from rest.
            if (door.State.TransformChangedThisTick ||
                displacement != default)
                solids.UpdateTransform(
                    door.Task,
                    door.DrawPosition + displacement,
                    door.DrawOrientation);
            // A door that is not fully closed lets sight through. An elevator's displacement moves
            // that opening along with it.
            solids.SetSightOpening(
                door.Task,
                !door.State.IsFullyClosed,
                displacement);
        }

        internal void AlarmControlTicked()
        {
            bool anyOn = AlarmControls?.AnyOn ?? false;
            // Only a change of state is logged. This gives one line when the alarm turns on and
            // one when it turns off.
            if (anyOn == _alarmWasOn) return;
            _alarmWasOn = anyOn;
            _logger.Information(
                $"{LogCategory}.Alarm",
                $"mission alarm {(anyOn ? "ON" : "OFF")} at tick {TickCount}.");
        }

        // === Adapters =========================================================

        void IHumanEvents.SendEvent(HumanTask human, in HumanAiEvent aiEvent) =>
            _noise.Deliver(human, in aiEvent);

        bool IHumanEvents.EvaluateWeaponCollision(
            HumanTask soldier,
            in WeaponCollisionQuery query)
        {
            // A round never strikes its own shooter, nor the body the query says to skip.
            if (ReferenceEquals(soldier, query.Shooter) ||
                ReferenceEquals(soldier, query.Ignore)) return false;
            /*  A shot collides with anyone but the shooter's own team.  */
            return query.Shooter is not HumanTask shooter ||
                shooter.Team != soldier.Team;
        }

        void IHumanEvents.WeaponHit(
            HumanTask soldier,
            in WeaponHit hit)
        {
            if (!_context.ViewsByTask.TryGetValue(
                soldier,
                out SoldierView view))
                return;
            // Column two of the orientation is the body's up axis. It helps place the hit point
            // when the shared hit carries no IGI-1 context.
            Matrix3f orientation = view.Orientation;
            Vector3f upward = new Vector3f(
                orientation.M12,
                orientation.M22,
                orientation.M32);
            _damage.TakeRound(
                view,
                hit.Context as Igi1WeaponHit ??
                    Igi1WeaponHit.FromShared(
                        in hit,
                        Igi1WeaponHit.Meet(
                            in hit,
                            view.Position,
                            upward)));
        }

		void IHumanEvents.ExplosionHit(
			HumanTask soldier,
			in ExplosionHit hit)
			{
				// A task with no bound view is not a soldier of this simulation, so the blast is
				// ignored.
				if (!_context.ViewsByTask.TryGetValue(soldier, out var view))
                {
                    return;
                }
				var radial = hit.Context as Igi1ExplosionHit ??
                    Igi1ExplosionHit.FromShared(in hit);
				_damage.TakeExplosion(view,
                    radial.Position,
                    radial.RadiusUnits,
                    radial.FalloffUnits,
                    radial.DamageFactor);
			}

        /// <summary>The soldier view bound to this task, or null.</summary>
        public SoldierView ViewOf(HumanTask task) =>
            _context.ViewsByTask.TryGetValue(task, out SoldierView view)
                ? view : null;

        // === Behavior =========================================================

        private void Enlist(SoldierView view)
        {
            _rounds.AddGunShotTask(view);
            TakeEvents(view);
        }

        private void TakeEvents(SoldierView view)
        {
            // A task is bound to its view before events are routed. The IHumanEvents adapters look
            // soldiers up in this map.
            _context.ViewsByTask[view.Soldier] = view;
            view.Soldier.Events = this;
            // The body asks the brain each time it needs the crouch state, so it stays correct
            // after a rebind. With no brain the soldier counts as standing.
            view.Soldier.Body = new Igi1SoldierBody(
                view,
                () => Brains.TryGetValue(view, out var brain) &&
                    brain.IsCrouching);
        }

        /// <summary>
        /// Ticks every brain whose soldier is this task.
        /// </summary>
        private void TickSoldierTask(GameTask task)
        {
            foreach (var (view, brain) in Brains)
                if (ReferenceEquals(view.Soldier, task))
                    TickSoldier(view, brain);
        }

        /// <summary>Plays the sounds bound to the clip events this clip
        /// crossed; without trigger definitions only the right-hand punch
        /// event sounds.</summary>
        private void PlayClipEvents(SoldierView view, Igi1HumanAi brain,
            BoneClip bone0)
        {
            if (AnimationTriggers != null)
            {
                // Each trigger is checked on its own, so one clip can sound several triggers in a
                // single tick. An attached trigger's sound follows the body.
                foreach (var definition in AnimationTriggers.Definitions.Values)
                    if (bone0.CrossedEvent(definition.EventId))
                        ScriptSound?.Invoke(
                            definition.Resource,
                            view.Position,
                            definition.Attached ? () => view.Position : null);
            }
            else if (bone0.CrossedEvent(1052))
                ScriptSound?.Invoke(
                    "gunpunch_01",
                    view.Position,
                    null);
        }

        /// <summary>
        /// Releases a grenade throw or a close-combat strike on the clip event
        /// that carries it, once per entry into the combat state.
        /// </summary>
        private void ReleaseOnClipEvents(SoldierView view,
            Igi1HumanAi brain, SoldierAgent member, BoneClip clip, int? combatState)
        {
            // Outside any combat state nothing can be released, and the next entry may release
            // again.
            if (combatState is not int key)
            {
                _releasedThisEntry.Remove(view);
                return;
            }
            /*  A change to another state allows a new release.  */
            if (_releasedState.TryGetValue(view, out int previous) &&
                previous != key)
                _releasedThisEntry.Remove(view);
            // The state is recorded every tick, so leaving a state and entering a different one
            // resets the once-per-entry guard.
            _releasedState[view] = key;
            // The event has to be on the clip that was playing before this tick, and that clip
            // must still be on bone 0. A clip swapped in this tick has not run up to its event.
            if (clip == null || _releasedThisEntry.Contains(view) ||
                !ReferenceEquals(clip, view.Bones.SourceOf(0))) return;
            // A throw needs a target and a grenade simulation. Without them the event does
            // nothing, and the entry stays open for a later release.
            if (key == brain.SoldierClass.GrenadeThrowState &&
                brain.Target != null &&
                clip.CrossedEvent(ThrowReleaseEvent) &&
                Grenades is { } grenades)
            {
                _releasedThisEntry.Add(view);
                Vector3d origin = SoldierContext.OccupantOrigin(view);
                // The throw offset is preferred; the gun offset is the fallback. With no agent the
                // grenade leaves from the body origin.
                Vector3d offset = member?.ThrowOffset ??
                    member?.GunOffset ?? default;
                _fire.ThrowAiGrenade(
                    brain,
                    origin + offset,
                    grenades,
                    view.Orientation);
            }
            else if (key == 9 &&
                clip.CrossedEvent(CloseCombatHitEvent))
            {
                // The strike counts as used even when StrikeCloseCombat says it missed, so one
                // entry gives one swing.
                _releasedThisEntry.Add(view);
                if (brain.StrikeCloseCombat(
                    out float strikeFactor))
                {
                    if (brain.TargetIsPlayer)
                    {
                        // A friendly soldier's strike on the player is not sent to the player.
                        if (brain.PlayerIsEnemy)
                            MeleeStrikeSink?.Invoke(
                                brain.Position,
                                strikeFactor);
                    }
                    else if (SoldierById(brain.TargetId) is { } target)
                        _damage.TakePunch(target, view, strikeFactor);
                }
            }
        }

        /*  Moves everything standing on a moving platform by the platform's
            displacement: graphs authored in the platform's frame, and each
            soldier whose mind's graph task is a child of it.              */
        public void CarryOnPlatform(GameTask cab, Vector3d displacement)
        {
            ArgumentNullException.ThrowIfNull(cab);
            // With no motion, or before a level is animated, there is nothing to carry.
            if (displacement == Vector3d.Zero ||
                _levelRoot == null || _graphs == null) return;
            foreach (var (taskId, graph) in _graphs)
            {
                // Only graphs authored in the platform's frame move. Graphs in world space stay
                // where they are.
                if (!graph.InParentFrame) continue;
                if (_levelRoot.Tree.FromId(taskId)?.Parent != cab) continue;
                graph.MoveParent(displacement);
            }
            foreach (SoldierModelGroup group in Roster)
                foreach (SoldierAgent agent in group.Agents)
                {
                    SoldierView view = agent.View;
                    if (!Brains.TryGetValue(view, out Igi1HumanAi brain))
                        continue;
                    HumanAiTask mind =
                        SoldierContext.FindMind(view);
                    if (mind == null || mind.GraphId <= 0) continue;
                    // A soldier moves only when his mind's graph task hangs directly under this
                    // cab.
                    if (_levelRoot.Tree.FromId(mind.GraphId)?.Parent != cab)
                        continue;
                    // SeparateTo moves the brain as well, so the next tick starts from the carried
                    // position rather than snapping back.
                    brain.SeparateTo(brain.Position + displacement);
                    view.PlaceAt(brain.Position, view.Orientation);
                }
        }

        private SoldierView SoldierById(int id)
        {
            // This is a linear search through the roster, and it returns null when no soldier has
            // that id.
            foreach (SoldierModelGroup group in Roster)
                foreach (SoldierAgent agent in group.Agents)
                    if (agent.View.Soldier.Id == id) return agent.View;
            return null;
        }

        /// <summary>
        /// A staged actor playing an animation rides the ground he is
        /// attached to: an attached cutscene actor takes its draw pivot,
        /// otherwise the clip's vertical root motion lifts him. A movement
        /// command on his route marks him as moving on his own.
        /// </summary>
        private void RideStagedGround(SoldierView view, Igi1HumanAi brain,
            SoldierAgent member)
        {
            // The patrol command the route is running now, if there is one. Its kind decides below
            // whether he is playing an animation or walking by himself.
            AiPatrolCommandKind? residual = brain.Route is
                { Current: { } command } ? command.Kind : null;
            if (brain.RequestedAnimation >= 0 ||
                residual == AiPatrolCommandKind.Animation)
            {
                _staging.AttachCutsceneActorToMovingGround(
                    view,
                    brain.Position,
                    member.Position * WorldUnits.MetreSize,
                    WorldTraceMask.World,
                    false);
                Vector3f carried = view.RootMotion();
                // When the cutscene drives the attached actor, its pivot (in metres, scaled to
                // units) wins over raw root motion.
                if (Cutscenes?.AdvanceAttachedActor(
                    view.Soldier,
                    carried) == true)
                {
                    if (Cutscenes.TryGetAttachedDrawTransform(
                        view.Soldier,
                        out Vector3d pivot,
                        out _))
                        brain.SeparateTo(pivot * WorldUnits.MetreSize);
                }
                else if (carried != Vector3f.Zero)
                {
                    // Without an attachment only the vertical root motion is applied. Horizontal
                    // travel goes through ClipTravel and the brain instead.
                    brain.SeparateTo(brain.Position +
                        new Vector3d(0d, 0d, carried.Z));
                    member.HasCutsceneRootMotion = true;
                }
            }
            if (residual is { } kind && kind.IsMovement())
                member.HasCutsceneGameplayMovement = true;
        }

        private void TickCorpse(SoldierView view, Igi1HumanAi brain)
        {
            // A soldier whose view is dead but whose brain still thinks is killed here first, so
            // the death logic below runs on a dead brain.
            if (brain.Activity != AiSoldierActivity.Dead)
                brain.Kill();
            SoldierAgent agent = _context.FindAgent(view);
            // TickDeadAi decides when the body goes away. It can depend on whether the body was
            // drawn and whether a generator spawned it. Once removed, the body gets no more ticks.
            if (brain.TickDeadAi(
                agent?.DrawnLastRender == true,
                _generators.IsGenerated(view))) { _context.RemoveBody(view); return; }

            /*  The corpse keeps following its clip's root motion.  */
            brain.TickDeadBody(
                view.RootMotion(),
                view.Bones.SourceOf(0)?.EndedThisTick == true);
            view.PlaceAt(brain.Position, view.Orientation);
            if (agent != null) agent.FiredThisTick = false;
            // Fired is always false for a corpse, so a sound loop stops when its soldier dies.
            WeaponSound?.Invoke(
                brain.RuntimeId,
                false,
                agent?.WeaponType,
                brain.Position);
        }

        /// <summary>Returns (travel, sideTravel): the clip's forward and sidestep components in units.</summary>
        private (double Travel, double Side) ClipTravel(
            SoldierView view,
            Igi1HumanAi brain,
            bool collectDiagnostics)
        {
            /*  Ekk soldiers whose class asks for it have their root motion
                scaled, by default by 1.75.                                 */
            Vector3f rootMotion = view.RootMotion();
            // Y of the root motion is forward travel and X is the sidestep.
            double travel = rootMotion.Y;
            double sideTravel = rootMotion.X;
            if (brain.SoldierClass.ScalesEkkRootMotion &&
                brain.Type == AiType.Ekk)
            {
                // Example: a root motion of 10 forward becomes 17.5 with the default 1.75. An
                // installed scale replaces 1.75, and a scale of 1 turns the stretch off.
                double deltaScale = (double)(
                    PlayerDeltaTranslationScale?.Invoke() ?? 1.75f);
                travel *= deltaScale;
                sideTravel *= deltaScale;
            }
            if (collectDiagnostics &&
                brain.Activity == AiSoldierActivity.Patrolling &&
                travel > 0) _diagnostics.RecordTravel(travel);
            return (travel, sideTravel);
        }

        private int? TickBody(
            SoldierView view,
            Igi1HumanAi brain,
            bool collectDiagnostics)
        {
            int? combatState = null;
            // A state whose clip is missing counts as finished every tick, so the state machine
            // can still move on without the clip.
            bool combatClipFinished =
                view.Bones.SourceOf(0)?.EndedThisTick == true ||
                _combatClipMissing.Contains(view);
            int stateCode = brain.TickCombatState(combatClipFinished);
            // A mounted soldier never holds a body-owned state. Climbing and dismounting always
            // do, and other codes do only on a HumanSoldierBodyMachine.
            bool bodyOwnedState =
                !brain.IsMounted &&
                (brain.Activity is
                    AiSoldierActivity.Ascending or
                    AiSoldierActivity.Dismounting ||
                brain.Body is HumanSoldierBodyMachine &&
                HumanSoldierStates.IsBodyOwned(stateCode));
            if (bodyOwnedState)
                combatState = stateCode;

            // Detection shouts share one cooldown for every soldier: after a shout, none sounds
            // again until more than 90 ticks have passed. -1 means no shout has played yet.
            if (brain.DetectionShoutRequestedThisTick &&
                (LastDetectionShoutTick == -1 ||
                TickCount - LastDetectionShoutTick > 90))
            {
                // The draw gives a value from 0 to 5. Adding 1 gives phrases 01 to 06, so a bound
                // of 6 plays six clips.
                int phrase = (int)(AiRandom.NextBounded(6) + 1);
                ScriptSound?.Invoke(
                    $"detected_{phrase:00}",
                    brain.Position,
                    () => brain.Position);
                LastDetectionShoutTick = TickCount;
            }

            // An alert goes to every other active soldier on the same team, carrying where and who
            // the alert came from.
            if (brain.AlertPingDueThisTick)
                foreach (var (otherView, other) in Brains)
                    if (!ReferenceEquals(other, brain) &&
                        otherView.Soldier.Team ==
                        view.Soldier.Team &&
                        ConditionalContainerGate
                            .IsTaskActive(otherView.Soldier))
                        other.ReceiveAlert(
                            brain.Position,
                            brain.RuntimeId,
                            brain.TargetId);

            if (collectDiagnostics) _diagnostics.ReportChannels(brain);
            return combatState;
        }

        private void FireAndSound(
            SoldierView view,
            Igi1HumanAi brain,
            SoldierAgent member,
            Vector3d aimFeet,
            bool aimCrouching)
        {
            // Last tick's recoil settles and the kick is cleared before firing, so a kick applies
            // only in the tick its round is fired.
            brain.SettleRecoil();
            _fire.KickThisTick = default;
            if (brain.MountedGun is { } mountedGun)
            {
                mountedGun.AimAt(
                    brain.Combat.TurnTo ??
                    SoldierWeaponFire.SprayTarget(
                        brain,
                        aimFeet,
                        aimCrouching));
                mountedGun.TickOccupied();
                brain.RideMountedGun();
            }
            bool firedRound = _fire.FireIfAsked(
                view,
                brain,
                aimFeet,
                aimCrouching);
            if (firedRound)
                brain.TakeWeaponKick(
                    _fire.KickThisTick.Pitch,
                    _fire.KickThisTick.Yaw);
            // A mounted gun's weapon overrides the one carried, so the sound matches what actually
            // fired.
            WeaponType weaponType = brain.MountedGun?.Weapon ??
                member?.WeaponType;
            // A mounted gun's sound comes from its muzzle; otherwise it comes from the soldier's
            // eye.
            Func<Vector3d> soundOrigin = () => brain.MountedGun?.MuzzlePosition ??
                brain.EyePosition();
            WeaponSound?.Invoke(
                brain.RuntimeId,
                firedRound,
                weaponType,
                soundOrigin());
        }

        // === The player's read of the AI =====================================

        /// <summary>
        /// Every living hostile that sees the player, with an urgency that
        /// grows from 0.5 to 1 over <see cref="SureTicks"/> of continued sight.
        /// </summary>
        public IReadOnlyList<(Vector3d Where, float Urgency)> Threats()
        {
            // The same list is reused on every call, so a caller must read it before calling
            // again.
            _threats.Clear();
            foreach (var (view, brain) in Brains)
            {
                if (view.IsDead || !brain.PlayerIsEnemy ||
                    !brain.SeesPlayer)
                {
                    // A brain that loses sight is forgotten, so when it sees again its urgency
                    // starts back at 0.5.
                    _seenSince.Remove(brain);
                    continue;
                }
                if (!_seenSince.TryGetValue(brain, out int first))
                {
                    first = TickCount;
                    _seenSince[brain] = first;
                }
                _threats.Add((view.Position,
                    0.5f + 0.5f * Math.Clamp((TickCount - first) /
                        (float)SureTicks, 0f, 1f)));
            }
            return _threats;
        }

        // === The player's aim ================================================

        /// <summary>Is an enemy under the aim: the nearest soldier along the
        /// aim within reach is not known to be friendly and nothing solid
        /// stands before him.</summary>
        public bool EnemyUnderAim(Vector3d eye, Vector3f forward)
        {
            // The aim is stretched to a fixed reach from the eye, giving the far end of the
            // segment tested.
            Vector3d far = new Vector3d(
                eye.X + (double)forward.X * AimReachUnits,
                eye.Y + (double)forward.Y * AimReachUnits,
                eye.Z + (double)forward.Z * AimReachUnits);
            // A soldier with no brain counts as an enemy; only a brain known to be friendly clears
            // the aim.
            if (!_bodies.TryNearest(eye, far, out HumanHit hit, out SoldierView hitView) ||
                hitView is null ||
                Brains.TryGetValue(hitView, out var brain) && !brain.PlayerIsEnemy) return false;
            WorldRayCast sight = Sight;
            // With no sight cast, a body hit counts as enough. The 1-unit margin stops the hit
            // body's own surface from counting as the obstacle.
            return sight is null ||
                !sight(eye, hit.Position, out WorldRayHit obstacle) ||
                obstacle.Distance >= hit.Distance - 1.0;
        }

        // === Alert status ====================================================

        /// <summary>
        /// The player's alert status: seen by a living hostile, the mission
        /// alarm on, a hostile alerted, or quiet.
        /// </summary>
        public PlayerAlertStatus AlertStatus()
        {
            bool alerted = false;
            foreach (var (view, brain) in Brains)
            {
                // The first hostile that sees the player returns Seen at once. Otherwise the alarm
                // comes before a merely alerted hostile.
                if (view.IsDead || !brain.PlayerIsEnemy) continue;
                if (brain.SeesPlayer) return PlayerAlertStatus.Detected;
                alerted |= brain.Alerted;
            }
            if (AnyAlarmOn) return PlayerAlertStatus.Alarm;
            return alerted ? PlayerAlertStatus.Suspicious : PlayerAlertStatus.None;
        }

        /// <summary>
        /// Scope glints at the eyes of living hostiles that see the player
        /// with a scoped weapon, with the same urgency ramp as the threats.
        /// </summary>
        public IReadOnlyList<(Vector3d Origin, float Urgency)> ScopeGlints()
        {
            // As with Threats, the same list is reused on every call.
            _glints.Clear();
            foreach (var (view, brain) in Brains)
            {
                if (view.IsDead || !brain.PlayerIsEnemy || !brain.SeesPlayer)
                    continue;
                if (!ScopedWeapons.IsScoped(
                    _context.FindAgent(view)?.WeaponType?.ScriptId))
                    continue;
                // A glint from a brain not yet in _seenSince starts at 0.5. Only Threats records
                // when sight began, so without it the ramp never grows.
                float sure = _seenSince.TryGetValue(brain, out int first)
                    ? Math.Clamp((TickCount - first) / (float)SureTicks, 0f, 1f)
                    : 0f;
                _glints.Add((brain.EyePosition(), 0.5f + 0.5f * sure));
            }
            return _glints;
        }

        public static Action<Igi1HumanAi, int, Vector3f> RoundSpreadTraced { get; set; }

        public static Action<int, Vector3d, Vector3d, float> WeaponDropTraced { get; set; }

        public static Action<
            int,
            string,
            Vector3d,
            Vector3d>? PaletteRebuildTraced { get; set; }

        public static Action<
            int,
            int,
            int,
            float,
            float,
            float>? DamageTraced { get; set; }

        public bool AnyAlarmOn => AlarmControls?.AnyOn ?? false;
        public bool IsAlarmOn(int controlId) =>
            AlarmControls?.IsOn(controlId) ?? false;

        public CutsceneRuntime Cutscenes
        {
            get => _context.Cutscenes;
            set => _context.Cutscenes = value;
        }
        public int? TerrainGameMaterialIndex
        {
            get => _footsteps.TerrainGameMaterialIndex;
            set => _footsteps.TerrainGameMaterialIndex = value;
        }

        public int PlayerTeam => _context.PlayerTeam;
        public HumanPlayerTask PlayerTask => _context.PlayerTask;

        /// <summary>The levels joined to this one, shared with the noise and
        /// binocular collaborators.</summary>
        public LevelJoiners Joined
        {
            get => _noise.Joined;
            set
            {
                _noise.Joined = value;
                _binoculars.Joined = value;
            }
        }

        public SoldierRound RoundHandler => _fire.OnRound;

        /// <summary>The tally of rounds fired.</summary>
        public int RoundsFired
        {
            get => _fire.RoundsFired;
            internal set => _fire.RoundsFired = value;
        }
        public bool MarchesRounds => _rounds.MarchesRounds;

        /// <summary>The shots still in flight, for the rendered tracer pass.</summary>
        public IEnumerable<GunShotTracer> GunShotTracers =>
            _rounds.GunShotTracers;

        /// <summary>Blood spray sink: (source, where, direction). Null where
        /// nobody draws it.</summary>
        public Action<object, Vector3d, Vector3f> BloodSpray
        {
            get => _damage.BloodSpray;
            set => _damage.BloodSpray = value;
        }

        public int Killed => _bodies.Killed;

        /// <summary>Whether the clip the player's stand-in body plays crossed the event this tick.</summary>
        public bool PlayerBodyCrossedEvent(int eventId) => _playerBody.View?.CrossedEvent(eventId) == true;

        public bool IsPlayerBodyClimbing => _playerBody.Climbing;
        public bool IsPlayerBodyFollowing => _playerBody.Following;

        /// <summary>The soldier body that stands in for the player, which the player-body renderer dresses and poses.</summary>
        internal SoldierPlayerBody PlayerBodyState => _playerBody;

        /// <summary>The brain that drives <paramref name="view"/>.</summary>
        public Igi1HumanAi BrainOf(SoldierView view) => Brains[view];

        /// <summary>
        /// Stands <paramref name="body"/> in for <paramref name="partner"/> in the partner casts;
        /// null gives the partner back the player's own stand-in.
        /// </summary>
        internal void UsePartnerBody(object partner, SoldierPlayerBody? body)
        {
            ArgumentNullException.ThrowIfNull(partner);
            if (body is null)
                _partnerBodies.Remove(partner);
            else
                _partnerBodies[partner] = body;
        }

        /// <summary>
        /// Raised once a tick, after the soldiers' finishing pass and before the bodies without a
        /// brain move: where the corpses are stepped.
        /// </summary>
        public event Action? CorpsesMove;

        /// <summary>Raised once the tick is closed, for whoever draws what it left.</summary>
        public event Action? TickClosed;

        /// <summary>
        /// Closes a tick begun with <see cref="BeginTick"/> or run by TickStandalone: the finishing
        /// pass, the corpses, the bodies without a brain, then <see cref="TickClosed"/>.
        /// </summary>
        public void EndTick()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            FinishTick();
            CorpsesMove?.Invoke();
            TickAfterCorpses();
            TickClosed?.Invoke();
        }
        internal List<SoldierModelGroup> Roster => _context.Roster;

        internal Dictionary<SoldierView, Igi1HumanAi> Brains => _context.Brains;

        internal Dictionary<int, Igi1HumanAi> BrainsByRuntimeId =>
            _context.BrainsByRuntimeId;

        internal IgiRandom AiRandom => _context.AiRandom;

        internal int TickCount
        {
            get => _context.TickCount;
            set => _context.TickCount = value;
        }

        internal IGroundHeightField Terrain
        {
            get => _context.Terrain;
            set => _context.Terrain = value;
        }

        internal WorldRayCast Cast
        {
            get => _context.Cast;
            set => _context.Cast = value;
        }

        internal WorldRayCast Sight
        {
            get => _context.Sight;
            set => _context.Sight = value;
        }

        internal WorldInteractionRegistry Interactions
        {
            get => _brains.Interactions;
            set => _brains.Interactions = value;
        }
        internal Action<SoldierFall> BodyFell
        {
            get => _damage.BodyFell;
            set => _damage.BodyFell = value;
        }

        internal Func<
            string,
            SoldierModelGroup,
            SoldierAgent,
            SoldierAgent,
            bool>? SpawnedBody
        {
            get => _generators.SpawnedBody;
            set => _generators.SpawnedBody = value;
        }

        internal Action<SoldierAgent> BodyRemoved
        {
            get => _context.BodyRemoved;
            set => _context.BodyRemoved = value;
        }

        internal List<IHumanAiEventTarget> Humans => _noise.Humans;

        /// <summary>The last binocular pass's marks - the overlay reads it.</summary>
        internal EnemyDetectorOverlay BinocularOverlay => _binoculars.Overlay;

        internal Dictionary<SoldierView, BinocularMarkerColor>
            BinocularDetected => _binoculars.Detected;

        internal Dictionary<IAiDetectable, BinocularMarkerColor>
            BinocularJoinedDetected => _binoculars.JoinedDetected;

        internal Dictionary<SoldierView, bool> BinocularVisibility =>
            _binoculars.Visibility;

        internal int BinocularVisibilityTick
        {
            get => _binoculars.VisibilityTick;
            set => _binoculars.VisibilityTick = value;
        }

        internal Dictionary<(BoneAnimationSet Set, MefModel Model), RagdollSkeleton?> RagdollRigs =>
            _ragdolls.RagdollRigs;

        internal RagdollWorld RagdollWorld
        {
            get => _ragdolls.RagdollWorld;
            set => _ragdolls.RagdollWorld = value;
        }
        internal SoldierView PlayerBodyView
        {
            get => _playerBody.View;
            set => _playerBody.View = value;
        }
        internal SoldierBodyModel PlayerBodyModel
        {
            get => _playerBody.Model;
            set => _playerBody.Model = value;
        }
        internal bool PlayerBodyClimbing
        {
            get => _playerBody.Climbing;
            set => _playerBody.Climbing = value;
        }
        internal bool PlayerBodyShown
        {
            get => _playerBody.Shown;
            set => _playerBody.Shown = value;
        }
        internal bool PlayerBodyFollowing
        {
            get => _playerBody.Following;
            set => _playerBody.Following = value;
        }
        internal int PlayerBodyUpperBodySequence
        {
            get => _playerBody.UpperBodySequence;
            set => _playerBody.UpperBodySequence = value;
        }
        internal bool PlayerBodySuppressRootHeight
        {
            get => _playerBody.SuppressRootHeight;
            set => _playerBody.SuppressRootHeight = value;
        }
        internal double PlayerBodyRootHeightAtStart
        {
            get => _playerBody.RootHeightAtStart;
            set => _playerBody.RootHeightAtStart = value;
        }
        internal IReadOnlyList<Igi1HumanAi> BrainsForTesting =>
            Brains.Values.ToArray();

        internal IReadOnlyList<
            KeyValuePair<SoldierView, Igi1HumanAi>> BrainPairsForTesting =>
            Brains.ToArray();

        internal IReadOnlyDictionary<SoldierView, GunShotTask>
            GunShotsForTesting => _rounds.GunShots;
        public void UseRandom(IgiRandom random)
        {
            // A null random is rejected at once, so the AI never runs without a random source.
            _context.AiRandom = random ??
                throw new ArgumentNullException(nameof(random));
        }

        public void SetDoors(
            DoorRegistry doors,
            ObjectCollisionIndex solids)
        {
            // Doors and the collision index are set together because DoorTicked writes door state
            // into that index.
            Doors = doors;
            _context.Solids = solids;
        }

        public void SetElevators(ElevatorRegistry elevators) =>
            _elevators = elevators;
        public void ActivateTask(int taskId) => _brains.ActivateTask(taskId);

        public void ActivateAsGuard(int taskId) =>
            _brains.ActivateAsGuard(taskId);

        public void SetAiTaskActivator(Action<int> activator) =>
            _brains.TaskActivator = activator;

        public void UseInteractions(WorldInteractionRegistry interactions)
        {
            Interactions = interactions;
        }

        public void SetDeathSound(Action<Vector3d> report) =>
            _damage.DeathSound = report;

        public void SetWeaponDropSink(
            Action<
                WeaponType,
                Vector3d,
                Matrix3f,
                Vector3d
            > report) =>
            _damage.WeaponDrop = report;

        public void SetDroppedWeaponWorld(
            CollisionTriangleGather triangles,
            WorldRayCast trace)
        {
            _ragdolls.SetDroppedWeaponWorld(triangles, trace);
        }

        public void UseDroppedWeaponPickups(GunPickupRegistry pickups) =>
            DroppedWeaponPickups = pickups;

        public void SetFootstepSound(Action<Footstep> report) =>
            _footsteps.FootstepSound = report;

        public void UseMaterials(GameMaterialRegistry materials) =>
            _footsteps.Materials = materials;

        public void SetHitSound(Action<string, int, Vector3d> report) =>
            _damage.HitSound = report;

        public void SetMeleeStrikeSink(
            Action<Vector3d, float> report) =>
            MeleeStrikeSink = report;

        /// <summary>Binds clip-event sound triggers to native runtime sends.</summary>
        public void SetAnimationTriggers(
            AnimTriggerRegistry triggers) =>
            AnimationTriggers = triggers;

        /// <summary>Sink for named sounds: (name, position, optional
        /// position to follow).</summary>
        public void SetScriptSound(
            Action<string, Vector3d, Func<Vector3d>> report) =>
            ScriptSound = report;

        /// <summary>Sink for weapon sounds: (runtime id, fired this tick,
        /// weapon, position).</summary>
        public void SetWeaponSound(
            Action<
                int,
                bool,
                WeaponType,
                Vector3d
            > report) => WeaponSound = report;
        public void SetHitCooldown(Func<int> cooldown) =>
            _damage.HitCooldown = cooldown;

        public void SetPlayerDeltaTranslationScale(Func<float> scale) =>
            PlayerDeltaTranslationScale = scale;
        public void SetGrenades(GrenadeSimulation grenades) =>
            Grenades = grenades;

        public void SetRoundHandler(SoldierRound handler)
        {
            _fire.OnRound = handler;
        }

        public void SetGunShotWorld(
            IGunShotWorld world,
            GunShotSoundWindows sounds,
            Action afterMarch)
        {
            _rounds.SetGunShotWorld(world, sounds, afterMarch);
        }

        /// <summary>Fills the list with a snapshot of every soldier.</summary>
        public void Snapshot(List<SoldierSnapshot> into) =>
            _bodies.Snapshot(into);

        /// <summary>
        /// The binocular overlay's screen boxes for the detections of the
        /// last computed pass.
        /// </summary>
        public IReadOnlyList<EnemyOverlayBox> BinocularTargets(
            Camera3D camera,
            float horizontalTangent,
            int screenWidth,
            int screenHeight,
            int tick,
            float maxDetectionMetres,
            int simulationTick = int.MinValue) =>
            _binoculars.BinocularTargets(
                camera,
                horizontalTangent,
                screenWidth,
                screenHeight,
                tick,
                maxDetectionMetres,
                simulationTick);

        /// <summary>Whether nothing opaque stands between the two points.</summary>
        public static bool HasLineOfSight(
            WorldTraceCast trace,
            Vector3d from,
            Vector3d to,
            double objectTolerance,
            GameTask ignoredOwner = null,
            Func<GameTask, bool> standsAside = null)
        {
            return SoldierSightQueries.HasLineOfSight(
                trace,
                from,
                to,
                objectTolerance,
                ignoredOwner,
                standsAside);
        }

        /// <summary>The humans for the map, as (task, team, position, yaw,
        /// live).</summary>
        public IReadOnlyList<(GameTask Task, int Team, Vector3d Position, float Yaw,
            bool Live)> MapHumans() => _bodies.MapHumans();

        /// <summary>The contacts shown on the map.</summary>
        public IReadOnlyList<Vector3d> MapContacts() =>
            _bodies.MapContacts();

        /// <summary>The subjects security cameras can sight.</summary>
        public IReadOnlyList<SecurityCameraSubject> CameraSubjects() => _bodies.CameraSubjects();

        /// <summary>The pose the cutscene gives this task, if any.</summary>
        public CutsceneTargetPose? CutscenePose(int taskId) =>
            _staging.CutscenePose(taskId);

        /// <summary>Detection info for the soldier along a line, as text.</summary>
        public bool TryDetectionInfo(
            Vector3d originUnits,
            Vector3d direction,
            double reachUnits,
            Vector3d enemyEyeUnits,
            out string info) =>
            _bodies.TryDetectionInfo(
                originUnits,
                direction,
                reachUnits,
                enemyEyeUnits,
                out info);

        /// <summary>Reports a gunshot, silenced or not, to the soldiers.</summary>
        public void NotifyGunshot(Vector3d origin, bool silenced,
            SoldierView except = null)
        {
            _noise.NotifyGunshot(origin, silenced, except);
        }

        /// <summary>
        /// Reports a gunshot heard within the given range, along its line.
        /// </summary>
        public void NotifyGunshot(Vector3d origin, double range,
            SoldierView except = null, Vector3f line = default)
        {
            _noise.NotifyGunshot(origin, range, except, line);
        }

        public void NotifyExplosion(Vector3d origin,
            double rangeUnits = WorldUnits.MetreSize * 10)
        {
            _noise.NotifyExplosion(origin, rangeUnits);
        }

        public void NotifyGroundImpact(Vector3d impact,
            Vector3d shooterPosition,
            double radiusInUnits = WorldUnits.MetreSize * 5,
            Vector3f flight = default)
        {
            _noise.NotifyGroundImpact(impact, shooterPosition, radiusInUnits, flight);
        }

        public void NotifyWalk(Vector3d step, Vector3d walkerPosition,
            double radiusUnits) =>
            _noise.NotifyWalk(step, walkerPosition, radiusUnits);

        public void NotifyHumanNoise(AiEvent type, Vector3d position,
            Vector3d source, double radiusUnits = WorldUnits.MetreSize * 5) =>
            _noise.NotifyHumanNoise(type, position, source, radiusUnits);

        public void NotifyGrenadeThrown(Vector3d origin) =>
            _noise.NotifyGrenadeThrown(origin);

        public void NotifyGrenadeLand(Vector3d origin, double radiusUnits =
            WorldUnits.MetreSize * 5) =>
            _noise.NotifyGrenadeLand(origin, radiusUnits);

        public void NotifyFlashbang(Vector3d origin, double radiusUnits =
            WorldUnits.MetreSize * 10) =>
            _noise.NotifyFlashbang(origin, radiusUnits);

        /// <summary>Reports a round that passed by, from its origin to its
        /// live end.</summary>
        public void NotifyRoundPassed(Vector3d origin, Vector3d liveEnd,
            SoldierView shooter, SoldierView struck) =>
            _noise.NotifyRoundPassed(origin, liveEnd, shooter, struck);

        /// <summary>
        /// Casts a round from origin to end against the soldiers and reports
        /// the soldier it struck.
        /// </summary>
        public bool TryCastRoundAtSoldiers(
            Vector3d origin,
            Vector3d end,
            SoldierView shooter,
            int shooterTeam,
            out SoldierView struck,
            out HumanHit hit) =>
            _rounds.TryCastRoundAtSoldiers(
                origin,
                end,
                shooter,
                shooterTeam,
                out struck,
                out hit);

        /// <summary>
        /// Applies one round's hit to the struck soldier.
        /// </summary>
        public void StrikeWithRound(
            SoldierView struck,
            in HumanHit hit,
            Vector3d origin,
            Vector3d end,
            WeaponType weapon,
            float damageFactor,
            SoldierView shooter) => _damage.StrikeWithRound(
                struck,
                in hit,
                origin,
                end,
                weapon,
                damageFactor,
                shooter);

        /// <summary>
        /// Shoots an AI round from origin to end against the humans of the
        /// level, given the world hit along the way.
        /// </summary>
        public bool TryShootAiRound(
            Vector3d origin,
            Vector3d end,
            float hitProbability,
            WeaponType weapon,
            SoldierView shooter,
            WorldRayHit? worldHit,
            out HumanHit hit) =>
            _rounds.TryShootAiRound(
                origin,
                end,
                hitProbability,
                weapon,
                shooter,
                worldHit,
                out hit);

        public void ApplyExplosion(
            Vector3d position,
            float radiusUnits,
            float falloffUnits,
            float damageFactor)
        {
            // Blasts are refused once the simulation is retired.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _damage.ApplyExplosion(
                position,
                radiusUnits,
                falloffUnits,
                damageFactor);
        }

        /// <summary>
        /// Every living soldier as an occupant.
        /// </summary>
        public IEnumerable<HumanOccupant> LiveOccupants() =>
            _bodies.LiveOccupants();

        /// <summary>
        /// The occupants the placed-cover checks read.
        /// </summary>
        public IReadOnlyCollection<HumanOccupant> Occupants() =>
            _bodies.Occupants();

        internal Igi1HumanAi.GroundQuery MakeGroundQuery() => _context.MakeGroundQuery();

        /// <summary>Adapts this AI human set to the shared human ray-cast seam.</summary>
        public HumanRayCast Probe() => new HumanRayCast(TryIntersect);
        public HumanProximityCast ProximityProbe() =>
            new HumanProximityCast(TryProximity);

        /// <summary>A closest-human query over the same soldiers as the
        /// ray casts.</summary>
        public bool TryProximity(
            Vector3d center,
            float radiusUnits,
            out HumanProximityTarget target) =>
            _bodies.TryProximity(center, radiusUnits, out target);

        /// <summary>
        /// Nearest living soldier the segment crosses.
        /// </summary>
        public bool TryIntersect(
            Vector3d origin,
            Vector3d end,
            out HumanHit hit) =>
            _bodies.TryIntersect(origin, end, out hit);

        /// <summary>
        /// Hides the player's body.
        /// </summary>
        public void HidePlayerBody()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _playerBody.Shown = false;
        }

        /// <summary>Hides the player's following body.</summary>
        public void HidePlayerBodyFollowing()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _playerBody.HideFollowing();
        }

        /// <summary>
        /// Sets the playback direction of the player's ladder animation.
        /// </summary>
        public void SetPlayerLadderPlaybackDirection(int direction)
        {
            PlayerBodyView?.SetLadderPlaybackDirection(direction);
        }

        /// <summary>
        /// The feet position the interaction camera uses for the player.
        /// </summary>
        public Vector3d PlayerInteractionCameraFeet(Vector3d taskPosition) =>
            _playerBody.InteractionCameraFeet(taskPosition);

        /// <summary>
        /// Clears the player's climbing presentation.
        /// </summary>
        public void HidePlayerBodyClimbing()
        {
            _playerBody.HideClimbing();
        }

        /// <summary>
        /// Tests a segment against the player's body.
        /// </summary>
        public bool TryHitPlayerBody(
            Vector3d origin,
            Vector3d end,
            Vector3d playerFeetUnits,
            float playerYaw,
            out HumanHit hit) =>
            _playerBody.TryHitPlayerBody(
                origin,
                end,
                playerFeetUnits,
                playerYaw,
                out hit);

        /// <summary>
        /// Every player-body volume a segment crosses.
        /// </summary>
        public bool TryCastPlayerBody(
            Vector3d origin,
            Vector3d end,
            Vector3d playerFeetUnits,
            float playerYaw,
            out IReadOnlyList<HumanBodyCrossing> crossings) =>
            _playerBody.TryCastPlayerBody(
                origin,
                end,
                playerFeetUnits,
                playerYaw,
                out crossings);

        /// <summary>
        /// Every body volume of a partner the segment crosses: the soldier body that stands in
        /// for the player, cast at the partner's feet and yaw. False when there is no body to cast.
        /// </summary>
        public bool TryCastPartnerBody(
            object partner,
            Vector3d origin,
            Vector3d end,
            Vector3d partnerFeetUnits,
            float partnerYaw,
            out IReadOnlyList<HumanBodyCrossing> crossings)
        {
            ArgumentNullException.ThrowIfNull(partner);
            SoldierPlayerBody body = _partnerBodies.TryGetValue(partner, out SoldierPlayerBody? own) ? own : _playerBody;
            return body.TryCastPartnerBody(
                origin,
                end,
                partnerFeetUnits,
                partnerYaw,
                out crossings);
        }

        internal static bool HasLineOfSight(WorldRayCast cast, Vector3d from,
            Vector3d to) => SoldierSightQueries.HasLineOfSight(cast, from, to);

        /// <summary>First non-negative t at which (origin + t*dir) meets the sphere
        /// - the quadratic's root, so an origin inside counts as struck.</summary>
        internal static bool RaySphere(Vector3d origin, Vector3d dir,
            Vector3d centre, double radius, double reach, out double t) =>
            SoldierSightQueries.RaySphere(
                origin,
                dir,
                centre,
                radius,
                reach,
                out t);

        /// <summary>Whether a straight segment meets a sphere.</summary>
        internal static bool SegmentMeetsSphere(
            Vector3d from,
            Vector3d to,
            Vector3d centre,
            double radius) =>
            SoldierSightQueries.SegmentMeetsSphere(
                from,
                to,
                centre,
                radius);

        internal static Vector3d Stand(
            HumanSoldierTask soldier,
            SoldierModelGroup group,
            IGroundHeightField terrain,
            WorldRayCast cast) =>
            SoldierContext.Stand(soldier, group, terrain, cast);

        /// <summary>Yaw of a body with this orientation.</summary>
        internal static float FacingOf(in Matrix3f orientation) =>
            SoldierBodyQueries.FacingOf(orientation);

        internal static BonePose PoseAtPresentationOrientation(
            SoldierView soldier,
            in Matrix3f orientation) =>
            SoldierBodyQueries.PoseAtPresentationOrientation(
                soldier,
                orientation);

        internal static bool IsWireAnimation(int animation) =>
            SoldierPlayerBody.IsWireAnimation(animation);

        /// <summary>The weapon a dying soldier drops, chosen from the carried
        /// and rendered weapons.</summary>
        internal static WeaponType WeaponForDrop(
            WeaponType carriedWeaponType,
            WeaponType _renderedWeaponType) =>
            SoldierDamage.WeaponForDrop(carriedWeaponType, _renderedWeaponType);

        internal void ForgetGroundSnaps() =>
            _context.ForgetGroundSnaps();
        /// <summary>Snap a height to the ground at (x, y).</summary>
        internal double SnapToGround(double x, double y, double declaredZ)
        {
            return _context.SnapToGround(x, y, declaredZ);
        }

        // === Assertion hooks ==================================================

        /// <summary>The soldier's health.</summary>
        internal HumanHealth HealthOf(SoldierView soldier) =>
            _context.HealthOf(soldier);

        internal MefModel FindModel(SoldierView view) =>
            _context.FindRoster(view)?.Body.Model;

        internal void RefreshEyesAlongPlayerRound(Vector3d from, Vector3d to) =>
            _sight.RefreshEyesAlongPlayerRound(from, to);

        internal void NotifyGunshotMiss(Vector3d origin,
            Vector3d end, SoldierView struck, Vector3d shooterPosition)
        {
            _noise.NotifyGunshotMiss(origin, end, struck, shooterPosition);
        }

        internal RagdollSkeleton RagdollRigFor(BoneAnimationSet set,
            MefModel model) =>
            _ragdolls.RagdollRigFor(set, model);
        internal RagdollWorld RagdollWorldForCorpses() =>
            _ragdolls.RagdollWorldForCorpses();

        internal void StartPlayerTraversalAnimation(
            SoldierView view,
            int animation,
            bool loops,
            bool backwards,
            bool paused,
            bool suppressRootHeight) =>
            _playerBody.StartTraversalAnimation(
                view,
                animation,
                loops,
                backwards,
                paused,
                suppressRootHeight);

        /// <summary>Every soldier body paired with a brain.</summary>
        public IEnumerable<SoldierView> SoldierViews => Brains.Keys;

        /// <summary>The engine task id of a soldier's brain, or -1 for a body without one.</summary>
        public int RuntimeIdOf(SoldierView view) =>
            Brains.TryGetValue(view, out Igi1HumanAi brain) ? brain.RuntimeId : -1;

        /// <summary>The body whose brain carries <paramref name="runtimeId"/>, or
        /// <see langword="null"/>.</summary>
        public SoldierView SoldierByRuntimeId(int runtimeId)
        {
            if (!BrainsByRuntimeId.TryGetValue(runtimeId, out Igi1HumanAi brain)) return null;
            foreach (var (view, paired) in Brains)
                if (ReferenceEquals(paired, brain))
                    return view;
            return null;
        }

        /// <summary>The roster agent that draws a soldier, or <see langword="null"/>.</summary>
        public SoldierAgent AgentOf(SoldierView view) => _context.FindAgent(view);

        /// <summary>The id of the guard generator whose life the soldier is, or
        /// <see langword="null"/> for an authored soldier.</summary>
        public int? GeneratorIdOf(SoldierView view)
        {
            foreach (var (generator, life) in _generators.GuardGenerators)
                if (ReferenceEquals(life, view))
                    return generator.Id;
            return null;
        }

        /// <summary>Makes one generator's soldier afresh with the runtime id the server gave it.</summary>
        public SoldierView ReplaceAsServerDid(int generatorId, int runtimeId) =>
            _generators.ReplaceAsServerDid(generatorId, runtimeId);

        /// <summary>Makes every guard afresh from its own body, as a loaded save puts them back.</summary>
        public void RemakeForLoad() => _generators.RemakeAll();

        /// <summary>The scale on every soldier's maximum health.</summary>
        public float HealthScale
        {
            get => _context.HealthScale;
            set => _context.HealthScale = value;
        }

        /// <summary>While set the soldiers only show what a server sends (see <see cref="Puppet"/>)
        /// and take no harm of their own.</summary>
        public bool PuppetsOnly
        {
            get => _context.PuppetsOnly;
            set => _context.PuppetsOnly = value;
        }

        /// <summary>Set while the lag compensation holds the living soldiers where a shooter saw
        /// them, until it puts them back.</summary>
        public bool Rewound { get; set; }

        private readonly Dictionary<SoldierView, byte> _puppetShotsSeen = new();
        private readonly List<(SoldierView View, WeaponType Held, float Yaw, float Pitch)> _puppetShots = new();

        /// <summary>Shows a soldier as the server has him: place, heading, the whole-body and upper-body
        /// animations, look pitch and life. A change in his shot count from the last one shown files a
        /// shot for <see cref="TakePuppetShots"/>.</summary>
        public void Puppet(SoldierView view, SoldierPuppet puppet)
        {
            if (puppet.Alive && view.IsDead) view.Respawn();
            view.PlaceAt(puppet.Position, Matrix3f.RotationZ(puppet.Facing));
            if (!puppet.Alive)
            {
                view.Kill(puppet.Animation);
            }
            else
            {
                if (puppet.Animation >= 0) view.PlayStateAnimation(puppet.Animation, true);
                if (puppet.UpperBody >= 0) view.PlayUpperBodyAnimation(puppet.UpperBody, true);
                else view.StopUpperBodyAnimation();
                view.LookAlong(puppet.LookPitch);
            }

            // The first sight of a soldier only learns his count.
            if (_puppetShotsSeen.TryGetValue(view, out byte seen) && seen != puppet.Shots && puppet.Alive)
            {
                SoldierAgent agent = _context.FindAgent(view);
                _puppetShots.Add((view, agent?.WeaponType ?? agent?.CarriedWeaponType, puppet.Facing, puppet.LookPitch));
            }
            _puppetShotsSeen[view] = puppet.Shots;
        }

        /// <summary>The shots the shown soldiers fired since the last call: who, with what, his heading
        /// and look pitch.</summary>
        public IReadOnlyList<(SoldierView View, WeaponType Held, float Yaw, float Pitch)> TakePuppetShots()
        {
            var shots = _puppetShots.ToArray();
            _puppetShots.Clear();
            return shots;
        }

        /// <summary>Where the soldier now ticking stands, or the origin between soldier ticks.</summary>
        public Vector3d TickingSoldierPosition
        {
            get
            {
                foreach (SoldierView view in Brains.Keys)
                    if (view.Soldier.Id == TickingSoldierId)
                        return view.Position;
                return default;
            }
        }

        /// <summary>Adds the sight subjects the soldiers offer (see <see cref="SoldierSightQueries.AddDetectables"/>).</summary>
        public void AddDetectables(List<AiDetectable> into) => _sight.AddDetectables(into);

        /// <summary>Adds every active soldier still in the world, with his model's radius.</summary>
        public void AddHumanPlaces(List<HumanPlace> into) => _bodies.AddPlaces(into);

        /// <summary>The radius others keep from the player's body: its model's, or the default.</summary>
        public float PlayerHumanRadius => PlayerBodyModel?.HumanRadius ?? 2252.8f;

        /// <summary>The time into the player's body clip (the ladder clip while climbing), or
        /// <see langword="null"/> with no player body.</summary>
        public float? PlayerLadderClipTime => PlayerBodyView?.LadderClipTime;

        /// <summary>Files a tracer report drawn for its life.</summary>
        public void FileTracer(GunShotTracer tracer) => _rounds.FileTracer(tracer);

        /// <summary>Marches the rounds anchored under a dynamic child whose walk order lies from
        /// <paramref name="from"/> up to, not including, <paramref name="before"/>.</summary>
        public void MarchRoundsMadeUnder(GameTask anchor, int from, int before) =>
            _rounds.MarchUnder(anchor, from, before);

        /// <summary>The soldiers' dynamic tail: the rounds under no anchor march in firing order, each
        /// after the dropped weapons made before it have fallen.</summary>
        public void RunDynamicTail() =>
            _rounds.MarchTail(made =>
            {
                if (DroppedWeaponPickups is { } pickups)
                    pickups.RunMadeBefore(RagdollWorldForCorpses(), made);
            });

        /// <summary>Marks every soldier of the roster as in view.</summary>
        internal void ObserveAllForTesting()
        {
            foreach (SoldierModelGroup group in Roster)
                foreach (SoldierAgent agent in group.Agents)
                    agent.InView = true;
        }

        /// <summary>Whether the sight line between two points is clear.</summary>
        internal bool ClearSightForTesting(Vector3d from, Vector3d to) =>
            _sight.ClearSightForTesting(from, to);

        /// <summary>The damage the soldier has taken.</summary>
        internal float DamageForTesting(SoldierView soldier) =>
            soldier.Health?.Damage ?? 0f;

        /// <summary>Describes the sight line between two points.</summary>
        internal string DescribeSightForTesting(Vector3d from, Vector3d to) =>
            _sight.DescribeSightForTesting(from, to);

        internal static readonly Matrix3f RestEyeOrientation =
            SoldierSightQueries.RestEyeOrientation;

        public delegate void SoldierRound(
            Vector3d origin,
            Vector3d aim,
            float hitProbability,
            WeaponType weapon,
            SoldierView shooter);

        /// <summary>Runs a task the level walk reaches through the soldiers' own step for it.</summary>
        private sealed class WalkedTask<T>(Action<T, LevelRun> run) : ITaskRun<T>
            where T : GameTask
        {
            public void Run(T task, LevelRun level) => run(task, level);
        }
    }
}
