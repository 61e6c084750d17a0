using System;
using System.Collections.Generic;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;

namespace FentaTec.Engine.Flow;

/// <summary>
/// Owns the whole task hierarchy and drives one update per frame.
/// </summary>
/// <remarks>
/// Reproduces the structural skeleton of <c>project/Flow.c</c> and <c>project/Inter.c</c>:
/// official file <c>project/Flow.c</c> line 479 <c>GameFlow</c> creates the flow task and its
/// children, and <c>project/Inter.c</c> line 384 builds the command tree it parents.
/// </remarks>
public sealed class GameLoop
{
    private const string LogCategory = "Flow";

    private readonly IFentaTecLogger _logger;
    
    /// <summary>
    /// The registered name of the flow task's task type.
    /// </summary>
    public const string FlowTypeName = "Flow";

    /// <summary>
    /// Initializes a new instance of the <see cref="GameLoop"/> class and registers the engine's
    /// own task types through <c>EngineTaskTypes.Register</c>: the two structural
    /// nodes the file system and command tasks attach beneath, followed by <c>Flow</c>.
    /// </summary>
    /// <param name="time">The clock; defaults to <see cref="SystemTimeSource" />.</param>
    /// <param name="host">
    /// Receives the title-owned flow hooks; defaults to the shared no-op implementation.
    /// </param>
    /// <param name="suspension">
    /// Supplies the frame's suspension state; defaults to <see cref="FrameSuspensionState.None" />.
    /// </param>
    /// <param name="renderer">The frame interpolation clock; defaults to the shared no-op one.</param>
    /// <param name="logger">The diagnostic sink; defaults to <see cref="NullLogger"/>.</param>
    /// <param name="structuralTypes">
    /// The names of the two structural nodes the title's content tasks attach beneath. Defaults to
    /// <see cref="EngineTaskTypes.StructuralNames"/>, IG-I's pair.
    /// </param>
    public GameLoop(ITimeSource? time = null, IFlowHost? host = null, IFrameSuspension? suspension = null, IRenderScheduler? renderer = null, IFentaTecLogger? logger = null, IReadOnlyList<string>? structuralTypes = null)
    {
        // A null logger argument is swapped for the no-op sink, so later logging calls never need
        // null checks.
        _logger = logger ?? NullLogger.Instance;
        TimeSource = time ?? new SystemTimeSource();
        Types = new TaskTypeRegistry(_logger);

        // The structural types must be registered before Flow, because Flow is registered with the
        // returned root as its parent.
        TaskType root = EngineTaskTypes.Register(Types, structuralTypes ?? EngineTaskTypes.StructuralNames);

        FlowType = Types.Register(FlowTypeName, () => new FlowTask(), parent: root);

        // The system tree is created with no root task, unlike Tasks, which is rooted at Flow.
        SystemTasks = new TaskTree(Types, logger: _logger);
        Flow = (FlowTask)FlowType.CreateInstance();
        Tasks = new TaskTree(Types, Flow, logger: _logger);
        // The clock is built at 30 Hz here and SetTickRate(30) below passes the same rate to the
        // renderer as well; both values have to match GAME_FREQUENCY.
        Clock = new GameClock(TimeSource, 30);
        // Flow must be initialized before SetTickRate, because its Clock property throws until
        // Initialize has run.
        Flow.Initialize(Clock, SystemTasks, host ?? NullFlowHost.Instance, suspension ?? FrameSuspensionState.None, renderer ?? NullRenderScheduler.Instance);

        // GameSetFrequency(GAME_FREQUENCY) on the GameFlow transition, and per state in
        // GameRestartState; the default is 30 Hz before any of those run.
        Flow.SetTickRate(30);

        // GameInit(): locMissionFrameOldTime = 0, after feature init and before
        // AfterGameInitCallback, so the startup host work counts toward the first tick's
        // catch-up rather than compressing into a single tick.
        Clock.ResetDrift();

        // Natives are created only after Flow is initialized, since the command surfaces below
        // bind to Flow and its clock.
        Natives = new FentaTec.Scripting.Runtime.NativeRegistry();
        Variables = new ScriptVarRegistry(Natives);
        TaskCommands = new TaskScriptCommands(Tasks, Variables, _logger);

        // GameInit(): InitUTask(UFlow_taskClass, 0, NULL), then GAMEINFO_InitAll(Natives) at the
        // end, after the rest of task and file system init, so the title's natives register last
        // and can assume the engine's own surface is already in place.
        TaskCommands.Register(Natives, Flow);
        // Flow commands register after the task commands; any change to this order changes which
        // registration comes first in the registry.
        FlowCommands = new FlowScriptCommands(Flow);
        FlowCommands.Register(Natives);

        Natives.RegisterConstant("TRUE", 1);
        Natives.RegisterConstant("FALSE", 0);
        // This must stay equal to the 30 passed to GameClock and SetTickRate, so scripts see the
        // rate the loop actually runs at.
        Natives.RegisterConstant("GAME_FREQUENCY", 30);
        Natives.RegisterRealConstant("WORLD_METER", 4096d);
        Natives.RegisterRealConstant("MATH_PI", Math.PI);
    }

