using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FentaTec.Audio;
using FentaTec.Core.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Engine;
using FentaTec.Engine.Tasks;
using FentaTec.Frontend;
using FentaTec.Formats.Textures;
using FentaTec.Core.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Host.Infrastructure;
using FentaTec.Host.Services;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering.Blast;
using FentaTec.Rendering;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Presentation.Lighting;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.UI;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Host;

/// <summary>
/// The live game window plus the per-frame loop: input, mission simulation and
/// meters, then the world and first-person weapon drawn with the cached
/// Vulkan meshes. Options are supplied for deterministic verification runs.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    private void FinishFrame(FrameLoopState state)
    {
        // Flight frames, entry-camera frames and the reference frame are written
        // beside the screenshot path, numbered by the flight frame.
        bool referenceFrame = _options.ComputerCamFrame > 0
            && _loop.Clock.FrameCount >= _options.ComputerCamFrame;
        if ((_options.HasFlight || (_options.EntryCamMission > 0 && _entry.IsRunning) || referenceFrame)
            && _options.ScreenshotPath is { } flightPath && _scene is not null)
        {
            // In a flight run, frames before the flight delay are counted but not written, so file
            // numbers still follow the flight frame.
            if (!_options.HasFlight || state.FlightFrame >= _options.FlightDelay)
            {
                Bgra32[] flightPixels = new Bgra32[_window.Width * _window.Height];
                _device.CaptureFrame(_window.Width, _window.Height, flightPixels);
                string directory = Path.GetDirectoryName(flightPath) ?? string.Empty;
                string stem = Path.GetFileNameWithoutExtension(flightPath);
                string extension = Path.GetExtension(flightPath);
                BitmapWriter.Write(
                    Path.Combine(
                        directory,
                        string.Create(CultureInfo.InvariantCulture, $"{stem}.{state.FlightFrame:0000}{extension}")),
                    _window.Width,
                    _window.Height,
                    flightPixels);
            }

            // The flight frame counter advances whenever this block runs, whether or not a file
            // was written this frame.
            state.FlightFrame++;
        }

        if (state.CaptureCutscene)
        {
            GameTask? started = _mission.Scenes?.ActiveScene;

            // A new active scene, compared by reference, resets the capture tick to the start
            // tick, so each scene is sampled from the same offset.
            if (started is not null && !ReferenceEquals(state.PreviousCapturedScene, started))
            {
                state.PreviousCapturedScene = started;
                state.CutsceneCaptureTick = state.CutsceneCaptureStartTick;
            }
        }

        // Frames are written at most up to the capture limit. A scene filter of zero or less
        // accepts every scene; otherwise only the matching scene id is written.
        if (state.CaptureCutscene
            && state.CutsceneCaptureCount < state.CutsceneCaptureLimit
            && _mission.Scenes?.ActiveScene is { } capture
            && (state.CutsceneCaptureScene <= 0 || capture.Id == state.CutsceneCaptureScene)
            && _mission.Scenes.ActiveSceneTicks >= state.CutsceneCaptureTick)
        {
            Directory.CreateDirectory(state.CutsceneCaptureDirectory);
            Bgra32[] sequencePixels = new Bgra32[_window.Width * _window.Height];
            _device.CaptureFrame(_window.Width, _window.Height, sequencePixels);

            int displayedMission = _session.Mission?.Id ?? 0;
            // With an interval of zero or less the tick does not advance, so several frames can
            // share one tick; the frame count is then added to keep the file names distinct.
            string sequencePath = Path.Combine(
                state.CutsceneCaptureDirectory,
                state.CutsceneCaptureEvery <= 0
                    ? FormattableString.Invariant($"mission-{displayedMission:00}-scene-{capture.Id}-tick-{_mission.Scenes.ActiveSceneTicks:000000}-frame-{_loop.Clock.FrameCount:000000}.bmp")
                    : FormattableString.Invariant($"mission-{displayedMission:00}-scene-{capture.Id}-tick-{_mission.Scenes.ActiveSceneTicks:000000}.bmp"));
            BitmapWriter.Write(sequencePath, _window.Width, _window.Height, sequencePixels);
            _logger.Information("CutsceneCapture", $"Wrote {sequencePath}.");

            // The next capture waits until the scene has run this many more ticks; for example, a
            // start of 0 and an interval of 30 gives ticks 0, 30, 60 and so on.
            state.CutsceneCaptureTick += state.CutsceneCaptureEvery;
            state.CutsceneCaptureCount++;
        }

        // Settle the deferred backend switch whether or not this run dumps
        // frames, so any bounded capture leaves the requested backend current.
        AdvanceRendererSwitch();
        AdvanceMapShot(state);

        // Once the frame limit is reached, the final capture and dumps are written and the loop is
        // stopped; a limit of zero or less never ends the run.
        if (_options.ExitAfterFrames > 0 && _loop.Clock.FrameCount >= _options.ExitAfterFrames)
        {
            // Outside a flight run a single capture is written to the screenshot path itself; in a
            // flight run the numbered frames were already written above.
            if (!_options.HasFlight && _options.ScreenshotPath is { } desktopPath)
            {
                Bgra32[] pixels = new Bgra32[_window.Width * _window.Height];
                _device.CaptureFrame(_window.Width, _window.Height, pixels);
                BitmapWriter.Write(desktopPath, _window.Width, _window.Height, pixels);
                _logger.Information("Desktop", $"Wrote {_window.Width}x{_window.Height} capture to {desktopPath}.");
            }
            else if (_options.HasFlight)
            {
                _logger.Information("Desktop", $"Wrote {state.FlightFrame} flight frame(s) at {_window.Width}x{_window.Height} beside {_options.ScreenshotPath}.");
            }

            if (_options.LightingDumpPath is { } lightingPath)
            {
                WriteLightingDump(lightingPath);
            }

            _soldiers?.LogAiSummary();

            state.Running = false;
        }
    }

    /// <summary>
    /// The view this frame draws from: which surface lens and clock the frame
    /// is presented through.
    /// </summary>
    private void ResolveFrameLens(DevTools.HostConsole console, ref FrameView view)
    {
        // Tick blending is used only when no menu pauses the game, no scene is playing, and
        // lockstep is off or captures faster than the tick rate; otherwise the blend stays at 1,
        // the latest tick.
        bool smoothPresentation = !MenuPausesGame
            && _mission.Scenes?.IsPlaying != true
            && (!_options.Lockstep || _options.CaptureRate > _loop.Clock.TickRate)
            && FrameCVars.SmoothPresentation.Value;

        double frameMilliseconds = _loop.Clock.FrameInstantMilliseconds;
        float tickBlend = smoothPresentation ? _loop.Clock.TickFraction(frameMilliseconds) : 1f;
        // A title cutscene plays between fixed ticks: pin its camera to the tick
        // the sequencer froze on, so the animation does not slide against motion
        // still blended from the ticks around it.
        _titlePresentationBlend = TitlePlayer is { IsCutscenePlaying: true } ? 1f : tickBlend;
        // The title's look model blends between fixed ticks too.
        PresentTitleLook(smoothPresentation && !console.WantsPointer);

        // The present clock and the game clock are separate samples; the pacing
        // report tracks how the blend between them moves from frame to frame.
        _pacing.Sample(frameMilliseconds, _loop.Clock.TickCount, tickBlend, _loop.Clock.TickRate, smoothPresentation);
        _pacing.SampleGate(
            _menuFlow.PauseMenu,
            _mission.Scenes?.IsPlaying == true,
            _options.Lockstep,
            FrameCVars.SmoothPresentation.Value);

        // The pacing report is printed every 600 frames.
        if (_loop.Clock.FrameCount % 600 == 0)
        {
            _pacing.Report("vulkan");
        }

        // The viewpoint's sight zoom wins when it has one; the title player's lens comes next. The
        // 0.57735026 tangent is tan 30°, a 60° vertical half-angle pair.
        SightZoomFrame sight = _playerMode && Viewpoint?.SightZoom(tickBlend) is { } held
            ? held
            : _playerMode && TitlePlayer is not null
                ? new SightZoomFrame(_titlePresentation.FieldOfView(_titlePresentationBlend), 0.57735026f)
                : new SightZoomFrame(1f, 0.57735026f);

        // The height is floored at one to avoid division by zero, and 4:3 is the fallback for a
        // non-positive aspect.
        float aspect = _window.Width / (float)Math.Max(1, _window.Height);
        if (aspect <= 0f)
        {
            aspect = 1.3333f;
        }

        // The wider format keeps the -fov half-angle on its vertical axis and
        // widens horizontally (Hor+, the display-controller convention); the
        // viewport stays 4:3 either way, so the picture fills the same window.
        WidescreenLens.HorPlus = FrameCVars.WidescreenFieldOfView.Value;

        // An explicit field of view option is taken as a full horizontal angle in degrees; for
        // example, 90 gives a tangent of tan 45° = 1.
        float horizontalTangent = _options.FieldOfView is { } fieldOfView
            ? MathF.Tan(fieldOfView * (MathF.PI / 180f) * 0.5f)
            : WidescreenLens.HorizontalTangent(sight.TanX, aspect);

        float verticalFieldOfView = VerticalFieldOfView(aspect, horizontalTangent);

        _inspectorTangent = horizontalTangent;
        _inspectorAspect = aspect;

        // A cutscene frame with a positive field of view replaces the lens, through Hor+ widening
        // or on the fixed 4:3 surface.
        if (CutsceneFrameShown is { FieldOfView: > 0f } cutsceneFrame)
        {
            verticalFieldOfView = WidescreenLens.HorPlus
                ? VerticalFieldOfView(aspect, WidescreenLens.HorizontalTangent(cutsceneFrame.FieldOfView, aspect))
                : CutsceneVerticalFieldOfView(cutsceneFrame.FieldOfView);
        }

        // The environment tools widen or crop the surface lens before the map
        // view replaces it.
        ApplyEditorLens(ref aspect, ref verticalFieldOfView);

        _blastBlend = tickBlend;
        _blastShake = _effects.Bomb.SampleShake(tickBlend);

        // The bomb trauma punches the lens inside the vertical envelope.
        verticalFieldOfView = MathF.Min(verticalFieldOfView * (1f + _blastShake.Punch), 2.6f);

        view.SmoothPresentation = smoothPresentation;
        view.TickBlend = tickBlend;
        view.Sight = sight;
        view.AspectRatio = aspect;
        view.HorizontalTangent = horizontalTangent;
        view.VerticalFieldOfView = verticalFieldOfView;
    }

    /// <summary>
    /// The map scene this frame, when the computer is open over a known body
    /// position and a presenter shows a map; otherwise <c>null</c>.
    /// </summary>
    private void ResolveMapScene(ref FrameView view)
    {
        MapSceneView? mapScene = null;

        if (_computerOpen && ComputerBodyUnits is { } map)
        {
            // An installation's tactical computer takes the map, with the
            // fly-over's camera and field of view while it is in flight;
            // without one, the map computer shows its own scene once ready.
            if (TacticalComputer is { } installation)
            {
                if (installation.MapAvailable)
                {
                    MapSceneView active = installation.SceneView(map, _window.Width, _window.Height);
                    mapScene = _computerFlight.IsFlying
                        ? active with { Camera = _computerFlight.Camera, FieldOfView = _computerFlight.FieldOfView }
                        : active;
                }
            }
            else if (_mapComputer is { IsReady: true, ShowsMap: true } presenter)
            {
                mapScene = presenter.SceneView(_window.Width, _window.Height);
            }
        }

        view.MapScene = mapScene;
    }

    /// <summary>
    /// The post-process knobs this frame: tone map, exposure, and the screen
    /// effects; a map scene also takes over the aspect and field of view.
    /// </summary>
    private void ResolvePostProcess(ref FrameView view)
    {
        MapSceneView? mapScene = view.MapScene;
        float aspect = view.AspectRatio;
        float verticalFieldOfView = view.VerticalFieldOfView;

        // The fly-over's camera-rate smear: only the tactical computer's
        // fly-over feeds the strength.
        float motionBlur = _computerOpen && TacticalComputer is not null ? _computerFlight.MotionBlur : 0f;
        int motionBlurMilliseconds = _loop.TimeSource.Milliseconds;
        // The elapsed time is floored at one millisecond so the blur never sees a zero step, and
        // capped at the NearPlane value.
        float motionBlurSeconds = Math.Clamp(
            (motionBlurMilliseconds - _lastMotionBlurMilliseconds) / 1000f,
            0.001f,
            NearPlane);

        _lastMotionBlurMilliseconds = motionBlurMilliseconds;

        int binocularMilliseconds = _loop.TimeSource.Milliseconds;
        // The binocular step may be zero, unlike the motion blur step, so repeated frames inside
        // one millisecond do not move the optics.
        float binocularSeconds = Math.Clamp(
            (binocularMilliseconds - _lastBinocularMilliseconds) / 1000f,
            0f,
            NearPlane);

        _lastBinocularMilliseconds = binocularMilliseconds;
        _binocularOptics.Update(BinocularsOpen, binocularSeconds);
        BinocularDisplaySettings binoculars = HudCVars.BinocularLens.Value
            ? _binocularOptics.Display
            : default;
        float binocularAberration = binoculars.Amount * 2f;
        BlastConcussion concussion = _earCamera is { } ear
            ? _effects.Bomb.Concussion(ear.Position, view.TickBlend)
            : default;
        _blastStun = concussion.Stun;
        PostProcessSettings post = new(
            ExposureCVars.ToneMap.Value,
            ExposureCVars.EffectiveExposure * (1f + concussion.Flash * 3f),
            PostCVars.Bloom.Value,
            PostCVars.BloomThreshold.Value,
            ExposureCVars.WhitePoint.Value,
            SceneIsDisplayEncoded: _gi.EffectiveLighting != LightingModel.Dynamic,
            PostCVars.Contrast.Value * (1f - concussion.Stun * 0.18f),
            PostCVars.Saturation.Value * (1f - concussion.Stun * 0.75f),
            PostCVars.Vignette.Value + concussion.Stun * 0.9f,
            PostCVars.Grain.Value,
            MathF.Max(PostCVars.ChromaticAberration.Value, binocularAberration)
                + concussion.Stun * 2.5f,
            PostCVars.Sharpen.Value,
            MathF.Max(PostCVars.MotionBlur.Value, motionBlur),
            PostCVars.SpatialAa.Value,
            PostCVars.SpatialAaThreshold.Value,
            PostCVars.ColourLookup.Value,
            ExposureCVars.AutoExposure.Value,
            false,
            binoculars,
            _gi.ExposureWarmup > 0 ? GiExposureWarmupRate : ExposureSteadyRate,
            motionBlurSeconds,
            PostCVars.NightShift.Value
                * TimeOfDayLighting.NightVisionWeight(ExposureCVars.Nightfall.Value));
        // The warm-up rate applies while the counter is positive; it is counted down once per
        // frame after the settings are built.
        if (_gi.ExposureWarmup > 0)
        {
            _gi.ExposureWarmup--;
        }

        // The tactical map owns the viewport, so its camera's aspect drives the
        // projection instead of the tactical FOV controls.
        if (mapScene is { } activeMap)
        {
            // The map viewport's height is floored the same way, with the same 4:3 fallback.
            aspect = activeMap.Viewport.Width / (float)Math.Max(1, activeMap.Viewport.Height);

            if (aspect <= 0f)
            {
                aspect = 1.3333f;
            }

            verticalFieldOfView = activeMap.FieldOfView;
        }

        view.PostProcess = post;
        view.AspectRatio = aspect;
        view.VerticalFieldOfView = verticalFieldOfView;
    }

    /// <summary>
    /// The resolved render resolution, the jittered projection, and the
    /// sub-pixel jitter offset applied with it.
    /// </summary>
    private void ResolveProjection(FrameLoopState state, ref FrameView view)
    {
        float aspect = view.AspectRatio;
        Matrix4f projection = Matrix4f.CreatePerspective(
            view.VerticalFieldOfView, aspect, NearPlane, FarPlane);
        projection = ApplyEditorViewport(projection);

        // Sub-pixel jitter for temporal reconstruction: a clip-space offset of
        // two jitter units over the render size, applied ahead of the
        // projection, only while temporal feedback, the offscreen scene and
        // deferred lighting are all on.
        bool wantsTemporal = ReconstructionCVars.TemporalFeedback.Value < 1f
            && FrameCVars.OffscreenScene.Value
            && LightingCVars.Deferred.Value;
        // The unjittered matrix is kept apart so reprojection and anything else that needs a
        // steady projection can use it alongside the jittered one.
        Matrix4f unjitteredProjection = projection;
        float jitterX = 0f;
        float jitterY = 0f;
        // The device plans reconstruction for the requested mode and quality;
        // the render resolution follows that plan.
        ReconstructionRequest request = new ReconstructionRequest(
            ReconstructionCVars.Effective,
            ReconstructionCVars.DlssQualityMode.Value,
            _window.Width,
            _window.Height,
            wantsTemporal);
        // The plan is passed by reference and then handed to the resolution policy, which may
        // adjust it; the active flag is read before that call.
        ReconstructionPlan plan = _device.PlanReconstruction(ref request);
        _reconstructionActive = plan.Active;
        RenderResolution resolution = RenderResolutionPolicy.Choose(
            _window.Width,
            _window.Height,
            ReconstructionCVars.RenderScale.Value,
            wantsTemporal,
            ref plan);

        // The texture LOD bias follows the internal resolution.
        _device.SetTextureLodBias(resolution.MipBias);

        if (wantsTemporal)
        {
            (jitterX, jitterY) = TemporalJitter.At(state.TemporalFrame, resolution.JitterPhases);
            // The translation multiplies ahead of the projection, so the offset lands in clip
            // space. Two jitter units over the render size is one pixel per unit; for example, a
            // jitter of 0.25 at a render width of 1280 shifts x by 0.5 / 1280.
            projection = FentaTec.Core.Numerics.Matrix4f.CreateTranslation(
                    jitterX * 2f / resolution.RenderWidth,
                    jitterY * 2f / resolution.RenderHeight,
                    0f)
                * unjitteredProjection;
            // The temporal frame counter advances only on jittered frames, so the jitter sequence
            // is never skipped while temporal reconstruction is off.
            state.TemporalFrame++;
        }

        view.UnjitteredProjection = unjitteredProjection;
        view.Projection = projection;
        view.WantsTemporal = wantsTemporal;
        view.JitterX = jitterX;
        view.JitterY = jitterY;
        view.Resolution = resolution;
    }

    /// <summary>
    /// The frame's eye pose: the viewpoint or title camera, then the showcase,
    /// map, entry or cutscene camera where one is active, with blast shake on
    /// the gameplay eye.
    /// </summary>
    private void ComposeFrameEye(FrameLoopState state, DevTools.HostConsole console, ref FrameView view)
    {
        Camera3D baseCamera = default;
        bool smoothPresentation = view.SmoothPresentation;
        float tickBlend = view.TickBlend;
        MapSceneView? mapScene = view.MapScene;
        Camera3D? pageCamera = _playerMode && TitlePlayer is not null
            ? _titlePresentation.Camera(_titlePresentationBlend)
            : null;

        Camera3D eye;
        // A mounted viewpoint composes the eye and fills the base camera used for the flashlight
        // body; without one, the title camera or the free camera serves as both.
        if (Viewpoint is { } mounted)
        {
            ViewpointFrame frame = new ViewpointFrame(
                _playerMode,
                smoothPresentation,
                tickBlend,
                pageCamera,
                _camera.Camera,
                !_session.FailedMenu
                    && !_computerOpen
                    && !_entry.IsCameraActive
                    && _mission.Scenes?.IsPlaying != true
                    && mapScene is null
                    && !_menuFlow.OverShowcase,
                _menuFlow.MenuMode,
                _loop.TimeSource.Milliseconds,
                ThirdPersonWalls());
            eye = mounted.ComposeEye(ref frame, out baseCamera);
        }
        else
        {
            eye = pageCamera ?? _camera.Camera;
            baseCamera = eye;
        }

        _earCamera = eye;

        bool flashlightBody = _playerMode && !_mission.IsPlayerDead && !_session.FailedMenu && !_computerOpen && !_entry.IsCameraActive && _mission.Scenes?.IsPlaying != true && mapScene is null && !_menuFlow.OverShowcase && (Viewpoint?.HasPlayer ?? false);
        bool thirdPersonBody = (Viewpoint?.ShowsBody ?? false) || FrameCVars.PlayerBody.Value;

        // The soldier bodies draw the player's body when the viewpoint shows
        // it or the CVar forces it.
        if (_soldiers is not null)
        {
            _soldiers.PlayerBodyFollowVisible = thirdPersonBody;
        }

        if (_options.LogCamera)
        {
            Matrix3f orientation = eye.Orientation;
            Vector3f forward = orientation.Row3;
            // Pitch comes from the forward row's Z, clamped so that rounding just past ±1 cannot
            // make Asin return NaN.
            float logPitch = MathF.Asin(Math.Clamp(forward.Z, -1f, 1f));
            float logYaw = MathF.Atan2(forward.X, forward.Y);
            Vector3f logSun = _timeOfDay.EffectiveSun?.Direction ?? Vector3f.UnitZ;
            _logger.Warning("Camera", $"eye {(_playerMode ? "player" : "free")} -campos {eye.Position.X:0.###},{eye.Position.Y:0.###},{eye.Position.Z:0.###} -yaw {logYaw:0.#####} -pitch {logPitch:0.#####} -sundir {logSun.X:0.######},{logSun.Y:0.######},{logSun.Z:0.######}");
        }

        if (_menuFlow.OverShowcase && _showcaseCamera is not null)
        {
            // The showcase camera steps by the time source's own clock.
            int milliseconds = _loop.TimeSource.Milliseconds;

            // The delta is clamped to be non-negative and capped at the NearPlane value, so a long
            // stall cannot jump the showcase camera.
            float delta = Math.Clamp((milliseconds - state.LastMenuCameraMilliseconds) / 1000f, 0f, NearPlane);
            state.LastMenuCameraMilliseconds = milliseconds;
            eye = _showcaseCamera.Update(delta);
            PlaceLook(in eye);
        }
        else if (mapScene is { } planeMap)
        {
            eye = planeMap.Camera;
        }

        // Entry and cutscene cameras are applied after the showcase and map, so they override
        // them; the entry camera wins over a cutscene.
        if (_entry.IsCameraActive)
        {
            eye = _entry.Camera;
        }
        else if (CutsceneFrameShown is { } sceneShot)
        {
            eye = sceneShot.Camera;
        }

        // Blast shake jitters the gameplay eye only; the showcase, map, entry
        // and cutscene cameras keep their exact frames.
        bool shakenEye = !_menuFlow.OverShowcase
            && mapScene is null
            && !_entry.IsCameraActive
            && CutsceneFrameShown is null;

        if (shakenEye)
        {
            // The shake state is passed by reference and may be advanced by the call.
            eye = TraumaShake.Apply(ref eye, ref _blastShake);
        }

        _inspectorEye = eye;

        // While the title player owns the eye, note whether the presented eye
        // matches its blended pose.
        if (TitlePlayer is not null && _playerMode && !console.WantsPointer && !_menuFlow.MenuMode)
        {
            _titleLastLiveLook = _titlePresentation.HasLookPreview;
            Camera3D posed = _titlePresentation.Camera(_titlePresentationBlend);
            // Exact equality is intended here: any override or shake makes the comparison false.
            _titleLastCameraMatches = eye.Position == posed.Position
                && eye.Orientation == posed.Orientation;
        }

        view.Eye = eye;
        // The flashlight follows the base pose before overrides and shake, so cutscene or map
        // cameras never move it.
        view.FlashlightBody = baseCamera;
        view.FlashlightShown = flashlightBody;
        view.ThirdPersonBody = thirdPersonBody;
    }

    /// <summary>
    /// Vertical FOV from an aspect and the horizontal field tangent, with the
    /// aspect kept above a small floor.
    /// </summary>
    private static float VerticalFieldOfView(float aspectRatio, float horizontalTangent) =>
        2f * MathF.Atan(horizontalTangent / MathF.Max(aspectRatio, 1e-4f));

    /// <summary>
    /// Vertical field of view for a cutscene frame's horizontal field of view
    /// on the 4:3 surface, by the same rule <see cref="VerticalFieldOfView"/>
    /// applies to the world projection.
    /// </summary>
    internal static float CutsceneVerticalFieldOfView(float horizontalTangent) =>
        VerticalFieldOfView(4f / 3f, horizontalTangent);

    /// <summary>
    /// The global distance-field binding for the world pass: the clipmap
    /// array with each level's origin made relative to the eye, up to four
    /// levels; none when no valid field is loaded.
    /// </summary>
    private DistanceFieldBinding DescribeDistanceField(Vector3d eye)
    {
        FentaTec.Presentation.Lighting.GlobalDistanceField? field = _gi.DistanceField;

        if (field is null || !field.Clipmaps.IsValid)
        {
            return DistanceFieldBinding.None;
        }

        GlobalDistanceFieldSettings settings = field.Settings;
        // The binding holds at most four level descriptors, so a larger configured count is cut to
        // four and a negative one to zero.
        int levels = Math.Clamp(settings.Levels, 0, 4);

        if (levels <= 0)
        {
            return DistanceFieldBinding.None;
        }

        Span<DistanceFieldLevel> descriptor = stackalloc DistanceFieldLevel[4];

        for (int level = 0; level < levels; level++)
        {
            // Origins are subtracted in double precision before narrowing to float, so a distant
            // field origin keeps its precision once made relative to the eye.
            Vector3d origin = field.Origins[level];
            descriptor[level] = new DistanceFieldLevel(
                    new Vector3f(
                        (float)(origin.X - eye.X),
                        (float)(origin.Y - eye.Y),
                        (float)(origin.Z - eye.Z)),
                    settings.VoxelSizeOf(level),
                    field.RangeOfLevel(level));
        }

        // Levels past the clamped count keep the stackalloc's zeroed entries, so the binding
        // always takes four descriptors and only the first levels are meaningful.
        return new DistanceFieldBinding(
            field.Clipmaps,
            levels,
            settings.Resolution,
            descriptor[0],
            descriptor[1],
            descriptor[2],
            descriptor[3]);
    }
}
