using System.Numerics;
using System.Collections.Concurrent;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Input;
using GarnoVik.Engine.Rendering;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Tasks;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.Ai;
using GarnoVik.Formats.Common;
using GarnoVik.Formats.Data.Text;
using GarnoVik.Formats.Hierarchy;
using GarnoVik.Formats.Map;
using GarnoVik.Formats.Mesh;
using GarnoVik.Game;
using GarnoVik.Game.Cutscene;
using GarnoVik.Game.Death;
using GarnoVik.Game.Igi1;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.Presentation;
using GarnoVik.Game.Scenario;
using GarnoVik.Game.World;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Abstractions;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

using DiagnosticsStopwatch = System.Diagnostics.Stopwatch;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Brain binding for the level roster: every soldier gets its brain, its nav route, its sight query, its
/// scripts and its combat tuning. Task activations reached at runtime are recorded here and passed on to
/// <see cref="TaskActivator"/>.
/// </summary>
internal sealed partial class SoldierBrainBinder
{
    private readonly SoldierContext _context;
    private readonly SoldierSightQueries _sight;
    private readonly Action<SoldierView> _enlist;
    private readonly AiActivationClaims _activationClaims = new();

    /// <summary>Every task that has been activated so far.</summary>
    private readonly HashSet<int> _activatedTasks = [];

    public SoldierBrainBinder(SoldierContext context, SoldierSightQueries sight, Action<SoldierView> enlist)
    {
        _context = context;
        _sight = sight;
        _enlist = enlist;
    }

    /// <summary>
    /// Called with the task id whenever a task is activated through a guard binding or a brain's own
    /// activation request.
    /// </summary>
    public Action<int>? TaskActivator { get; set; }

    public WorldInteractionRegistry? Interactions
    {
        get => _context.Interactions;
        set => _context.Interactions = value;
    }

    /// <summary>
    /// Records the task as activated. Idempotent.
    /// </summary>
    public void ActivateTask(int taskId) => _activatedTasks.Add(taskId);

    /// <summary>
    /// Records the task as activated and routes it through <see cref="TaskActivator"/>.
    /// </summary>
    public void ActivateAsGuard(int taskId)
    {
        _activatedTasks.Add(taskId);
        TaskActivator?.Invoke(taskId);
    }

    /// <summary>
    /// Clears only the local record; the activation claims shared with the brains are left as they
    /// are.
    /// </summary>
    public void ClearActivations() => _activatedTasks.Clear();

