using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Titles;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.Menu;
using FentaTec.Host.Services;
using FentaTec.Host.Multiplayer;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using System.Collections.Generic;
using FentaTec.Platform;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.Frontend;
using FentaTec.UI.Kit;
using FentaTec.UI.Widgets;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using FentaTec.UI.Rhi;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    // The per-frame surface state on the device: alpha hashing, material detail, reflections, wetness,
    // the irradiance volume, ambient occlusion, temporal AA and fog.
    private void ApplyFrameSurfaces(FrameLoopState state, in FrameView view,
        VolumetricFogSettings medium, bool wantsFog, int fogMission)
    {
        var camera = view.Eye; var light = view.Light;
        var temporal = view.WantsTemporal; var jitterX = view.JitterX; var jitterY = view.JitterY;
        var unjittered = view.UnjitteredProjection;
        // The hash seed cycles through 1 to 64 with the temporal frame count (the low six bits
        // plus one), so it is never 0 while hashing is on; 0 is what turns hashing off.
        _device.SetAlphaHash(temporal && MaterialCVars.HashedAlpha.Value ? 1f + (state.TemporalFrame & 63) : 0f);
        _device.SetMaterialDetail(FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value && MaterialCVars.MaterialDetailEnabled.Value
            ? MaterialCVars.MaterialDetail.Value : 0f);
        _device.SetFloorGloss(FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value
            ? MaterialCVars.FloorGloss.Value : 1f);
        var reflections = FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value
            ? new ReflectionSettings(ReflectionCVars.Reflections.Value, ReflectionCVars.ReflectionIntensity.Value,
                ReflectionCVars.ReflectionMaxRoughness.Value, 0.5f)
            : ReflectionSettings.Off;
        _device.SetReflections(reflections);
        // Wetness, only when the device can fold a ground reflection into the image — a
        // reflective buffer. A software target leaves the field aside and the ground dry.
        var wetness = WeatherCVars.Wetness.Value && FrameCVars.OffscreenScene.Value
            && LightingCVars.Deferred.Value && _storm is { IsActive: true }
            ? WetnessSettings.Storm.AtIntensity(_storm.Settings.Intensity, _loop!.TimeSource.Milliseconds / 1000f)
            : WetnessSettings.Dry;
        _device.SetWetness(wetness);
        // The baked field's eased so landing in the level fades in rather than popping.
        float probeFade = _baked.ProbeArrivedAt < 0 ? 1f
            : Math.Clamp((_loop!.TimeSource.Milliseconds - _baked.ProbeArrivedAt) / ProbeFadeMilliseconds, 0f, 1f);
        // Smoothstep on the linear fade, so the field eases in and out rather than ramping at a
        // constant rate. A linear 0.5 stays 0.5, while 0.25 becomes 0.156 and 0.75 becomes 0.844;
        // a probe field with no arrival time stays at 1.
        probeFade = probeFade * probeFade * (3f - 2f * probeFade);
        var irradiance = _baked.ProbeField != null && GlobalIlluminationCVars.GlobalIllumination.Value
            ? new IrradianceVolumeSettings(true, GlobalIlluminationCVars.GlobalIlluminationIntensity.Value,
                light.Ambient, probeFade)
            : IrradianceVolumeSettings.Off;
        _device.SetIrradianceVolumeSettings(irradiance);
        var occlusion = FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value
            ? new AmbientOcclusionSettings(ShadowCVars.AmbientOcclusion.Value, ShadowCVars.AmbientOcclusionRadius.Value,
                ShadowCVars.AmbientOcclusionIntensity.Value, ShadowCVars.ScreenSpaceGi.Value, ShadowCVars.ScreenSpaceGiIntensity.Value)
            : AmbientOcclusionSettings.Off;
        _device.SetAmbientOcclusion(occlusion);
        // The view's unjittered projection; the jitter offset rides separately.
        _device.SetTemporalAntiAliasing(
            new TemporalAaSettings(temporal, ReconstructionCVars.TemporalFeedback.Value, jitterX, jitterY,
                ReconstructionCVars.TemporalSharpening.Value), unjittered, camera.Position, camera.Orientation.Transposed());
        // Medium-globals, plus the era and conditions of the mission you're playing.
        _device.SetVolumetricFog(medium, new Vector3f((float)camera.Position.X, (float)camera.Position.Y, (float)camera.Position.Z),
            wantsFog ? state.FogPresets.VolumesFor(fogMission, _fogTitle!) : ReadOnlySpan<LocalFogVolume>.Empty);
    }
    // Out of a level and onto the title or showcase: start the mission warmer and preview loader
    // afresh and reopen the front end.
    private void ReopenFrontEndForTitle(FrameLoopState state)
    {
        state.MissionWarmer?.Dispose();
        // The mission warmer and the preview loader are disposed before they are replaced, so no
        // old loader keeps working next to the new one.
        state.MissionWarmer = new MissionWarmer(_gamePath, _missions, _logger, _work);
        _menuFlow.MissionsSwept = false;
        state.PreviewLoader?.Dispose();
        state.PreviewLoader = new MissionPreviewLoader(_gamePath, _missions, _mission.MagicObjects,
            _baked.ProbeCache, _menuCameras, _previewContext, _logger, _work);
        // The pause menu was mounted while levels ran — move it onto the title menu now, and
        // show the showcase rather than a black screen.
        if (state.ShellHost != null && state.ShellTypography != null && state.Saves != null)
        {
            // The shell is rebuilt only when host, typography and saves all exist; otherwise the
            // flags below still switch to the menu.
            state.Shell = new Shell(BuildShellContext(state.ShellHost, state.ShellTypography.CreateTheme(), state.Saves));
            state.Shell.OpenOn("campaign");
        }
        _menuFlow.MenuMode = true;
        _menuFlow.PauseMenu = false;
        _menuFlow.ShowcasePending = true;
    }
    // The top of the frame pass: reset the frame pacer, set the low-latency and frame-gen state
    // for this frame, pump the window, apply touch / coop / party input, follow the session, and run
    // the per-frame sub-updates (look preview, detail maps, baked GI, convergence, lockstep clock,
    // dev console) before the next-map selection, SFX, and the coop menus.
    private void BeginFramePass(FrameLoopState state)
    {
        // Pacing applies only after a pass that rendered, and never under lockstep or a benchmark,
        // where frames have to run as fast as the fixed clock allows.
        if (state.LastPassRendered && !_options.Lockstep && !_options.IsBenchmark)
        {
            if (IsWarmingUp && _gi.FieldBake != null)
            {
                // The slow bakes still hold the frame, so pace lightly and keep the world ticking.
                state.MenuPacer.Pace(30);
            }
            else
            {
                var cap = FrameRateCap(_menuFlow.MenuMode);
                // A cap of zero or less means no limit, so the pacer is reset instead of holding
                // to a rate.
                if (cap > 0) state.MenuPacer.Pace(cap); else state.MenuPacer.Reset();
            }
        }
        else state.MenuPacer.Reset();
        // Cleared here at the top of the pass, so the next frame paces only if this pass goes on
        // to render.
        state.LastPassRendered = false;
        state.PassStartedAt = Stopwatch.GetTimestamp();
        // The frame-generation submission path — present latency set up and the frame limit applied, before
        // any pass touches the device — then the host's window and input, turned into input state.
        _device.SetLowLatency(EffectiveLowLatency(), ReconstructionCVars.FrameLimit.Value);
        // Frame generation is allowed only during live play: no menu, no pause, a mission loaded,
        // the presentation not holding the level, and no scripted scene playing.
        _device.SetFrameGeneration(ReconstructionCVars.FrameGeneration.Value,
            !_menuFlow.MenuMode && !_menuFlow.PauseMenu && _session.Mission != null && !PresentationHoldsLevel
            && _mission.Scenes?.IsPlaying != true);
        _device.BeginLatencyFrame();
        _window.PumpEvents();
        ApplyTouchControls();
        _coop?.Update();
        UpdateParty();
        FollowSession(state);
        // A chat line open, or the menu's own field focused, holds the platform's text input — a real
        // software keyboard on Android, a caret on Windows — so typing isn't stolen.
        _window.SetTextEntry(_chatEntry is not null || (_menuFlow.MenuMode && state.Shell?.Stack.Top?.Focus?.Focused is TextBox));
        TellPlatformAboutChat();
        UpdateLookPreview();
        // Widen mip 0 with the family — gated on the slider, so resting at none skips the derivation the scene never reads.
        _detailMaps.DeriveMissing = MaterialCVars.MaterialDetail.Value > 0f;
        // Detail maps are enabled exactly when missing levels are derived, so a detail slider at
        // zero turns both off.
        _detailMaps.Enabled = _detailMaps.DeriveMissing;
        _detailMaps.PumpDerived(8);   // a few levels per frame
        _baked.Step(_world, _loop!.TimeSource.Milliseconds);
        _gi.EnsureStructures();
        _device.SetTraceAdmission(IsWarmingUp);
        // Converge the irradiance a few probes a frame, so the scene brightens rather than landing all at once.
        _gi.StepConvergence();
        // A refinement finished on the task thread — install it now, at the frame's start, not mid-frame.
        if (_gi.TryCollectFieldBake(out var bake))
        {
            // On the showcase the rest of the backdrop is already baked around the current field, so adopting
            // the finer refined result would leave the walls mixing two fields. Hold it, and swap at the moment
            // of the transition, where the backdrop is rebuilt anyway.
            if (_menuFlow.OverShowcase && _menuBackdrop.Preview is not null)
                _menuFlow.BakedFieldForBackdrop = bake;
            else
                _gi.AdoptDistanceField(bake.Scene, bake.Atlas, false);
        }
        // Advance the lockstep clock before the world systems tick, so this frame sees its own elapsed time.
        if (state.LockstepClock is not null)
        {
            state.LockstepClock.Milliseconds = _options.IsBenchmark
                ? BenchmarkSchedule.MillisecondsForFrame(_loop.Clock.FrameCount)
                : (_loop.Clock.FrameCount + 1) * 1000 / (_options.CaptureRate ?? 30);
            // Freeze the host's sampling once too, before the world systems tick — so the mouse axes and the
            // keyboard reads this frame return the same for every consumer (menus, head, console, mouselook).
            _window.Input.Captured = true;
        }
        var gameElapsed = _loop.TimeSource.Milliseconds;
        // The console's step is clamped to 0 to 0.25 s, so a long stall or a clock that steps
        // backwards can neither jump its animation nor run it in reverse.
        state.Console.Update(_window.Input, Math.Clamp((gameElapsed - state.LastConsoleMilliseconds) / 1000f, 0f, 0.25f));
        state.LastConsoleMilliseconds = gameElapsed;
        UpdateNextMap();
        UpdateBombSounds();
        UpdateBuySounds();
        // While the console is open the coop and match menus don't read input.
        if (!state.Console.IsOpen)
        {
            UpdateCoopVoice();
            UpdateCoopTalk();
            UpdateScoreboard();
            // The help card reads the click the shell just gave, so it runs under the same gate.
            UpdateControlsHelp();
            UpdateTeamMenu();
            UpdateBuyMenu();
            UpdateBombPickup();
            UpdateMapVote();
        }
    }
    // Ticks the mission-entry shot on the level's own clock, hands camera input to it and the shell,
    // stands the player's body for it, wires the entry motion blur, and at a finished shot hides the
    // body, restores the gameplay blur, and logs the hand-over.
    private void UpdateEntryShot(FrameLoopState state)
    {
        if (_entry.IsRunning)
        {
            var ms = _loop.TimeSource.Milliseconds;
            // The entry shot's step is clamped to 0 to 0.1 s, so one hitch cannot skip a large
            // part of the shot.
            var dt = Math.Clamp((ms - state.LastEntryMilliseconds) / 1000f, 0f, 0.1f);
            state.LastEntryMilliseconds = ms;
            var seed = _showcaseCamera is { } showcase
                ? CameraPose.FromCamera(showcase.Update(dt))
                : _entry.Pose;
            _entry.Update(dt, ref seed, TitlePlayer is { } watch ? CameraPose.FromCamera(TitleCamera(watch)) : null);
            if (_entry.WantsPromotion)
            {
                // The shell's up and its fallback holds this frame, so the swap has no unlit gap.
                // With no backdrop to promote, the shot hands on anyway and says so.
                if (_menuBackdrop.Preview is { } preview && PromoteBackdrop(preview))
                    _entry.NotifyPromoted();
                else
                {
                    // Promotion is reported even when no backdrop is promoted, so the shot never
                    // stalls waiting on it.
                    _entry.NotifyPromoted();
                    _logger.Warning("Menu", "The mission-entry shot had no backdrop left to promote.");
                }
            }
            // The shot never covers the loading of the mission it arrives at: it is ready only once
            // it is fading, nothing is warming up and the load sequence has finished.
            if (_entry.Phase == MissionEntryPhase.Hold && !IsWarmingUp && !_loadSequence.IsActive)
                _entry.NotifyReady();
            // The mouse is the shot's while its camera is active, held still as the first-person camera is.
            if (_entry.IsCameraActive && !state.Console.IsOpen)
                _window.Input.Captured = true;
            if (_soldiers is { } soldiers)
            {
                if (_entry.ShowPlayerBody && TitlePlayer is { } player
                    && player.Heading is { } playerHeading)
                    soldiers.StandPlayerBodyAt(player.Position, -playerHeading);
                else
                    soldiers.HidePlayerBody();
            }
            ApplyEntryMotionBlur();
            if (_entry.Phase == MissionEntryPhase.Done)
            {
                // Reset comes first, so IsRunning is false from the next frame and this hand-over
                // runs only once per shot.
                _entry.Reset();
                _soldiers?.HidePlayerBody();
                ApplyGameplayMotionBlur();
                // The level counts as watched now its camera's gone.
                ReportWatchedFramePassesIn(1);
                _logger.Information("Menu", "The mission-entry shot has handed over.");
            }
        }
    }
    // Under -titlecycle, step to the next installed title every N frames, repeating.
    // Under -missioncycle, every N frames abandon the mission being played, or start the last
    // abandoned one again — so each play is bounded. Abandoning drops the mission rather than
    // failing it.
    private void RunSessionCycles(FrameLoopState state)
    {
        if (_options.TitleCycleFrames > 0)
        {
            // The leg is the frame count divided by the period, so it changes once every
            // TitleCycleFrames frames. With a period of 300, frames 0 to 299 are leg 0 and frame
            // 300 starts leg 1, which requests the next title a single time.
            var leg = _loop.Clock.FrameCount / _options.TitleCycleFrames;
            if (leg != _titleCycleLeg)
            {
                _titleCycleLeg = leg;
                RequestNextInstalledTitle();
            }
        }
        if (_options.MissionCycleFrames > 0 && state.Shell is not null)
        {
            // The same leg counting as the title cycle. A leg change with a mission running
            // abandons it; the next leg change, with no mission, starts the remembered one again,
            // so the two alternate.
            var leg = _loop.Clock.FrameCount / _options.MissionCycleFrames;
            if (leg != _missionCycleLeg)
            {
                _missionCycleLeg = leg;
                if (_session.Mission is { } cycling)
                {
                    _logger.Information("Mission", $"-missioncycle: abandoning {cycling.Id}.");
                    // The id is kept before the mission is released, because the next leg reads it
                    // to start the same mission again.
                    _missionCycleMission = cycling.Id;
                    ReleasePlayedMission();
                    state.Shell!.ClosePauseMenu();
                    state.Shell!.OpenOn("campaign");
                    _menuFlow.MenuMode = true;
                    _menuFlow.PauseMenu = false;
                    _menuFlow.ShowcasePending = true;
                }
                else if (_missionCycleMission > 0)
                {
                    _logger.Information("Mission", $"-missioncycle: playing {_missionCycleMission} again.");
                    state.Shell!.ClosePauseMenu();
                    _menuFlow.MenuMode = false;
                    _menuFlow.PauseMenu = false;
                    ApplyGameplayMotionBlur();
                    StartMission(_missionCycleMission);
                }
            }
        }
    }
    // Esc: first the cutscene skip; otherwise, in game, a mission that carries a menu pauses it.
    private void HandleEscape(FrameLoopState state)
    {
        UpdateCutsceneSkip(state);
        // Escape pauses only a live mission that has a menu: every overlay, cutscene, failure
        // screen and scripted scene must be absent, and a shell must exist to open the pause menu
        // on.
        if (!_menuFlow.MenuMode && !state.Console.IsOpen && !_computerOpen && !_touchEditor.IsOpen
            && !_session.FailedMenu && _mission.Scenes?.IsPlaying != true
            && TitlePlayer is null or { IsCutscenePlaying: false, IsMenuEnabled: true }
            && _mission.MenusEnabled
            && state.Shell is not null && _session.Mission != null
            && _window.Input.Keyboard.WasPressed(FentaTec.Input.KeyCode.Escape))
        {
            _menuFlow.MenuMode = true;
            _menuFlow.PauseMenu = true;
            state.Shell.OpenPauseMenu();
            HoldPlayerStill();
            // The cursor is unlocked so the pause menu can be used with the mouse.
            _window.CursorLocked = false;
            _logger.Information("Menu", "Paused.");
        }
    }
    // Run the commands queued with -runat once their frame arrives — now, after the scene is built.
    private void RunDeferredCommands(FrameLoopState state)
    {
        if (_options.DeferredCommands.Count > 0)
        {
            for (var i = 0; i < _options.DeferredCommands.Count; i++)
                if (!_deferredCommandsFired.Contains(i) && _loop.Clock.FrameCount >= _options.DeferredCommands[i].Frame)
                {
                    _deferredCommandsFired.Add(i);
                    _logger.Information("Console", $"-runat {_options.DeferredCommands[i].Frame}: {_options.DeferredCommands[i].Command}");
                    state.Console.System.Execute(_options.DeferredCommands[i].Command, true);
                }
        }
    }
    // Advance the day/night clock and the lamps. The game clock samples the seconds once now,
    // apart from the console's own frame clock.
    private void AdvanceWorldClocks()
    {
        var ms = _loop.TimeSource.Milliseconds;
        // The day/night step is clamped at zero, so a clock that goes backwards never runs the
        // cycle in reverse.
        var wall = Math.Clamp((ms - _dayNightMilliseconds) / 1000f, 0f, NearPlane);
        _dayNightMilliseconds = ms;
        // The Day-Night cycle's own stepping — only with the switch on, out of the menus, in a mission.
        var cycling = ExposureCVars.DayNightCycle.Value && !_menuFlow.MenuMode && _session.Mission is not null;
        _timeOfDay.DayNight.Update(_window.Input.Keyboard, wall, cycling ? ExposureCVars.DayLength.Value * 60 : 0f);
        _lamps.Update(_loop.TimeSource.Milliseconds, !_menuFlow.MenuMode && _session.Mission is not null);
    }
    // Build and submit this frame: count the frame and open a benchmark window at frame 120, draw the
    // world, then the shell in menu mode or during the entry shot, then the layout editors, the warm-up
    // notice, and the developer console.
    private void DrawPresentation(FrameLoopState state)
    {
        // The benchmark window opens at frame 120: frame timings start counting there.
        if (_options.IsBenchmark && _loop.Clock.FrameCount == 120)
        {
            state.FramePerformance.Reset();
            // Allocation and GC activity over the same window.
            _benchmarkAllocStart = GC.GetTotalAllocatedBytes();
            // The start counts for each GC generation are stored, so the end of the window can
            // report collections per generation.
            _benchmarkGcStart = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
        }
        // Counting stops at the last frame the benchmark window covers.
        if (!_options.IsBenchmark || _loop.Clock.FrameCount <= 120 + 600 + 1)
            state.FramePerformance.NoteFrame();
        // Render only when there is a mission to draw — no scene while the world is loading, so the
        // first pass skips it rather than faulting on a null read.
        if (_scene != null && _world != null && _camera != null)
            RenderWorld(state, state.Console);

        if (_menuFlow.MenuMode || _entry.IsRunning)
        {
            if (state.Shell != null)
            {
                // While the console is open the shell ignores the pointer, so clicks reach only
                // the console.
                state.Shell.Stack.PointerSuppressed = state.Console.IsOpen;
                _device.BeginStageTiming(RenderStage.UserInterface);
                _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);   // the shell lays out in window pixels, not the render target
                var painter = state.Batch.Create(ShellLayout());
                state.Batch.Begin();
                CaptureLoadPictureIfWanted();
                // The pause menu draws over the frozen level, so the loading fill and the dissolve
                // are skipped under it.
                if (!_menuFlow.PauseMenu)
                {
                    if (_scene == null)
                    {
                        painter.FillRect(new UiRect(0, 0, _window.Width, _window.Height), Bgra32.FromRgb(12, LoadStageCount, 18), UiBlend.Solid);
                        // With no scene there is nothing to read back, so a pending hold completes
                        // unsuccessfully instead of waiting forever.
                        if (_menuFlow.HoldFrameWanted) _menuFlow.CompleteHold(false);
                    }
                    else
                    {
                        // The frame's the title scene's backing — captured once the draws are
                        // this frame's, so the read-back takes them.
                        if (_menuFlow.HoldFrameWanted) { _menuFlow.HoldFrame(_window.Width, _window.Height); _menuFlow.CompleteHold(true); }
                        _menuFlow.DrawDissolve(painter, _window.Width, _window.Height);   // the outbound backdrop behind
                    }
                }
                // The shell fades with the mission-entry shot and the loading sequence, and draws
                // over the device's blurred frame.
                var shellOpacity = Math.Min(_entry.IsRunning ? _entry.ShellOpacity : 1f, _loadSequence.ShellOpacity);
                // Below 0.001 the shell would be invisible, so the batch restart and the backdrop
                // blur are skipped entirely.
                if (shellOpacity > 0.001f)
                {
                    // The batch is ended and then recreated so the shell draws over the blurred
                    // backdrop from the device.
                    state.Batch.End();
                    painter = state.Batch.Create(painter.Context, _menuBackdrop.Glass(_device.BlurFrameForBackdrop(), SafeWindowWidth, SafeWindowHeight));
                    state.Batch.Begin();
                    painter.PushOpacity(shellOpacity);
                    state.Shell.DrawBackdrop(painter);
                    // The shell paints with its glyph floor, lifted again afterwards.
                    UiFont.MinimumPixelHeight = ShellSmallestText;
                    state.Shell.Draw(painter);
                    // The minimum is reset to 0 right after the shell draws, so the floor never
                    // applies to the console or the editors.
                    UiFont.MinimumPixelHeight = 0;
                    painter.PopOpacity();
                }
                if (_entry.IsRunning)
                    DrawEntryFraming(painter);
                state.Batch.End();
                _device.EndStageTiming();
            }
        }
        DrawEditor(state);
        DrawMissionWarmUp(state.Batch);
        // The developer console — over the view and the menus. WantsDraw covers the sliding close.
        if (state.Console.WantsDraw)
        {
            _device.BeginStageTiming(RenderStage.UserInterface);
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            state.Console.Draw(state.Batch, _window.Width, _window.Height, UiScale.Resolve(_options.UiScale, _window.Width, _window.Height));
            state.Batch.End();
            _device.EndStageTiming();
        }
    }
}