    /// <summary>
    /// Gets the time source every clock of the session reads.
    /// </summary>
    public ITimeSource TimeSource { get; }

    /// <summary>
    /// Gets the clock that paces the game loop.
    /// </summary>
    public GameClock Clock { get; }

    /// <summary>
    /// Gets the registry that governs the runtime task tree.
    /// </summary>
    public TaskTypeRegistry Types { get; }

    /// <summary>
    /// Gets the registered type of the flow task.
    /// </summary>
    public TaskType FlowType { get; }

    /// <summary>
    /// Gets the flow task, the game loop's root transition node.
    /// </summary>
    public FlowTask Flow { get; }

    /// <summary>
    /// Gets the runtime task tree whose root is <see cref="Flow"/>.
    /// </summary>
    public TaskTree Tasks { get; }

    /// <summary>
    /// Gets the parallel task tree pumped alongside <see cref="Flow"/>.
    /// </summary>
    public TaskTree SystemTasks { get; }

    /// <summary>
    /// Gets the inverted registry the title registers its natives against, and that the single
    /// structural validation pass runs over. Populated when the engine is constructed.
    /// </summary>
    public FentaTec.Scripting.Runtime.NativeRegistry Natives { get; }

    /// <summary>
    /// Gets the shared, title-populated tables of exported variables the host's task reflectors
    /// read; the title registers its level's tables into it once its catalogs are composed.
    /// </summary>
    /// <remarks>
    /// A sibling of <see cref="Natives"/>, which it builds over: the title populates the
    /// registry at compose time, and the command natives the engine registers at construction
    /// resolve them when a script later runs.
    /// </remarks>
    public ScriptVarRegistry Variables { get; }

    /// <summary>
    /// Gets the object's <see cref="TaskTree"/> directional commands.
    /// </summary>
    public TaskScriptCommands TaskCommands { get; }

    /// <summary>
    /// Gets the flow handler's scripting surface: the mission events, the menu and intro
    /// requests, and the pause controls, bound to <see cref="Flow"/>.
    /// </summary>
    public FlowScriptCommands FlowCommands { get; }

    /// <summary>
    /// Clears the run loop's continue flag: the original's <c>GameRunLoopIsRunning(FALSE)</c>, as
    /// the quit command's callback makes it.
    /// </summary>
    public void RequestShutdown()
    {
        // This only clears the flag; the current frame runs to completion, and stopping is left to
        // the caller that polls IsRunning.
        IsRunning = false;
        _logger.Information(LogCategory, "Shutdown requested.");
    }

    /// <summary>
    /// Gets a value indicating whether the game loop is still running. The original's
    /// <c>GameRunLoopIsRunning()</c> flag, set true at the top of <c>GameRunLoop</c>, Flow.c line 1026.
    /// </summary>
    public bool IsRunning { get; private set; } = true;

    /// <summary>
    /// Publishes the opening flow event, which the engine processes at the first frame.
    /// </summary>
    /// <param name="showIntro">Start at the intro sequence; otherwise at the main menu.</param>
    /// <remarks>
    /// The original ships a hard-coded <c>showLogo = FALSE</c> (Flow.c line 1145), so the
    /// publish half of <c>GameRunLoopSetEvent</c> is never exercised at boot; reactivating the
    /// logos sets this flag instead of editing the loop.
    /// </remarks>
    public void Boot(bool showIntro = false)
    {
        // Boot only queues the event; the intro or menu is shown during the first RunFrame, after
        // that frame's work.
        Flow.Request(showIntro ? FlowEvent.Intro : FlowEvent.MainMenu);
        _logger.Information(LogCategory, $"Booting into {Flow.PendingEvent}.");
    }

    /// <summary>
    /// Runs one frame of the game loop, absorbing a frame abandoned by a flow event.
    /// </summary>
    /// <returns>The outcome of the frame.</returns>
    public FrameOutcome RunFrame()
    {
        try
        {
            // RUN_LOOP_UPDATE is the flow task's registered report action, and the direct update
            // mechanism Tasks.Update drives is not defined in the open sources, only its inlined
            // behaviour.
            Flow.Receive(TaskMessage.Update);
            // Only GameAbortException is absorbed here; any other exception from a frame passes on
            // to the caller.
            return Flow.LastOutcome;
        }
        catch (GameAbortException ex)
        {
            _logger.Debug(LogCategory, $"Frame aborted by {ex.Cause}.");
            return FrameOutcome.Aborted;
        }
    }
}