    /// <summary>
    /// Bind a brain to every soldier in the level roster.
    /// </summary>
    public (int Hosted, int Scripted, int Unrouted, Dictionary<int, int> BySoldierGraph) BindBrains(
        IReadOnlyDictionary<int, GraphFile> graphs,
        WorldTraceCast? sight,
        ResourceRegistry? scripts,
        NativeRegistry? natives,
        GameTask? levelRoot,
        IReadOnlyDictionary<GameTask, int> visionPhases,
        HumanAiConfigRegistry? config,
        AiDifficulty difficulty,
        DoorRegistry? doors,
        AiAlarmControlRegistry? alarmControls)
    {
        // Binding still goes ahead with no graphs; every soldier is then left without a nav graph.
        if (graphs.Count == 0) _context.Logger.Warning("Soldier", "The level ships no nav graph, so no soldier can patrol.");
        AiPatrolPathRegistry? paths = levelRoot == null ? null : AiPatrolPathRegistry.Build(levelRoot);
        if (paths != null)
        {
            _context.Logger.Information("Soldier", $"{paths.Count} authored patrol path(s) in this level.");
        }
        // ONE host for the whole mission, shared by every soldier's script.
        AiScriptHost? host = scripts != null && natives != null ? new AiScriptHost(natives, _context.Logger, _context.AiRandom) : null;
        // Loaded scripts are cached by path with ordinal comparison, so soldiers sharing a script
        // path share one load; a null result is cached too.
        var compiled = new Dictionary<string, QvmProgram?>(StringComparer.Ordinal);
        // One node occupancy shared by every soldier.
        var occupiedNodes = new AiNodeOccupancy();
        int soldiers = 0, scripted = 0, unrouted = 0, hosted = 0;
        var bySoldierGraph = new Dictionary<int, int>(); // nav graph => roster size, for the seed report
        foreach (var group in _context.Roster)
        {
            foreach (var agent in group.Agents)
            {
                SoldierView view = agent.View;
                HumanAiTask? mind = SoldierContext.FindMind(view);
                int graphId = mind?.GraphId ?? 0;
                // A graph id missing from the level, or a graph with no route table, leaves the
                // soldier without a nav graph; he is counted as unrouted only if he has a mind.
                if (!graphs.TryGetValue(graphId, out var graph) || graph.RouteTable == null)
                {
                    graph = null; // the mind names a graph the level does not ship
                    if (mind != null) unrouted++;
                }
                Vector3d position = view.Position;
                // A soldier staged by a cinematic keeps his placed spot; every other one is snapped to ground.
                if (!CinematicActor.IsStaged(view.Soldier))
                {
                    double grounded = _context.SnapToGround(position.X, position.Y, position.Z);
                    // The spot is rewritten only when grounding changes the height, so an already
                    // grounded soldier is neither logged nor re-placed.
                    if (grounded != position.Z)
                    {
                        // The delta divides by 4096, so 4096 world units are logged as one metre;
                        // a raise of 2048 units prints as delta=0.500m.
                        _context.Logger.Information("Soldier.Ground", $"soldier={view.Soldier.Id} declaredZ={position.Z:0.0} groundedZ={grounded:0.0} delta={(grounded - position.Z) / 4096d:0.000}m");
                        position = new Vector3d(position.X, position.Y, grounded);
                        view.PlaceAt(position, view.Orientation);
                    }
                }
                // A mind with a vision phase takes that phase; every other soldier cycles through
                // phases 0 to 3 by roster order, so the fifth phaseless soldier (soldiers == 4)
                // gets phase 0 again.
                int index = mind != null && visionPhases.TryGetValue(mind, out int phase) ? phase : soldiers & 3;
                var soldier = new Igi1HumanAi(graph, position, GammaOf(view), index, soldiers, _context.AiRandom, view.Soldier.Class)
                {
                    StepsBodyAfterClip = true,
                };
                soldier.PlayerIsEnemy = view.Soldier.Team != _context.PlayerTeam;
                _sight.BindViewTracking(soldier, view);
                // Runtime ids start at 1 and follow roster order, so the first soldier bound is 1
                // and the tenth is 10; the response router looks receivers up by this id.
                soldier.RuntimeId = soldiers + 1;
                soldier.SetResponseRouter(source =>
                {
                    // A source id with no bound brain is dropped, so a response from an unknown
                    // runtime id does nothing.
                    if (_context.BrainsByRuntimeId.TryGetValue(source, out Igi1HumanAi? receiver))
                    {
                        receiver.ReceiveAlertResponse();
                    }
                });
                soldier.SetDefaultTarget(_context.PlayerTarget);
                soldier.SetAlarmStatusResolver(alarmControls is null ? null : alarmControls.IsOn);
                soldier.SetStationaryGunResolver(Interactions is null ? null : Interactions.FindStationaryGun);
                soldier.SetPatrolPaths(paths);
                soldier.SetNodeOccupancy(occupiedNodes);
                soldier.SetGroundQuery(_context.MakeGroundQuery());
                if (doors != null) soldier.SetDoorQuery(doors.Nearest);
                if (levelRoot != null)
                {
                    // Activations reached by a brain take the same path as guard activations:
                    // recorded first, then passed to the task activator.
                    soldier.SetActivateSupport(_activationClaims, (int id, out Vector3d spot) => TryGetTaskPosition(levelRoot, id, out spot), id =>
                    {
                        _activatedTasks.Add(id);
                        // The gunner line is logged only for a gunner-arm soldier or when the
                        // activated task id matches a stationary gun.
                        if (soldier.Arm == AiCombatArm.Gunner || Interactions?.FindStationaryGun(id) is not null)
                        {
                            _context.Logger.Information("Soldier.Gunner", $"runtime={soldier.RuntimeId} activation reached task={id} gunnerId={soldier.GunnerId}");
                        }
                        TaskActivator?.Invoke(id);
                    });
                }
                // Only soldiers with a usable nav graph are counted per graph, so unrouted
                // soldiers never appear in the per-graph report.
                if (graph != null) bySoldierGraph[graphId] = bySoldierGraph.GetValueOrDefault(graphId) + 1;
                if (sight != null)
                {
                    int looker = view.Soldier.Id; // the actor the sight ray is cast FROM
                    // The stand-aside test is passed only when the seen target is an int id;
                    // otherwise the line-of-sight check runs with no such test.
                    soldier.SetLineOfSight((from, to, seen) => SoldierSightQueries.HasLineOfSight(sight, from, to, 0.79f, null, seen is int looked ? owner => _context.GunStandsAside(owner, looker, looked) : null));
                }
                HumanAiTask? soldierMind = mind;
                if (host != null && scripts != null)
                {
                    QvmProgram? mission = null;
                    // A mind id of -1 never looks up a mission script.
                    if (soldierMind != null && soldierMind.Id != -1)
                    {
                        string path = AiScriptApi.MissionScriptPath(soldierMind.Id);
                        mission = LoadScript(scripts, compiled, path);
                        // This count grows only when a mission script loads; a soldier whose
                        // archetype script is used instead is counted in hosted but not here.
                        if (mission != null) scripted++; // counts a script that COMPILES, whoever holds it
                    }
                    // A soldier with no mind falls back to the civilian archetype script.
                    AiArchetype archetype = soldierMind?.Archetype ?? AiArchetype.Civilian;
                    QvmProgram? archetypeScript = LoadScript(scripts, compiled, AiScriptApi.ScriptPath(archetype));
                    // With a mission script, the mission script runs as main and the archetype
                    // script goes alongside it; without one, the archetype script runs alone and
                    // no second script is passed.
                    QvmProgram? mainScript = mission ?? archetypeScript;
                    QvmProgram? missionScript = mission is null ? null : archetypeScript;
                    if (mainScript != null)
                    {
                        soldier.SetScript(host, mainScript, missionScript);
                        hosted++;
                    }
                }
                // Both lookups must be filled before the next soldier binds, since response
                // routing resolves receivers through the runtime-id table.
                _context.Brains[view] = soldier;
                _context.BrainsByRuntimeId[soldier.RuntimeId] = soldier;
                _enlist(view);
                soldiers++;
            }
        }

        // The combat parameters apply to EVERY configured soldier, scripted or not - but only once the brains
        // exist.
        BindCombatRows(config, difficulty);
        return (hosted, scripted, unrouted, bySoldierGraph);
    }

