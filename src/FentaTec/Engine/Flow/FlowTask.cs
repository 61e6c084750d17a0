using System;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;

namespace FentaTec.Engine.Flow;

/// <summary>
/// The game loop: a root <see cref="GameTask"/> parenting the engine's
/// other trees. Reproduces the real engine's project/Flow.c and project/Inter.c behaviour for
/// the Steam PC build.
/// </summary>
public sealed class FlowTask : GameTask
{
    private GameClock? _clock;

    private TaskTree? _systemTasks;

    private IFlowHost _host = NullFlowHost.Instance;

    private IFrameSuspension _suspension = FrameSuspensionState.None;

    private IRenderScheduler _renderer = NullRenderScheduler.Instance;

    /// <summary>
    /// The clock governing this flow task. It manufactures
    /// <see cref="FlowScriptCommands"/>' time natives, and the game loop wires the scheduling.
    /// </summary>
    public GameClock Clock
        => _clock ?? throw new InvalidOperationException($"This {nameof(FlowTask)} has not been initialized.");

    /// <summary>
    /// The system task tree pumped alongside the children.
    /// </summary>
    public TaskTree SystemTasks
        => _systemTasks ?? throw new InvalidOperationException($"This {nameof(FlowTask)} has not been initialized.");

    /// <summary>
    /// The event the engine is processing, or <see cref="FlowEvent.None" /> between frames.
    /// </summary>
    public FlowEvent CurrentEvent { get; private set; }

    /// <summary>
    /// The last published event the engine has not yet processed, or
    /// <see cref="FlowEvent.None" />.
    /// </summary>
    public FlowEvent PendingEvent { get; private set; }

    /// <summary>
    /// The outcome of the most recent update.
    /// </summary>
    public FrameOutcome LastOutcome { get; private set; }

    /// <summary>
    /// The running count of simulation ticks processed.
    /// </summary>
    public int PublishedTickCount { get; private set; }

    /// <summary>
    /// Publishes the event processed at the next frame. The request is what a message delivers
    /// through the flow handler's <c>RequestEvent</c> and, for a state transition, a message
    /// handler's <c>RequestState</c>.
    /// </summary>
    public void Request(FlowEvent request)
    {
        PendingEvent = request;
    }

    /// <summary>
    /// Sets the simulation's target ticks per second, forwarding the value to the renderer's
    /// interpolation clock.
    /// </summary>
    public void SetTickRate(int tickRate)
    {
        Clock.SetTickRate(tickRate);
        _renderer.SetTickRate(tickRate);
    }

    internal void Initialize(GameClock clock, TaskTree systemTasks, IFlowHost host, IFrameSuspension suspension, IRenderScheduler renderer)
    {
        _clock = clock;
        _systemTasks = systemTasks;
        _host = host;
        _suspension = suspension;
        _renderer = renderer;
    }

    /// <inheritdoc />
    protected override void OnUpdate()
    {
        // The frame instant is truncated to whole clock units before the scheduling decision, so
        // fractional time never reaches Decide; the remainder stays inside the clock.
        int now = (int)Math.Truncate(Clock.MarkFrameInstant());

        // Any one of the three suspensions is enough to take the suspended path; ticks and renders
        // are scheduled only when all three are clear.
        if (_suspension.IsPaused || _suspension.IsLoading || _suspension.IsCutscenePlaying)
            RunSuspendedFrame();
        else
            RunScheduledFrame(now);

        // Events are processed after the frame's work whichever path ran, so an event requested
        // during this frame's update takes effect before the next frame begins.
        ProcessPendingEvent();

        // The published count is captured before AdvanceTimeBase, so it reports the ticks this
        // frame actually completed.
        PublishedTickCount = Clock.TickCount;
        Clock.AdvanceTimeBase();
    }

    private void RunSuspendedFrame()
    {
        // UT_MessageForwarding(FlowTaskPtr, TICK_SIZE, TASK_MSG_UPDATE): UpdateTime short-circuits
        // here, so the clock keeps its previous deltas and no tick or render is scheduled.
        ForwardToChildren(TaskMessage.Update);
        // The system tree still updates while suspended, so the system tasks keep running while
        // the world is held still.
        SystemTasks.Update();

        // A playing cutscene owns the screen; a pause or load render a fresh frame of the previous.
        bool renders = !_suspension.IsCutscenePlaying;

        if (renders)
            ForwardToChildren(TaskMessage.Render);

        // The delta timer is reset just before and just after GameTTCyclePause, so the suspension
        // banks no interval and a tick is never silently skipped.
        Clock.CompleteUnscheduledFrame();

        // Flush and Reset run on every suspended frame, so no interpolation history survives from
        // before the suspension into the frame that resumes.
        _renderer.Flush();
        _renderer.Reset();

        // A cutscene frame reports SuspendedWithoutRender because nothing was rendered here; pause
        // and load report Suspended because they still rendered.
        LastOutcome = renders ? FrameOutcome.Suspended : FrameOutcome.SuspendedWithoutRender;
    }

