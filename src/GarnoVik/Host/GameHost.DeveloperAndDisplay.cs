using System.Diagnostics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Input;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Rhi;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    private void DrawCutsceneSkip(FrameLoopState state)
    {
        // Nothing is drawn once the objectives are complete, while the gauge is fully faded, or
        // without a shell to supply the fonts.
        if (_mission.Objectives?.IsComplete == true
            || _cutsceneSkip.Opacity <= 0 || _shellType is not { } shell)
        {
            return;
        }

        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        float width = _window.Width;
        float height = _window.Height;
        // On touch the layout scale doubles.
        var frameLayout = new LayoutContext(width, height, touchScale: _window.Input.Touch.InUse ? 2f : 1f);
        UiPainter painter = state.Batch.Create(frameLayout);
        painter.PushOpacity(_cutsceneSkip.Opacity);

        // A gauge that fills while the skip is held, with the key name at
        // its centre.
        float radius = frameLayout.Px(17f);
        float thickness = frameLayout.Px(3f);
        // The ring's outer edge sits 40 px in from the safe area's bottom-right corner. At scale
        // 1, with radius 17 and thickness 3, the centre is 57 px in, and the shadow disc reaches
        // to 37 px from the edge.
        UiVec2 gauge = new(
            frameLayout.SafeRect.Right - frameLayout.Px(40f) - radius,
            frameLayout.SafeRect.Bottom - frameLayout.Px(40f) - radius);
        // A full disc behind the ring. The track is the band from radius - thickness to radius.
        painter.FillArc(gauge, 0f, radius + thickness, 0f, (float)(Math.PI * 2.0), SkipShadow);
        painter.FillArc(gauge, radius - thickness, radius, 0f, (float)(Math.PI * 2.0), SkipTrack);
        if (_cutsceneSkip.Progress > 0f)
        {
            // The sweep is Progress times a full turn, so 0.25 fills a quarter.
            painter.FillArc(gauge, radius - thickness, radius, 0f,
                (float)(Math.PI * 2.0) * _cutsceneSkip.Progress, SkipInk);
        }

        if (!_window.Input.Touch.InUse)
        {
            // On touch there is no key to name.
            const string keyName = "ESC";
            float keyPx = frameLayout.Px(10f);
            UiVec2 keySize = shell.Mono.Measure(keyName.AsSpan(), keyPx);
            // Centred on the gauge by pulling back half the measured size.
            painter.DrawText(shell.Mono, keyName.AsSpan(),
                new UiVec2(gauge.X - keySize.X * 0.5f, gauge.Y - keySize.Y * 0.5f), keyPx, SkipInk);
        }

        const string caption = "HOLD TO SKIP";
        float textPx = frameLayout.Px(15f);
        UiVec2 captionSize = shell.Heading.Measure(caption.AsSpan(), textPx);
        // Right-aligned 12 px to the left of the ring and vertically centred on it, with a 1 px
        // downward shadow.
        painter.DrawTextShadowed(shell.Heading, caption.AsSpan(),
            new UiVec2(gauge.X - radius - frameLayout.Px(12f) - captionSize.X,
                gauge.Y - captionSize.Y * 0.5f),
            textPx, SkipInk, SkipShadow, new UiVec2(0f, frameLayout.Px(1f)));
        // Pops the opacity pushed above before the batch ends.
        painter.PopOpacity();
        state.Batch.End();
    }

    private void HandleDeveloperKeys(FrameLoopState state)
    {
        if (_window.Input.Keyboard.WasPressed(KeyCode.X))
        {
            state.ShowDebug = !state.ShowDebug;
        }

        // F8 toggles the game's own art against this session's replacements.
        if (_overridesApplied != MaterialCVars.OverridesEnabled.Value
            && _overrides.HasContent)
        {
            // The applied state follows the setting only while there are overrides. Without
            // content, a change waits and is acted on once content appears.
            _overridesApplied = MaterialCVars.OverridesEnabled.Value;
            _overrides.Bypassed = !_overridesApplied;
            int replaced = ApplyOverrideChange(out string note);
            _logger.Information("Overrides", _overridesApplied
                ? $"Overrides on (F8); {replaced} resource(s) swapped in."
                : $"Overrides off (F8); {replaced} resource(s) back to the game's own.");
        }

        // Recompute the level's baked lighting.
        if (_window.Input.Keyboard.WasPressed(KeyCode.F9)
            && GlobalIlluminationCVars.GlobalIllumination.Value
            && _scene is not null && _baked.CanRebake)
        {
            _baked.Rebake(_scene, _loop.TimeSource.Milliseconds);
        }

        // F9: walk the title.
        if (_window.Input.Keyboard.WasPressed(KeyCode.F9) && TitlePlayer is not null)
        {
            // Returning here keeps the same F9 press from also reaching the hosted-player toggle
            // below, since both branches test the same key in the same frame.
            ToggleTitlePlayer();
            return;
        }

        // F9: walk around the current mission as a player instead of
        // flying the free camera.
        if (_window.Input.Keyboard.WasPressed(KeyCode.F9) && HostedPlayer is not null
            && _camera is not null)
        {
            _playerMode = !_playerMode;
            if (_playerMode)
            {
                // A failed placement undoes the toggle and leaves the free camera in charge.
                if (!HostedPlayer.Place(_mission.Ground, _camera.Position, _camera.Yaw))
                {
                    _playerMode = false;
                    _logger.Warning("Player", "Nothing to stand on here; staying with the free camera.");
                }
            }
            else
            {
                // Hand the viewpoint back at the player's eyes.
                _camera.MoveTo(HostedPlayer.Camera.Position,
                    HostedPlayer.Body.Yaw, HostedPlayer.Body.Pitch);
            }

            _logger.Information("Player", _playerMode
                ? "Walking." : "Flying.");
        }
    }

    private void ApplyDisplaySettings()
    {
        // The first apply is skipped when the command line set the window, under lockstep, or in a
        // browser. The change handlers below are still registered, so a later edit of these
        // settings does apply.
        if (!_options.WindowFromCommandLine && !_options.Lockstep && !OperatingSystem.IsBrowser())
        {
            ApplyWindowSettings();
        }

        WhenChanged(DisplayCVars.Window, ApplyWindowSettings);
        WhenChanged(DisplayCVars.Resolution, ApplyWindowSettings);
        WhenChanged(DisplayCVars.Renderer, OnRendererSettingChanged);
    }

    /// <summary>
    /// Puts the window where the player asked for it.
    /// </summary>
    private void ApplyWindowSettings()
    {
        // Any mode other than Windowed and Fullscreen, Borderless included, becomes desktop
        // fullscreen.
        WindowMode mode = DisplayCVars.Window.Value switch
        {
            DisplayWindowMode.Windowed => WindowMode.Windowed,
            DisplayWindowMode.Fullscreen => WindowMode.FullscreenExclusive,
            _ => WindowMode.FullscreenDesktop,
        };

        _window.Mode = mode;
        if (mode == WindowMode.FullscreenDesktop)
        {
            // Borderless covers the desktop at its own resolution.
            return;
        }

        // A parsed resolution applies to both windowed and exclusive fullscreen.
        if (ResolutionText.TryParse(DisplayCVars.Resolution.Value, out int width, out int height))
        {
            _window.Resize(width, height);
            return;
        }

        // Exclusive fullscreen without a usable setting takes the largest
        // mode the display owns.
        if (mode == WindowMode.FullscreenExclusive && DisplayResolutions() is { Count: > 0 } pool)
        {
            // A windowed mode with an unparsable setting keeps its current size. Only exclusive
            // fullscreen falls back to pool[0], the largest mode.
            var first = pool[0];
            _window.Resize(first.width, first.height);
        }
    }

    /// <summary>
    /// Every mode the shown display owns, largest first.
    /// </summary>
    private IReadOnlyList<(int width, int height)> DisplayResolutions()
    {
        // Distinct collapses modes that differ only outside width and height. Area is multiplied
        // as long so large sizes cannot overflow int. Equal areas put the wider first: 2400x960
        // and 1920x1200 both cover 2,304,000 pixels, and 2400x960 comes first.
        IReadOnlyList<(int width, int height)> sizes =
        [
            .. _window.GetDisplayModes()
                .Select(static mode => (mode.width, mode.height))
                .Distinct()
                .OrderByDescending(static size => (long)size.width * size.height)
                .ThenByDescending(static size => size.width),
        ];

        return sizes;
    }

    private int FrameRateCap(bool menuMode)
    {
        // Outside menus, or with V-Sync on, the configured limit is returned unchanged.
        int configured = ReconstructionCVars.FrameLimit.Value;

        // With V-Sync off, menus are capped at the display's refresh rate.
        if (menuMode && !FrameCVars.VSync.Value)
        {
            // Example: a limit of 300 on a 144 Hz display gives 144, and a limit of 0 or below
            // also gives 144. A display reporting no refresh rate falls back to
            // EntryTimeSettleFrames.
            int refresh = _window.RefreshRate > 0 ? _window.RefreshRate : EntryTimeSettleFrames;
            configured = configured > 0 ? Math.Min(configured, refresh) : refresh;
        }

        return configured;
    }

    /// <summary>
    /// Why a display setting's choices cannot apply, or an empty string when
    /// they can.
    /// </summary>
    private static string DisplaySettingUnavailable(string variable)
    {
        if (variable == "r_resolution"
            && DisplayCVars.Window.Value == DisplayWindowMode.Borderless)
        {
            return "borderless covers the desktop at its own resolution; "
                + "choose Windowed or Fullscreen, or lower Upscaling to "
                + "render fewer pixels";
        }

        return string.Empty;
    }

    /// <summary>
    /// Starts the two shared animation reads in the background unless they
    /// are already under way.
    /// </summary>
    private void BeginReadingSharedAnimations()
    {
        // ??= starts at most one read until ForgetSharedAnimations clears the task. Both sets are
        // read one after the other inside that single task.
        _sharedAnimationsTask ??= _work.Run(() =>
            (ReadAnimationSet("000.iff", "the player cannot walk"),
             ReadAnimationSet("005.iff", "no weapon can be held")));
    }

    /// <summary>
    /// Waits for the two shared sets: the player's body and the view rig.
    /// </summary>
    private void ReadSharedAnimations()
    {
        if (_sharedAnimationsRead)
        {
            return;
        }
        // The flag is set before the wait, so any later call returns at once without waiting
        // again.
        _sharedAnimationsRead = true;

        BeginReadingSharedAnimations();
        (BoneAnimationSet? body, BoneAnimationSet? viewRig) = _sharedAnimationsTask.GetAwaiter().GetResult();
        _playerBodyAnimations = body;
        _viewRigAnimations = viewRig;
    }

    /// <summary>
    /// Drops the two shared sets so the next look reads them again.
    /// </summary>
    private void ForgetSharedAnimations()
    {
        _sharedAnimationsRead = false;
        // Clearing the task makes the next read start afresh. A read still running is not
        // cancelled; its result is never stored.
        _sharedAnimationsTask = null;
        _playerBodyAnimations = null;
        _viewRigAnimations = null;
    }

    /// <summary>
    /// Starts keeping the slowest single frame pass.
    /// </summary>
    private void BeginWatchingFramePasses(string what)
    {
        // The worst pass restarts from zero, so the first measured pass replaces it.
        _worstPassMilliseconds = 0;
        _watchingFramePasses = true;

        // No report is pending until someone asks for one.
        _reportWatchAtFrame = -1;
        _watchSubject = what;
    }

    /// <summary>
    /// Arms the report for a number of frames ahead.
    /// </summary>
    private void ReportWatchedFramePassesIn(int frames)
        => _reportWatchAtFrame = _loop.Clock.FrameCount + Math.Max(1, frames);

    /// <summary>
    /// Emits the pending report once its frames are due.
    /// </summary>
    private void FlushWatchedFramePasses()
    {
        // A report armed for frame N goes out on the first flush with FrameCount >= N. Arming
        // always looks at least one frame ahead: from frame 500, a request for 0 frames is due at
        // 501.
        if (!_watchingFramePasses || _reportWatchAtFrame < 0
            || _loop.Clock.FrameCount < _reportWatchAtFrame)
        {
            return;
        }

        ReportWatchedFramePasses(_watchSubject);
        // The report has already ended the watch; clearing the frame leaves nothing pending.
        _reportWatchAtFrame = -1;
    }

    /// <summary>
    /// Called for each frame pass while the watch is taken.
    /// </summary>
    private void NoteFramePass(long startedAt)
    {
        if (!_watchingFramePasses)
        {
            return;
        }

        // Timestamp ticks to milliseconds: 150,000 ticks at a frequency of 10,000,000 is 15 ms.
        double milliseconds = (Stopwatch.GetTimestamp() - startedAt)
            * 1000.0 / Stopwatch.Frequency;
        if (milliseconds > _worstPassMilliseconds)
        {
            _worstPassMilliseconds = milliseconds;
        }
    }

    private void BeginStage() => _stageStartedAt = Stopwatch.GetTimestamp();

    private void EndStage(string what)
    {
        if (_watchingFramePasses || LogStageTimes)
        {
            var ms = (Stopwatch.GetTimestamp() - _stageStartedAt)
                * 1000.0 / Stopwatch.Frequency;
            // InvariantCulture keeps the decimal point a period whatever the machine's locale.
            _logger.Information("Mission",
                $"  {what}: {ms.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} ms.");
        }

        // The stage clock restarts on every EndStage, logged or not, so each stage is timed from
        // the end of the one before.
        ReportLoadStage();
        BeginStage();
    }

    private void EndStageIfSlow(string what)
    {
        // This reads the clock without restarting it, so the time runs on from the last BeginStage
        // or EndStage.
        double ms = (Stopwatch.GetTimestamp() - _stageStartedAt)
            * 1000.0 / Stopwatch.Frequency;
        if (_watchingFramePasses && ms > HitchMilliseconds)
        {
            _logger.Information("Mission",
                $"  {what}: {ms.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} ms.");
        }
    }

    /// <summary>
    /// Reports the slowest single pass since the watch began.
    /// </summary>
    private void ReportWatchedFramePasses(string what)
    {
        if (!_watchingFramePasses)
        {
            return;
        }

        // The watch ends with its report, so each watch reports at most once.
        _watchingFramePasses = false;
        _logger.Information("Mission",
            $"{what}: the worst single frame cost "
            + $"{_worstPassMilliseconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}"
            + " ms.");
    }

    private static void ApplyGameplayMotionBlur()
        => PostCVars.MotionBlur.ClearOverride();

    /// <summary>
    /// The entry can raise motion blur above the stored setting but never lower it.
    /// ApplyGameplayMotionBlur drops the override.
    /// </summary>
    private void ApplyEntryMotionBlur()
        => PostCVars.MotionBlur.Override(
            Math.Max(PostCVars.MotionBlur.StoredValue, _entry.MotionBlur));

    /// <summary>
    /// Letterbox bars over the top and bottom of the frame while the entry
    /// framing is in.
    /// </summary>
    private void DrawEntryFraming(UiPainter painter)
    {
        float width = _window.Width;
        float height = _window.Height;
        // LetterboxAmount is clamped to 0..1, so each edge is covered by at most LetterboxFraction
        // of the height.
        float bar = height * LetterboxFraction * Math.Clamp(_entry.LetterboxAmount, 0f, 1f);
        // Bars thinner than half a pixel are not drawn.
        if (bar > 0.5f)
        {
            Bgra32 black = Bgra32.FromRgb(0, 0, 0);
            painter.FillRect(new UiRect(0f, 0f, width, bar), black);
            painter.FillRect(new UiRect(0f, height - bar, width, bar), black);
        }
    }

    private void UpdateFlyingView(FrameLoopState state)
    {
        if (_window.Input.Keyboard.WasPressed(KeyCode.P) && !_playerMode)
        {
            _sunGizmo.Toggle();
        }

        // The sun gizmo is only offered with the free camera.
        if (_playerMode)
        {
            _sunGizmo.Hide();
        }

        if (_camera is not null)
        {
            // The lower clamp of 0 keeps a clock that steps backwards from moving the camera in
            // reverse.
            int now = _loop.TimeSource.Milliseconds;

            // Delta time in seconds, clamped so a paused/back-grounded
            // window does not teleport the camera when input resumes.
            float dtSeconds = Math.Clamp(
                (now - state.LastCameraMilliseconds) / 1000.0f,
                0.0f,
                0.1f);

            state.LastCameraMilliseconds = now;

            float rawLookX = _window.Input.Mouse.DeltaX;
            float rawLookY = _window.Input.Mouse.DeltaY;
            bool rightMouseDown = _window.Input.Mouse.IsDown(MouseButton.Right);

            // Rebuild the look settings from the live profile every frame.
            var mouseLook = MouseLookSettings.FromProfile(_configuration.Active);
            if (HostedPlayer is not null)
            {
                HostedPlayer.LookSettings = mouseLook;
            }
            if (Viewpoint is { } rubberneck)
            {
                rubberneck.LookSettings = mouseLook;
            }

            // The branches below run in priority order: the first that matches owns the mouse for
            // the frame, and later conditions are not evaluated. SteerWeaponWheel is called only
            // when every earlier branch failed and player mode is on. A mounted stationary gun is
            // left out of the interaction view, so it falls through to the player's own look.
            if (state.Console.WantsPointer)
            {
                // The console owns the mouse while it is up.
                HostedPlayer?.HoldStill();
                _window.CursorLocked = false;
            }
            else if (MenuOwnsPointer(_menuFlow.PauseMenu, _session.FailedMenu))
            {
                // While a menu is up the mouse belongs to the menu, and the
                // frozen world must not still be looking around behind it.
                HostedPlayer?.HoldStill();
                _window.CursorLocked = false;
            }
            else if (Viewpoint?.IsDeathViewActive == true)
            {
                Viewpoint.ControlDeathView(rawLookX, rawLookY);
                // In every branch the cursor locks only when CaptureMode is off.
                _window.CursorLocked = !state.CaptureMode;
                HostedPlayer?.ReleaseLook();
            }
            else if (HostedPlayer is { IsOnLadder: true } or { IsInWorldInteraction: true, IsMountedStationaryGun: false })
            {
                // On a ladder or in a world interaction the viewpoint frames
                // the look rather than the player.
                Viewpoint?.ControlInteractionView(rawLookX, rawLookY);
                _window.CursorLocked = !state.CaptureMode;
                HostedPlayer?.ReleaseLook();
            }
            else if (_computerOpen)
            {
                // At a terminal the look stays with the screen.
                _window.CursorLocked = false;
                HostedPlayer?.ReleaseLook();
            }
            else if (_mission.Cutscenes?.IsPlaying == true)
            {
                // The look freezes with the rest of the player while a
                // cutscene plays.
                HostedPlayer?.HoldStill();
                _window.CursorLocked = false;
            }
            else if (_playerMode && SteerWeaponWheel(rawLookX, rawLookY))
            {
                // The weapon wheel is open: the mouse steers it (and the
                // player's look stays frozen).
                HostedPlayer?.HoldStill();
                _window.CursorLocked = !state.CaptureMode;
            }
            else if (_playerMode && TitlePlayer is not null)
            {
                GatherTitleInput();
                _window.CursorLocked = !state.CaptureMode;
            }
            else if (_playerMode && HostedPlayer is not null)
            {
                HostedPlayer.Look(_window.Input, dtSeconds);

                // Relative mouse only while the rig will turn with it.
                _window.CursorLocked = !state.CaptureMode && HostedPlayer.IsCapturingMouse;
            }
            else if (_sunGizmo.Active)
            {
                // The sun gizmo grabbed the pointer this frame; the idle
                // mouse must not also drive the camera behind it.
                _window.CursorLocked = false;
            }
            else
            {
                _camera.Update(ViewInput, dtSeconds);
                _window.CursorLocked = !state.CaptureMode && _camera.IsCapturingMouse;
            }

            // These run every frame with a camera, whichever branch took the mouse.
            FinishWeaponWheel(dtSeconds);
            PlayHitSounds();

            // Log the raw mouse delta and the resulting camera pose, so an
            // orbit that is too small or too large can be traced and tuned.
            if (_options.LogCamera && (rightMouseDown || rawLookX != 0 || rawLookY != 0))
            {
                _logger.Information("Camera",
                    $"rmb={(rightMouseDown ? 1 : 0)} " +
                    $"raw=({rawLookX:0.##},{rawLookY:0.##}) " +
                    $"pos=({_camera.Position.X:0.##},{_camera.Position.Y:0.##},{_camera.Position.Z:0.##}) " +
                    $"fwd={_camera.Camera.Orientation.Row3} " +
                    $"right={_camera.Camera.Orientation.Row1} " +
                    $"dt={dtSeconds:0.####}");
            }
        }
    }

    private void StepScriptedFlight(FrameLoopState state)
    {
        if (_options.HasFlight && !_playerMode)
        {
            // The start pose is taken once, on the first flight frame, and later frames
            // interpolate from it rather than from the moving camera.
            if (!state.FlightStarted)
            {
                state.FlightStartPos = _camera!.Position;
                state.FlightStartYaw = _camera.Yaw;
                state.FlightStartPitch = _camera.Pitch;
                state.FlightStarted = true;
            }

            // The benchmark's default flight is 12 seconds at 60Hz = 721
            // frames.
            const int FlightTickRate = 60;
            const int DefaultBenchmarkFlightSeconds = 12;
            // Subtracting one turns a frame count into a step count: the benchmark's 721 frames
            // give 720 steps, so t reaches 1 exactly on frame FlightDelay + 720. Max(1, ...) keeps
            // the divisor nonzero for counts of 0 or 1.
            int durationFrames = Math.Max(1, (_options.FlightFrames ?? (_options.IsBenchmark
                ? DefaultBenchmarkFlightSeconds * FlightTickRate + 1
                : _options.ExitAfterFrames)) - 1);
            // Frames before FlightDelay hold the start pose, and frames past the end hold the
            // target.
            float t = Math.Clamp(
                (state.FlightFrame - _options.FlightDelay) / (float)durationFrames,
                0.0f,
                1.0f);

            // With no end position or angle given, the target is the start, so only the shake
            // moves the camera.
            Vector3d target = _options.CameraEnd is { } end
                ? new Vector3d(end.x, end.y, end.z)
                : state.FlightStartPos;
            float targetYaw = _options.CameraYawEnd ?? state.FlightStartYaw;
            float targetPitch = _options.CameraPitchEnd ?? state.FlightStartPitch;

            // Handheld shake, and a yaw swing on odd frames.
            var (shakeYaw, shakePitch) = HandheldShake(state.FlightFrame, _options.CameraShake);
            float shakeYawSwing = (state.FlightFrame & 1) == 1
                ? _options.CameraSwing * (MathF.PI / 180.0f)
                : 0.0f;

            // Shake and swing are added after the interpolation, so t never scales them.
            _camera!.MoveTo(
                new Vector3d(
                    state.FlightStartPos.X + ((target.X - state.FlightStartPos.X) * t),
                    state.FlightStartPos.Y + ((target.Y - state.FlightStartPos.Y) * t),
                    state.FlightStartPos.Z + ((target.Z - state.FlightStartPos.Z) * t)),
                state.FlightStartYaw + (targetYaw - state.FlightStartYaw) * t + (shakeYaw + shakeYawSwing),
                state.FlightStartPitch + (targetPitch - state.FlightStartPitch) * t + shakePitch);
        }
    }

    /// <summary>
    /// Deterministic handheld wobble from three incommensurate sines at a
    /// fixed 60Hz frame clock - the same frame always produces the same
    /// wobble. Amplitude 0.0 means no shake.
    /// </summary>
    private static (float yaw, float pitch) HandheldShake(int frame, float degrees)
    {
        // Zero or negative degrees give no shake.
        if (degrees <= 0.0f)
        {
            return (0.0f, 0.0f);
        }

        // Time runs on a fixed 60 frames per second, so the shake depends only on the frame number
        // and never on real time.
        float time = frame / 60.0f;
        float amplitude = degrees * (MathF.PI / 180.0f);
        float yaw = amplitude * (
            0.6f * MathF.Sin(2.3247786f * time + 0.0f) +
            0.28f * MathF.Sin(5.717699f * time + 1.7f) +
            0.12f * MathF.Sin(45.867256f * time + 4.2f));
        // The pitch weights sum to 1.0, so pitch stays within plus or minus the amplitude. At 2
        // degrees that is about 0.0349 rad.
        float pitch = amplitude * (
            0.55f * MathF.Sin(1.8221238f * time + 2.4f) +
            0.30f * MathF.Sin(7.0999994f * time + 5.1f) +
            0.15f * MathF.Sin(38.32743f * time + 0.9f));
        return (yaw, pitch);
    }

    /// <summary>
    /// Resolve the per-frame fog: the scene's own atmosphere, when it has a
    /// fog density, otherwise the global light's fog.
    /// </summary>
    private SceneFog RetailAir(SceneFog fromGlobalLight)
    {
        // A missing atmosphere, or one with density zero or below, falls back to the global
        // light's fog.
        if (_atmosphere is not { FogDensity: > 0.0f } fog)
        {
            return fromGlobalLight;
        }

        return new SceneFog(fog.FogColour, fog.FogDensity);
    }

    /// <summary>
    /// Marches the world, the soldiers and the gun pickups through their
    /// frame cursors together. Returns the frame's body stack, or
    /// <see langword="null"/> when there are no bodies to draw.
    /// </summary>
    private ICharacterPresenter BeginCharacterFrame(
        float tickBlend, bool smoothPresentation)
    {
        // Without mission soldiers, the menu backdrop's soldiers are used. Only shadow-casting
        // task presenters join the stack, and with neither present the method returns null.
        ISoldierBodies? missionSoldiers = _soldiers ?? _menuBackdrop.Soldiers;
        var taskBodies = _taskPresenters
            .Where(static presenter => presenter.CastsShadow)
            .ToArray();
        var bodyStacks = missionSoldiers is null && taskBodies.Length == 0
            ? (SoldierBodies?)null
            : new SoldierBodies(missionSoldiers, taskBodies, tickBlend);
        _world.BeginFrame(tickBlend, smoothPresentation);
        missionSoldiers?.BeginFrame(tickBlend, smoothPresentation);
        _gunPickupRenderer?.BeginFrame(tickBlend, smoothPresentation);
        return bodyStacks;
    }

    /// <summary>
    /// Multisampling applies only to the offscreen scene, and a setting below 1 becomes 1. The
    /// G-buffer needs both the offscreen scene and deferred lighting. Velocity is requested for
    /// temporal work or any motion blur above zero.
    /// </summary>
    private SceneTargetDescription DescribeSceneTarget(
        RenderResolution resolution, bool wantsTemporal) => new(
            resolution.RenderWidth,
            resolution.RenderHeight,
            SampleCount: FrameCVars.OffscreenScene.Value
                ? Math.Max(1, FrameCVars.MultiSampling.Value)
                : 1,
            GBuffer: FrameCVars.OffscreenScene.Value
                && LightingCVars.Deferred.Value,
            ToneMapped: ExposureCVars.ToneMap.Value != ToneMapOperator.None,
            OutputWidth: resolution.OutputWidth,
            OutputHeight: resolution.OutputHeight,
            GBufferLayout: (_gi.EffectiveLighting == LightingModel.Deferred
                    ? GBufferLayout.Full
                    : GBufferLayout.EstimatedNormals)
                | (wantsTemporal || PostCVars.MotionBlur.Value > 0f
                    ? GBufferLayout.Velocity
                    : default));

    /// <summary>
    /// The day-night cycle over this tick's clock, then the frame sun: sets
    /// the exposure's nightfall references and steers the sun gizmo.
    /// </summary>
    private void ResolveFrameSun(ref FrameView view)
    {
        Camera3D eye = view.Eye;
        Matrix4f unjitteredProjection = view.UnjitteredProjection;

        DirectionalLightSettings sun = _timeOfDay.CycleSun();
        ExposureCVars.Nightfall.Value = _timeOfDay.DayNight.Nightfall;
        ExposureCVars.AuthoredNightfall.Value =
            // Without deferred lighting the authored reference holds at zero.
            _deferredLighting is not { } lair
                || LightingCVars.Lighting.Value != LightingModel.Deferred
                    ? 0.0f
                    : _timeOfDay.DayNight.Nightfall;
        ExposureCVars.AuthoredNightDropFor.Value =
            _deferredLighting?.NightExposureDrop ?? 0.632f;
        _timeOfDay.EffectiveSun = sun;

        // For a rotation the transpose is the inverse, so this carries the world-space sun
        // direction into view space.
        Matrix3f worldRows = eye.Orientation.Transposed();
        Vector3f viewSunDirection = worldRows.Transform(sun.Direction);
        // The unjittered projection keeps the gizmo's depth reading from moving with the per-frame
        // jitter.
        DepthUnprojection unprojection = DepthUnprojection.From(ref unjitteredProjection, NearPlane, FarPlane);
        // A drag changes the day-night cycle through RotateAxis after this frame's sun was taken,
        // so it shows from the next call on.
        _sunGizmo.Update(eye,
            ref unprojection, sun.Direction,
            _window.Width, _window.Height,
            _window.Input.Mouse.X, _window.Input.Mouse.Y,
            _window.Input.Mouse.IsDown(MouseButton.Left),
            (axis, delta) => _timeOfDay.DayNight.RotateAxis(axis, delta));

        view.Light = sun;
        view.ViewSunDirection = viewSunDirection;
    }
}