    /// <summary>The level's soldier census, once every roster is final. The numbers say <i>bound</i>, not engaged.</summary>
    public void LogCensus((int Hosted, int Scripted, int Unrouted, Dictionary<int, int> BySoldierGraph) census)
    {
        (int hosted, int scripted, int unrouted, Dictionary<int, int> bySoldierGraph) = census;
        // Counts the soldier sets that hold their class's run clip.
        int holding = 0;
        // The census walks the roster at logging time, so it reflects rosters as they stand then,
        // not as they were at binding.
        int measured = 0;
        foreach (SoldierView view in _context.Roster.SelectMany(g => g.Agents).Select(a => a.View))
        {
            measured++;
            // A soldier counts as holding when his bone set resolves his class's run animation;
            // the census says the rest fall back to the walk when chasing.
            if (view.Bones.Set.TryGet(view.Soldier.Class.RunAnimation, out _)) holding++;
        }
        _context.Logger.Information("Soldier", $"{_context.Brains.Count} soldier(s) with brains ({hosted} scripted, {scripted} from their own " +
            $"MISSION:AI script); {holding} of {measured} soldier set(s) hold their class's run clip, the rest " +
            "fall back to the walk when chasing.");
        _context.Logger.Information("Soldier", "Soldiers per nav graph: " + string.Join(", ", bySoldierGraph.OrderBy(p => p.Key).Select(p => $"graph{p.Key}:{p.Value}")) +
            (unrouted > 0 ? $"; {unrouted} soldier(s) name a graph the level does not ship (they fight, but cannot patrol)" : string.Empty));
    }