    private void RunScheduledFrame(int now)
    {
        // Decide yields at most one action per frame, so a frame never both ticks and renders; any
        // other result is counted as Idle.
        switch (Clock.Decide(now))
        {
            case FrameAction.Tick:
                RunTick();
                break;
            case FrameAction.Render:
                RunRender();
                break;
            default:
                LastOutcome = FrameOutcome.Idle;
                break;
        }
    }

    private void RunTick()
    {
        // UncappedRenders lifts GameTTFPSCurrent along with the cap, so the original's
        // CyclePause after a render fires only with the cap, and the flush that overpainted an
        // uncapped frame with a newer dither table went with it.
        if (!Clock.UncappedRenders && Clock.HasRendered)
        {
            _renderer.Flush();
            _renderer.Reset();
        }

        // Startup is read once and reused, so the Begin and End calls for excluded time always
        // come in pairs even if the clock's state changes during the update.
        bool startup = Clock.IsStartupTick;

        if (startup)
            Clock.BeginExcludedTime();

        // Only this tick's own render uses the table it appends; a tick that skips rendering
        // leaves the flag standing for the next one that does.
        _renderer.SetFirstFrame(startup);

        // Children update before the system tree, the same order the suspended path uses.
        ForwardToChildren(TaskMessage.Update);
        SystemTasks.Update();

        if (startup)
            Clock.EndExcludedTime();

        // CompleteTick comes after EndExcludedTime, so the startup work is already closed off and
        // kept out of the tick's interval.
        Clock.CompleteTick();
        LastOutcome = FrameOutcome.Tick;
    }

    private void RunRender()
    {
        // CyclePause: the next frame's backbuffer is wiped before anything paints. Capped frames
        // keep their half-tick history for interpolation; uncapped frames never feed the tick
        // accumulator, so their history would only grow without bound.
        if (Clock.UncappedRenders)
        {
            _renderer.Flush();
            _renderer.Reset();
        }

        // RunRender tests IsStartupFrame, whereas RunTick tests IsStartupTick; the two flags are
        // tracked separately.
        bool startup = Clock.IsStartupFrame;

        if (startup)
            Clock.BeginExcludedTime();

        ForwardToChildren(TaskMessage.Render);

        if (startup)
            Clock.EndExcludedTime();

        Clock.CompleteRender();
        LastOutcome = FrameOutcome.Render;
    }

    private void ProcessPendingEvent()
    {
        // GameFlowForce cannot reach here while the handler intercepts the request: the original
        // raises the event straight back through its own callback's dispatch, which is a no-op in
        // the GameFlow branch, so the preempted handler's transition is lost too.
        if (PendingEvent == FlowEvent.None)
            return;

        // The pending slot is cleared before dispatch, so a host hook that calls Request queues
        // its event for the next frame instead of having it overwritten here.
        CurrentEvent = PendingEvent;
        PendingEvent = FlowEvent.None;

        switch (CurrentEvent)
        {
            // Quit throws out of OnUpdate, skipping the tick-count publish and AdvanceTimeBase for
            // this frame; GameLoop.RunFrame catches it and reports Aborted.
            case FlowEvent.Quit:
                throw new GameAbortException(FlowEvent.Quit);

            case FlowEvent.Intro:
                _host.ShowIntroScreens();
                break;

            case FlowEvent.MainMenu:
                _host.ShowMainMenu();
                break;

            case FlowEvent.Game:
                // GameRestart resets GameSaveRestoreMission, so a dying run bases its respawn on
                // the state it set at the last checkpoint rather than on the setting the menu's
                // SaveLoad included.
                _host.BeginGame(this);

                // GameSetFrequency(GAME_FREQUENCY), i.e. 30 Hz, including on a respawn from
                // GameRestartState: reforming the sim clock is what restores jitter-free cadence
                // after a difficulty or loading change.
                SetTickRate(30);
                break;

            case FlowEvent.RestartGame:
                // GameRestartAllZones(): unloads and reloads the level from current state, then
                // re-posts GameEventFlowGame into the still-attached GameFlow handler.
                _host.LoadLevel();
                // The tick rate is reset after the reload, so a level load never keeps a rate the
                // old level had set.
                SetTickRate(30);
                // CurrentEvent is rewritten to Game so observers see the restart as having landed
                // in the Game state.
                CurrentEvent = FlowEvent.Game;
                break;

            case FlowEvent.EndGame:
                // GameClearAll(FALSE), GameEventFlowGame's flush, then back to the menu: one
                // frame carries the title's second event.
                _host.EndGame();
                // EndGame and the menu both run in this one frame; CurrentEvent ends as MainMenu,
                // not EndGame.
                CurrentEvent = FlowEvent.MainMenu;
                _host.ShowMainMenu();
                break;

            case FlowEvent.Outro:
                _host.ShowOutroScreens();
                break;

            case FlowEvent.AttractScreens:
                _host.ShowAttractScreens();
                break;
        }
    }
}
