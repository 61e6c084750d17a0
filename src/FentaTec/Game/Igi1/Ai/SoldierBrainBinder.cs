/*
 * Gives each soldier in the context's roster an Igi1HumanAi brain and then applies combat
 * parameters for the chosen difficulty. BindBrains walks the roster group by group. For each
 * soldier it picks a nav graph from the soldier's mind, grounds soldiers that are not staged,
 * builds the brain and attaches the optional queries. It then picks a script, registers the view
 * and brain with the context and enlists the view. Once the loop ends, BindCombatRows looks the
 * brains up again to hand them their combat settings. The tuple it returns is what LogCensus
 * reports. Activated task ids collect in one set, fed both by the public activation methods and by
 * every brain's activation callback, until ClearActivations empties it.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

internal sealed partial class SoldierBrainBinder
{
    private readonly SoldierContext _context;
    private readonly SoldierSightQueries _sight;
    /// <summary>
    /// Called once per soldier, only after the soldier's view and brain have been registered with
    /// the context.
    /// </summary>
    private readonly Action<SoldierView> _enlist;
    /// <summary>
    /// A single claims object passed to every brain that gets activation support, so all those
    /// brains share it.
    /// </summary>
    private readonly AiActivationClaims _activationClaims;
    private readonly HashSet<int> _activatedTasks;

    public SoldierBrainBinder(
        SoldierContext context,
        SoldierSightQueries sight,
        Action<SoldierView> enlist)
    {
        _context = context;
        _sight = sight;
        _enlist = enlist;
        _activationClaims = new AiActivationClaims();
        _activatedTasks = new HashSet<int>();
    }

    /// <summary>
    /// An optional callback that receives task ids from ActivateAsGuard and from brains reaching an
    /// activation. When it is null, the ids are only recorded.
    /// </summary>
    public Action<int>? TaskActivator { get; set; }

    /// <summary>
    /// Stored on the context. BindBrains reads it per soldier to build the stationary-gun resolver,
    /// so it must be set before binding. The activation callback reads it again each time it runs.
    /// </summary>
    public WorldInteractionRegistry? Interactions
    {
        get => _context.Interactions;
        set => _context.Interactions = value;
    }

    /// <summary>
    /// Only records the id. Unlike ActivateAsGuard, it never invokes TaskActivator.
    /// </summary>
    public void ActivateTask(int taskId) => _activatedTasks.Add(taskId);

    public void ActivateAsGuard(int taskId)
    {
        _activatedTasks.Add(taskId);
        TaskActivator?.Invoke(taskId);
    }

    /// <summary>
    /// Empties only the recorded ids. The shared activation claims are left as they are.
    /// </summary>
    public void ClearActivations() => _activatedTasks.Clear();

    /// <summary>
    /// Gives every spawned soldier a brain reading its task's nav graph,
    /// plus a MISSION:AI or archetype QVM script when one ships.
    /// </summary>
    public (
        int Scripted,
        int FromTask,
        int MissingGraph,
        Dictionary<int, int> SoldiersPerGraph) BindBrains(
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
        // Only a warning: binding goes on, and every soldier then gets a null graph.
        if (graphs.Count == 0)
        {
            _context.Logger.Warning(
                "Soldier",
                "The level ships no nav graph, so no soldier can patrol.");
        }
        // One registry built from the level root and shared by every brain. It is null when there
        // is no root.
        AiPatrolPathRegistry? authored = levelRoot is not null
            ? AiPatrolPathRegistry.Build(levelRoot)
            : null;
        if (authored is not null)
        {
            _context.Logger.Information(
                "Soldier",
                $"{authored.Count} authored patrol path(s) in this level.");
        }
        // A host exists only when both scripts and natives are supplied. Without it, no soldier
        // gets a script and Scripted stays 0.
        AiScriptHost? scriptHost = scripts is not null && natives is not null
            ? new AiScriptHost(natives, _context.Logger, _context.AiRandom)
            : null;
        // The per-bind script cache, keyed by exact path, so each path is read at most once. See
        // LoadScript.
        Dictionary<string, QvmProgram?> compiled = new Dictionary<string, QvmProgram?>(
            StringComparer.Ordinal);
        // One occupancy tracker shared by all brains, so they see each other's node use.
        AiNodeOccupancy occupancy = new AiNodeOccupancy();
        // Counts soldiers across every group in roster order. It sets each brain's runtime id
        // (index + 1) and the fallback vision phase.
        int index = 0;
        int scripted = 0;
        int fromTask = 0;
        // Counts only soldiers that have a mind but whose graph is absent or has no route table.
        // It is returned as MissingGraph. A soldier without a mind falls to graph 0 and is never
        // counted here.
        int knowledgeFallback = 0;
        Dictionary<int, int> soldiersPerGraph = new Dictionary<int, int>();
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent soldier in group.Agents)
            {
                SoldierView view = soldier.View;
                HumanAiTask? mind = SoldierContext.FindMind(view);
                int graphId = mind?.GraphId ?? 0;
                GraphFile? graph;
                // A graph that ships without a route table is treated exactly like a missing one.
                if (!graphs.TryGetValue(graphId, out graph) || graph.RouteTable is null)
                {
                    graph = null;
                    if (mind is not null)
                    {
                        knowledgeFallback++;
                    }
                }
                // A soldier the level declares off the ground is settled onto the
                // ground below it, and the brain starts from the settled spot. A
                // staged cut-scene actor keeps its declared position.
                Vector3d declared = view.Position;
                if (!CinematicActor.IsStaged(view.Soldier))
                {
                    double settled = _context.SnapToGround(declared.X, declared.Y, declared.Z);
                    // An exact comparison: the view is moved and logged only when the snapped
                    // height differs at all from the declared one.
                    if (settled != declared.Z)
                    {
                        _context.Logger.Information(
                            "Soldier.Ground",
                            $"soldier={view.Soldier.Id} declaredZ={declared.Z:0.0} groundedZ={settled:0.0} "
                            + $"delta={(settled - declared.Z) / 4096d:0.000}m");
                        declared = new Vector3d(declared.X, declared.Y, settled);
                        view.PlaceAt(declared, view.Orientation);
                    }
                }
                // An authored phase for the mind wins. Otherwise the index cycles through 0 to 3,
                // so the soldier at index 6 gets 6 & 3 = 2.
                int phase = mind is not null
                    && visionPhases.TryGetValue(mind, out int author)
                    ? author
                    : index & 3;
                Igi1HumanAi brain = new Igi1HumanAi(
                    graph,
                    declared,
                    GammaOf(view),
                    phase,
                    index,
                    _context.AiRandom,
                    view.Soldier.Class)
                {
                    StepsBodyAfterClip = true,
                    PlayerIsEnemy =
                        view.Soldier.Team != _context.PlayerTeam,
                };
                _sight.BindViewTracking(brain, view);
                // Runtime ids start at 1 for the first soldier.
                brain.RuntimeId = index + 1;
                // The lookup runs when a response is routed, not now. This lets it reach brains
                // registered after this one; an unknown source is ignored.
                brain.SetResponseRouter(source =>
                {
                    if (_context.BrainsByRuntimeId.TryGetValue(
                        source,
                        out Igi1HumanAi? walker))
                    {
                        walker.ReceiveAlertResponse();
                    }
                });
                brain.SetDefaultTarget(_context.PlayerTarget);
                // With no alarm registry the resolver is null.
                brain.SetAlarmStatusResolver(
                    alarmControls is not null ? new Func<int, bool>(alarmControls.IsOn) : null);
                // Likewise null when Interactions is unset at bind time.
                brain.SetStationaryGunResolver(
                    Interactions is { } interactions
                        ? new Func<int, AiStationaryGun?>(interactions.FindStationaryGun)
                        : null);
                brain.SetPatrolPaths(authored);
                brain.SetNodeOccupancy(occupancy);
                brain.SetGroundQuery(_context.MakeGroundQuery());
                // The door query is set only when a door registry exists.
                if (doors is not null)
                {
                    brain.SetDoorQuery(new Igi1HumanAi.DoorQuery(doors.Nearest));
                }
                // Activation support needs the level root, because task positions are found by
                // searching its tree each time a brain asks.
                if (levelRoot is not null)
                {
                    brain.SetActivateSupport(
                        _activationClaims,
                        (int id, out Vector3d position) => TryGetTaskPosition(
                            levelRoot,
                            id,
                            out position),
                        id =>
                        {
                            // Records the id first, logs when the brain is a gunner or the id
                            // names a stationary gun, then forwards the id to TaskActivator if one
                            // is set.
                            _activatedTasks.Add(id);
                            if (brain.Arm == AiCombatArm.Gunner
                                || Interactions?.FindStationaryGun(id) is not null)
                            {
                                _context.Logger.Information(
                                    "Soldier.Gunner",
                                    $"runtime={brain.RuntimeId} activation reached task={id} "
                                    + $"gunnerId={brain.GunnerId}");
                            }
                            TaskActivator?.Invoke(id);
                        });
                }
                if (graph is not null)
                {
                    // Per-graph totals count only soldiers that actually received a graph.
                    soldiersPerGraph[graphId] = soldiersPerGraph.GetValueOrDefault(graphId) + 1;
                }
                if (sight is not null)
                {
                    // The soldier's own id is captured for the stand-aside filter.
                    int looker = view.Soldier.Id;
                    brain.SetLineOfSight((from, to, seen) =>
                        SoldierSightQueries.HasLineOfSight(
                            sight,
                            from,
                            to,
                            0.79f,
                            null,
                            seen is int looked
                                ? new Func<GameTask, bool>(
                                    owner => _context.GunStandsAside(owner, looker, looked))
                                : null));
                }
                // The task's own MISSION:AI script runs when one ships; otherwise
                // the archetype's script does.
                HumanAiTask? shippedMind = mind;
                if (scriptHost is not null && scripts is not null)
                {
                    QvmProgram? missionScript = null;
                    // A mind whose id is -1 never looks for a mission script.
                    if (shippedMind is not null && shippedMind.Id != -1)
                    {
                        missionScript = LoadScript(
                            scripts,
                            compiled,
                            AiScriptApi.MissionScriptPath(shippedMind.Id));
                        if (missionScript is not null)
                        {
                            // Counted only when a mission script loads. That script always becomes
                            // onReady, so FromTask never exceeds Scripted.
                            fromTask++;
                        }
                    }
                    // Loaded for every soldier while a host exists, with Guard standing in when
                    // the soldier has no mind.
                    QvmProgram? archetypeScript = LoadScript(
                        scripts,
                        compiled,
                        AiScriptApi.ScriptPath(
                            shippedMind?.Archetype ?? AiArchetype.Guard));
                    // With a mission script, it runs on ready and the archetype script on reset.
                    // Without one, the archetype script runs on ready with no reset. If neither
                    // loads, the brain gets no script.
                    QvmProgram? onReady = missionScript ?? archetypeScript;
                    QvmProgram? onReset = missionScript is not null ? archetypeScript : null;
                    if (onReady is not null)
                    {
                        brain.SetScript(scriptHost, onReady, onReset);
                        scripted++;
                    }
                }
                // Registration comes before enlisting, so anything the enlist callback does can
                // already find the brain.
                _context.Register(view, brain);
                _enlist(view);
                index++;
            }
        }
        // Runs after the loop, because it finds each soldier's brain through the context's
        // registered brains.
        BindCombatRows(config, difficulty);
        return (scripted, fromTask, knowledgeFallback, soldiersPerGraph);
    }

    /// <summary>
    /// Takes the tuple returned by BindBrains and writes two log lines about it.
    /// </summary>
    public void LogCensus(
        (
            int Scripted,
            int FromTask,
            int MissingGraph,
            Dictionary<int, int> SoldiersPerGraph) census)
    {
        (int scripted, int fromTask, int missingGraph, Dictionary<int, int> soldiersPerGraph) = census;
        int walking = 0;
        int total = 0;
        foreach (SoldierView view in _context.Roster
            .SelectMany(static g => g.Agents)
            .Select(static a => a.View))
        {
            total++;
            // A soldier counts as walking-capable when its bone set holds its class's run
            // animation.
            if (view.Bones.Set.TryGet(view.Soldier.Class.RunAnimation, out BoneAnimation? _))
            {
                walking++;
            }
        }
        _context.Logger.Information(
            "Soldier",
            $"{_context.Brains.Count} soldier(s) with brains ({scripted} scripted, {fromTask} from their own "
            + $"MISSION:AI script); {walking} of {total} soldier set(s) hold their class's run clip, the rest "
            + "fall back to the walk when chasing.");
        _context.Logger.Information(
            "Soldier",
            "Soldiers per nav graph: "
            + string.Join(
                ", ",
                soldiersPerGraph.OrderBy(static p => p.Key).Select(static p => $"graph{p.Key}:{p.Value}"))
            + (missingGraph > 0 ? $"; {missingGraph} soldier(s) name a graph the level does not ship (they fight, but cannot patrol)" : string.Empty));
    }

    /// <summary>
    /// The compiled script stored at a path, read once per bind: a later soldier naming the same
    /// path gets the cached program, and a path with no script, or a malformed one, caches null.
    /// </summary>
    private QvmProgram? LoadScript(ResourceRegistry scripts, Dictionary<string, QvmProgram?> compiled, string path)
    {
        if (compiled.TryGetValue(path, out QvmProgram? program))
            return program;
        program = null;
        if (scripts.TryLoad(path, out ReadOnlyMemory<byte> bytes))
        {
            // Only a format error is caught and logged. Any other exception from reading escapes
            // the bind.
            try { program = QvmProgram.Read(bytes); }
            catch (QvmFormatException fault)
            {
                _context.Logger.Warning("Soldier", $"{path} is not a compiled script: {fault.Message}");
            }
        }
        compiled[path] = program;
        return program;
    }

    private static float GammaOf(SoldierView view) => view.Soldier.Gamma;

    /// <summary>
    /// A depth-first search of the task tree for the id. A matching task without a Vector3d
    /// "Position" entry returns false for that branch without searching its children. The parent
    /// then goes on to its remaining children, so a later task with the same id can still supply
    /// the position.
    /// </summary>
    private static bool TryGetTaskPosition(
        GameTask task,
        int id,
        out Vector3d position)
    {
        if (task.Id == id)
        {
            if (task is DeclaredTask declared
                && declared.TryGetValue("Position", out object? value)
                && value is Vector3d v)
            {
                position = v;
                return true;
            }
            position = default;
            return false;
        }
        foreach (GameTask child in task.Children)
        {
            if (TryGetTaskPosition(child, id, out position))
            {
                return true;
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Applies the combat row for <paramref name="difficulty"/> to every soldier whose
    /// mind resolves an <see cref="AiType"/>, hands it to the soldier's brain, and logs
    /// the configured arms and accuracy per type.
    /// </summary>
    private void BindCombatRows(
        HumanAiConfigRegistry? config,
        AiDifficulty difficulty)
    {
        // With no config, no soldier gets combat parameters and nothing is logged.
        if (config is null)
        {
            return;
        }
        int configured = 0;
        Dictionary<AiCombatArm, int> arms = new Dictionary<AiCombatArm, int>();
        Dictionary<AiType, (int Soldiers, AiCombatParameters Parameters)> byType =
            new Dictionary<AiType, (int, AiCombatParameters)>();
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent soldier in group.Agents)
            {
                // Soldiers without a mind, or whose mind resolves no type, are skipped entirely.
                if (SoldierContext.FindMind(soldier.View)?.ResolvedType is not { } type)
                {
                    continue;
                }
                AiCombatParameters parameters = config.Parameters(type, difficulty);
                soldier.View.Combat = parameters;
                _context.Keep(soldier.View);
                configured++;
                // The first soldier of a type reads the default entry, so its count starts from 0.
                // Each soldier overwrites the stored parameters with its own.
                int count = byType.GetValueOrDefault(type).Soldiers;
                byType[type] = (count + 1, parameters);
                // Only soldiers that own a brain get SetCombat and an arm count, so the arm totals
                // can be lower than configured.
                if (_context.Brains.TryGetValue(soldier.View, out Igi1HumanAi? brain))
                {
                    SoldierAgent held = soldier;
                    brain.SetCombat(
                        type,
                        parameters,
                        () => SoldierWeaponFire.CombatWeaponState(brain, held));
                    arms[brain.Arm] = arms.GetValueOrDefault(brain.Arm) + 1;
                }
            }
        }
        string armSummary = string.Join(
            ", ",
            arms.OrderBy(static a => a.Key).Select(static a => $"{a.Key}:{a.Value}"));
        _context.Logger.Information(
            "Soldier",
            $"AI: {configured} soldier(s) configured at {HumanAiConfigRegistry.NameOf(difficulty)} "
            + $"({difficulty}); arms {armSummary}.");
        // Types are logged in key order, one line each, with the count and the parameters last
        // stored for that type.
        foreach ((AiType type, (int soldiers, AiCombatParameters p)) in byType.OrderBy(static e => e.Key))
        {
            string row = HumanAiConfigRegistry.NameOf(difficulty);
            _context.Logger.Information(
                "Soldier",
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"AI accuracy [{type}] x{soldiers} @ {row}: hit@0m={p.HitProbabilityAtMinimumRange:F3} "
                    + $"hit@far={p.HitProbabilityAtMaximumRange:F3} clip%={p.MinimumClipFraction:F2}+{p.RandomClipFraction:F2} "
                    + $"aimPrec={p.AimPrecision:F2}"));
        }
    }
}
