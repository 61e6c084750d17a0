using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The AI subsystem's shared state for one level: the human list, the player roster, the squads, the loaded
/// AI/squad script, the AI natives' context, and which AI / action / event the currently running native is
/// about (Igi2AiHumanMember globals + Igi2AiContent).
/// </summary>
/// <remarks>
/// Deliberately open: many subsystems connect to the AI (weapons, perception, the RoE/state/execution
/// natives), so their queries are injected as delegates and interfaces of the provider-free
/// <c>FentaTec.Game.Ai</c> seam.
/// </remarks>
public sealed class Igi2AiWorld
{
    /// <summary>The default AI qvm script.</summary>
    public const string DefaultScript = "LOCAL:common/ai/default.qvm";

    /// <summary>The squad default script.</summary>
    public const string SquadDefaultScript = "LOCAL:common/ai/squaddefault.qvm";

    /// <summary>The game's active humans (soldiers and bystanders); <see cref="Igi2HumanAi"/> is each one's mind.</summary>
    public IReadOnlyList<Igi2Human> Humans { get; set; } = Array.Empty<Igi2Human>();

    /// <summary>The simulation's current tick.</summary>
    public Func<int> LevelTick { get; set; } = () => 0;

    /// <summary>The difficulty level.</summary>
    public int Difficulty { get; set; } = 1;

    /// <summary>The current squads (the ones not disbanded).</summary>
    public List<Igi2AiSquad> Squads { get; } = new();

    /// <summary>
    /// The tick each squad-voice sample (20: the <c>GV_*</c> character dialogue — spotted, search patterns,
    /// disbanded, act insane, …) was last played; <see cref="Igi2AiSquad.SelectAndPlaySound"/> uses it to
    /// cool down a repeat and to prefer not repeating the previous line.
    /// </summary>
    public int[] VoiceLastPlayed { get; } = new int[20];

    /// <summary>The AI-side script natives (fed the AI context).</summary>
    public NativeRegistry? Natives { get; set; }

    /// <summary>The loaded AI script (<c>LOCAL:common/ai/default.qvm</c>); null until <see cref="LoadScripts"/>.</summary>
    public QvmProgram? Default { get; private set; }

    /// <summary>The loaded squad script (<c>LOCAL:common/ai/squaddefault.qvm</c>); null until <see cref="LoadScripts"/>.</summary>
    public QvmProgram? SquadDefault { get; private set; }

    /// <summary>The level's AI graphs (<c>LevelData.Ai</c>); null until the level loads.</summary>
    public Igi2AiGraphs? Graphs { get; set; }

    /// <summary>The level's resource registry.</summary>
    public ResourceRegistry? Resources { get; set; }

    /// <summary>The detection world.</summary>
    public Igi2DetectionWorld? Detection { get; set; }

    /// <summary>The AI's random number source (seeded with 1).</summary>
    public IgiRandom Random { get; set; } = new IgiRandom(1u);
    
    /// <summary>Scripted activations (idle human queues, AI cameras/flashbacks, door sender/receivers).</summary>
    public Igi2AiActivations Activations { get; } = new();

    /// <summary>
    /// The doors, for the door-proximity checks (Igi2AiWorld::DoorNearest); empty until the level's
    /// sectors are wired. See <see cref="IAiDoor"/>.
    /// </summary>
    public IReadOnlyList<IAiDoor> Doors { get; set; } = Array.Empty<IAiDoor>();

