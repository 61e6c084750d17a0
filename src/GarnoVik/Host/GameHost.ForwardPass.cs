/*
 * Draws the forward-rendered layers of a mission frame and works out the HUD state that follows
 * them, as one part of the host class. Three mission presenters are built on first use from one
 * request holding the device, the hosted game and the logger, then cached in fields.
 * DrawForwardPass draws world face groups, water, tracers, flashes, particles, weather, status
 * lights and binocular outlines in a fixed order. When a frame is captured it switches between
 * window-sized and render-sized viewports. ResolveFrameHud stores visibility flags and binocular
 * targets in the FrameView, and HudFrame and DrawModHudOverlays build the HUD from such state.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Hosting;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons.Ballistics;
using GarnoVik.Game.World;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.DevTools;
using GarnoVik.Host.Services;
using GarnoVik.UI.Kit;
using GarnoVik.Engine.Flow;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Hud;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using GarnoVik.UI;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;

namespace GarnoVik.Host;

/// <summary>
/// Owns the window, the device, the cameras and the input — then runs the game loop.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Built on first read and kept in its field; because of ??=, a null result from Create is not
    /// cached, and the next read asks again.
    /// </summary>
    private IMissionViewpoint? Viewpoint
    {
        get
        {
            return _viewpoint ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionViewpoint>(new MissionPresentationRequest(_device,
                    _hosted, _logger));
        }
    }

    /// <summary>
    /// Same lazy pattern as Viewpoint, sharing one request shape; the ballistics for tracers come
    /// from here.
    /// </summary>
    private IMissionWorldView WorldView
    {
        get
        {
            return _worldView ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionWorldView>(new MissionPresentationRequest(_device,
                    _hosted, _logger));
        }
    }

    /// <summary>
    /// Lazily created presenter used by DrawFirstPersonView; callers treat it as possibly absent.
    /// </summary>
    private IMissionFirstPersonView FirstPersonView
    {
        get
        {
            return _firstPerson ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionFirstPersonView>(new MissionPresentationRequest(_device,
                    _hosted, _logger));
        }
    }

    // The forward pass: the fixed-function layers over the lit scene, the water, the tracers,
    // the effects and the weather. One body for the captured and the uncaptured frames.
    private void DrawForwardPass(HostConsole console, bool captured, Camera3D eye, Matrix4f projection,
        MapSceneView? mapScene, RenderResolution resolution, SceneTargetDescription sceneTarget, bool smoothPresentation, float tickBlend,
        bool cameraIndoors, bool remasteredOptics)
    {
        EndStageIfSlow("the deferred lighting, occlusion, reflections and fog");
        // Only a captured frame draws the world inside a vertex-lit pass first. It then opens a
        // fixed-function pass that this method never closes, so every later layer here draws
        // inside it.
        if (captured)
        {
            _device.BeginPass(ScenePass.VertexLit);
            _world!.Draw(_scene!, ref eye, ref projection, new WorldDrawOptions(0, false, false, true));
            _device.EndPass();
            _device.BeginPass(ScenePass.FixedFunction);
        }

        if (mapScene is { } mapView)
        {
            // Map coordinates are in window pixels, so a captured frame scales them to the render
            // size. For example, a 1280-wide render in a 1920-wide window gives 0.667, so X 300
            // becomes 200. Max(1) guards a zero-sized window.
            float scaleX = captured ? (float)resolution.RenderWidth / Math.Max(1, _window.Width) : 1f;
            float scaleY = captured ? (float)resolution.RenderHeight / Math.Max(1, _window.Height) : 1f;
            // The Y origin is flipped to the bottom edge: window 1080, map Y 100 and height 400
            // give 1080 - 500 = 580 before scaling. Width and height never drop below one pixel.
            _device.SetViewport(new Viewport(
                (int)(mapView.Viewport.X * scaleX),
                (int)((_window.Height - (mapView.Viewport.Y + mapView.Viewport.Height)) * scaleY),
                Math.Max(1, (int)(mapView.Viewport.Width * scaleX)),
                Math.Max(1, (int)(mapView.Viewport.Height * scaleY))));
        }

        // Back face groups draw before the front: at depth the lesser distance wins, so the front
        // surface holds where both cover a pixel, and blending needs no per-triangle sort.
        _world!.Draw(_scene!, ref eye, ref projection, new WorldDrawOptions(0, false, true, false));
        // The additive face-group draw happens only when the world blends face groups, and it sits
        // between the back and front draws.
        if (_world.FaceGroupBlending)
        {
            _world.Draw(_scene!, ref eye, ref projection,
                new WorldDrawOptions(0, false, false, false, DrawAdditive: true));
        }

        _world.Draw(_scene!, ref eye, ref projection, new WorldDrawOptions(0, false, false, true));
        // Restores the full viewport after a map view. Captured frames use the scene target size,
        // not the window size.
        if (mapScene is not null)
        {
            _device.SetViewport(new Viewport(0, 0,
                captured ? sceneTarget.Width : _window.Width,
                captured ? sceneTarget.Height : _window.Height));
        }

        IWaterPresenter? water = _water;
        // Water gets time in seconds from the loop's millisecond clock, and it is skipped when no
        // water presenter exists.
        water?.Draw(new WaterFrame(eye, projection, _loop!.TimeSource.Milliseconds / 1000.0));
        EndStageIfSlow("the water");
        DrawTitleGroundDecals(in eye, in projection);
        // Soldier ground shadows follow the same blending switch as the additive face groups.
        if (_world.FaceGroupBlending)
        {
            _soldiers?.DrawGroundShadows(ref eye, ref projection);
        }

        if (_tracers is not null)
        {
            BallisticSimulation? ballistics = WorldView?.Ballistics;
            if (ballistics is not null)
            {
                _tracers.Draw(ballistics, ref eye, ref projection,
                    smoothPresentation ? tickBlend : 1f);
                // Throttles the warning. It logs the first time any quad is skipped, and after
                // that only once the count has grown by 100 or more since the last log. With 3
                // logged, 50 stays silent; 103 logs and stores 103.
                if (_tracers.SkippedQuads > _tracerSkipsLogged &&
                    (_tracerSkipsLogged == 0 || _tracers.SkippedQuads - _tracerSkipsLogged >= 100))
                {
                    _tracerSkipsLogged = _tracers.SkippedQuads;
                    _logger.Warning("Tracer", $"{_tracers.SkippedQuads} tracer quad(s) carried " +
                        $"a non-finite value and were not drawn.");
                }
            }
        }

        // Soldier gun-shot tracers draw unless both the ballistics and AI-ballistics-tracer
        // settings are on. They get the pixel height of whatever surface is being drawn.
        if (_soldiers is not null && (!GameplayCVars.Ballistics.Value || !GameplayCVars.BallisticsAiTracers.Value))
        {
            _soldiers.DrawGunShotTracers(
                ref eye, ref projection, captured ? resolution.RenderHeight : _window.Height,
                GraphicsPresetRegistry.Default.Current == GraphicsPreset.Retail);
        }

        (_soldiers ?? _menuBackdrop.Soldiers)?.DrawMuzzleFlashes(ref eye, ref projection);
        DrawTitleMuzzleFlashes(in eye, in projection);
        foreach (ITaskPresenter task in _taskPresenters)
        {
            task.DrawMuzzleFlashes(ref eye, ref projection);
        }
        // Particles use the tick blend only when presentation is smoothed, and 1 otherwise, which
        // matches every other interpolated layer here.
        _effects.Draw(in eye, in projection, smoothPresentation ? tickBlend : 1f);
        DrawTitleParticles(in eye, in projection, smoothPresentation ? tickBlend : 1f);
        foreach (ITaskPresenter task in _taskPresenters)
        {
            task.DrawParticles(ref eye, ref projection, smoothPresentation ? tickBlend : 1f);
        }

        // Recorded every frame, whether or not a storm exists.
        _stormEyeMetres = eye.Position;
        if (_storm is { } storm)
        {
            storm.Indoors = cameraIndoors;
            // Body Z is in title units, so dividing by TitleUnitsPerMetre gives metres. Ground
            // data is only refreshed while the viewpoint reports a body position.
            if (Viewpoint?.BodyPositionUnits is { } feet)
            {
                storm.GroundHeightMetres = feet.Z / TitleUnitsPerMetre;
                storm.Ground = Viewpoint.GroundTrace;
                storm.UnitsPerMetre = TitleUnitsPerMetre;
            }
        }
        // Weather takes the first match. An active storm wins, then retail weather under the
        // retail preset, then rain, and rain only when no storm is enabled at all.
        if (_storm is { IsActive: true } stormWeather)
        {
            // With no effective sun the colour comes from default settings, and the direction
            // falls back to straight up.
            DirectionalLightSettings sun = _timeOfDay.EffectiveSun ?? default;
            Vector3f sunColour = sun.Colour * LightingCVars.SunScale.Value * LightingCVars.LightScale.Value;
            // The last argument is 5 divided by the scene exposure, with exposure floored at 1e-3,
            // so it tops out at 5000; exposure 2 gives 2.5. Only the first _stormLampCount lamps
            // are passed.
            stormWeather.Draw(
                ref eye, ref projection, smoothPresentation ? tickBlend : 1f,
                _timeOfDay.EffectiveSun is { } settings ? settings.Direction : Vector3f.UnitZ,
                in sunColour,
                _timeOfDay.AmbientSkyLight() + sunColour * WheelTimeScale,
                _loop!.TimeSource.Milliseconds / 1000f,
                _stormLamps.AsSpan(0, _stormLampCount),
                5f / MathF.Max(_device.SceneExposure, 1e-3f));
        }
        else if (GraphicsPresetRegistry.Default.Current == GraphicsPreset.Retail
                 && _retailWeather is { } retailWeather)
        {
            retailWeather.Draw(new WeatherFrame(
                eye, projection, _window.Height, _mission.EffectWalls,
                _loop!.Clock.TickCount));
        }
        else if (_storm is not { Enabled: true } && _rain is { IsWeatherEnabled: true } weatherRain)
        {
            weatherRain.Indoors = cameraIndoors;
            weatherRain.Draw(ref eye, ref projection, _loop!.TimeSource.Milliseconds / 1000f);
        }
        if (_snow is { IsWeatherEnabled: true })
        {
            // Snow runs beside the chain above, but is left out whenever retail weather is in use
            // under the retail preset.
            if (GraphicsPresetRegistry.Default.Current != GraphicsPreset.Retail || _retailWeather is null)
            {
                _snow.Indoors = cameraIndoors;
                _snow.Draw(ref eye, ref projection, _loop!.TimeSource.Milliseconds / 1000f);
            }
        }

        if (_mission.SecurityCameras is { } cameraGroup)
        {
            _cameraStatusLights?.Draw(cameraGroup.Cameras, ref eye, ref projection, tickBlend, smoothPresentation);
        }

        // Flares are built from the eye position converted back to title units, and only when
        // reflectors exist.
        if (_mission.AlarmSpeakers is { } speakerGroup &&
            speakerGroup.Reflectors is { Count: > 0 })
        {
            _cameraStatusLights?.DrawGlows(speakerGroup.ReflectorFlares(
                eye.Position * TitleUnitsPerMetre,
                smoothPresentation ? tickBlend : 1f), ref eye, ref projection);
        }

        // Outlines need remastered optics, the outline setting and open binoculars. Task
        // presenters outline only the targets the soldiers marked as others.
        if (remasteredOptics && HudCVars.BinocularOutline.Value && BinocularsOpen)
        {
            DrawTitleBinocularMarks(in eye);
            _soldiers?.DrawBinocularOutlines(ref eye, 8f);
            if (_soldiers?.BinocularMarkedOthers is { Count: > 0 } otherMarks)
            {
                foreach (ITaskPresenter task in _taskPresenters)
                {
                    task.DrawOutlines(otherMarks, ref eye, 8f);
                }
            }
        }

        // The inspector outline draws last, over every other forward layer.
        _inspector.DrawOutline(console, eye);
    }

    /// <summary>
    /// Returns the binocular range the presenter reports. With no presenter the default result has
    /// DrewRig false and a null range, so the title first-person drawing is used instead.
    /// </summary>
    private float? DrawFirstPersonView(Camera3D eye, bool showViewModel, SightZoomFrame sight,
        bool smoothPresentation, float tickBlend)
    {
        FirstPersonResult result = default;
        if (FirstPersonView is { } firstPerson)
        {
            var frame = new FirstPersonFrame(showViewModel, sight.ViewModelTanX, smoothPresentation, tickBlend,
                FarPlane, _mission.Terrain, _arms, _heldWeapon, _loadedMissionForWeapon, _world?.Shading.Sun);
            result = firstPerson.Draw(ref eye, ref frame);
        }

        if (!result.DrewRig)
        {
            DrawTitleFirstPerson(in eye);
        }

        return result.BinocularRangeMetres;
    }

    private void ResolveFrameHud(ref FrameView view)
    {
        SightZoomFrame sight = view.Sight;
        bool smoothPresentation = view.SmoothPresentation;
        float tickBlend = view.TickBlend;
        Camera3D eye = view.Eye;
        bool remasterHud = RemasteredHudPresentation.UsesRemasteredHud(HudCVars.RemasteredHud.Value);
        bool remasteredOptics = RemasteredOpticsUp();
        bool tacticalMessages = RemasteredHudPresentation.UsesTacticalMessages(remasterHud, HudCVars.TacticalMessages.Value);
        // Each flag narrows the one before it: the first-person HUD needs the player HUD, and the
        // view model needs the first-person HUD.
        bool showPlayerHud = _playerMode && !_computerOpen && !_entry.IsCameraActive &&
                             _mission.Cutscenes?.IsPlaying != true &&
                             Viewpoint?.IsDeathViewActive != true &&
                             Viewpoint?.HasPlayerHud == true;
        bool showFirstPersonHud = showPlayerHud && Viewpoint?.HasFirstPersonHud == true;
        bool showViewModel = showFirstPersonHud && (Viewpoint?.ShowsViewModel ?? true);
        bool worldInteractionPrompt = InteractionPromptPresentation.UsesWorldPrompt(remasterHud, HudCVars.InteractionPrompt.Value);

        int now = _loop!.TimeSource.Milliseconds;
        // The prompt step is the real gap between calls, clamped to 0–0.1 s. A 250 ms gap gives
        // 0.1, and a clock going backwards gives 0. The timestamp moves on every call, even when
        // the prompt is hidden.
        float promptSeconds = Math.Clamp((now - _lastInteractionPromptMilliseconds) / 1000f, 0f, 0.1f);
        _lastInteractionPromptMilliseconds = now;
        _interactionPrompt.Update(worldInteractionPrompt && showPlayerHud
            ? Viewpoint?.InteractionPrompt(smoothPresentation ? tickBlend : 1f)
            : null, promptSeconds);

        float zoom = Viewpoint?.BinocularZoomIn(sight.TanX) ?? 0f;
        // Range is interpolated by zoom: range 100, zoomed 300 and zoom 0.5 give 200. Without
        // remastered optics it is infinite, and zoom is 0 when there is no viewpoint.
        float binocularRange = remasteredOptics
            ? HudCVars.BinocularRange.Value + (HudCVars.BinocularRangeZoomed.Value - HudCVars.BinocularRange.Value) * zoom
            : float.PositiveInfinity;
        // Targets are gathered only while binoculars are up, either mission or title, and soldiers
        // exist. Otherwise a shared empty array is used.
        IReadOnlyList<EnemyOverlayBox> binocularTargets =
            ((showFirstPersonHud && Viewpoint?.IsBinocularsOpen == true) || TitleBinocularsOpen) && _soldiers is { } soldiers
                ? soldiers.BinocularTargets(eye, sight.TanX, _window.Width, _window.Height, _loop.Clock.Now,
                    binocularRange, _loop.Clock.TickCount)
                : Array.Empty<EnemyOverlayBox>();

        view.RemasterHud = remasterHud;
        view.RemasteredOptics = remasteredOptics;
        view.TacticalMessages = tacticalMessages;
        view.ShowPlayerHud = showPlayerHud;
        view.ShowFirstPersonHud = showFirstPersonHud;
        view.ShowViewModel = showViewModel;
        view.WorldInteractionPrompt = worldInteractionPrompt;
        view.BinocularTargets = binocularTargets;
    }

    private MissionHudFrame HudFrame(FrameLoopState state, bool remasterHud, bool remasteredOptics,
        bool showFirstPersonHud, bool showPlayerHud, bool tacticalMessages, bool worldInteractionPrompt,
        IReadOnlyList<EnemyOverlayBox> binocularTargets, float? binocularRangeMetres)
    {
        _hudOverlay ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionHudOverlay>(new MissionPresentationRequest(_device,
                _hosted, _logger));
        // The UI scale is resolved again on every call from the option and the current window
        // size.
        return new MissionHudFrame(_window.Width, _window.Height, SafeWindowWidth, SafeWindowHeight,
            UiScale.Resolve(_options.UiScale, _window.Width, _window.Height), _loop!.Clock.TickCount,
            _binocularOptics.Seconds, remasterHud, remasteredOptics, showFirstPersonHud, showPlayerHud,
            tacticalMessages, worldInteractionPrompt, binocularTargets, binocularRangeMetres, _hud, _remasteredHud);
    }

    /// <summary>
    /// Reuses one list that is cleared on every call, so the returned contents are replaced by the
    /// next call. It is filled only when there is no hosted player.
    /// </summary>
    private List<StatusMessageDisplay> GuestMissionMessages()
    {
        _guestMessages.Clear();
        if (HostedPlayer is null && _mission.Objectives is { } objectives)
        {
            _guestMessages.AddRange(objectives.DisplayedMessages);
        }

        return _guestMessages;
    }

    /// <summary>
    /// Mod overlays draw only in player mode, with the computer closed, no cutscene playing, a
    /// shell body present and at least one overlay.
    /// </summary>
    private void DrawModHudOverlays(FrameLoopState state, in FrameView view)
    {
        if (_hudOverlays.Count == 0 || !_playerMode || _computerOpen ||
            _mission.Cutscenes?.IsPlaying == true || _shellType?.Body is not { } body)
        {
            return;
        }

        // The projection uses the safe window size while the layout context uses the full window
        // size.
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        UiPainter painter = state.Batch.Create(
            new LayoutContext(_window.Width, _window.Height, null, default, 1f, 1f), null);
        var frame = new HudOverlayFrame(painter, body, _window.Width, _window.Height, view.Eye, view.Projection,
            _loop!.Clock.TickCount);
        // Overlays draw in list order and share one frame by reference, so a change made by one
        // overlay is seen by the next. The batch ends after the last one.
        foreach (IHudOverlay overlay in _hudOverlays)
        {
            overlay.Draw(ref frame);
        }

        state.Batch.End();
    }
}
