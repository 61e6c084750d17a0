/*
 * Draws the character and forward-rendered parts of a frame, and creates the mission presenters on
 * first use. DrawCharacters draws soldiers, task presenters, the player body and, for a
 * third-person eye, the weapon in the body's hand, then bullet marks. DrawForwardPass draws
 * transparent and effect layers over the scene. It reads state that DrawSceneGeometry sets earlier
 * in the frame: _paintedLayers and the world's FaceGroupBlending and CollectGlows flags.
 * DrawFirstPersonView hands a frame to the first-person presenter and falls back to the title's
 * own first-person drawing when no rig was drawn.
 */
using System.Numerics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.DevTools;
using FentaTec.Host.Services;
using FentaTec.Presentation;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Screens;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private void DrawCharacters(Camera3D eye, Matrix4f projection, float tickBlend,
        bool thirdPersonBody, bool captured)
    {
        // Each draw below is skipped when there is no mission soldier set; ObserveView is given
        // the same eye and projection just before Draw.
        _soldiers?.ObserveView(ref eye, ref projection);
        _soldiers?.Draw(ref eye, ref projection);
        if (captured)
        {
            // Passing true skips ViewModelDepth.Begin, so the preview draws in the depth range
            // already in use.
            DrawLookPreview(eye, projection, foregroundLayer: true);
        }

        foreach (var task in _taskPresenters)
        {
            task.Draw(ref eye, ref projection, tickBlend);
        }
        _soldiers?.DrawPlayerBody(ref eye, ref projection);

        // The player's own weapon in the body's hand — only for a third-person eye.
        if (thirdPersonBody && _soldiers is { } attachmentSoldiers &&
            _heldWeapon is { IsReady: true })
        {
            // A null WorldView makes the comparison false, so no hand weapon draws without the
            // world view reporting a held weapon.
            if (WorldView?.TryHeldWeapon(out int heldHandle) == true)
            {
                // Following the held weapon needs a loaded mission, but the hand draw below does
                // not, so the weapon can still draw without this step.
                if (_loadedMissionForWeapon is { } heldWeaponMission)
                {
                    FirstPersonView?.FollowHeldWeapon(_heldWeapon, heldWeaponMission);
                }
                if (attachmentSoldiers.PlayerBodyHandAttachment() is { } hand)
                {
                    // The body-held copy carries no shot state (not fired, sequence 0) and draws
                    // only its body parts.
                    _heldWeapon.Draw(hand, ref eye, ref projection, firedThisTick: false,
                        shotSequence: 0, WeaponDrawParts.BodyOnly);
                }
            }
        }
        EndStageIfSlow("the soldiers");

        if (CombatEffectCVars.BulletMarks.Value)
        {
            // Marks draw after the characters, with the world's current draw poses, and only while
            // the bullet-marks setting is on.
            WorldView?.DrawMarks(ref eye, ref projection, _world.DrawPoses);
        }
    }

    /// <summary>
    /// Draws the preview body as first-person geometry.
    /// </summary>
    /// <param name="foregroundLayer">
    /// False begins the view-model depth range (<see cref="ViewModelDepth.Begin"/>)
    /// before drawing.
    /// </param>
    private void DrawLookPreview(Camera3D eye, Matrix4f projection,
        bool foregroundLayer)
    {
        // Reading the field once means the null check and the later calls use the same reference.
        var preview = _previewBodies;
        if (preview is null)
        {
            return;
        }

        if (!foregroundLayer)
        {
            ViewModelDepth.Begin(_device);
        }

        preview.ObserveView(ref eye, ref projection);
        // The first-person geometry flag is on only around DrawPreviewBody and is switched back
        // off straight after.
        _device.SetFirstPersonGeometry(true);
        preview.DrawPreviewBody(ref eye, ref projection);
        _device.SetFirstPersonGeometry(false);
    }

    /// <summary>
    /// Rasterises the forward layer: the painted sky layers, the world's
    /// forward passes, water, shadows, tracers, muzzle flashes, effects,
    /// particles, weather, glows and the binocular outlines.
    /// </summary>
    /// <param name="cameraIndoors">
    /// Whether the eye is indoors, which the weather renderers read.
    /// </param>
    private void DrawForwardPass(
        HostConsole console,
        bool captured,
        Camera3D eye,
        Matrix4f projection,
        MapSceneView? mapScene,
        RenderResolution resolution,
        SceneTargetDescription sceneTarget,
        bool smoothPresentation,
        float tickBlend,
        bool cameraIndoors,
        bool remasteredOptics)
    {
        EndStageIfSlow("the deferred lighting, occlusion, reflections and fog");
        // When captured, the world draws once in its own forward pass, which ends, and a fresh
        // forward pass opens for the rest of this method.
        if (captured)
        {
            _device.BeginPass(ScenePass.Forward);
            _world.Draw(_scene, eye, projection, new WorldDrawOptions(
                0f, false, false, true, true));
            _device.EndPass();
            _device.BeginPass(ScenePass.Forward);
        }

        // The computer map's own viewport, scaled to the capture's size.
        float mapScaleX = captured ? (float)resolution.RenderWidth / Math.Max(1, _window.Width) : 1f;
        float mapScaleY = captured ? (float)resolution.RenderHeight / Math.Max(1, _window.Height) : 1f;
        // The map viewport is flipped to a bottom-left origin and scaled; e.g. window height 720,
        // viewport Y 100 and height 200 give Y 420 before scaling, and a 2560-wide capture of a
        // 1280-wide window doubles X and width. Math.Max keeps width and height at least 1.
        if (mapScene is { } setMapViewport)
        {
            _device.SetViewport(new Viewport(
                (int)(setMapViewport.Viewport.X * mapScaleX),
                (int)((_window.Height - setMapViewport.Viewport.Y -
                       setMapViewport.Viewport.Height) *
                      mapScaleY),
                Math.Max(1, (int)(setMapViewport.Viewport.Width * mapScaleX)),
                Math.Max(1, (int)(setMapViewport.Viewport.Height * mapScaleY))));
        }

        // _paintedLayers is above zero only when DrawSceneGeometry found a captured painted sky
        // that is not the game's own; the sky material override is reset to Default after the
        // layers, and depth is then set to disabled.
        if (_paintedLayers > 0f && _sky is { } paintedSky)
        {
            _device.SetMaterialOverride(SurfaceMaterial.Sky);
            paintedSky.DrawLayers(
                new SkyFrame(eye, projection, _loop.TimeSource.Milliseconds / 1000f),
                _paintedLayers);
            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.SetDepthState(DepthState.Disabled);
        }
        _world.Draw(_scene, eye, projection, new WorldDrawOptions(
            0f, false, true, false, true));
        // FaceGroupBlending is true only under the Vanilla preset, so this middle world draw runs
        // only then.
        if (_world.FaceGroupBlending)
        {
            _world.Draw(_scene, eye, projection, new WorldDrawOptions(
                0f, false, false, false, true, true));
        }
        _world.Draw(_scene, eye, projection, new WorldDrawOptions(
            0f, false, false, true, true));
        // The full viewport comes back at the scene target's size when captured, otherwise at the
        // window's size.
        if (mapScene is not null)
        {
            // End of the computer map's own viewport.
            _device.SetViewport(new Viewport(0, 0,
                captured ? sceneTarget.Width : _window.Width,
                captured ? sceneTarget.Height : _window.Height));
        }

        _water?.Draw(new WaterFrame(eye, projection, _loop.TimeSource.Milliseconds / 1000d));
        EndStageIfSlow("the water");
        DrawTitleGroundDecals(in eye, in projection);
        if (_world.FaceGroupBlending)
        {
            // Ground shadows also depend on FaceGroupBlending, so only the Vanilla preset draws
            // them here.
            _soldiers?.DrawGroundShadows(ref eye, ref projection);
        }
        // Tracers get the pixel height of the target actually drawn into, and whether the Vanilla
        // preset is active.
        _soldiers?.DrawGunShotTracers(
            ref eye,
            ref projection,
            captured ? resolution.RenderHeight : _window.Height,
            Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current ==
            Core.Configuration.Presets.GraphicsPreset.Vanilla);
        DrawModePoints(in eye, in projection);
        // Without a mission's soldiers the menu backdrop's soldiers flash.
        (_soldiers ?? _menuBackdrop.Soldiers)?.DrawMuzzleFlashes(ref eye, ref projection);
        DrawTitleMuzzleFlashes(in eye, in projection);
        foreach (var task in _taskPresenters)
        {
            task.DrawMuzzleFlashes(ref eye, ref projection);
        }
        // With smooth presentation off the blend is 1, so effects, particles and weather show the
        // latest tick without interpolation.
        _effects.Draw(in eye, in projection, smoothPresentation ? tickBlend : 1f);
        DrawTitleParticles(in eye, in projection, smoothPresentation ? tickBlend : 1f);
        foreach (var task in _taskPresenters)
        {
            task.DrawParticles(ref eye, ref projection, smoothPresentation ? tickBlend : 1f);
        }
        // The eye position is stored every frame, whether or not a storm exists.
        _stormEyeMetres = eye.Position;
        if (_storm is { } storm)
        {
            storm.Indoors = cameraIndoors;
            // Ground data updates only when the viewpoint has a body position; its Z is in title
            // units, so dividing by TitleUnitsPerMetre gives metres, e.g. 640 units at 64 per
            // metre is 10 m.
            if (Viewpoint?.BodyPositionUnits is { Z: var bodyZ })
            {
                storm.GroundHeightMetres = bodyZ / TitleUnitsPerMetre;
                storm.Ground = Viewpoint.GroundTrace;
                storm.UnitsPerMetre = TitleUnitsPerMetre;
            }
        }
        if (_storm is { IsActive: true } activeStorm)
        {
            // Without an effective sun the colour comes from a default sun and the direction falls
            // back to UnitZ.
            var sun = _timeOfDay.EffectiveSun.GetValueOrDefault();
            var stormSunColour = sun.Colour * LightingCVars.SunScale.Value * LightingCVars.LightScale.Value;
            // The last argument is 5 divided by the scene exposure, floored at 0.001: exposure 2
            // gives 2.5, exposure 0 gives 5000.
            activeStorm.Draw(
                in eye,
                in projection,
                smoothPresentation ? tickBlend : 1f,
                _timeOfDay.EffectiveSun is { } stormSun ? stormSun.Direction : Vector3f.UnitZ,
                in stormSunColour,
                _timeOfDay.AmbientSkyLight() + stormSunColour * WheelTimeScale,
                _loop.TimeSource.Milliseconds / 1000f,
                _stormLamps.AsSpan(0, _stormLampCount),
                5f / MathF.Max(_device.SceneExposure, 0.001f));
        }
        else
        {
            // The retail preset draws its own weather; otherwise the rain
            // draws when no storm is enabled.
            if (Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current ==
                Core.Configuration.Presets.GraphicsPreset.Vanilla &&
                _retailWeather is { } retailWeather)
            {
                retailWeather.Draw(new WeatherFrame(eye, projection, _window.Height, _mission.EffectWalls,
                    _loop.Clock.TickCount, smoothPresentation ? tickBlend : 1f));
            }
            else if (_storm is not { Enabled: true } && _rain is { IsWeatherEnabled: true } modelRain)
            {
                modelRain.Indoors = cameraIndoors;
                modelRain.Draw(ref eye, ref projection, _loop.TimeSource.Milliseconds / 1000f);
            }
        }

        // Snow is independent of the storm and skips only the Vanilla preset when retail weather
        // exists.
        if (_snow is { IsWeatherEnabled: true } snow &&
            (Core.Configuration.Presets.GraphicsPresetRegistry.Default.Current !=
             Core.Configuration.Presets.GraphicsPreset.Vanilla || _retailWeather is null))
        {
            snow.Indoors = cameraIndoors;
            snow.Draw(ref eye, ref projection, _loop.TimeSource.Milliseconds / 1000f);
        }
        var cameras = _mission.StatusCameras;
        if (cameras is not null)
        {
            WorldView?.DrawCameraLamps(cameras, ref eye, ref projection, tickBlend,
                smoothPresentation);
        }

        // The eye position is scaled from metres into title units for the alarm flares.
        var alarmLights = _mission.AlarmFlares(
            eye.Position * TitleUnitsPerMetre,
            smoothPresentation ? tickBlend : 1f);
        if (alarmLights is not null && alarmLights.Count > 0)
        {
            WorldView?.DrawGlows(alarmLights, ref eye, ref projection);
        }

        // The world's model-mesh glows, collected while the world drew.
        if (_world is { CollectGlows: true } worldGlows && worldGlows.DrawnGlows is { Count: > 0 })
        {
            // The glow renderer is created on the first frame that has collected glows and then
            // kept; glows are collected only under the Vanilla preset.
            _modelGlows ??= new ModelGlowRenderer(_device, _resources,
                _titleRuntime.Layout.CommonSearchDirectory, _logger);
            _modelGlows.Draw(
                worldGlows.DrawnGlows, in eye, projection);
        }

        // Outlines need remastered optics, the outline setting and open binoculars; task
        // presenters outline only the others the soldiers marked, with the same 8 used for
        // soldiers.
        if (remasteredOptics && HudCVars.BinocularOutline.Value && BinocularsOpen)
        {
            // Marked characters and objects get outlines in the binocular view.
            DrawTitleBinocularMarks(in eye);
            _soldiers?.DrawBinocularOutlines(
                ref eye, 8f);
            if (_soldiers?.BinocularMarkedOthers is { Count: > 0 } taskMarks)
            {
                foreach (var task in _taskPresenters)
                {
                    task.DrawOutlines(taskMarks, ref eye,
                        8f);
                }
            }
        }

        // The inspector outline draws last, whatever else was drawn.
        _inspector.DrawOutline(console, eye);
    }

    /// <summary>
    /// The mission viewpoint, created on first use.
    /// </summary>
    private IMissionViewpoint? Viewpoint => _viewpoint ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionViewpoint>(new(_device, _hosted, _logger));

    /// <summary>
    /// The loaded-mission world visuals (lying weapons, projectiles, marks,
    /// glows), created on first use.
    /// </summary>
    private IMissionWorldView? WorldView => _worldView ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionWorldView>(new(_device, _hosted, _logger));

    /// <summary>
    /// The first-person visuals, created on first use.
    /// </summary>
    private IMissionFirstPersonView? FirstPersonView => _firstPerson ??= _presentation.Presenters.Create<MissionPresentationRequest, IMissionFirstPersonView>(new(_device, _hosted, _logger));

    /// <summary>
    /// A null presenter yields a default result, so DrewRig is false and the title's first-person
    /// drawing runs; the aspect ratio uses a height of at least 1.
    /// </summary>
    private float? DrawFirstPersonView(
        Camera3D eye,
        bool showViewModel,
        SightZoomFrame sight,
        bool smoothPresentation,
        float tickBlend)
    {
        var result = FirstPersonView?.Draw(
            ref eye,
            new FirstPersonFrame(
                showViewModel,
                sight.ViewModelTanX,
                smoothPresentation,
                tickBlend,
                FarPlane,
                _mission.Terrain,
                _arms,
                _heldWeapon,
                _loadedMissionForWeapon,
                _world?.Shading.Sun,
                (float)_window.Width / Math.Max(1, _window.Height)))
            ?? default;

        if (!result.DrewRig)
        {
            DrawTitleFirstPerson(in eye);
        }

        return result.BinocularRangeMetres;
    }
}