    /// <summary>
    /// Igi2AiWorld::DoorNearest: the door (of <see cref="Doors"/>) nearest <paramref name="position"/>,
    /// or null when there are none.
    /// </summary>
    public IAiDoor? DoorNearest(Vector3d position)
    {
        IAiDoor? nearest = null;
        // A negative best marks "none yet", so the first door always wins; on equal distances the
        // earlier door is kept.
        double bestSquared = -1.0;
        foreach (var door in Doors)
        {
            Vector3d doorPosition = door.DoorPosition;
            double zOffset = position.Z - doorPosition.Z;
            double yOffset = position.Y - doorPosition.Y;
            double xOffset = position.X - doorPosition.X;
            // Squared distances are compared, which avoids a square root and orders the same way.
            double squared = (zOffset * zOffset) + (yOffset * yOffset) + (xOffset * xOffset);
            if (bestSquared < 0.0 || squared < bestSquared)
            {
                nearest = door;
                bestSquared = squared;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The stationary gun a given gun entity is mounted on, or null if it isn't one (the source's
    /// Igi2AiContent.StationaryGuns + FindCollisionShape). Injected by the level.
    /// </summary>
    public Func<int, IIgi2AiMountedGun?> StationaryGun { get; set; } = _ => null;

    /// <summary>
    /// Whether a sector is an indoor sector (the source's Igi2World::IsIndoorsSectorType()), for the
    /// patrol-path <c>OnSectorIndoors</c> check; false with no sectors.
    /// </summary>
    public Func<object?, bool> IsIndoors { get; set; } = sector => sector != null;

    /// <summary>
    /// Noise intensity from movement and shots at a position — the source's
    /// Igi2AiWorld::NoiseIntensityFromMovesAndShots, for an investigating squad's noise check.
    /// </summary>
    public Func<Vector3d, float> NoiseAt { get; set; } = _ => 0f;

    /// <summary>The patrol paths, by id — the source's Igi2AiWorld::GameplayTasks lookup.</summary>
    public Func<int, Igi2PatrolPathTask?> PatrolPath { get; set; } = _ => null;

    /// <summary>
    /// Runs the gameplay command attached to a patrol path point — the source's Igi2GameplayTask_Command::run;
    /// true when the command resumes the path's own iteration (nothing else walks it meanwhile), false when
    /// the walk forks.
    /// </summary>
    public Func<Igi2PatrolPathCommandTask, bool> EvaluateCommand { get; set; } = _ => false;

    /// <summary>
    /// The squad player roster (Igi2AiPlayerRoster).
    /// </summary>
    public PlayerRoster<IAiPlayer> Players { get; } = new();

    /// <summary>
    /// The currently running AI script's host handler priority (script_current_handlerpriority), -1 when none.
    /// </summary>
    public int HandlerPriority { get; internal set; }

    /// <summary>The action items the running script is adding (Igi2AiWorld::ActionStack).</summary>
    internal List<Igi2AiActionItem> LocalActions => _localActions;

    /// <summary>The squad the currently running squad action native is about.</summary>
    public Igi2AiSquad? CurrentSquad { get; internal set; }

    /// <summary>The frame's search pool (Igi2AiWorld::SearchPool) the perception queries fill.</summary>
    public Igi2AiSearchPool SearchPool { get; } = new();

    /// <summary>A task by id (Igi2AiTasks.TaskById → Igi2Tasks); null until the level's tasks are wired.</summary>
    public Func<int, object?> TaskById { get; set; } = _ => null;

    /// <summary>A task's world position (Igi2Task::position); null when the id doesn't name a task.</summary>
    public Func<int, Vector3d?> TaskPosition { get; set; } = _ => null;

    /// <summary>
    /// The fire-task types (linkweapons.inf), for FiringMode_Init's per-barrel roles and
    /// BurstGun_LowAxisAlign's align/rise speeds; null until the level's weapons are loaded.
    /// </summary>
    public Igi2FireTaskTypes? FireTaskTypes { get; set; }

    /// <summary>The human currently running (Igi2AiWorld::CurrentAI); null outside an AI script run.</summary>
    public Igi2HumanAi? Current { get; internal set; }

    /// <summary>Igi2AiWorld::ActivatingAI: the human whose ActionStack holds an Activate(taskId) script
    /// initial action, or null (actor-execution-state's search finish).</summary>
    public Igi2HumanAi? ActivatingAi(int taskId)
    {
        foreach (var human in Humans)
        {
            // Only soldiers driven by an Igi2HumanAi are searched; only the top action item is
            // checked, not the whole stack.
            if (human is not Igi2HumanSoldier { Mind: Igi2HumanAi ai } || ai == null)
            {
                continue;
            }

            Igi2AiActionItem? top = ai.Actions.Top;
            if (top == null)
            {
                continue;
            }

            if (top.Init == Igi2AiContent.ActivateInit
                && top.Context is Igi2AiContent.ActivateContext context
                && context.TaskId == taskId)
            {
                return ai;
            }
        }

        return null;
    }

    /// <summary>
    /// Makes <paramref name="ai"/> the running AI for a handler of event kind <paramref name="kind"/> at
    /// <paramref name="priority"/>, with an empty local action list.
    /// </summary>
    internal void Enter(Igi2HumanAi ai, int kind, int priority)
    {
        Current = ai;
        CurrentEventKind = kind;
        HandlerPriority = priority;
        // The local action list is per handler run, so it starts empty on every entry.
        _localActions.Clear();
    }

    /// <summary>Igi2AiWorld::CurrentEvent: the evented human's current event of the running event kind.</summary>
    public Igi2AiEventRecord? CurrentEvent => Current is { } ai && CurrentEventKind >= 0
        ? ai.Events.Head(CurrentEventKind)
        : null;

    /// <summary>The event kind currently being handled (Igi2AiWorld::CurrentEventType), -1 if none.</summary>
    public int CurrentEventKind { get; internal set; } = -1;

    /// <summary>
    /// Whether another squad sees a target (Igi2AiWorld::IsTargetSeenByOtherSquads) — a squad hides its
    /// targets from itself, so this is how a squad knows the others do.
    /// </summary>
    public bool IsTargetSeenByOtherSquads(Igi2AiSquad squad, IAiDetectable enemy) =>
        Squads.Exists(other => other != squad && other.IsTargetSeen(enemy));

    /// <summary>Igi2AiWorld::BeginLevel: resets the per-level AI state.</summary>
    public void BeginLevel()
    {
        Squads.Clear();
        Activations.Clear();
        // Clearing the voice stamps lets every line play again at the start of a level.
        Array.Clear(VoiceLastPlayed);
        Current = null;
        CurrentSquad = null;
        CurrentEventKind = -1;
        LookAroundSide = 0;
        VisualSweepPattern = 0;
        LastDetectionSoundTick = 0;
    }

    /// <summary>Igi2AiWorld::LoadScripts: loads the default AI and squad qvm scripts (null when absent).</summary>
    public void LoadScripts(ResourceRegistry resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        Default = Load(resources, DefaultScript);
        SquadDefault = Load(resources, SquadDefaultScript);
    }

    /// <summary>Reads a <c>.qvm</c> resource (a <c>.qsc</c> name maps to its <c>.qvm</c>), or null if absent.</summary>
    public static QvmProgram? Load(ResourceRegistry resources, string resource)
    {
        ArgumentNullException.ThrowIfNull(resources);
        // Only the trailing four characters are replaced, for example "x.QSC" becomes "x.qvm",
        // with the match ignoring case.
        string path = resource.EndsWith(".qsc", StringComparison.OrdinalIgnoreCase)
            ? resource[..^4] + ".qvm"
            : resource;
        return resources.TryLoad(path, out ReadOnlyMemory<byte> bytes)
            ? QvmProgram.Read(bytes)
            : null;
    }

    /// <summary>
    /// Runs an AI script to completion against the AI natives — the Default AI on a mind's think tick, the
    /// Squad AI on a squad's, and each native as its action item calls it back. Throws on a qvm fault (a
    /// script error is a fatal game error).
    /// </summary>
    public void Execute(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Without natives the script cannot run, so this throws before interpreting.
        QvmInterpreter interpreter = new(program, Natives ?? throw new InvalidOperationException("The AI has no namespace."));
        QvmError error = interpreter.Run();
        if (error != QvmError.None)
        {
            throw new EngineFatalException($"AI script faulted with {error}: {interpreter.ErrorMessage}");
        }
    }

    /// <summary>
    /// Igi2AiWorld::SendEvent: delivers <paramref name="aiEvent"/> to every AI soldier (and strips the
    /// world-only fields for the simulation's humans).
    /// </summary>
    public void SendEvent(in Igi2AiEvent aiEvent)
    {
        foreach (Igi2Human human in Humans)
        {
            if (human is Igi2HumanSoldier { Mind: Igi2HumanAi ai })
            {
                ai.Receive(aiEvent);
            }
        }

        // Only events that convert to the shared form go to the other humans; an empty or null
        // list skips the conversion.
        if (OtherHumans is { Count: > 0 } others && aiEvent.TryToShared(out HumanAiEvent shared))
        {
            HumanAiEvents.Send(others, ref shared);
        }
    }

    /// <summary>The simulation's humans the AI events are also routed to (Igi2AiWorld::SendEvent).</summary>
    public IReadOnlyList<IHumanAiEventTarget>? OtherHumans { get; set; }

    /// <summary>
    /// Hearable-range gunshot events for every AI soldier's mind not on team 1 (the source's
    /// EvaluateGunShot walk, Igi2HumanSoldier casts).
    /// </summary>
    public void EvaluateGunShot(Igi2GunShot shot, object? shooter)
    {
        ArgumentNullException.ThrowIfNull(shot);
        var ignore = shot.Ignore as IAiHuman;
        // Up to 32 hearable intersections per soldier fit this buffer, reused for every soldier.
        Span<Vector3d> hearables = stackalloc Vector3d[32];
        foreach (Igi2Human human in Humans)
        {
            // Team 1 humans never get gunshot events.
            if (human.Team == 1)
            {
                continue;
            }

            if (human is not Igi2HumanSoldier soldier || soldier.Mind is not Igi2HumanAi mind)
            {
                continue;
            }

            Vector3d head = soldier.CheapHeadBonePosition();
            int count = shot.FindHearableIntersections(head, hearables);
            // The count is also bounded by the shot's instants, because each intersection index
            // reads a matching instant.
            for (int i = 0; i < count && i < shot.Instants.Count; i++)
            {
                Vector3d position = shot.Instants[i].Position;
                float x = ((X87Single)head.X - (X87Single)position.X).F;
                float y = ((X87Single)head.Y - (X87Single)position.Y).F;
                float z = ((X87Single)head.Z - (X87Single)position.Z).F;
                // The heard distance is the true distance plus 4096, so even a shot at the head
                // reports at least 4096.
                float distance = (X87Single.Sqrt(((X87Single)x * (X87Single)x) + ((X87Single)y * (X87Single)y) + ((X87Single)z * (X87Single)z)) + (X87Single)4096.0).F;
                mind.Receive(new Igi2AiEvent(
                    19, ignore?.Team ?? 0, 1090,
                    distance, position, new Vector3f(x, y, z), ignore, shot, null));
            }
        }
    }

    private readonly List<Igi2AiActionItem> _localActions = new();

    /// <summary>The look-around native's side toggle (Igi2AiContent 0x1c0e4c/0x1c9e00, per stop).</summary>
    public int LookAroundSide { get; set; }

    /// <summary>
    /// The visual-sweep native's left/right/centre pattern counter (Igi2AiContent 0x1bab94,
    /// per-squad in the source; the single-squad/single-ai runtime keeps one).
    /// </summary>
    public int VisualSweepPattern { get; set; }

    /// <summary>script_event: the event the running native is about.</summary>
    public int ScriptEvent { get; set; }

    /// <summary>The squad script's state global (Igi2Ai_Squad::squad_scriptState).</summary>
    public int SquadScriptState { get; set; }

    /// <summary>The squad script's event global (Igi2Ai_Squad::squad_scriptEvent).</summary>
    public int SquadScriptEvent { get; set; }

    /// <summary>The tick an investigated sound was last voiced (FUN_00461f50's last stamp; the 4-second
    /// cooldown against the per-AI sound spam).</summary>
    public int LastDetectionSoundTick { get; set; }
}
