namespace FentaTec.Host;

using FentaTec.Engine.Flow;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Rendering;

public sealed partial class GameHost
{
    /// <summary>
    /// The frame loop as a sequence: everything up to the first yield sets the run up, then each
    /// step of the enumerator runs one frame pass, until the loop stops running or a stop is asked
    /// for; the exit reports run last.
    /// </summary>
    private IEnumerable<bool> Frames()
    {
        var state = new FrameLoopState { Running = true, Console = new HostConsole(_device, _logger) };
        state.Batch = _batch = new SpriteBatch(_device);
        _configuration = HostConfiguration.Load(_fileSystem, _logger);
        // The title's resources come first: the console reports their overrides once it has
        // started.
        LoadTitleResources();
        SetUpConsole(state);
        BindDeviceVariables();
        CreateClocksAndLighting(state);
        // The device opens before the session, whose music natives need the opened music.
        OpenAudioDevice();
        LoadTitleSession();
        ResetPlayerAndCaptures(state);
        LoadSharedRenderData();
        ForgetLevel(state);
        WireMainMenu(state, _audioOut.Music is { } music ? new GameMusicNatives(music) : null);
        ResetFrontEndState(state);
        BuildFrontEnd(state);
        ShowWindow(state);
        RunOneShotTools(state, _menuStrings!);
        PrimeLoop(state);

        while (state.Running && !_stopRequested)
        {
            StepFrame(state);
            yield return true;
        }

        // The run winds down: an open editor closes as 'editor close' does, giving the player's
        // preset back before the settings are written as writeconfig writes them, and the console
        // lets go of the log.
        CloseEditor(state);
        if (_options.SavesUserFiles) state.Console.SaveSettings();
        state.Console.Dispose();
        LogStageTimingsAtExit();
        WriteBenchmarkSnapshot(state);
    }

    /// <summary>
    /// One frame pass: the top of the pass, what was asked for between frames, the keys, the
    /// views and clocks, one frame of the game loop and the mission on it, then the presentation
    /// when the loop rendered, and the frame's captures and checks.
    /// </summary>
    private void StepFrame(FrameLoopState state)
    {
        BeginFramePass(state);
        int leftAt = _loop.TimeSource.Milliseconds;
        if (SwitchTitleIfDue())
        {
            ReopenFrontEndForTitle(state);
            ReopenEditorAfterSwitch();
        }
        ApplyLanguageIfDue(state);
        RunSessionCycles(state);
        ApplyMissionAsked(state);
        RunCommandLineMissionIfDue();
        RunPendingLoadIfDue();
        // A switch or a load that held the frame does not count as time the game played.
        ForgetTimeAway(leftAt);
        ApplyEditorRequests(state);
        if (!UpdateEditor(state))
        {
            HandleEscape(state);
            HandleDeveloperKeys(state);
            HandleSaveKeys();
            UpdateShell(state);
            // The shell takes the queued keys it waits for (a Controls row's new key) before their
            // binds run; the retail menus take the queued keys themselves while they are up.
            if (_retailMenus is null || !_menuFlow.MenuMode) DrainPressQueue(state, executeBinds: true);
        }
        UpdateMenuBackdrop(state);
        UpdateEntryShot(state);
        UpdatePlayerDevices(state);
        UpdateFlyingView(state);
        AdvanceWorldClocks();

        FrameOutcome outcome = _loop.RunFrame();
        state.LastOutcome = outcome;
        TickMission(state, outcome);
        if (_session.Mission is not null && !IsWarmingUp)
            ResumePose();
        AdvanceAudio();
        RunDeferredCommands(state);
        // The loop presents what was drawn at its next flush.
        if (outcome is FrameOutcome.Render or FrameOutcome.Suspended)
        {
            DrawPresentation(state);
            state.LastPassRendered = true;
        }
        // The session's connections, once a frame after it was drawn, ticked or not (no level is a null title).
        TickObserver?.Poll();
        (TickObserver as Multiplayer.ISessionHold)?.Pump(_hosted!);
        NoteFramePass(state.PassStartedAt);
        FlushWatchedFramePasses();
        FinishFrame(state);
    }

    /// <summary>
    /// The shell's pass while it is on screen, in the menus or under the mission-entry shot: its
    /// screens laid out for the window and advanced by the time since the last pass, on this
    /// frame's input. The step is clamped to 0 to 0.25 s, as the console's is.
    /// </summary>
    private void UpdateShell(FrameLoopState state)
    {
        int now = _loop.TimeSource.Milliseconds;
        float elapsed = Math.Clamp((now - state.LastShellMilliseconds) / 1000f, 0f, 0.25f);
        state.LastShellMilliseconds = now;
        // A swapped backdrop's held frame dissolves off over the shell's own steps.
        if (_menuFlow.DissolveRevealPending) { _menuFlow.DissolveRevealPending = false; _menuFlow.Dissolve.Retarget(0f); }
        _menuFlow.Dissolve.Update(elapsed);
        if ((_menuFlow.MenuMode || _entry.IsRunning) && state.Shell is { } shell)
            shell.Update(ShellLayout(), _window.Input, elapsed);
    }
}
