/*
 * Builds each frame's pass around the host's render device, window, menu flow and session. The
 * pre-draw step paces menu frames, pumps events, steps the baking and global-illumination
 * services, drives the lockstep clock and ticks the console. Per-pass updates advance the
 * mission-entry camera shot, the opt-in title and mission cycles, the pause gate, queued console
 * commands and the world clocks. The render-configuration helpers push shadow, fog and surface
 * settings to the device. FrameLoopState carries the state shared across passes: cascade storage,
 * fog presets, shell, console, pacer and per-clock timestamps. ResolveFogMedium's out values match
 * ApplyFrameSurfaces' fog parameters.
 */
using System;
using System.Diagnostics;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Threading;
using GarnoVik.Frontend;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Titles;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.Menu;
using GarnoVik.Host.Services;
using GarnoVik.Input;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Host;

/// <summary>
/// Runs Project: I.G.I.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Sizes the cascade set from the eye's perspective frustum and the level's sun.
    /// </summary>
    private void FitSunShadows(FrameLoopState state, ref FrameView view)
    {
        Camera3D eye = view.Eye;
        DirectionalLightSettings light = view.Light;
        float fov = view.VerticalFieldOfView;
        float aspect = view.AspectRatio;
        Matrix4f unjittered = view.UnjitteredProjection;
        // Shadows stay Off unless the scene renders offscreen, lighting is deferred and the shadow
        // CVar is above zero. Off still goes through Fit and SetShadows, so the device gets a
        // settings value and a cascade count on every call.
        GarnoVik.Rendering.ShadowSettings settings = GarnoVik.Rendering.ShadowSettings.Off;
        if (GarnoVik.Rendering.FrameCVars.OffscreenScene.Value && GarnoVik.Rendering.LightingCVars.Deferred.Value && GarnoVik.Rendering.ShadowCVars.Shadows.Value > 0)
        {
            // Only the cascade count, the shadow level and the distance come from CVars here; the
            // other six arguments are fixed constants.
            settings = new GarnoVik.Rendering.ShadowSettings(GarnoVik.Rendering.ShadowCVars.ShadowCascades.Value, GarnoVik.Rendering.ShadowCVars.Shadows.Value, GarnoVik.Rendering.ShadowCVars.ShadowDistance.Value, 0.75f, 1f, 0.35f, 0.35f, 0.5f, 1f);
            settings.ContactReach = GarnoVik.Rendering.ShadowCVars.ContactShadows.Value;
            settings.FilterRadius = GarnoVik.Rendering.ShadowCVars.ShadowSoftness.Value;
            settings.TracedSun = GarnoVik.Rendering.RayTracingCVars.HardwareRayTracing.Value && GarnoVik.Rendering.RayTracingCVars.TracedSunShadows.Value;
            // SunLit is true when any colour channel is positive, so a black sun of (0, 0, 0)
            // leaves it false even though shadows stay configured.
            settings.SunLit = (light.Colour.X > 0f) || (light.Colour.Y > 0f) || (light.Colour.Z > 0f);
        }
        // Fit writes cascades into state.CascadeStorage, can change settings through the ref, and
        // returns how many entries it filled. The same 0.1 value is passed here and to the depth
        // unprojection below.
        int count = ShadowCascades.Fit(ref eye, light.Direction, ref settings, fov, aspect, 0.1f, state.CascadeStorage);
        // Built from the unjittered projection, the same matrix ApplyFrameSurfaces hands to
        // temporal AA.
        DepthUnprojection unprojection = DepthUnprojection.From(ref unjittered, 0.1f, 100000f);
        // Only the first count cascades are passed, so stale entries left in the storage beyond
        // that index are never sent.
        _device.SetShadows(ref settings, state.CascadeStorage.AsSpan(0, count), ref unprojection, eye.Orientation.Transposed());
        // Written back into the view so later stages see the settings as Fit left them, not as
        // they were built above.
        view.ShadowSettings = settings;
        view.CascadeCount = count;
    }

    /// <summary>
    /// Resolves this frame's fog medium. The level's stored fog density wins; otherwise a sky's fog amount
    /// sets a haze, with a fixed fallback when there is no sky. The mission's fog preset shapes the medium,
    /// and the fog CVars override it.
    /// </summary>
    private GarnoVik.Rendering.VolumetricFogSettings ResolveFogMedium(FrameLoopState state, out bool fogWanted, out int fogMissionId)
    {
        // A stored density wins only when it is above zero; a null atmosphere or a value of zero
        // or less falls through. With a sky, FogAmount 0.5 gives 0.002 + 0.005 = 0.007, and
        // FogAmount 3 clamps to 1, giving 0.012. Without a sky the density is 0.006.
        float fogDensity = _atmosphere?.FogDensity is > 0f and var stored
            ? stored
            : _sky is not null and { HasSky: true }
                ? 0.002f + (System.Math.Clamp(_sky.FogAmount, 0f, 1f) * 0.01f)
                : 0.006f;
        // When fog is disabled, the method returns Off, but both out values are still assigned.
        bool fogEnabled = GarnoVik.Rendering.FogCVars.FogQuality.Value > 0 && GarnoVik.Rendering.FrameCVars.OffscreenScene.Value && GarnoVik.Rendering.LightingCVars.Deferred.Value;
        // The mission id comes from the playing mission first, then the menu backdrop's mission,
        // then the start-mission option.
        int fogMission = _session.Mission?.Id ?? _menuBackdrop.MissionId ?? _options.StartMission;
        GarnoVik.Rendering.VolumetricFogSettings fogMedium = GarnoVik.Rendering.VolumetricFogSettings.Off;
        if (fogEnabled)
        {
            // The height base adds the sky plane height only when a sky is present. For example,
            // ground 10 plus plane 50 gives 60, and ground 10 with no sky gives 10.
            fogMedium = state.FogPresets.Resolve(fogMission, fogDensity, (float)(_scene.GroundHeight + (_sky?.HasSky is true ? _sky.PlaneHeight : 0f)), GarnoVik.Rendering.FogCVars.FogQuality.Value);
            // A fog colour with zero length keeps the albedo that the preset resolved.
            if (_atmosphere is { } atmosphere && (atmosphere.FogColour.LengthSquared > 0f))
            {
                fogMedium.Albedo = atmosphere.FogColour;
            }
            // The fog CVars override the resolved medium (treated as unset while they hold their registered default).
            if (GarnoVik.Rendering.FogCVars.FogDensity.Value > 0.0f)
            {
                fogMedium.Density = GarnoVik.Rendering.FogCVars.FogDensity.Value;
            }
            if (!GarnoVik.Rendering.FogCVars.FogHeightFalloff.IsDefault)
            {
                fogMedium.HeightFalloff = GarnoVik.Rendering.FogCVars.FogHeightFalloff.Value;
            }
            if (!GarnoVik.Rendering.FogCVars.FogAnisotropy.IsDefault)
            {
                fogMedium.Anisotropy = GarnoVik.Rendering.FogCVars.FogAnisotropy.Value;
            }
            if (!GarnoVik.Rendering.FogCVars.FogDistance.IsDefault)
            {
                fogMedium.Distance = GarnoVik.Rendering.FogCVars.FogDistance.Value;
            }
        }
        // These outputs feed ApplyFrameSurfaces' wantsFog and fogMission parameters.
        fogWanted = fogEnabled;
        fogMissionId = fogMission;
        return fogMedium;
    }

    /// <summary>
    /// Pushes a frame's post-process configuration — alpha hash, material detail, gloss, reflections,
    /// wetness, irradiance, AO, TAA, fog.
    /// </summary>
    private void ApplyFrameSurfaces(FrameLoopState state, in FrameView view, VolumetricFogSettings medium, bool wantsFog, int fogMission)
    {
        Camera3D eye = view.Eye;
        DirectionalLightSettings light = view.Light;
        bool wantsTemporal = view.WantsTemporal;
        float jitterX = view.JitterX;
        float jitterY = view.JitterY;
        Matrix4f unjittered = view.UnjitteredProjection;
        // While hashed alpha and temporal AA are both on, the value cycles from 1 to 64. Frame 130
        // gives 130 & 63 = 2, so the value is 3. The value is 0 only when the feature is off.
        _device.SetAlphaHash((GarnoVik.Rendering.MaterialCVars.HashedAlpha.Value && wantsTemporal) ? 1f + (state.TemporalFrame & 63) : 0f);
        // Material detail drops to 0 unless the scene is offscreen, lighting is deferred and the
        // detail switch is on.
        _device.SetMaterialDetail(!GarnoVik.Rendering.FrameCVars.OffscreenScene.Value || !GarnoVik.Rendering.LightingCVars.Deferred.Value || !GarnoVik.Rendering.MaterialCVars.MaterialDetailEnabled.Value
            ? 0f
            : GarnoVik.Rendering.MaterialCVars.MaterialDetail.Value);
        // Outside the offscreen deferred path, floor gloss falls back to 1 instead of the CVar.
        _device.SetFloorGloss(!GarnoVik.Rendering.FrameCVars.OffscreenScene.Value || !GarnoVik.Rendering.LightingCVars.Deferred.Value
            ? 1f
            : GarnoVik.Rendering.MaterialCVars.FloorGloss.Value);
        // Reflections are Off outside the offscreen deferred path; the last argument is a fixed
        // 0.5.
        ReflectionSettings reflection = (!GarnoVik.Rendering.FrameCVars.OffscreenScene.Value || !GarnoVik.Rendering.LightingCVars.Deferred.Value) ? GarnoVik.Rendering.ReflectionSettings.Off : new GarnoVik.Rendering.ReflectionSettings(GarnoVik.Rendering.ReflectionCVars.Reflections.Value, GarnoVik.Rendering.ReflectionCVars.ReflectionIntensity.Value, GarnoVik.Rendering.ReflectionCVars.ReflectionMaxRoughness.Value, 0.5f);
        _device.SetReflections(ref reflection);
        // Wetness also requires a storm object that is active. The _storm! below relies on wet
        // being true only when _storm matched { IsActive: true }.
        bool wet = GarnoVik.Rendering.WeatherCVars.Wetness.Value && GarnoVik.Rendering.FrameCVars.OffscreenScene.Value && GarnoVik.Rendering.LightingCVars.Deferred.Value && _storm is { IsActive: true };
        GarnoVik.Rendering.WetnessSettings wetness = !wet ? GarnoVik.Rendering.WetnessSettings.Dry : GarnoVik.Rendering.WetnessSettings.Storm.AtIntensity(_storm!.Settings.Intensity, _loop.TimeSource.Milliseconds / 1000f);
        _device.SetWetness(ref wetness);
        // Bounces blend in over the first frames after the baked probes arrive; smoothstep so neither
        // endpoint pops.
        float warmth = _baked.ProbeArrivedAt < 0 ? 1f : System.Math.Clamp((_loop.TimeSource.Milliseconds - _baked.ProbeArrivedAt) / ProbeFadeMilliseconds, 0f, 1f);
        // Worked values: w = 0.5 stays 0.5, and w = 0.25 becomes 0.0625 × 2.5 = 0.15625.
        warmth *= warmth * (3f - (2f * warmth));
        // Irradiance needs both a baked probe field and the GI CVar; the sun's ambient term and
        // the warmth ride along.
        IrradianceVolumeSettings irradiance = (_baked.ProbeField is not null && GarnoVik.Rendering.GlobalIlluminationCVars.GlobalIllumination.Value) ? new IrradianceVolumeSettings(true, GarnoVik.Rendering.GlobalIlluminationCVars.GlobalIlluminationIntensity.Value, light.Ambient, warmth) : IrradianceVolumeSettings.Off;
        _device.SetIrradianceVolumeSettings(ref irradiance);
        AmbientOcclusionSettings occlusion = (GarnoVik.Rendering.FrameCVars.OffscreenScene.Value && GarnoVik.Rendering.LightingCVars.Deferred.Value) ? new AmbientOcclusionSettings(GarnoVik.Rendering.ShadowCVars.AmbientOcclusion.Value, GarnoVik.Rendering.ShadowCVars.AmbientOcclusionRadius.Value, GarnoVik.Rendering.ShadowCVars.AmbientOcclusionIntensity.Value, GarnoVik.Rendering.ShadowCVars.ScreenSpaceGi.Value, GarnoVik.Rendering.ShadowCVars.ScreenSpaceGiIntensity.Value) : AmbientOcclusionSettings.Off;
        _device.SetAmbientOcclusion(ref occlusion);
        // The temporal settings are always built; WantsTemporal decides whether they enable
        // anything. The view's jitter is passed through unchanged.
        TemporalAaSettings temporal = new TemporalAaSettings(wantsTemporal, GarnoVik.Rendering.ReconstructionCVars.TemporalFeedback.Value, jitterX, jitterY, GarnoVik.Rendering.ReconstructionCVars.TemporalSharpening.Value);
        _device.SetTemporalAntiAliasing(ref temporal, ref unjittered, eye.Position, eye.Orientation.Transposed());
        // The eye position is cast to float per component. Local fog volumes go only when fog is
        // wanted; otherwise an empty span goes with what may be an Off medium.
        _device.SetVolumetricFog(ref medium, new Vector3f((float)eye.Position.X, (float)eye.Position.Y, (float)eye.Position.Z), wantsFog ? state.FogPresets.VolumesFor(fogMission) : ReadOnlySpan<LocalFogVolume>.Empty);
    }

    /// <summary>
    /// Rebuilds the mission warmer and the preview loader, and reopens the front end on the campaign
    /// page in menu mode.
    /// </summary>
    private void ReopenFrontEndForTitle(FrameLoopState state)
    {
        // The old warmer and preview loader are disposed before being replaced; the
        // null-conditional calls handle passes where none exists yet.
        state.MissionWarmer?.Dispose();
        state.MissionWarmer = new GarnoVik.Host.Menu.MissionWarmer(_gamePath, _missions, _logger, _work);
        // MissionsSwept is reset together with creating the new warmer.
        _menuFlow.MissionsSwept = false;
        state.PreviewLoader?.Dispose();
        state.PreviewLoader = new GarnoVik.Host.Menu.MissionPreviewLoader(_gamePath, _missions, _mission.MagicObjects, _baked.ProbeCache, _menuCameras, _previewContext, _logger, _work);
        // The shell is rebuilt only when host, typography and saves all exist. Otherwise the
        // previous state.Shell is kept, and the flags below still switch to menu mode.
        if (state.ShellHost is not null && state.ShellTypography is not null && state.Saves is not null)
        {
            state.Shell = new Shell(BuildShellContext(state.ShellHost, state.ShellTypography.CreateTheme(), state.Saves));
            state.Shell.OpenOn("campaign");
        }
        // These are the same three flag values the mission cycle sets when it abandons a mission.
        _menuFlow.MenuMode = true;
        _menuFlow.PauseMenu = false;
        _menuFlow.ShowcasePending = true;
    }

    /// <summary>
    /// The pre-draw half of a frame pass: menu pacing, the low-latency and frame-generation switches,
    /// event pumping, the per-frame baking services, the lockstep clock, and the console tick.
    /// </summary>
    private void BeginFramePass(FrameLoopState state)
    {
        // Pacing applies only after a rendered pass, and never in lockstep or benchmark runs,
        // where the pacer is reset instead. Warm-up with a field bake pins pacing at 30; otherwise
        // a cap of zero or less also falls back to 30.
        if (state.LastPassRendered && !_options.Lockstep && !_options.IsBenchmark)
        {
            if (IsWarmingUp && _gi.FieldBake is not null)
            {
                state.MenuPacer.Pace(30);
            }
            else
            {
                int cap = FrameRateCap(_menuFlow.MenuMode);
                state.MenuPacer.Pace(cap > 0 ? cap : 30);
            }
        }
        else
        {
            state.MenuPacer.Reset();
        }

        // Cleared at the start of every pass, so the next pass paces only if it is set true after
        // this point.
        state.LastPassRendered = false;
        state.PassStartedAt = Stopwatch.GetTimestamp();
        _device.SetLowLatency(EffectiveLowLatency(), GarnoVik.Rendering.ReconstructionCVars.FrameLimit.Value);
        // Frame generation is allowed only in live play: no menu, no pause, a mission loaded,
        // presentation not holding the level, and no cutscene playing.
        _device.SetFrameGeneration(GarnoVik.Rendering.ReconstructionCVars.FrameGeneration.Value, !_menuFlow.MenuMode && !_menuFlow.PauseMenu && _session.Mission is not null && !PresentationHoldsLevel && _mission.Cutscenes is not { IsPlaying: true });
        _device.BeginLatencyFrame();
        _window.PumpEvents();
        ApplyTouchControls(state);
        UpdateCheatsOverlay(state);
        // Derive detail maps only while material detail is on.
        _detailMaps.DeriveMissing = GarnoVik.Rendering.MaterialCVars.MaterialDetail.Value > 0f;
        // Enabled follows DeriveMissing, so a detail value of 0 or less turns both off.
        _detailMaps.Enabled = _detailMaps.DeriveMissing;
        _detailMaps.PumpDerived(8);
        _baked.Step(_world, _loop.TimeSource.Milliseconds);
        _gi.EnsureStructures();
        // Trace admission is on only while warming up.
        _device.SetTraceAdmission(IsWarmingUp);
        _gi.StepConvergence();
        // A finished distance-field bake waits for the backdrop while the showcase is up.
        if (_gi.TryCollectFieldBake(out DistanceFieldBake.Result bake))
        {
            if (_menuFlow.OverShowcase && _menuBackdrop.Preview is not null)
            {
                _menuFlow.BakedFieldForBackdrop = bake;
            }
            else
            {
                _gi.AdoptDistanceField(bake.Scene, bake.Atlas, false);
            }
        }

        // Lockstep replaces wall time with a frame-derived clock. Benchmarks follow their
        // schedule. Otherwise frame 59 at the default rate of 30 gives 60 × 1000 / 30 = 2000 ms,
        // and integer division makes frame 0 at 60 give 16.
        if (state.LockstepClock is not null)
        {
            state.LockstepClock.Milliseconds = _options.IsBenchmark
                ? BenchmarkSchedule.MillisecondsForFrame(_loop.Clock.FrameCount)
                : (int)(((_loop.Clock.FrameCount + 1) * 1000) / (_options.CaptureRate ?? 30));
            _window.Input.Captured = true;
        }
        int now = _loop.TimeSource.Milliseconds;
        // The console delta is clamped to 0..0.25 s, so a 2 s stall advances it by only 0.25 s.
        state.Console.Update(_window.Input, Math.Clamp((now - state.LastConsoleMilliseconds) / 1000f, 0f, 0.25f));
        state.LastConsoleMilliseconds = now;
    }

    /// <summary>
    /// The mission-entry shot's per-pass advance: camera drive, handoff, idle-crowd player body, and
    /// the end-of-run reset.
    /// </summary>
    private void UpdateEntryShot(FrameLoopState state)
    {
        if (_entry.IsRunning)
        {
            int milliseconds = _loop.TimeSource.Milliseconds;
            // The delta is clamped to 0.1 s, so a 250 ms gap advances the shot by 0.1 s.
            float dt = Math.Clamp((milliseconds - state.LastEntryMilliseconds) / 1000f, 0f, 0.1f);
            state.LastEntryMilliseconds = milliseconds;
            CameraPose driven;
            // The showcase camera drives the shot when it exists; otherwise the entry's own pose
            // is fed back in.
            if (_showcaseCamera is { } showcase)
            {
                Camera3D shot = showcase.Update(dt);
                driven = CameraPose.FromCamera(ref shot);
            }
            else
            {
                driven = _entry.Pose;
            }

            CameraPose? hostedPose = null;
            // The hosted player's camera pose is passed as the handoff target; it stays null with
            // no hosted player.
            if (HostedPlayer is { } hosted)
            {
                Camera3D hostedCamera = hosted.Camera;
                hostedPose = CameraPose.FromCamera(ref hostedCamera);
            }

            _entry.Update(dt, ref driven, hostedPose);
            // NotifyPromoted is called in both branches, so a failed or missing backdrop promotion
            // is logged but does not hold the shot in its promotion request.
            if (_entry.WantsPromotion)
            {
                MissionPreview? live = _menuBackdrop.Preview;
                if (live is not null && PromoteBackdrop(live))
                {
                    _entry.NotifyPromoted();
                }
                else
                {
                    _entry.NotifyPromoted();
                    _logger.Warning("Menu", "The mission-entry shot had no backdrop left to promote.");
                }
            }

            // The loading phase reports ready only once warm-up has finished and no load sequence
            // is active.
            if (_entry.Phase == MissionEntryPhase.Loading && !IsWarmingUp && !_loadSequence.IsActive)
            {
                _entry.NotifyReady();
            }

            // An open console keeps input uncaptured while the entry camera runs.
            if (_entry.IsCameraActive && !state.Console.IsOpen)
            {
                _window.Input.Captured = true;
            }

            if (_soldiers is { } idle)
            {
                // The idle crowd stands the player body at the hosted body's position with its yaw
                // negated; otherwise the body is hidden.
                if (_entry.ShowPlayerBody && HostedPlayer is { } held)
                {
                    idle.StandPlayerBodyAt(held.Body.Position, -held.Body.Yaw);
                }
                else
                {
                    idle.HidePlayerBody();
                }
            }

            ApplyEntryMotionBlur();
            // On Done, the shot resets, the body is hidden, and gameplay motion blur replaces the
            // entry blur set just above.
            if (_entry.Phase == MissionEntryPhase.Done)
            {
                _entry.Reset();
                _soldiers?.HidePlayerBody();
                ApplyGameplayMotionBlur();
                ReportWatchedFramePassesIn(1);
                _logger.Information("Menu", "The mission-entry shot has handed over.");
            }
        }
    }

    /// <summary>
    /// The title rotation and mission loop: opt-in per-session switches that walk the installed
    /// games and open/abandon/reopen campaign missions.
    /// </summary>
    private void RunSessionCycles(FrameLoopState state)
    {
        if (_options.TitleCycleFrames > 0)
        {
            // The leg is the integer frame count divided by the cycle length. With 600 frames,
            // frame 1199 is leg 1 and frame 1200 is leg 2, which requests the next title.
            long leg = _loop.Clock.FrameCount / _options.TitleCycleFrames;
            if (leg != _titleCycleLeg)
            {
                _titleCycleLeg = leg;
                RequestNextInstalledTitle();
            }
        }

        // Each new leg alternates. A playing mission is abandoned and its id remembered; on the
        // next leg, with no mission playing, that id starts again. The _missionCycleMission > 0
        // test keeps this idle until a mission has been abandoned once.
        if (_options.MissionCycleFrames > 0 && state.Shell is not null)
        {
            long leg = _loop.Clock.FrameCount / _options.MissionCycleFrames;
            if (leg != _missionCycleLeg)
            {
                _missionCycleLeg = leg;
                if (_session.Mission is { } playing)
                {
                    _logger.Information("Mission", $"-missioncycle: abandoning {playing.Id}.");
                    _missionCycleMission = playing.Id;
                    ReleasePlayedMission();
                    state.Shell.ClosePauseMenu();
                    state.Shell.OpenOn("campaign");
                    _menuFlow.MenuMode = true;
                    _menuFlow.PauseMenu = false;
                    _menuFlow.ShowcasePending = true;
                }
                else if (_missionCycleMission > 0)
                {
                    _logger.Information("Mission", $"-missioncycle: playing {_missionCycleMission} again.");
                    state.Shell.ClosePauseMenu();
                    _menuFlow.MenuMode = false;
                    _menuFlow.PauseMenu = false;
                    ApplyGameplayMotionBlur();
                    StartMission(_missionCycleMission);
                }
            }
        }
    }

    /// <summary>
    /// The escape branch of the per-frame HUD/input gates: the cutscene skip and the pause-menu toggle.
    /// </summary>
    private void HandleEscape(FrameLoopState state)
    {
        // The cutscene skip is updated every pass, before and regardless of the pause gate.
        UpdateCutsceneSkip(state);

        // Escape opens the pause menu only in live, unblocked play. The title player, if any, must
        // be out of a cutscene with menus enabled. The key press is tested last.
        if (!_menuFlow.MenuMode && !state.Console.IsOpen && !_computerOpen && !_session.FailedMenu && _mission.Cutscenes is not { IsPlaying: true } && (TitlePlayer is null or { IsCutscenePlaying: false, IsMenuEnabled: true }) && _mission.MenusEnabled && state.Shell is not null && _session.Mission is not null && _window.Input.Keyboard.WasPressed(KeyCode.Escape))
        {
            _menuFlow.MenuMode = true;
            _menuFlow.PauseMenu = true;
            state.Shell.OpenPauseMenu();
            HostedPlayer?.HoldStill();
            _window.CursorLocked = false;
            _logger.Information("Menu", "Paused.");
        }
    }

    /// <summary>
    /// The <c>-runat</c> backlog: each queued console command runs once, when its frame is reached.
    /// </summary>
    private void RunDeferredCommands(FrameLoopState state)
    {
        // Indices recorded in _deferredCommandsFired keep each entry to one run, since FrameCount
        // >= frame stays true afterwards. Entries whose frame has already passed fire on the first
        // pass. Several entries due together run in list order.
        if (_options.DeferredCommands.Count > 0)
        {
            for (int i = 0; i < _options.DeferredCommands.Count; i++)
            {
                (int frame, string text) = _options.DeferredCommands[i];
                if (_deferredCommandsFired.Contains(i))
                {
                    continue;
                }

                if (_loop.Clock.FrameCount >= frame)
                {
                    _deferredCommandsFired.Add(i);
                    _logger.Information("Console", $"-runat {frame}: {text}");
                    state.Console.System.Execute(text, true);
                }
            }
        }
    }

    /// <summary>
    /// The wall-clock-driven per-frame updates that advance the level's lamps and the day-night cycle.
    /// </summary>
    private void AdvanceWorldClocks(FrameLoopState state)
    {
        int now = _loop.TimeSource.Milliseconds;
        // Elapsed time is clamped to 0.1 s. The timestamp is refreshed even while the cycle is
        // stopped, so resuming does not apply the whole paused span.
        float dayNightElapsed = Math.Clamp((now - _dayNightMilliseconds) / 1000f, 0f, 0.1f);
        _dayNightMilliseconds = now;
        bool dayNightRunning = GarnoVik.Rendering.ExposureCVars.DayNightCycle.Value && !_menuFlow.MenuMode && _session.Mission is not null;
        // The day length in minutes is converted to seconds (×60). Outside live play 0 is passed
        // instead, while keyboard input still reaches the cycle.
        _timeOfDay.DayNight.Update(_window.Input.Keyboard, dayNightElapsed, dayNightRunning ? GarnoVik.Rendering.ExposureCVars.DayLength.Value * 60f : 0f);
        // Lamps animate only in live play with a mission loaded.
        _lamps.Update(_loop.TimeSource.Milliseconds, !_menuFlow.MenuMode && _session.Mission is not null);
    }
}
