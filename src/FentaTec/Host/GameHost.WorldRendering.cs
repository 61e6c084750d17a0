using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Frontend;
using FentaTec.Host.Lighting;
using FentaTec.Host.Services;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Net;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.Core.Diagnostics;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Host.Audio;
using FentaTec.Audio;
using FentaTec.Shaders;
using FentaTec.UI;
using FentaTec.UI.Kit;

namespace FentaTec.Host;

/// <summary>
/// Owns the game window and the render loop.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>Where the player is, as a resume would ask for it: the title control's position, as
    /// metres along each axis, and the heading it is aimed by — or, out of player mode, the free camera
    /// where it is. Nothing while no scene is up.</summary>
    private RendererSwitchPose? CurrentPose()
    {
        if (_session.Mission is null)
        {
            return null;
        }

        if (_playerMode && TitlePlayer is { } player)
        {
            // Row3 is read as the look direction. Its X and Y give the yaw, and its Z, clamped
            // against rounding so Asin stays defined, gives the pitch.
            var forward = TitleCamera(player).Orientation.Row3;
            return new RendererSwitchPose(
                player.Position / TitleUnitsPerMetre,
                player.Heading ?? MathF.Atan2(forward.X, forward.Y),
                MathF.Asin(Math.Clamp(forward.Z, -1f, 1f)),
                Flying: false);
        }

        return _camera is { } camera
            ? new RendererSwitchPose(camera.Position, camera.Yaw, camera.Pitch, Flying: true)
            : null;
    }

    /// <summary>
    /// Carries a resumed run's conditions and hour over from the renderer it came from, and holds
    /// that renderer's last frame on screen.
    /// </summary>
    private void ResumeConditions()
    {
        if (_options.Resume is { } resume)
        {
            _conditions = resume.Conditions;
            // A negative hour means none was carried over, so the conditions' start hour is used.
            ExposureCVars.TimeOfDay.Value = resume.TimeHours >= 0f ? resume.TimeHours : resume.Conditions.StartHour;

            // The old frame is shown instead of the first streamed scene — two renderers on one
            // mission should look like the same moment.
            if (resume.Frame is { } screenshot)
            {
                // The held frame is sized to the current window, which may differ from the one it
                // was taken in.
                _switch.HoldResumeFrame(screenshot, _window.Width, _window.Height);
            }
        }
    }

    private void ResumePose()
    {
        // The pose is placed once only. Later calls return at once, even when the placement failed
        // and was only logged.
        if (_options.Resume is not { Pose: { } pose } || _resumePlaced)
        {
            return;
        }

        _resumePlaced = true;
        if (pose.Flying)
        {
            // A flying pose came from the free camera; take it up where it stood.
            _camera ??= new FreeCamera(pose.Position, pose.Yaw, pose.Pitch);
            _camera.MoveTo(pose.Position, pose.Yaw, pose.Pitch);
            _playerMode = false;
        }
        else if (TitlePlayer is not null && _titleFeatures?.Placement is { } placement
            && placement.TryPlace(pose.Position * TitleUnitsPerMetre, pose.Yaw))
        {
            _playerMode = true;
        }
        else
        {
            // Returning here skips the resumed message, so the log only reports a resume that
            // actually placed someone.
            _logger.Warning("Renderer", $"Could not stand the player back at {pose.Position}; starting where the mission starts.");
            return;
        }

        _logger.Information("Renderer", string.Create(CultureInfo.InvariantCulture,
            $"Resumed {RendererSwitchService.Describe(_options.Resume)}; the sun is at hour {_timeOfDay.DayNight.TimeHours:F2}."));
    }

    private void RenderWorld(FrameLoopState state, HostConsole console)
    {
        if (_scene is null || _world is null || _camera is null)
        {
            return;
        }

        StepScriptedFlight(state);

        FrameView frame = default;
        // The frame is filled step by step; later steps read fields set by earlier ones, so this
        // order matters.
        ResolveFrameLens(console, ref frame);
        ResolveMapScene(ref frame);
        ResolvePostProcess(ref frame);
        ResolveProjection(state, ref frame);
        ComposeFrameEye(state, console, ref frame);
        // The editor gets the unjittered projection, so temporal jitter does not shake its view.
        NoteEditorView(frame.Eye, frame.UnjitteredProjection);
        var tanHalfFov = MathF.Tan(frame.VerticalFieldOfView * 0.5f);
        // Visibility is given the half extents of the view at unit distance: the tangent of half
        // the FOV vertically, times the aspect ratio horizontally.
        _world.Visibility?.BeginView(frame.Eye, tanHalfFov * frame.AspectRatio, tanHalfFov);
        if (_soldiers is not null)
        {
            // Soldiers cull against the same view as the world for this frame.
            _soldiers.Visibility = _world.Visibility;
        }

        var characters = BeginCharacterFrame(frame.TickBlend, frame.SmoothPresentation);
        frame.SceneTarget = DescribeSceneTarget(frame.Resolution, frame.WantsTemporal);

        ResolveFrameSun(ref frame);
        FitSunShadows(state, ref frame);

        var fog = ResolveFogMedium(state, out var fogAltitude, out var fogWorldSeed);
        _gi.PrepareSceneLighting(state, frame.Eye, frame.Light);
        ApplyFrameSurfaces(state, in frame, fog, fogAltitude, fogWorldSeed);

        // Cascades are drawn and read only for a sunlit frame on a device that does not trace sun
        // shadows itself.
        var shadowDirectional = frame.ShadowSettings.SunLit && !_device.SunShadowTraced;
        RenderShadowMaps(state, frame.CascadeCount, shadowDirectional, frame.Eye, characters);
        var captured = OpenSceneCapture(frame.SceneTarget, frame.Light, frame.ViewSunDirection, frame.MapScene, frame.Resolution);

        // Inside a building, or with the weather hidden, the overlay stays on; elsewhere it follows the computer map.
        var overlayVisible = IsCameraInsideBuilding(frame.Eye.Position)
            || TitlePlayer?.IsWeatherHidden == true || ComputerMapClear;
        DrawSceneGeometry(frame.MapScene, captured, frame.Eye, frame.Projection, frame.VerticalFieldOfView,
            frame.AspectRatio, shadowDirectional, frame.CascadeCount, frame.SmoothPresentation, frame.TickBlend);

        ResolveFrameHud(ref frame);
        DrawCharacters(frame.Eye, frame.Projection, frame.TickBlend, frame.ThirdPersonBody, captured);

        // Global illumination lights the scene after geometry and characters are drawn and before
        // local lights and the forward pass.
        _gi.LightScene(state, frame.Eye, captured, frame.SceneTarget, frame.UnjitteredProjection);
        SubmitLocalLights(captured, frame.Eye, frame.UnjitteredProjection, frame.FlashlightShown,
            frame.FlashlightBody, frame.MapScene, frame.SceneTarget);
        DrawForwardPass(console, captured, frame.Eye, frame.Projection, frame.MapScene, frame.Resolution,
            frame.SceneTarget, frame.SmoothPresentation, frame.TickBlend, overlayVisible, frame.RemasteredOptics);

        var firstPersonSetHeight = DrawFirstPersonView(frame.Eye, frame.ShowViewModel, frame.Sight,
            frame.SmoothPresentation, frame.TickBlend);

        // The look preview is drawn only when the scene went straight to the window.
        if (!captured)
        {
            DrawLookPreview(frame.Eye, frame.Projection, foregroundLayer: false);
        }

        DumpScreenGatherOnce(state, captured, frame.Eye, frame.UnjitteredProjection);
        DrawScreenOverlays(state, captured, in frame, firstPersonSetHeight, overlayVisible);
    }

    private void DumpScreenGatherOnce(FrameLoopState state, bool captured, Camera3D eye,
        Matrix4f unjitteredProjection)
    {
        // The dump runs once per run, only for a captured frame with both GI parts present, a dump
        // name set, and the probe cvar at zero.
        if (!captured || state.ScreenGiDumped || SurfaceCacheCVars.SurfaceCacheDump.Value is not { Length: > 0 } dump
            || _gi.DistanceField is not { } distanceField || _gi.CardLighting is not { } cardLighting
            || SurfaceCacheCVars.SurfaceCacheProbe.Value != 0)
        {
            return;
        }

        // This is marked before dumping, so a dump that throws is not tried again every frame.
        state.ScreenGiDumped = true;
        SurfaceCacheDebugDumps.ScreenGather(_device, cardLighting, distanceField, eye, unjitteredProjection,
            FarPlane, _window.Width, _window.Height, dump, _logger);
    }

    private void RenderShadowMaps(FrameLoopState state, int cascadeCount, bool cascadesRead,
        Camera3D eye, ICharacterPresenter? casterBodies)
    {
        BeginStage();
        if (cascadeCount > 0 && _shadowPass is not null && cascadesRead)
        {
            _shadowPass.Render(state.CascadeStorage, cascadeCount,
                eye, _scene, _world, casterBodies, OutsideTerrain);
        }

        // Lamp shadow maps, and their bounce, only for a device that wants them.
        if (_shadowPass is not null && _device.WantsLampShadowMaps)
        {
            _lampMaps.Render(_shadowPass, _scene, _world, casterBodies, _gi.LightFixtures, LampMapPeople);
            _lampMaps.RenderBounce(_shadowPass, _scene, _world, _gi.CardLighting, _gi.LightFixtures, LampOrderEye);
        }

        EndStageIfSlow("the shadow cascades");
    }

    private bool OpenSceneCapture(SceneTargetDescription sceneTarget, DirectionalLightSettings light,
        Vector3f viewSunDirection, MapSceneView? mapScene, RenderResolution resolution)
    {
        // The cvar is checked first, so capture is only started when it is on.
        var captured = FrameCVars.OffscreenScene.Value && _device.BeginSceneCapture(in sceneTarget);
        if (captured)
        {
            _device.Clear(_scheduler.ClearColour);

            // This is set for every captured frame, including a pinned sun.
            var sunLight = light.Colour * FentaTec.Rendering.LightingCVars.SunScale.Value;

            // Without a night of the lighting's own, the night sky's strength comes in as night falls.
            var nightSky = FentaTec.Rendering.SkyCVars.EffectiveNightSky;
            // With nightfall 0 the skylight is 1; at full nightfall it is the night sky value
            // itself, and nightfall is clamped so it never overshoots either end.
            var nightSkylight = _deferredLighting is { Night: null } deferred
                ? 1f + (nightSky - 1f) * Math.Clamp(deferred.Nightfall, 0f, 1f)
                : 1f;
            var atmosphereScale = FentaTec.Rendering.SkyCVars.AtmosphereSunScale.Value;
            Vector3f sunColour;
            Vector3f moonColour = default;
            Vector3f? sunObject = null;
            if (_options.SunDirection is null)
            {
                // The sun's disk and colour come from the hour; so does the moon's.
                sunColour = _timeOfDay.DayNight.SkySunColour * (atmosphereScale * nightSkylight);
                sunObject = _timeOfDay.DayNight.SunDirection;

                var moon = _timeOfDay.DayNight.MoonColour * (FentaTec.Rendering.SkyCVars.EffectiveMoonlight * atmosphereScale);
                moonColour = moon;
            }
            else
            {
                // A pinned sun has no hour: it keeps the light's own colour.
                sunColour = light.Colour * (atmosphereScale * nightSkylight);
            }

            // This is kept for later debug dumps, as the world-space direction next to the
            // view-space one passed in.
            _dumpWorldSun = light.Direction;

            _dumpLighting = new SceneLighting(_gi.EffectiveLighting, viewSunDirection,
                sunLight, light.Ambient * FentaTec.Rendering.LightingCVars.AmbientScale.Value,
                FentaTec.Rendering.LightingCVars.LightScale.Value,
                _deferredLighting?.CompleteBake == true, light.Ambient,
                FentaTec.Rendering.SkyCVars.SkyLight.Value, sunColour, _timeOfDay.FrameNightSky(), sunObject, moonColour, nightSky,
                _timeOfDay.Sunless ? GlobalIlluminationCVars.SunlessLightmapShare.Value
                    : (GlobalIlluminationCVars.NightLightmapShare.Value >= 0f ? GlobalIlluminationCVars.NightLightmapShare.Value
                        : _missionLook.NightBake ?? 0f) * _timeOfDay.DayNight.Nightfall);
            _device.SetLighting(_dumpLighting.Value);
            _device.BeginPass(ScenePass.Geometry);
            _device.SetMaterialOverride(SurfaceMaterial.Sky);
        }
        else
        {
            // No offscreen target bound: the scene stage is still timed.
            _device.BeginStageTiming(RenderStage.Geometry);
        }

        if (mapScene is { } map)
        {
            // The map scene's viewport is in window pixels, top down; an offscreen target scales it
            // to the render resolution.
            var sceneScaleX = captured ? (float)resolution.RenderWidth / Math.Max(1, _window.Width) : 1f;
            var sceneScaleY = captured ? (float)resolution.RenderHeight / Math.Max(1, _window.Height) : 1f;
            // The viewport's Y is flipped from top-down window pixels to bottom-up: a 100-high map
            // at Y 20 in a 720-high window starts at 600 before scaling.
            _device.SetViewport(new Viewport((int)(map.Viewport.X * sceneScaleX),
                (int)((_window.Height - map.Viewport.Y - map.Viewport.Height) * sceneScaleY),
                Math.Max(1, (int)(map.Viewport.Width * sceneScaleX)),
                Math.Max(1, (int)(map.Viewport.Height * sceneScaleY))));
        }

        return captured;
    }

    private void HandleSaveKeys()
    {
        // Saves asked for through the computer run first, whether or not a key was pressed this
        // frame.
        RunComputerSaves();
        var bound = TitleInputBindings.Sample(_configuration.Active, ViewInput, SaveBindings, pressed: true);
        var save = (bound & QuickSaveBit) != 0;
        // Nothing bound fires, or a menu is open: inside a menu, saving is always refused, and
        // loading goes through only from the failed-mission menu.
        if (bound == 0 || (_menuFlow.MenuMode && (save || !_session.FailedMenu)))
        {
            return;
        }

        QuickSaveOrLoad(save);
    }

    private IReadOnlyList<TitleInputBinding> ExtraBindings
    {
        get
        {
            IReadOnlyList<TitleInputBinding> game = Gameplay?.InputBindings ?? [];
            // The save bindings come after the gameplay ones; with no gameplay there are only the
            // save bindings.
            return [.. game, .. SaveBindings];
        }
    }

    private void RegisterSaveCommands(ConsoleSystem console)
    {
        console.Commands.Add("quicksave", "Saves the mission to the quick slot, as F5 does.",
            _ => QuickSaveOrLoad(true));
        console.Commands.Add("quickload", "Loads the mission's newest save, as F9 does.",
            _ => QuickSaveOrLoad(false));
    }

    private void QuickSaveOrLoad(bool save)
    {
        var saves = MissionSaveGames;
        if (saves is null)
        {
            _logger.Information("Saves", "This mission keeps no save games.");
            return;
        }

        // The outcome goes to the log and, briefly, to the screen.
        var outcome = save
            ? saves.QuickSave()
                ? "Saving complete"
                : saves.SavesLeft == 0 ? "No saves are left for this mission" : "Saving failed"
            : saves.QuickLoad()
                ? "Loading complete"
                : "Loading failed";
        _logger.Information("Saves", outcome + ".");
        _mission.Progress?.ShowTransientMessage(outcome, 2f);
    }

    /// <summary>How much of the sky is the painted sky: the cvar's strength when it is set, or the
    /// mission look's, in full within an hour of the sun's named time and easing out to none three
    /// hours away from it. Nothing under a sunless sky.</summary>
    private float PaintedSkyShare()
    {
        var strength = FentaTec.Rendering.SkyCVars.PaintedSky.Value >= 0f
            ? FentaTec.Rendering.SkyCVars.PaintedSky.Value : _missionLook.PaintedSky ?? 0f;
        if (strength <= 0f || _timeOfDay.Sunless)
        {
            return 0f;
        }

        // The bound sun's named hour wins over the default sun's; noon when neither names one.
        var time = _timeOfDay.BoundSun?.TimeOfDay ?? _timeOfDay.Sun?.TimeOfDay;
        // A named hour outside (0, 24] counts as unnamed, so an hour of 0 falls back to noon; only
        // 24 names midnight.
        var clock = time is > 0f and <= 24f ? time.Value : 12f;
        // The distance is folded onto the clock: 23 against a named 1 gives 22, and the next line
        // turns it into 2 hours.
        var hours = MathF.Abs(_timeOfDay.DayNight.TimeHours - clock) % 24f;
        hours = MathF.Min(hours, 24f - hours);
        // Within one hour t is 0 and the full strength holds; t reaches 1 at three hours. Halfway,
        // at two hours, t is 0.5 and the smoothstep gives half the strength.
        var t = Math.Clamp((hours - 1f) / 2f, 0f, 1f);
        return strength * (1f - t * t * (3f - 2f * t));
    }

    private ITerrainPresenter? OutsideTerrain =>
        _world is { Visibility.IsOutsideVisible: false } ? null : _terrain;

    /// <summary>The model LOD policy for the frame, reaching as far as <c>presentation.model_lod</c>'s reach
    /// says; none — everything drawn — while model LOD is off.</summary>
    private ModelLodPolicy? ActiveModelLod()
    {
        if (!FentaTec.Rendering.FrameCVars.ModelLod.Value || _modelLod is not { } policy)
        {
            return null;
        }

        // The reach is reapplied from the cvar every frame, so changes take effect without
        // building a new policy.
        policy.Reach = FentaTec.Rendering.FrameCVars.ModelLodReach.Value;
        return policy;
    }
}
