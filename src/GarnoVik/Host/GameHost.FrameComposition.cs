/*
 * Composes each frame once the world has been updated. DrawPresentation layers the world, the menu
 * shell with its glass backdrop, the mission warm-up, touch customizing, the console, the FPS
 * counter and the cheats overlay. FinishFrame then writes any captures, advances a pending
 * renderer switch and may stop the loop. The four Resolve methods each fill part of a FrameView
 * passed by reference. ResolvePostProcess reads the MapScene, AspectRatio and VerticalFieldOfView
 * left by ResolveFrameLens and ResolveMapScene, so those two must run before it. ResolveProjection
 * builds its matrices from the aspect and field of view as ResolvePostProcess leaves them, which
 * may be the map viewport's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Flow;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Game.Ai;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.DevTools;
using GarnoVik.Host.Diagnostics;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Services;
using GarnoVik.Host.Infrastructure;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Hud.Remastered.Touch;
using GarnoVik.Presentation.Text;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Rhi;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>Draws the frame: the world, then the menu shell and its glass backdrop while the menu or the
    /// mission entry camera is up, the mission warm-up, touch customizing, the console and the FPS counter.</summary>
    void DrawPresentation(FrameLoopState state)
    {
        // In benchmark mode, frame 120 resets the performance statistics and snapshots the
        // allocation and GC counts, so measurement starts there. Frames are noted only up to 721,
        // so frames 120 through 721 give 602 noted frames.
        if (_options.IsBenchmark && _loop.Clock.FrameCount == 120)
        {
            state.FramePerformance.Reset();
            _benchmarkAllocStart = GC.GetTotalAllocatedBytes(false);
            _benchmarkGcStart = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
        }
        if (!_options.IsBenchmark || _loop.Clock.FrameCount <= 721) state.FramePerformance.NoteFrame();

        // The world is drawn only when the scene, world and camera all exist; otherwise the menu
        // draws over an empty target.
        if (_scene != null && _world != null && _camera != null)
            RenderWorld(state, state.Console);

        if (_menuFlow.MenuMode || _entry.IsRunning)
        {
            // A host running without a menu shell has nothing to draw here.
            if (state.Shell != null)
            {
                // While the console is open, pointer input to the shell stack is suppressed, so
                // the menu beneath does not also react to clicks.
                state.Shell.Stack.PointerSuppressed = state.Console.IsOpen;

                _device.BeginStageTiming(RenderStage.Backdrop);
                _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
                // This first painter has no backdrop; it is rebuilt with the glass backdrop
                // further down if the glass is drawn.
                UiPainter painter = RhiPainterExtensions.Create(state.Batch, new LayoutContext(_window.Width, _window.Height),
                    backdrop: null);
                state.Batch.Begin();

                CaptureLoadPictureIfWanted();

                // Under the pause menu the world drawn above stays visible, so neither the dark
                // fill nor the dissolve is drawn.
                if (!_menuFlow.PauseMenu)
                {
                    if (_scene == null) // nothing behind yet — dark
                    {
                        painter.FillRect(new UiRect(0, 0, _window.Width, _window.Height), Bgra32.FromRgb(12, 14, 18));
                        // With no scene there is nothing to hold, so a pending hold request is
                        // completed without capturing.
                        if (_menuFlow.HoldFrameWanted) _menuFlow.CompleteHold(captureNow: false);
                    }
                    else
                    {
                        if (_menuFlow.HoldFrameWanted)
                        {
                            // The hold frame is taken before the dissolve draws over it, then
                            // completed with a capture.
                            _menuFlow.HoldFrame(_window.Width, _window.Height);
                            _menuFlow.CompleteHold(captureNow: true);
                        }
                        _menuFlow.DrawDissolve(painter, _window.Width, _window.Height);
                    }
                }

                // The entry camera's shell opacity applies only while the entry is running. The
                // lower of the two values wins: entry 0.4 with loading at 1 gives 0.4. At 0.001 or
                // below, the blur and shell are skipped entirely.
                float glassOpacity = Math.Min(_entry.IsRunning ? _entry.ShellOpacity : 1f, _loadSequence.ShellOpacity);
                if (glassOpacity > 0.001f)
                {
                    // The batch must be closed before the glass composite flushes.
                    state.Batch.End();
                    RhiBackdrop backdrop = _menuBackdrop.Glass(_device.BlurFrameForBackdrop(),
                        SafeWindowWidth, SafeWindowHeight);
                    // The painter is rebuilt on the same layout context, now with the glass
                    // backdrop taken from the blurred frame.
                    painter = RhiPainterExtensions.Create(state.Batch, painter.Context, backdrop);
                    state.Batch.Begin();
                    // The glass and the shell's panes above it fade together.
                    painter.PushOpacity(glassOpacity);
                    state.Shell.DrawBackdrop(painter);
                    state.Shell.Draw(painter);
                    painter.PopOpacity();
                }

                // The entry framing is drawn even when the glass pass was skipped because its
                // opacity was near zero.
                if (_entry.IsRunning)
                {
                    // Last thing composed, above the shell and its glass alike.
                    DrawEntryFraming(painter);
                }

                state.Batch.End();
                // Nothing between the Begin and End calls returns early, so the timing pair stays
                // balanced.
                _device.EndStageTiming();   // Backdrop — paired with the BeginStageTiming above.
            }
        }

        // These overlays are drawn whether or not the menu is up.
        DrawMissionWarmUp(state.Batch);
        if (TouchControls.IsCustomizing) DrawTouchControls(state);
        // The console overlays everything — menu, loading screens, touch.
        if (state.Console.WantsDraw)
        {
            // The console has its own Begin/End pair under the Backdrop stage, independent of the
            // menu pass above.
            _device.BeginStageTiming(RenderStage.Backdrop);
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            state.Console.Draw(state.Batch,
                _window.Width, _window.Height, UiScale.Resolve(_options.UiScale, _window.Width, _window.Height));
            state.Batch.End();
            _device.EndStageTiming();
        }

        // The FPS counter and cheats overlay are drawn after the console, so they sit above it.
        if (DisplayCVars.ShowFps.Value) DrawFpsCounter(state);
        DrawCheatsOverlay(state);
    }

    /// <summary>
    /// Draws the FPS reading in the top-left corner with a dark drop shadow. The typography is
    /// loaded lazily and cached in _shellType. If it is unavailable, the method returns before any
    /// stage timing or batch work starts.
    /// </summary>
    void DrawFpsCounter(FrameLoopState state)
    {
        _shellType ??= UiFontLibrary.Typography(_device);
        IgiTypography? type = _shellType;
        if (type is null) return;
        _device.BeginStageTiming(RenderStage.Backdrop);
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        UiPainter painter = RhiPainterExtensions.Create(state.Batch,
            new LayoutContext(_window.Width, _window.Height), backdrop: null);
        FramePerformanceStatistics performance = state.FramePerformance.Statistics();
        // Invariant formatting keeps a dot as the decimal separator, e.g. "59.9 FPS" on every
        // locale.
        string text = FormattableString.Invariant($"{performance.FramesPerSecond:0.0} FPS");
        float scale = UiScale.Resolve(_options.UiScale, _window.Width, _window.Height);
        // Position and size follow the UI scale while the shadow offset does not: at scale 1.5 the
        // text sits at (30, 24) with size 24, and the shadow at (31.5, 25.5).
        float x = 20 * scale, y = 16 * scale, size = 16 * scale;
        painter.DrawText(type.Mono, text.AsSpan(), new UiVec2(x + 1.5f, y + 1.5f), size,
            Bgra32.Black);
        painter.DrawText(type.Mono, text.AsSpan(), new UiVec2(x, y), size,
            Bgra32.FromRgb(57, 227, 101));
        state.Batch.End();
        _device.EndStageTiming();
    }

    /// <summary>Ends the frame: writes flight, entry-camera and cutscene captures, advances a pending renderer
    /// switch, and stops the loop once the requested frame count is reached.</summary>
    void FinishFrame(FrameLoopState state)
    {
        // Once the frame count reaches the configured computer-camera frame, capture stays due on
        // every later frame.
        bool computerCamDue = _options.ComputerCamFrame > 0 && _loop.Clock.FrameCount >= _options.ComputerCamFrame;
        if (_options.HasFlight || (_options.EntryCamMission > 0 && _entry.IsRunning) || computerCamDue)
        {
            string? screenshotPath = _options.ScreenshotPath;
            if (screenshotPath != null && _scene != null)
            {
                // In flight mode, frames before FlightDelay are not written but are still counted.
                // With a delay of 30, the first file is numbered 0030.
                if (!_options.HasFlight || state.FlightFrame >= _options.FlightDelay)
                {
                    var pixels = new Bgra32[_window.Width * _window.Height];
                    _device.CaptureFrame(_window.Width, _window.Height, pixels);
                    string directory = Path.GetDirectoryName(screenshotPath) ?? string.Empty;
                    string name = Path.GetFileNameWithoutExtension(screenshotPath);
                    string extension = Path.GetExtension(screenshotPath);
                    BitmapWriter.Write(
                        Path.Combine(directory, FormattableString.Invariant($"{name}.{state.FlightFrame:0000}{extension}")),
                        _window.Width, _window.Height, pixels);
                }
                // FlightFrame advances whenever a screenshot path and scene exist, including
                // skipped warm-up frames.
                state.FlightFrame++;
            }
        }

        // A newly active cutscene restarts the capture schedule.
        if (state.CaptureCutscene)
        {
            CutSceneTask? active = _mission.Cutscenes?.ActiveScene;
            // When a different cutscene becomes active, its tick target rewinds to the start tick.
            // The capture count is not reset, so the limit spans all scenes.
            if (active != null && state.PreviousCapturedScene != active)
            {
                state.PreviousCapturedScene = active;
                state.CutsceneCaptureTick = state.CutsceneCaptureStartTick;
            }
        }

        if (state.CaptureCutscene && state.CutsceneCaptureCount < state.CutsceneCaptureLimit)
        {
            CutSceneTask? scene = _mission.Cutscenes?.ActiveScene;
            // A scene filter of zero or less accepts any scene.
            if (scene != null
                && (state.CutsceneCaptureScene <= 0 || scene.Id == state.CutsceneCaptureScene)
                && scene.Ticks >= state.CutsceneCaptureTick)
            {
                Directory.CreateDirectory(state.CutsceneCaptureDirectory);
                var pixels = new Bgra32[_window.Width * _window.Height];
                _device.CaptureFrame(_window.Width, _window.Height, pixels);
                int missionId = _session.Mission?.Id ?? 0;
                // With an interval, the scene tick already makes each name unique. With
                // CutsceneCaptureEvery at 0 the target never advances, so every frame past it
                // captures until the limit, and the frame count keeps those names distinct.
                string path = Path.Combine(state.CutsceneCaptureDirectory, state.CutsceneCaptureEvery > 0
                    ? FormattableString.Invariant($"mission-{missionId:00}-scene-{scene.Id}-tick-{scene.Ticks:000000}.bmp")
                    : FormattableString.Invariant(
                        $"mission-{missionId:00}-scene-{scene.Id}-tick-{scene.Ticks:000000}-frame-{_loop.Clock.FrameCount:000000}.bmp"));
                BitmapWriter.Write(path, _window.Width, _window.Height, pixels);
                _logger.Information("CutsceneCapture", $"Wrote {path}.");
                // With start 100 and interval 50, captures land on the first frames whose scene
                // ticks reach 100, 150, 200 and so on.
                state.CutsceneCaptureTick += state.CutsceneCaptureEvery;
                state.CutsceneCaptureCount++;
            }
        }

        // The renderer switch is advanced on every frame, whether or not anything was captured.
        AdvanceRendererSwitch();

        if (_options.ExitAfterFrames > 0 && _loop.Clock.FrameCount >= _options.ExitAfterFrames)
        {
            // Outside flight mode a single final capture is written to the exact path. Flight
            // frames were already written per frame, so only their count is logged.
            if (!_options.HasFlight && _options.ScreenshotPath is { } capturePath)
            {
                var pixels = new Bgra32[_window.Width * _window.Height];
                _device.CaptureFrame(_window.Width, _window.Height, pixels);
                BitmapWriter.Write(capturePath, _window.Width, _window.Height, pixels);
                _logger.Information("Desktop", $"Wrote {_window.Width}x{_window.Height} capture to {capturePath}.");
            }
            else if (_options.HasFlight)
            {
                _logger.Information("Desktop",
                    $"Wrote {state.FlightFrame} flight frame(s) at {_window.Width}x{_window.Height} beside {_options.ScreenshotPath}.");
            }

            if (_options.LightingDumpPath is { } dumpPath) WriteLightingDump(dumpPath);
            _soldiers?.LogAiSummary();
            // Clearing Running stops the loop after this frame; the lighting dump and AI summary
            // come first.
            state.Running = false;
        }
    }

    /// <summary>Builds this frame's lens: whether presentation is smoothed, the tick blend, the sight zoom,
    /// the display aspect, the horizontal tangent and the vertical field of view.</summary>
    void ResolveFrameLens(HostConsole console, ref FrameView view)
    {
        // Smoothing is off while paused or during a playing cutscene. In lockstep it stays on only
        // when the capture rate exceeds the tick rate, and the cvar must be on in every case.
        bool smooth = !_menuFlow.PauseMenu && _mission.Cutscenes?.IsPlaying != true
            && (!_options.Lockstep || _options.CaptureRate > _loop.Clock.TickRate)
            && FrameCVars.SmoothPresentation.Value;
        double blend = _loop.Clock.FrameInstantMilliseconds;
        // Unsmoothed frames use a blend of 1, presenting the latest tick state without
        // interpolation.
        float tickBlend = smooth ? (float)_loop.Clock.TickFraction(blend) : 1f;
        _titlePresentationBlend = TitlePlayer is { IsCutscenePlaying: true } ? 1f : tickBlend;
        PresentTitleLook(smooth && !console.WantsPointer);
        _pacing.Sample(blend, _loop.Clock.TickCount, tickBlend, _loop.Clock.TickRate, smooth);
        _pacing.SampleGate(
            _menuFlow.PauseMenu,
            _mission.Cutscenes?.IsPlaying == true,
            _options.Lockstep,
            FrameCVars.SmoothPresentation.Value);
        // Pacing is reported every 600 frames, including frame 0.
        if (_loop.Clock.FrameCount % 600 == 0) _pacing.Report("vulkan");
        SightZoomFrame? live = _playerMode ? Viewpoint?.SightZoom(tickBlend) : null;
        // The sight falls back in order: the live viewpoint zoom, then the title player's field of
        // view in player mode, then zoom 1. 0.57735026 is tan 30°, a 60° horizontal field of view.
        SightZoomFrame frame = live ?? (_playerMode && TitlePlayer != null
            ? new SightZoomFrame(_titlePresentation.FieldOfView(_titlePresentationBlend), 0.57735026f)
            : new SightZoomFrame(1f, 0.57735026f));
        // Math.Max guards a zero height; 1920x1080 gives 1.7778. A non-positive result falls back
        // to 1.3333.
        float displayAspect = (float)_window.Width / Math.Max(1, _window.Height);
        if (displayAspect <= 0f) displayAspect = 1.3333f;
        // A configured field of view is in degrees and overrides the sight: 90° gives tan 45° = 1.
        float horizontalTangent = _options.FieldOfView is { } fov
            ? MathF.Tan(fov * (MathF.PI / 180f) / 2f) : frame.TanX;
        float verticalFieldOfView = VerticalFieldOfView(displayAspect, horizontalTangent);
        // The inspector values are recorded before any cutscene override of the vertical field of
        // view.
        _inspectorTangent = horizontalTangent;
        _inspectorAspect = displayAspect;
        CutsceneFrame? computerCutscene = _mission.CutsceneFrameShown;
        // A cutscene field of view replaces only the vertical value; the horizontal tangent stored
        // in the view keeps the non-cutscene value.
        if (computerCutscene is not null && computerCutscene.FieldOfView > 0)
            verticalFieldOfView = CutsceneVerticalFieldOfView(computerCutscene.FieldOfView);

        view.SmoothPresentation = smooth;
        view.TickBlend = tickBlend;
        view.Sight = frame;
        view.AspectRatio = displayAspect;
        view.HorizontalTangent = horizontalTangent;
        view.VerticalFieldOfView = verticalFieldOfView;
    }

    /// <summary>Resolves this frame's map-computer scene view: a live `MapSceneView` while the computer is open
    /// and a map is being presented, or nothing.</summary>
    void ResolveMapScene(ref FrameView view)
    {
        MapSceneView? mapScene = null;
        if (_computerOpen)
        {
            // The map needs ComputerBodyUnits. The tactical computer takes precedence, and the map
            // computer is used only when no tactical computer exists.
            if (ComputerBodyUnits is { } eye)
            {
                if (TacticalComputer is { } computer)
                {
                    if (computer.MapAvailable)
                    {
                        MapSceneView scene = computer.SceneView(eye, _window.Width, _window.Height);
                        // While the computer camera is flying, its transform replaces the map's own.
                        mapScene = !_computerFlight.IsFlying ? scene : scene with
                        {
                            Camera = _computerFlight.Camera,
                            FieldOfView = _computerFlight.FieldOfView,
                        };
                    }
                }
                else if (_mapComputer is { IsReady: true, ShowsMap: true })
                    mapScene = _mapComputer.SceneView(_window.Width, _window.Height);
            }
        }
        // Assigned every frame, so a closed computer or unavailable map clears the previous
        // frame's scene.
        view.MapScene = mapScene;
    }

    /// <summary>Resolves this frame's post-process settings — tone map, exposure, grading, lens and motion blur,
    /// tactical and binocular optics, night shift — and the map viewport's aspect and field of view override.</summary>
    void ResolvePostProcess(ref FrameView view)
    {
        MapSceneView? map = view.MapScene;
        float displayAspect = view.AspectRatio;
        float verticalFieldOfView = view.VerticalFieldOfView;
        bool tacticalOptics = _computerOpen && TacticalComputer != null;
        // The computer flight's motion blur applies only with tactical optics. The cvar value acts
        // as a floor through MathF.Max below.
        float motionBlur = tacticalOptics ? _computerFlight.MotionBlur : 0f;
        int motionBlurNow = _loop.TimeSource.Milliseconds;
        // The elapsed time is floored at 1 ms, so a repeated timestamp never yields zero; e.g. 16
        // ms elapsed gives 0.016 s unless NearPlane is lower.
        float motionBlurDeltaSeconds = Math.Clamp(
            (motionBlurNow - _lastMotionBlurMilliseconds) / 1000f,
            0.001f,
            NearPlane);
        _lastMotionBlurMilliseconds = motionBlurNow;
        // The binocular clock keeps its own timestamp, and its delta may be 0 s.
        int binocularNow = _loop.TimeSource.Milliseconds;
        float binocularDeltaSeconds = Math.Clamp(
            (binocularNow - _lastBinocularMilliseconds) / 1000f,
            0f,
            NearPlane);
        _lastBinocularMilliseconds = binocularNow;
        // The optics update every frame even when the lens cvar is off; their display is applied
        // only when the cvar is on.
        _binocularOptics.Update(BinocularsOpen, binocularDeltaSeconds);
        BinocularDisplaySettings glasses = HudCVars.BinocularLens.Value ? _binocularOptics.Display : default;
        // The binocular amount is doubled into a chromatic aberration floor: an amount of 0.3
        // gives at least 0.6.
        float lens = glasses.Amount * 2f;
        var post = new PostProcessSettings(
            Tonemap: ExposureCVars.ToneMap.Value,
            ExposureAmount: ExposureCVars.EffectiveExposure,
            BloomStrength: PostCVars.Bloom.Value,
            BloomThreshold: PostCVars.BloomThreshold.Value,
            WhitePoint: ExposureCVars.WhitePoint.Value,
            UseLightmap: _gi.EffectiveLighting != LightingModel.RawVertexColour,
            Contrast: PostCVars.Contrast.Value,
            Saturation: PostCVars.Saturation.Value,
            Vignette: PostCVars.Vignette.Value,
            Grain: PostCVars.Grain.Value,
            ChromaticAberration: MathF.Max(PostCVars.ChromaticAberration.Value, lens),
            Sharpen: PostCVars.Sharpen.Value,
            MotionBlur: MathF.Max(PostCVars.MotionBlur.Value, motionBlur),
            SpatialAa: PostCVars.SpatialAa.Value,
            SpatialAaThreshold: PostCVars.SpatialAaThreshold.Value,
            ColourLookup: PostCVars.ColourLookup.Value,
            AutoExposure: ExposureCVars.AutoExposure.Value,
            Disguise: false,
            Optics: tacticalOptics ? _computerFlight.Display : default,
            BinocularOptics: glasses,
            // While the lightmap is still settling, exposure adapts faster.
            ExposureAdaptationRate: _gi.ExposureWarmup > 0 ? GiExposureWarmupRate : ExposureSteadyRate,
            MotionBlurDeltaSeconds: motionBlurDeltaSeconds,
            NightShift: PostCVars.NightShift.Value
                * TimeOfDayLighting.NightVisionWeight(ExposureCVars.Nightfall.Value));
        // The warm-up count drops after the rate is chosen, so a count of 3 gives exactly three
        // frames at the faster rate.
        if (_gi.ExposureWarmup > 0) _gi.ExposureWarmup--;
        // The map viewport substitutes its own aspect and field of view.
        if (map is { } live)
        {
            // Same guard as the window aspect, using the map viewport's size.
            displayAspect = (float)live.Viewport.Width / Math.Max(1, live.Viewport.Height);
            if (displayAspect <= 0f) displayAspect = 1.3333f;
            verticalFieldOfView = live.FieldOfView;
        }

        view.PostProcess = post;
        view.AspectRatio = displayAspect;
        view.VerticalFieldOfView = verticalFieldOfView;
    }

    /// <summary>
    /// Builds the canonical perspective, asks the device for a reconstruction plan, and chooses the
    /// render resolution and mip bias. With temporal feedback, the projection is offset by a
    /// sub-pixel jitter and the temporal frame index advances.
    /// </summary>
    void ResolveProjection(FrameLoopState state, ref FrameView view)
    {
        float aspect = view.AspectRatio;
        Matrix4f unjitteredProjection = Matrix4f.CreatePerspective(
            view.VerticalFieldOfView, aspect, NearPlane, FarPlane);
        // Temporal reconstruction jitters the projection per frame; without it the projection stays canonical.
        bool wantsTemporal = ReconstructionCVars.TemporalFeedback.Value < 1f
            && FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value;
        Matrix4f position = unjitteredProjection;
        float jitterX = 0f, jitterY = 0f;
        ReconstructionRequest request = new(
            ReconstructionCVars.Reconstruction.Value,
            ReconstructionCVars.DlssQualityMode.Value,
            _window.Width, _window.Height, wantsTemporal);
        ReconstructionPlan plan = _device.PlanReconstruction(ref request);
        // Active is recorded before RenderResolutionPolicy.Choose, which receives the plan by
        // reference.
        _reconstructionActive = plan.Active;
        RenderResolution resolution = RenderResolutionPolicy.Choose(
            _window.Width, _window.Height,
            ReconstructionCVars.RenderScale.Value, wantsTemporal, ref plan);
        _device.SetTextureLodBias(resolution.MipBias);
        if (wantsTemporal)
        {
            (jitterX, jitterY) = TemporalJitter.At(state.TemporalFrame, resolution.JitterPhases);
            // Jitter in pixels becomes a clip-space offset, since clip space spans 2 units: 0.5
            // pixel at a render width of 1280 gives 0.00078125.
            position = Matrix4f.CreateTranslation(
                    jitterX * 2f / resolution.RenderWidth,
                    jitterY * 2f / resolution.RenderHeight, 0f)
                * unjitteredProjection;
            // The temporal frame index advances only on jittered frames, so the jitter sequence
            // does not skip phases.
            state.TemporalFrame++;
        }

        view.UnjitteredProjection = unjitteredProjection;
        view.Projection = position;
        view.WantsTemporal = wantsTemporal;
        view.JitterX = jitterX;
        view.JitterY = jitterY;
        view.Resolution = resolution;
    }
}
