using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Titles;
using FentaTec.Host.Configuration;
using FentaTec.Host.Services;
using FentaTec.Presentation;
using FentaTec.UI;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Engine.Flow;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI.Rhi;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Frontend;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Threading;
using FentaTec.Audio;
using FentaTec.UI.Kit;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Whether a panel over the view holds the pointer: the match's buy, team or vote panel, the
    /// scoreboard once clicked into, or the touch layout editor.
    /// </summary>
    private bool OverlayHasPointer =>
        _buyMenuUp || _teamMenuUp || _mapVoteUp || _scoreboardPointer || _touchEditor.IsOpen;

    void UpdateFlyingView(FrameLoopState state)
    {
        // The sun gizmo can be toggled only outside player mode, and it is hidden on every frame
        // of player mode, so it cannot stay up once the player takes control.
        if (_window.Input.Keyboard.WasPressed(KeyCode.F12) && !_playerMode)
        {
            _sunGizmo.Toggle();
        }
        if (_playerMode)
        {
            _sunGizmo.Hide();
        }

        if (_camera is not null)
        {
            int currentCameraMilliseconds = _loop.TimeSource.Milliseconds;
            // The step is capped at 0.1 s, so a stall or breakpoint cannot fling the free camera a
            // long way in one frame. A negative difference clamps to 0.
            float deltaSeconds = Math.Clamp((currentCameraMilliseconds - state.LastCameraMilliseconds) / 1000f, 0f, 0.1f);
            // The timestamp is stored before any branch runs, so a frame spent in a menu or
            // cutscene does not feed a long step to the camera once free flight resumes.
            state.LastCameraMilliseconds = currentCameraMilliseconds;
            float mouseX = _window.Input.Mouse.DeltaX;
            float mouseY = _window.Input.Mouse.DeltaY;
            bool mouseRun = _window.Input.Mouse.IsDown(MouseButton.Right);
            MouseLookSettings look = MouseLookSettings.FromProfile(_configuration.Active);
            // The look settings are read from the active profile every frame, so a changed
            // sensitivity applies without a restart.
            Viewpoint?.LookSettings = look;
            // The developer console or a menu owns the pointer while it is up, so a click
            // cannot reach the flight behind it.
            if (state.Console.WantsPointer)
            {
                HoldPlayerStill();
                _window.CursorLocked = false;
            }
            else if (MenuOwnsPointer(_menuFlow.PauseMenu, _session.FailedMenu, _menuFlow.MenuMode && state.Shell is not null))
            {
                HoldPlayerStill();
                _window.CursorLocked = false;
            }
            else if (_demoWatched is { })
            {
                // Watching a demo the player does not control. The held flight control is
                // released, a left click steps to the next watched entity and a right click
                // clears the choice.
                (TitlePlayer as ITitleMatchPlayer)?.HoldStill();
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode;
                if (_window.Input.Mouse.WasPressed(MouseButton.Left))
                {
                    // The first click after no choice gives 1, and each further click counts up by
                    // one.
                    _demoFollow = (_demoFollow ?? 0) + 1;
                }
                else if (_window.Input.Mouse.WasPressed(MouseButton.Right))
                {
                    _demoFollow = null;
                }
            }
            else if (Viewpoint?.IsDeathViewActive ?? false)
            {
                Viewpoint?.ControlDeathView(mouseX, mouseY);
                // A click picks the next soldier to spectate.
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode;
                if (_window.Input.Mouse.WasPressed(MouseButton.Left))
                {
                    _spectatePick++;
                }
                ReleasePlayerLook();
            }
            else if (Viewpoint?.OrbitsBody ?? false)
            {
                // The in-mission map views steer the viewpoint's own azimuth and pitch from
                // the mouse deltas.
                Viewpoint?.ControlInteractionView(mouseX, mouseY);
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode;
                ReleasePlayerLook();
            }
            else if (_computerOpen)
            {
                // The level computer: the player's look is released, and the cursor stays
                // locked only for the mission-computer frontend.
                _window.CursorLocked = UsesMissionComputer && !OverlayHasPointer && !state.CaptureMode;
                ReleasePlayerLook();
            }
            else if (_mission.Scenes?.IsPlaying ?? false)
            {
                // A title cutscene: the player is the subject of the shot and must not
                // move under it, and the cursor stays unlocked.
                HoldPlayerStill();
                _window.CursorLocked = false;
            }
            else if (_playerMode && SteerWeaponWheel(mouseX, mouseY))
            {
                HoldPlayerStill();
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode;
            }
            else if (_playerMode && TitlePlayer != null)
            {
                GatherTitleInput();
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode;
            }
            else if (_sunGizmo.Active)
            {
                _window.CursorLocked = false;
            }
            else
            {
                // The free camera moves only when no earlier branch claimed the input; the branch
                // order sets which mode takes priority.
                _camera.Update(ViewInput, deltaSeconds);
                // The cursor locks only while the camera itself is capturing the mouse and neither
                // an overlay nor capture mode holds the pointer.
                _window.CursorLocked = !OverlayHasPointer && !state.CaptureMode && _camera.IsCapturingMouse;
            }
            // The wheel-row drag is advanced once per frame; the branch taken above releases
            // any unfinished drag by itself.
            FinishWeaponWheel(deltaSeconds);
            PlayHitSounds();
            if (_options.LogCamera && (mouseRun || mouseX != 0f || mouseY != 0f))
            {
                _logger.Information("Camera", $"rmb={(mouseRun ? 1 : 0)} raw=({mouseX:0.##},{mouseY:0.##}) pos=({_camera.Position.X:0.##},{_camera.Position.Y:0.##},{_camera.Position.Z:0.##}) fwd={_camera.Camera.Orientation.Row3} right={_camera.Camera.Orientation.Row1} dt={deltaSeconds:0.####}");
            }
        }
    }

    /// <summary>
    /// Moves the free camera along a scripted flight: a straight line from the pose it
    /// started in to the requested end pose, with an optional handheld shake and a swing
    /// added on every other frame.
    /// </summary>
    void StepScriptedFlight(FrameLoopState state)
    {
        if (_options.HasFlight && !_playerMode)
        {
            // The start pose is captured once, on the first frame of the flight, so later frames
            // interpolate from a fixed origin rather than from wherever the previous frame left
            // the camera.
            if (!state.FlightStarted)
            {
                state.FlightStartPos = _camera.Position;
                state.FlightStartYaw = _camera.Yaw;
                state.FlightStartPitch = _camera.Pitch;
                state.FlightStarted = true;
            }
            // The flight spans one frame fewer than its length, so t reaches 1 on the last frame;
            // the floor of 1 keeps the divisor non-zero when the length is 0 or 1. A benchmark
            // without a set length runs 721 frames, giving 720 steps.
            int frames = Math.Max(1, (_options.FlightFrames ?? (_options.IsBenchmark ? 720 + 1 : _options.ExitAfterFrames)) - 1);
            // Frames before the delay clamp to t = 0, so the camera holds its start pose until the
            // delay has passed and holds the end pose after the flight has finished. With a delay
            // of 10 and 720 steps, frame 370 gives t = 0.5.
            float t = Math.Clamp((state.FlightFrame - _options.FlightDelay) / (float)frames, 0f, 1f);
            // With no end position given, the end equals the start and the camera stays in place
            // while yaw and pitch may still turn.
            Vector3d end = _options.CameraEnd is { } e ? new Vector3d(e.X, e.Y, e.Z) : state.FlightStartPos;
            float yawEnd = _options.CameraYawEnd ?? state.FlightStartYaw;
            float pitchEnd = _options.CameraPitchEnd ?? state.FlightStartPitch;
            (float shakeYaw, float shakePitch) = HandheldShake(state.FlightFrame, _options.CameraShake);
            // The swing is added only on odd frames, so the view alternates between two yaws from
            // frame to frame on top of the interpolated path.
            float swingYaw = (state.FlightFrame % 2) == 1 ? float.DegreesToRadians(_options.CameraSwing) : 0f;
            _camera.MoveTo(
                new Vector3d(
                    state.FlightStartPos.X + (end.X - state.FlightStartPos.X) * t,
                    state.FlightStartPos.Y + (end.Y - state.FlightStartPos.Y) * t,
                    state.FlightStartPos.Z + (end.Z - state.FlightStartPos.Z) * t),
                state.FlightStartYaw + (yawEnd - state.FlightStartYaw) * t + shakeYaw + swingYaw,
                state.FlightStartPitch + (pitchEnd - state.FlightStartPitch) * t + shakePitch);
        }
    }

    /// <summary>
    /// The handheld tremor added on top of a scripted flight, as view-yaw and view-pitch
    /// offsets in radians: three sines per axis at 60 simulation frames a second, scaled
    /// by the requested amplitude in degrees.
    /// </summary>
    static (float yawRadians, float pitchRadians) HandheldShake(int frame, float degrees)
    {
        // A zero or negative amplitude turns the shake off completely rather than mirroring it.
        if (degrees <= 0f)
        {
            return (0f, 0f);
        }
        // Time is taken from the frame number rather than the clock, so the same frame always gets
        // the same offset whatever the real frame rate.
        float seconds = frame / 60f;
        float amplitude = float.DegreesToRadians(degrees);
        // The weights on each axis add to 1, so the sum stays within plus or minus 1 and the
        // offset never exceeds the requested amplitude. Two slow sines give the drift and a faster
        // one gives the jitter.
        float lateral =
            (0.6f * MathF.Sin(MathF.Tau * 0.37f * seconds + 0f)
            + 0.28f * MathF.Sin(MathF.Tau * 0.91f * seconds + 1.7f)
            + 0.12f * MathF.Sin(MathF.Tau * 7.3f * seconds + 4.2f));
        float upward =
            (0.55f * MathF.Sin(MathF.Tau * 0.29f * seconds + 2.4f)
            + 0.30f * MathF.Sin(MathF.Tau * 1.13f * seconds + 5.1f)
            + 0.15f * MathF.Sin(MathF.Tau * 6.1f * seconds + 0.9f));
        return (amplitude * lateral, amplitude * upward);
    }

    /// <summary>
    /// A mission atmosphere with positive fog density replaces the fog taken from the global light;
    /// otherwise that fog is kept.
    /// </summary>
    SceneFog RetailAir(SceneFog fromGlobalLight)
        => _atmosphere is { } setup && setup.FogDensity > 0f
            ? new SceneFog(setup.FogColour, setup.FogDensity)
            : fromGlobalLight;

    ICharacterPresenter BeginCharacterFrame(float tickBlend, bool smoothPresentation)
    {
        // Outside a mission, the soldiers on the menu backdrop stand in as the bodies to render.
        ISoldierBodies? soldiers = _soldiers ?? _menuBackdrop.Soldiers;
        ITaskPresenter[] shadowkeepers = _taskPresenters.Where(presenter => presenter.CastsShadow).ToArray();
        // No wrapper is built when there are neither soldiers nor shadow-casting task presenters,
        // and the caller gets null.
        SoldierBodies? characters = soldiers is null && shadowkeepers.Length == 0
            ? null
            : new SoldierBodies(soldiers, shadowkeepers, tickBlend);
        _world.BeginFrame(tickBlend, smoothPresentation);
        soldiers?.BeginFrame(tickBlend, smoothPresentation);
        WorldView?.BeginFrame(tickBlend, smoothPresentation);
        return characters;
    }

    SceneTargetDescription DescribeSceneTarget(RenderResolution resolution, bool wantsTemporal)
    {
        GBufferLayout layout = _gi.EffectiveLighting == LightingModel.Baked ? GBufferLayout.Full : GBufferLayout.Compact;
        // Motion vectors are also written for motion blur, because that effect needs them even
        // when temporal filtering is off.
        if (wantsTemporal || PostCVars.MotionBlur.Value > 0f)
        {
            layout |= GBufferLayout.MotionVectors;
        }
        return new SceneTargetDescription(
            resolution.RenderWidth,
            resolution.RenderHeight,
            FrameCVars.OffscreenScene.Value ? Math.Max(1, FrameCVars.MultiSampling.Value) : 1,
            FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value,
            ExposureCVars.ToneMap.Value != ToneMapOperator.None,
            resolution.OutputWidth,
            resolution.OutputHeight,
            layout);
    }

    void ResolveFrameSun(ref FrameView view)
    {
        Camera3D eye = view.Eye;
        Matrix4f unjittered = view.UnjitteredProjection;
        DirectionalLightSettings sun = _timeOfDay.CycleSun();
        // The night-scaled sun from the day cycle; its nightfall feeds the exposure clamp.
        ExposureCVars.Nightfall.Value = _timeOfDay.DayNight.Nightfall;
        // The eased night for the exposure clamp, only while deferred lighting is in use.
        ExposureCVars.AuthoredNightfall.Value =
            _deferredLighting is null || LightingCVars.Lighting.Value != LightingModel.Baked
                ? 0f
                : _timeOfDay.DayNight.Nightfall;
        // The mission's night exposure drop, or the default where it has none.
        ExposureCVars.AuthoredNightDropFor.Value = _deferredLighting?.NightExposureDrop ?? 0.632f;
        _timeOfDay.EffectiveSun = sun;
        // The transposed orientation maps the sun direction from world space into view space; this
        // relies on the orientation being a pure rotation.
        Vector3f sunViewDirection = eye.Orientation.Transposed().Transform(sun.Direction);
        _sunGizmo.Update(eye, DepthUnprojection.From(unjittered, NearPlane, FarPlane), sun.Direction, _window.Width, _window.Height, _window.Input.Mouse.X, _window.Input.Mouse.Y, _window.Input.Mouse.IsDown(MouseButton.Left), (axis, delta) => _timeOfDay.DayNight.RotateAxis(axis, delta));
        view.Light = sun;
        view.ViewSunDirection = sunViewDirection;
    }

    /// <summary>
    /// Fits the sun's shadow cascades to the eye's frustum and hands them to the device.
    /// </summary>
    void FitSunShadows(FrameLoopState state, ref FrameView view)
    {
        Camera3D eye = view.Eye;
        DirectionalLightSettings sun = view.Light;
        float verticalFieldOfView = view.VerticalFieldOfView;
        float aspectRatio = view.AspectRatio;
        Matrix4f unjittered = view.UnjitteredProjection;
        // Shadows: the sun through an orthographic stack fit to
        // whatever camera frustum the scene is rendered from (free camera,
        // mission viewpoint, or the fixed UI camera) — the fit must follow the eye that
        // renders. The far plane is
        // the user's shadow range, not the content far plane.
        ShadowSettings shadow = FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value
            && ShadowCVars.Shadows.Value > 0
            ? new ShadowSettings(
                ShadowCVars.ShadowCascades.Value,
                ShadowCVars.Shadows.Value,
                ShadowCVars.ShadowDistance.Value,
                0.75f,
                1f,
                GiExposureWarmupRate,
                GiExposureWarmupRate,
                0.5f,
                1f)
            {
                ContactReach = ShadowCVars.ContactShadows.Value,
                FilterRadius = ShadowCVars.ShadowSoftness.Value,
                // The traced sun runs only while hardware ray tracing is on and the
                // traced-shadow setting asks for it.
                TracedSun = RayTracingCVars.HardwareRayTracing.Value && RayTracingCVars.TracedSunShadows.Value,
                SunLit = sun.Colour.X > 0f || sun.Colour.Y > 0f || sun.Colour.Z > 0f,
            } : ShadowSettings.Off;
        // Fit fills the reused cascade storage and returns how many entries are in use; only that
        // prefix is passed on, so leftover entries from earlier frames are never read.
        int cascadeCount = ShadowCascades.Fit(eye, sun.Direction, ref shadow, verticalFieldOfView, aspectRatio, NearPlane, state.CascadeStorage);
        _device.SetShadows(shadow, state.CascadeStorage.AsSpan(0, cascadeCount), DepthUnprojection.From(unjittered, NearPlane, FarPlane), (eye.Orientation).Transposed());
        view.ShadowSettings = shadow;
        view.CascadeCount = cascadeCount;
    }

    VolumetricFogSettings ResolveFogMedium(FrameLoopState state, out bool fogWanted, out int fogMissionId)
    {
        // The fog density comes from the mission atmosphere when it has one. Otherwise a sky maps
        // its fog amount, clamped to 0 to 1, onto 0.002 to 0.012 (an amount of 0.5 gives 0.007),
        // and with no sky it falls back to 0.006.
        float fogDensity = _atmosphere is { } clearSky && clearSky.FogDensity > 0f
            ? clearSky.FogDensity
            : _sky is { HasSky: true } fogSky ? 0.002f + Math.Clamp(_sky.FogAmount, 0f, 1f) * 0.010f : 0.006f;
        // Volumetric fog is wanted with fog quality on, the offscreen deferred scene, and
        // no clear computer map over the view.
        fogWanted = FogCVars.FogQuality.Value > 0
            && FrameCVars.OffscreenScene.Value
            && LightingCVars.Deferred.Value
            && !ComputerMapClear;
        int missionId = _session.Mission?.Id ?? _menuBackdrop.MissionId ?? _options.StartMission;
        var fogTitle = _titleRuntime.Title.Id;
        // The mission's colour look; none on the lowest graphics preset.
        _missionLook = GraphicsPresetRegistry.Default.Current == GraphicsPreset.Vanilla
            ? MissionLook.Empty
            : state.FogPresets.LookFor(missionId, fogTitle);
        // The mission's exposure corrections, by day and by night; zero where the look
        // carries none.
        ExposureCVars.MissionExposureStops.Value = _missionLook.ExposureStops ?? 0f;
        ExposureCVars.MissionNightExposureStops.Value = _missionLook.NightExposureStops ?? 0f;
        // The mission's night adaptation; neutral where the look carries none.
        ExposureCVars.MissionNightAdaptation.Value = _missionLook.NightAdaptation ?? 1f;
        // The night sky's moonlight factor; neutral where the look carries none.
        SkyCVars.MissionMoonlight.Value = _missionLook.Moonlight ?? 1f;
        // The night sky's factor on the day lamps; neutral where the look carries none.
        SkyCVars.MissionNightSky.Value = _missionLook.NightSky ?? 1f;
        // The night glow of windows and practical lights; neutral where the look carries none.
        SkyCVars.MissionNightGlow.Value = _missionLook.NightGlow ?? 1f;
        // The volumetric medium. It stays off unless fog is wanted, so a gated frame
        // clears the reused media target: last frame's fog must not survive a frame
        // where it does not apply.
        VolumetricFogSettings fog = VolumetricFogSettings.Off;
        if (fogWanted)
        {
            // The fog plane sits at ground height, raised by the sky plane height when a sky is
            // present.
            fog = state.FogPresets.Resolve(missionId, fogDensity, (float)(_scene.GroundHeight + (_sky is { HasSky: true } fogSkyPlane ? _sky.PlaneHeight : 0f)), FogCVars.FogQuality.Value, fogTitle);
            // A zero fog colour from the atmosphere counts as unset and leaves the preset's albedo
            // in place.
            if (_atmosphere is { } fogAtmosphere && fogAtmosphere.FogColour.LengthSquared > 0f)
            {
                fog = fog with { Albedo = fogAtmosphere.FogColour };
            }
            // The console settings override the medium's own axes where they are set.
            if (FogCVars.FogDensity.Value > 0f)
            {
                fog = fog with { Density = FogCVars.FogDensity.Value };
            }
            if (!FogCVars.FogHeightFalloff.IsDefault)
            {
                fog = fog with { HeightFalloff = FogCVars.FogHeightFalloff.Value };
            }
            if (!FogCVars.FogAnisotropy.IsDefault)
            {
                fog = fog with { Anisotropy = FogCVars.FogAnisotropy.Value };
            }
            if (!FogCVars.FogDistance.IsDefault)
            {
                fog = fog with { Distance = FogCVars.FogDistance.Value };
            }
            // The mission's night fog brightening, eased in with the nightfall.
            if (_missionLook.NightFog is { } nightFog)
            {
                // The factor eases from 1 at day to the look's value at full night. With a night
                // fog of 1.4 and a nightfall of 0.5, the factor is 1.2.
                float bloom = 1f + (nightFog - 1f) * Math.Clamp(_timeOfDay.DayNight.Nightfall, 0f, 1f);
                fog = fog with { SunIntensity = fog.SunIntensity * bloom };
                fog = fog with { AmbientIntensity = fog.AmbientIntensity * bloom };
            }
            // …and the night halo, eased in the same way.
            if (_missionLook.NightHalo is { } nightHalo)
            {
                float bloom = 1f + (nightHalo - 1f) * Math.Clamp(_timeOfDay.DayNight.Nightfall, 0f, 1f);
                fog = fog with { Anisotropy = fog.Anisotropy * bloom };
            }
        }
        // The resolved fog is recorded even when it is off, so the stored values match what this
        // frame used.
        _dumpFog = fog;
        _fogTitle = fogTitle;
        fogMissionId = missionId;
        return fog;
    }
}
