using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.IO;
using FentaTec.Core.Numerics;
using FentaTec.Game;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.Host.Multiplayer;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Rendering;
using FentaTec.Rendering.OpenGL;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Adds the commands that save combat as a demo and control one being played:
    /// <c>demo_save</c> for a joined or hosted multiplayer session, and pause, follow and
    /// speed for a playing demo.
    /// </summary>
    private void RegisterDemoCommands(ConsoleSystem console)
    {
        console.Commands.Add(
            "demo_save",
            "Saves the multiplayer session joined or hosted, from its start until now, as a demo in the demos folder; play it with -playdemo <file>.",
            context =>
            {
                // Only a tick observer that is an IDemoSource can save; with no session running,
                // or in a mode that does not record, the command stops here.
                if (TickObserver is not IDemoSource demos)
                {
                    context.Error("Only a multiplayer session is recorded: join or host one first.");
                    return;
                }

                // With no argument DemoPath is given null and picks the name itself.
                string path = DemoPath(context.Count > 0 ? context[0] : null);
                // A non-null result is the reason the save failed, and it is shown as is.
                string? failure = demos.SaveDemo(path);
                if (failure is not null)
                {
                    context.Error($"Not saved: {failure}.");
                    return;
                }

                context.Print($"Saved {path}.");
            },
            "[name]");

        console.Commands.Add(
            "demo_pause",
            "Pauses the demo being played, or plays it on.",
            context =>
            {
                if (ObservedPlayback() is { } demo)
                {
                    demo.Paused = !demo.Paused;
                    context.Print(demo.Paused ? "Paused." : "Playing.");
                }
            },
            string.Empty);

        console.Commands.Add(
            "demo_follow",
            "Watches the demo's players over their shoulder (fire for the next, the other button to walk as a ghost): next, off, or a player's name.",
            context =>
            {
                if (ObservedPlayback() is null)
                {
                    return;
                }

                string choice = context.Count > 0 ? context[0] : "next";
                if (choice.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    _demoFollow = null;
                }
                else if (choice.Equals("next", StringComparison.OrdinalIgnoreCase))
                {
                    // With no player followed the sum is null, so "next" starts at the first
                    // player; otherwise it steps one on from the current one.
                    _demoFollow = _demoFollow + 1 ?? 0;
                }
                else
                {
                    // A name sets where following starts, and the index goes back to zero so the
                    // count runs from that player.
                    _demoFollowFrom = choice;
                    _demoFollow = 0;
                }
            },
            "[next|off|name]");

        console.Commands.Add(
            "demo_speed",
            "Sets how fast the demo being played runs: 1 as it was recorded, 0.25 to 8.",
            context =>
            {
                if (ObservedPlayback() is not { } demo)
                {
                    return;
                }

                // A speed that does not parse, or no argument at all, leaves the speed as it was,
                // and the line below only reports it. Parsing is culture-invariant, so "0.5" reads
                // the same on every locale.
                if (context.Count > 0 && double.TryParse(context[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double speed))
                {
                    demo.Speed = speed;
                }

                // Formatted with the invariant culture so the decimal point does not follow the
                // machine's locale.
                context.Print(string.Create(
                    CultureInfo.InvariantCulture,
                    $"Speed {demo.Speed:0.##}x, {demo.Seconds:0} of {demo.Length:0} s."));
            },
            "[speed]");
    }

    /// <summary>The development toggles: the debug view, texture overrides, global illumination's rebuild and the title player.</summary>
    private void HandleDeveloperKeys(FrameLoopState state)
    {
        if (_window.Input.Keyboard.WasPressed(KeyCode.X))
        {
            state.ShowDebug = !state.ShowDebug;
        }

        // This acts when the setting differs from what was last applied, not on a key press, so a
        // change made any way is picked up once. With no override content nothing is swapped, and
        // the applied state is left as it was.
        if (_overridesApplied != MaterialCVars.OverridesEnabled.Value && _overrides.HasContent)
        {
            _overridesApplied = MaterialCVars.OverridesEnabled.Value;
            _overrides.Bypassed = !_overridesApplied;
            int swapped = ApplyOverrideChange(out string ignored);
            _logger.Information(
                "Overrides",
                _overridesApplied
                    ? $"Overrides on (F8); {swapped} resource(s) swapped in."
                    : $"Overrides off (F8); {swapped} resource(s) back to the game's own.");
        }

        // Rebaking needs the setting on, a loaded scene and a bake that allows it; otherwise F9
        // does nothing.
        if (_window.Input.Keyboard.WasPressed(KeyCode.F9) && GlobalIlluminationCVars.GlobalIllumination.Value
            && _scene is not null && _baked.CanRebake)
        {
            _baked.Rebake(_scene, _loop.TimeSource.Milliseconds);
        }

        // Turns the title attract show on or off while no session is running.
        if (TickObserver is null && _window.Input.Keyboard.WasPressed(KeyCode.F7) && TitlePlayer is not null)
        {
            ToggleTitlePlayer();
        }
    }

    private void ApplyDisplaySettings()
    {
        // The remembered window settings apply unless the command line sized the window.
        if (!_options.WindowFromCommandLine && !_options.Lockstep && !OperatingSystem.IsBrowser())
        {
            ApplyWindowSettings();
        }

        // Changing either the mode or the resolution re-applies both, so the two never go out of
        // step.
        WhenChanged(DisplayCVars.Window, ApplyWindowSettings);
        WhenChanged(DisplayCVars.Resolution, ApplyWindowSettings);

        WhenChanged(DisplayCVars.Renderer, OnRendererSettingChanged);
    }

    /// <summary>
    /// Puts the window in the mode the remembered settings name, with their resolution as the
    /// size. Borderless needs nothing more - it covers the desktop at the desktop's own
    /// resolution. When the saved resolution cannot be read, fullscreen takes the display's
    /// largest mode.
    /// </summary>
    private void ApplyWindowSettings()
    {
        // Any value other than Windowed or Fullscreen falls back to Borderless.
        WindowMode mode = DisplayCVars.Window.Value switch
        {
            DisplayWindowMode.Windowed => WindowMode.Windowed,
            DisplayWindowMode.Fullscreen => WindowMode.ExclusiveFullscreen,
            _ => WindowMode.BorderlessFullscreen,
        };

        // Mode before size.
        _window.Mode = mode;
        if (mode == WindowMode.BorderlessFullscreen)
        {
            return;
        }

        // Under Windowed an unreadable resolution leaves the window at its current size; only
        // Fullscreen falls back to a display mode.
        if (ResolutionText.TryParse(DisplayCVars.Resolution.Value, out int width, out int height))
        {
            _window.Resize(width, height);
        }
        else if (mode == WindowMode.ExclusiveFullscreen
            && DisplayResolutions() is { Count: >= 1 } resolutions
            && resolutions[0] is var (first_width, first_height))
        {
            _window.Resize(first_width, first_height);
        }
    }

    /// <summary>
    /// The sizes the display offers, most pixels first, then the widest first.
    /// </summary>
    private IReadOnlyList<(int Width, int Height)> DisplayResolutions() =>
        _window.GetDisplayModes()
            .Select(mode => (Width: mode.width, Height: mode.height))
            .Distinct()
            .OrderByDescending(size => (long)size.Width * size.Height)
            .ThenByDescending(size => size.Width)
            .ToArray();

    /// <summary>
    /// The frame rate cap for this state: the frame limit where the device lacks low-latency
    /// support, and in the menu with VSync off no more than the window's refresh rate.
    /// </summary>
    private int FrameRateCap(bool menuMode)
    {
        // A limit applies only when the device gives a reason it lacks low-latency support;
        // otherwise it starts at 0, meaning no cap.
        int limit = _device.LowLatencyUnavailable.Length > 0
            ? ReconstructionCVars.FrameLimit.Value
            : 0;
        if (menuMode && !FrameCVars.VSync.Value)
        {
            // A window that reports no refresh rate takes EntryTimeSettleFrames as the cap
            // instead.
            int refresh = _window.RefreshRate > 0 ? _window.RefreshRate : EntryTimeSettleFrames;
            // The lower of the two wins; with no frame limit the refresh rate alone caps the menu.
            // For example, a limit of 240 on a 60 Hz window gives 60.
            limit = limit > 0 ? Math.Min(limit, refresh) : refresh;
        }

        return limit;
    }

    /// <summary>
    /// The reason a display setting's value cannot take effect here, or an empty string when
    /// nothing holds it back: a resolution under borderless, which covers the desktop at its
    /// own resolution.
    /// </summary>
    private static string DisplaySettingUnavailable(string variable)
    {
        if (variable == "r_resolution"
            && DisplayCVars.Window.Value == DisplayWindowMode.Borderless)
        {
            return "borderless covers the desktop at its own resolution; choose Windowed or Fullscreen, or lower Upscaling to render fewer pixels";
        }

        return string.Empty;
    }

    /// <summary>
    /// The player's editor; a build with none leaves this null and nothing to open.
    /// </summary>
    public IEditorFactory? EditorFactory { get; set; }

    public bool IsEditorOpen => _editor is not null;

    /// <summary>
    /// True while the editor is open and not playing the level.
    /// </summary>
    private bool EditorHoldsLevel => _editor is { IsPlaying: false };

    /// <summary>
    /// The cutscene frame the running mission shows; null while the editor holds the level.
    /// </summary>
    private CutsceneFrame? CutsceneFrameShown =>
        EditorHoldsLevel ? null : _mission.CutsceneFrameShown;

    /// <summary>
    /// Records a request to open the editor for the next frame to honour; false when the
    /// build has no editor.
    /// </summary>
    public bool RequestEditor()
    {
        if (EditorFactory is null)
        {
            _logger.Warning("Editor", "This build has no editor.");
            return false;
        }

        _editorOpenWanted = true;
        return true;
    }

    /// <summary>
    /// The <c>editor</c> command: bare or with a mission number it opens the editor,
    /// <c>editor close</c> closes it, and anything else is a command for the editor itself.
    /// </summary>
    private void RegisterEditorCommands(ConsoleSystem console)
    {
        console.Commands.Add(
            "editor",
            "Opens the mission editor; 'editor <mission>' opens it on that mission, 'editor close' closes it.",
            context =>
            {
                string argument = context.Arguments.Count > 0 ? context.Arguments[0] : string.Empty;
                if (argument.Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    _editorCloseWanted = true;
                    return;
                }

                // Already open: everything after the verb is the editor's own command.
                if (_editor is { } open && argument.Length > 0 && !int.TryParse(argument, out _))
                {
                    context.Print(open.RunCommand(context.Arguments)
                        ?? $"Unknown editor command '{argument}'.");
                    return;
                }

                // A command before the editor opens is remembered and run once it has opened.
                if (argument.Length > 0 && !int.TryParse(argument, out _))
                {
                    // The arguments are copied, since they are run only once the editor opens.
                    _editorPendingCommands.Add([.. context.Arguments]);
                }

                // Any pending command is queued before this check, so it stays queued even when
                // there is no editor.
                if (!RequestEditor())
                {
                    context.Print("This build has no editor.");
                    return;
                }

                if (int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mission))
                {
                    _editorMissionWanted = mission;
                }
            },
            "");
    }

    /// <summary>
    /// Honours the open/close and mission change the editor asked for the previous frame,
    /// before this frame's input and update read them.
    /// </summary>
    private void ApplyEditorRequests(FrameLoopState state)
    {
        // Closing is handled before opening, so a close and an open asked for in the same frame
        // end with the editor open.
        if (_editorCloseWanted)
        {
            _editorCloseWanted = false;
            CloseEditor(state);
        }

        if (_editorOpenWanted)
        {
            _editorOpenWanted = false;
            OpenEditor(state);
        }

        if (_editorTitleWanted is { } shell)
        {
            _editorTitleWanted = null;
            CloseEditor(state);
            // When the title cannot be shown, the commands kept to reopen the editor after the
            // switch are dropped.
            if (!RequestTitle(shell))
            {
                _editorAfterSwitch = null;
            }
        }

        if (_editorMissionCloseWanted)
        {
            _editorMissionCloseWanted = false;
            _editorMissionWanted = null;
            CancelMissionWarmUp();
            _editorMotion.Clear();
            ReleasePlayedMission();
            _playerMode = false;
            _window.CursorVisible = true;
            _window.CursorLocked = false;
        }

        // A mission wanted while the editor is closed stays wanted until the editor is open.
        if (_editorMissionWanted is { } mission && _editor is not null)
        {
            _editorMissionWanted = null;

            // Reloading the level the editor already shows keeps its camera view.
            (Vector3d Position, float Yaw, float Pitch)? editorView =
                _session.Mission?.Id == mission && _camera is { } camera
                    ? (camera.Position, camera.Yaw, camera.Pitch)
                    : null;

            CancelMissionWarmUp();
            _editorMotion.Clear();
            // Reading the play flag clears it, so one request plays only one start.
            bool play = _editorPlayWanted;
            _editorPlayWanted = false;
            StartMission(mission);
            _playerMode = play;
            _window.CursorVisible = !play;
            _window.CursorLocked = false;

            if (editorView is var (position, yaw, pitch))
            {
                _camera?.MoveTo(position, yaw, pitch);
            }
        }
    }

    /// <summary>
    /// Queues the editor commands kept across a switch and asks for the editor to reopen.
    /// </summary>
    private void ReopenEditorAfterSwitch()
    {
        if (_editorAfterSwitch is not { } requests)
        {
            return;
        }

        _editorAfterSwitch = null;
        _editorPendingCommands.AddRange(requests);
        RequestEditor();
    }

    private void UseEditorPreset()
    {
        GraphicsPresetRegistry presets = GraphicsPresetRegistry.Default;

        // A preset captured earlier is kept, so a second open cannot overwrite the player's own
        // settings with Vanilla. If Vanilla is not allowed, nothing changes.
        if (_editorPresetBefore is not null || !presets.IsAllowed(GraphicsPreset.Vanilla))
        {
            return;
        }

        _editorPresetBefore = presets.Capture();
        presets.Apply(GraphicsPreset.Vanilla);
        _logger.Information("Editor", "The viewport draws with the Vanilla preset while the editor is open.");
    }

    private void RestorePlayerPreset()
    {
        // Restores only what UseEditorPreset captured, and only once.
        if (_editorPresetBefore is not { } before)
        {
            return;
        }

        _editorPresetBefore = null;
        GraphicsPresetRegistry.Default.Restore(before);
    }

    private void OpenEditor(FrameLoopState state)
    {
        // Opening twice, or with no factory, is a no-op.
        if (_editor is not null || EditorFactory is not { } factory)
        {
            return;
        }

        _logger.Information("Editor", "Opening the editor.");

        // A paused game leaves its menus behind; the editor starts free.
        state.Shell?.ClosePauseMenu();
        _menuFlow.MenuMode = false;
        _menuFlow.PauseMenu = false;
        _playerMode = false;
        _window.CursorVisible = true;
        _window.CursorLocked = false;
        // The clock starts at open, so the first editor frame does not see a huge step.
        _editorLastMilliseconds = _loop.TimeSource.Milliseconds;
        UseEditorPreset();
        _editor = factory.Open(new EditorHostServices(this));

        // Commands given before the editor opened run now.
        foreach (string[] pending in _editorPendingCommands)
        {
            _logger.Information("Editor", $"editor {string.Join(' ', pending)}: {_editor.RunCommand(pending)}");
        }

        _editorPendingCommands.Clear();
    }

    private void CloseEditor(FrameLoopState state)
    {
        if (_editor is not { } editor)
        {
            return;
        }

        _logger.Information("Editor", "Closing the editor.");
        // The field is cleared before Dispose, so nothing reached from Dispose sees the editor as
        // still open.
        _editor = null;
        editor.Dispose();
        RestorePlayerPreset();

        // The presenter gets its own motions and visibility back.
        if (_world is not null && ReferenceEquals(_world.Motions, _editorMotion))
        {
            _world.Motions = _editorMotion.Inner;
        }

        _editorMotion.Clear();
        _editorMotion.Inner = null;

        if (_world is not null && ReferenceEquals(_world.Visibility, _editorVisibility))
        {
            _world.Visibility = _editorVisibility.Inner;
        }

        _editorVisibility.Clear();
        _editorVisibility.Inner = null;
        CancelMissionWarmUp();

        ReleasePlayedMission();
        state.Shell?.OpenOn("main");
        _menuFlow.MenuMode = true;
        _menuFlow.ShowcasePending = true;
        _window.CursorLocked = false;
        _window.CursorVisible = true;
    }

    /// <summary>
    /// Runs the editor's frame; true while it has the keys. Playing in a level hands the keys
    /// back to the game, with Escape stopping the play outside cutscenes.
    /// </summary>
    private bool UpdateEditor(FrameLoopState state)
    {
        if (_editor is not { } editor)
        {
            return false;
        }

        if (editor.IsPlaying)
        {
            bool cutscene = (_mission.Scenes?.IsPlaying ?? false) || TitlePlayer?.IsCutscenePlaying == true;
            // Escape during a cutscene or with the console open is left to them.
            if (!state.Console.IsOpen && !cutscene
                && _window.Input.Keyboard.WasPressed(KeyCode.Escape))
            {
                editor.StopPlaying();

                // The key that did the stopping is not passed on to the game.
                _window.Input.Captured = true;
                return true;
            }

            return false;
        }

        // The level draws under the editor with its motions and visibility held by the
        // editor; the presenter's own are kept to be put back on close.
        if (_world is { } held && !ReferenceEquals(held.Motions, _editorMotion))
        {
            _editorMotion.Inner = held.Motions;
            held.Motions = _editorMotion;
        }

        if (_world is { } heldVisibility && !ReferenceEquals(heldVisibility.Visibility, _editorVisibility))
        {
            _editorVisibility.Inner = heldVisibility.Visibility;
            heldVisibility.Visibility = _editorVisibility;
        }

        int now = _loop.TimeSource.Milliseconds;
        // The step cannot be negative, and it is capped at NearPlane seconds, so a long stall
        // gives the editor one bounded step.
        float seconds = Math.Clamp((now - _editorLastMilliseconds) / 1000f, 0f, NearPlane);
        _editorLastMilliseconds = now;

        try
        {
            editor.Frame(seconds, hasInput: !state.Console.IsOpen);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            EditorFailed(error);
            return false;
        }

        DrainPressQueue(state, executeBinds: false);
        // With the console open, input is left for the console.
        if (!state.Console.IsOpen)
        {
            _window.Input.Captured = true;
        }

        return true;
    }

    /// <summary>
    /// This frame's editor window, drawn over the whole window.
    /// </summary>
    private void DrawEditor(FrameLoopState state)
    {
        if (_editor is not { } editor)
        {
            return;
        }

        _device.BeginStageTiming(RenderStage.UserInterface);
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        // Each size is at least 1, so a minimised window never gives a zero-sized layout.
        UiPainter painter = state.Batch.Create(new LayoutContext(
            Math.Max(1f, _window.Width),
            Math.Max(1f, _window.Height),
            reference: new UiVec2(Math.Max(1f, _window.Width), Math.Max(1f, _window.Height))));
        state.Batch.Begin();
        try
        {
            editor.Draw(painter);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            EditorFailed(error);
        }

        state.Batch.End();
        _device.EndStageTiming();
    }

    /// <summary>
    /// A fault in the editor's code does not take the game down: it is logged and the
    /// editor closes.
    /// </summary>
    private void EditorFailed(Exception error)
    {
        _logger.Error("Editor", $"The editor failed and was closed: {error}");
        _editorCloseWanted = true;
    }

    /// <summary>
    /// The lens for the editor's viewport while it is open: its aspect ratio, and the vertical
    /// field of view that aspect gives. Left unchanged while the editor is closed.
    /// </summary>
    private void ApplyEditorLens(ref float aspectRatio, ref float verticalFieldOfView)
    {
        if (EditorViewportRect() is not { } view)
        {
            return;
        }

        // EditorViewportRect only passes rectangles over 1 px, so this never divides by zero.
        aspectRatio = view.Width / view.Height;
        verticalFieldOfView = VerticalFieldOfView(aspectRatio, WidescreenLens.HorizontalTangent(1f, aspectRatio));
    }

    /// <summary>
    /// The 3D pass's projection for the editor's open frame: clip space is mapped onto the
    /// editor's viewport rectangle through its offset and half-size. Unchanged while the
    /// editor is closed.
    /// </summary>
    private Matrix4f ApplyEditorViewport(Matrix4f projection)
    {
        if (EditorViewportRect() is not { } view)
        {
            return projection;
        }

        float windowWidth = MathF.Max(1f, _window.Width);
        float windowHeight = MathF.Max(1f, _window.Height);
        float scaleX = view.Width / windowWidth;
        float scaleY = view.Height / windowHeight;
        // These are the viewport centre in clip space. For example, in a 1000 px wide window a 500
        // px view at x 500 has its centre at 750, which gives an offset of 0.5 and a scale of 0.5.
        float offsetX = 2f * (view.X + (view.Width * 0.5f)) / windowWidth - 1f;
        // Window y runs downward and clip y upward, so the sign flips.
        float offsetY = 1f - (2f * (view.Y + (view.Height * 0.5f)) / windowHeight);
        return new Matrix4f(
            scaleX, 0f, 0f, offsetX,
            0f, scaleY, 0f, offsetY,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f) * projection;
    }

    /// <summary>
    /// Notes for the open editor the camera's position and the view and projection the
    /// level drew under this frame.
    /// </summary>
    private void NoteEditorView(Core.Graphics.Camera3D eye, Matrix4f unjitteredProjection)
    {
        if (_editor is null)
        {
            return;
        }

        // The view is built at the origin, so this matrix holds only the rotation; the position is
        // passed on its own.
        Matrix4f inverse = new Core.Graphics.Camera3D(new Vector3d(), eye.Orientation).GetViewMatrix();
        _editorView = new EditorView(
            eye.Position,
            unjitteredProjection * inverse,
            _window.Width,
            _window.Height);
    }

    /// <summary>
    /// The viewport rectangle the editor asked for, or null while it is closed or reports a
    /// rectangle of 1 px or less.
    /// </summary>
    private UiRect? EditorViewportRect() =>
        _editor?.Viewport is { Width: > 1f, Height: > 1f } view ? view : null;

    /// <summary>
    /// Starts collecting the worst frame pass, to be reported later under the given subject.
    /// </summary>
    private void BeginWatchingFramePasses(string what)
    {
        _worstPassMilliseconds = 0d;
        _watchingFramePasses = true;
        // -1 means no report has been scheduled yet.
        _reportWatchAtFrame = -1;
        _watchSubject = what;
    }

    /// <summary>
    /// Schedules the report of the watched passes the given number of frames from now, at
    /// least one.
    /// </summary>
    private void ReportWatchedFramePassesIn(int frames) =>
        _reportWatchAtFrame = _loop.Clock.FrameCount + Math.Max(1, frames);

    /// <summary>
    /// Files the collected worst pass once the scheduled frame arrives.
    /// </summary>
    private void FlushWatchedFramePasses()
    {
        // Nothing is reported until a frame has been scheduled and that frame has come.
        if (!_watchingFramePasses || _reportWatchAtFrame < 0 || _loop.Clock.FrameCount < _reportWatchAtFrame)
        {
            return;
        }

        ReportWatchedFramePasses(_watchSubject);
        _reportWatchAtFrame = -1;
    }

    /// <summary>Folds a frame pass's own wall time into the worst collected, when watching.</summary>
    private void NoteFramePass(long startedAt)
    {
        if (!_watchingFramePasses)
        {
            return;
        }

        // Stopwatch ticks are turned into milliseconds through Frequency, since ticks differ from
        // machine to machine.
        double milliseconds = (Stopwatch.GetTimestamp() - startedAt) * 1000d / Stopwatch.Frequency;
        if (milliseconds > _worstPassMilliseconds)
        {
            _worstPassMilliseconds = milliseconds;
        }
    }

    /// <summary>
    /// Marks the start of a stage timed for the log.
    /// </summary>
    private void BeginStage() => _stageStartedAt = Stopwatch.GetTimestamp();

    /// <summary>
    /// Finishes the stage begun with BeginStage, logging its wall time while passes are
    /// watched or stage times are logged, reports the load stage, and starts the next stage.
    /// </summary>
    private void EndStage(string what)
    {
        if (_watchingFramePasses || LogStageTimes)
        {
            double milliseconds = (Stopwatch.GetTimestamp() - _stageStartedAt) * 1000d / Stopwatch.Frequency;
            _logger.Information("Mission", $"  {what}: {milliseconds.ToString("F1", CultureInfo.InvariantCulture)} ms.");
        }

        ReportLoadStage();
        // The next stage starts here, so back-to-back stages cover the whole time between them
        // with no gap.
        _stageStartedAt = Stopwatch.GetTimestamp();
    }

    private void EndStageIfSlow(string what)
    {
        // This does not restart the stage clock, so the time keeps running until EndStage.
        double milliseconds = (Stopwatch.GetTimestamp() - _stageStartedAt) * 1000d / Stopwatch.Frequency;
        if (_watchingFramePasses && milliseconds > HitchMilliseconds)
        {
            _logger.Information("Mission", $"  {what}: {milliseconds.ToString("F1", CultureInfo.InvariantCulture)} ms.");
        }
    }

    /// <summary>Logs what the collected passes cost, with what the window was watching.</summary>
    private void ReportWatchedFramePasses(string what)
    {
        if (!_watchingFramePasses)
        {
            return;
        }

        // The report is given once; later calls do nothing until watching begins again.
        _watchingFramePasses = false;
        _logger.Information(
            "Mission",
            $"{what}: the worst single frame cost {_worstPassMilliseconds.ToString("F1", CultureInfo.InvariantCulture)} ms.");
    }

    /// <summary>
    /// Lifts the entry's motion blur override, back to the player's own setting.
    /// </summary>
    private static void ApplyGameplayMotionBlur() =>
        PostCVars.MotionBlur.ClearOverride();

    /// <summary>
    /// Raises <c>post_motion_blur</c> to the entry's amount, never lowering a player's own.
    /// </summary>
    private void ApplyEntryMotionBlur()
    {
        // Override leaves the stored value alone, so ClearOverride returns the player's own
        // setting.
        PostCVars.MotionBlur.Override(Math.Max(PostCVars.MotionBlur.StoredValue, _entry.MotionBlur));
    }

    /// <summary>
    /// Draws the entry's letterbox bars over the top and bottom of the window.
    /// </summary>
    private void DrawEntryFraming(UiPainter painter)
    {
        float width = _window.Width;
        float height = _window.Height;
        // The amount is clamped to 0–1, so the bars never go past LetterboxFraction of the height.
        float barHeight = height * LetterboxFraction * Math.Clamp(_entry.LetterboxAmount, 0f, 1f);
        // Bars under half a pixel are not drawn.
        if (barHeight > 0.5f)
        {
            var letterbox = FentaTec.Core.Graphics.Bgra32.FromRgb(0, 0, 0);
            painter.FillRect(new UiRect(0f, 0f, width, barHeight), letterbox, UiBlend.Opaque);
            painter.FillRect(new UiRect(0f, height - barHeight, width, barHeight), letterbox, UiBlend.Opaque);
        }
    }
}