    private static float GammaOf(SoldierView view) => view.Soldier.Gamma;

    /// <summary>
    /// Depth-first search from the given task; the first task whose id matches ends the search, and
    /// if that task has no Vector3d Position entry the lookup fails without checking later tasks
    /// with the same id.
    /// </summary>
    private static bool TryGetTaskPosition(GameTask task, int id, out Vector3d position)
    {
        if (task.Id == id)
        {
            if (task is DeclaredTask declared && declared.TryGetValue("Position", out object? value) && value is Vector3d declaredPosition)
            {
                position = declaredPosition;
                return true;
            }
            position = default;
            return false;
        }
        foreach (GameTask child in task.Children)
        {
            if (TryGetTaskPosition(child, id, out position)) return true;
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Resolve every armed soldier's combat tuning from the enrolled parameter rows, and bind each brain the
    /// query that lets it fire back.
    ///
    /// The weapon query closes over the roster entry rather than the view.
    /// </summary>
    private void BindCombatRows(HumanAiConfigRegistry? config, AiDifficulty difficulty)
    {
        // Without a config registry no soldier gets combat parameters and no accuracy lines are
        // logged.
        if (config == null) return;
        int resolved = 0;
        var byArm = new Dictionary<AiCombatArm, int>();
        var byType = new Dictionary<AiType, (int Count, AiCombatParameters Params)>();
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent agent in group.Agents)
            {
                AiType? type = SoldierContext.FindMind(agent.View)?.ResolvedType;
                // Soldiers with no mind or no resolved type are skipped and keep no combat
                // parameters.
                if (type is not AiType kind) continue;
                AiCombatParameters parameters = config.Parameters(kind, difficulty);
                _context.Combat[agent.View] = parameters;
                resolved++;
                // A type not seen yet reads as count 0, so its first soldier records count 1 with
                // its parameters.
                int tally = byType.GetValueOrDefault(kind).Count;
                byType[kind] = (tally + 1, parameters);
                // Soldiers with a resolved type but no brain still get their parameters recorded
                // in the combat table and counted, but receive no weapon query and are left out of
                // the per-arm tally.
                if (!_context.Brains.TryGetValue(agent.View, out Igi1HumanAi? brain)) continue;
                // The lambda captures this per-iteration copy of the roster entry, and the weapon
                // state is read from the entry each time the query runs, not once here.
                SoldierAgent held = agent; // captured, not looped, so the query sees a re-equipped arm
                brain.SetCombat(kind, parameters, () => SoldierWeaponFire.CombatWeaponState(brain, held));
                byArm[brain.Arm] = byArm.GetValueOrDefault(brain.Arm) + 1;
            }
        }
        string arms = string.Join(", ", byArm.OrderBy(a => a.Key).Select(a => $"{a.Key}:{a.Value}"));
        _context.Logger.Information("Soldier", $"AI: {resolved} soldier(s) configured at {HumanAiConfigRegistry.NameOf(difficulty)} ({difficulty}); arms {arms}.");
        // The per-type accuracy line. Unformatted keys: culture must never decide a log.
        foreach ((AiType kind, (int count, AiCombatParameters p)) in byType.OrderBy(e => e.Key))
        {
            _context.Logger.Information("Soldier", FormattableString.Invariant($"AI accuracy [{kind}] x{count} @ {HumanAiConfigRegistry.NameOf(difficulty)}: " +
                $"hit@0m={p.HitProbabilityAtMinimumRange:F3} hit@far={p.HitProbabilityAtMaximumRange:F3} " +
                $"clip%={p.MinimumClipFraction:F2}+{p.RandomClipFraction:F2} aimPrec={p.AimPrecision:F2}"));
        }
    }
}
