/*
 * Turns the current mission and its level into what the renderer and menus use. Each frame it
 * gathers the nearest lamps for the renderer, and it runs the end-of-match map vote from number
 * keys or mouse clicks. When a preview becomes the menu backdrop, its scene and files are adopted,
 * and the world, ground, soldier and sky presenters are rebuilt in timed stages. A mission is
 * started from its registered descriptor. The level's fog, light and shading constants are read
 * into the device and presenters; the preview handover does this after its sky is built, and it
 * feeds the day/night and lamp fields that come after.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Text;
using FentaTec.Audio;
using FentaTec.Presentation;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Level;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Rendering;
using FentaTec.Host.Menu;
using FentaTec.Host.Services;
using FentaTec.Input;
using System.Net;
using FentaTec.UI.Kit;
using System.Globalization;
using System.Linq;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Scripting;
using FentaTec.Game.Level;
using FentaTec.Host.Audio;
using FentaTec.Host.Multiplayer;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;

using Color = FentaTec.Core.Graphics.Bgra32;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Fills two parallel lamp lists from the nearest fixtures: storm lamps with eye-relative
    /// offsets and pre-multiplied colour, and deferred lights rotated into the eye's frame with
    /// tint and strength kept apart. It then places the flashlight, restores the viewport after a
    /// map scene and, when not capturing, switches timing to the UI stage.
    /// </summary>
    private void SubmitLocalLights(
        bool captured,
        Camera3D eye,
        Matrix4f unjitteredProjection,
        bool flashlightShown,
        Camera3D flashlightBody,
        MapSceneView? mapScene,
        SceneTargetDescription sceneTarget)
    {
        // A gain of zero skips the whole lamp block, and reach both limits which fixtures are
        // selected and scales each fixture's radius.
        float gain = LocalLightCVars.LocalLightScale.Value;
        float reach = LocalLightCVars.LocalLightRange.Value;
        // Reset first so that the count stays zero when the lamp block is skipped.
        _stormLampCount = 0;
        if (captured && gain > 0f && _gi.EffectiveLighting != LightingModel.Baked && _gi.LightFixtures.Count > 0)
        {
            // The transposed orientation rotates eye-relative offsets and directions into the
            // eye's frame.
            Matrix3f world = eye.Orientation.Transposed();
            // Returns how many fixtures it ranked, and slots 0 to count-1 of NearestOrder index
            // into LightFixtures.
            int count = _lamps.SelectNearest(eye.Position, reach);
            for (int slot = 0; slot < count; slot++)
            {
                LightFixture fixture = _gi.LightFixtures[_lamps.NearestOrder[slot]];
                // Each component is subtracted before narrowing to float, so only the small offset
                // is rounded and not the absolute position.
                Vector3f view = new(
                    (float)(fixture.Position.X - eye.Position.X),
                    (float)(fixture.Position.Y - eye.Position.Y),
                    (float)(fixture.Position.Z - eye.Position.Z));
                int fixtureIndex = _lamps.NearestOrder[slot];
                // Without a switchboard every lamp is at full level.
                float level = _gi.LampSwitchboard?.LevelOf(fixtureIndex) ?? 1f;
                // Intensity is capped at 1.5: intensity 3, gain 0.8 and level 0.5 give 1.5 × 0.8 ×
                // 0.5 = 0.6.
                float strength = MathF.Min(fixture.Intensity, 1.5f) * gain * level;
                Vector3f tint = fixture.Colour;
                // A probed tint of exactly one is skipped, and any other tint multiplies the
                // colour component by component.
                if (_gi.LampSwitchboard?.TintOf(fixtureIndex) is Vector3f probed && probed != Vector3f.One)
                {
                    tint = new Vector3f(tint.X * probed.X, tint.Y * probed.Y, tint.Z * probed.Z);
                }
                // Only directional fixtures get a rotated direction, and all others send zero.
                Vector3f viewDirection = fixture.IsDirectional ? world.Transform(fixture.Direction) : Vector3f.Zero;

                // Unlike the deferred light below, the storm lamp keeps the unrotated offset and
                // direction and folds strength into the colour.
                _stormLamps[slot] = new StormLamp(
                    view,
                    fixture.Radius * reach,
                    tint * strength,
                    fixture.IsDirectional ? fixture.Direction : Vector3f.Zero);

                // The extent has a floor of 0.05, and rectangular fixtures send their axis rotated
                // and scaled by the half-length, with zero axis and width otherwise.
                _localLightScratch[slot] = new DeferredLocalLight(
                    world.Transform(view),
                    fixture.Radius * reach,
                    tint,
                    strength,
                    viewDirection,
                    MathF.Max(fixture.Extent, 0.05f),
                    fixture.HasRect ? world.Transform(fixture.Axis) * fixture.HalfLength : Vector3f.Zero,
                    fixture.HasRect ? fixture.HalfWidth : 0f);
            }

            // The blast effect writes its lights into the scratch slots after the lamps and
            // returns how many it added, so the device receives lamps and blast lights together.
            int added = _effects.Bomb.WriteLights(ref eye, _blastBlend, _localLightScratch.AsSpan(count));
            _device.SetLocalLights(_localLightScratch.AsSpan(0, count + added));
            // Each lamp's own shadow map, fitted on the unjittered projection.
            _lampMaps.Assign(count, in unjitteredProjection, _localLightScratch, _lamps.NearestOrder, _gi.LightFixtures);

            // Every further lamp, without maps.
            _lampMaps.AssignCoarse(count, _lamps.NearestOrder);
            // Only fixture lamps are counted here, and the blast lights added above are not.
            _stormLampCount = count;
            // The occlusion field is derived from the distance field the lighting system currently
            // holds.
            _device.SetLampOcclusionField(LampFieldFor(_gi.DistanceField));
        }

        // The glow is submitted whether or not the light on it is on, so the frames it
        // switches on or off in are not lost.
        _flashlight.Submit(
            captured && flashlightShown && !_mission.IsPlayerDead,
            _menuFlow.MenuMode && _menuFlow.PauseMenu,
            in flashlightBody,
            in eye,
            Viewpoint?.IsThirdPersonEngaged ?? false,
            _loop.TimeSource.Milliseconds,
            _flashlightWalls ??= ThirdPersonWalls);

        // After a map scene, the viewport is reset to the whole target: the scene target's size
        // when capturing, the window's size otherwise.
        if (mapScene.HasValue)
        {
            Viewport fullView = new(
                0,
                0,
                captured ? sceneTarget.Width : _window.Width,
                captured ? sceneTarget.Height : _window.Height);
            _device.SetViewport(ref fullView);
        }

        // When not capturing, the open stage timing is closed and the UI stage timing begins.
        if (!captured)
        {
            _device.EndStageTiming();
            _device.BeginStageTiming(RenderStage.UserInterface);
        }
    }

    /// <summary>
    /// Whether the map vote is shown beside the scoreboard: outside the menu, with a vote
    /// on the match HUD and a scoreboard from the session.
    /// </summary>
    private bool VoteBesideBoard() =>
        !_menuFlow.MenuMode &&
        CurrentMatchHud()?.MapVote is not null &&
        TickObserver is ISessionScoreboard { CurrentScoreboard: not null };

    /// <summary>
    /// Shows or hides the map vote and turns number keys or clicks on the drawn cards into a chat
    /// vote.
    /// </summary>
    private void UpdateMapVote()
    {
        NextMapVote? ballot = _menuFlow.MenuMode ? null : CurrentMatchHud()?.MapVote;
        if (ballot is null || TickObserver is not ISessionTalk talk)
        {
            // The cursor is relocked only on the frame the vote goes away, not on every frame
            // without one.
            if (_mapVoteUp)
            {
                _mapVoteUp = false;
                _window.CursorLocked = true;
            }

            return;
        }

        // While the chat line is open the number keys are typing, not voting.
        if (_chatEntry is not null)
        {
            // Returning here leaves the vote flag and cursor as they were.
            return;
        }

        _mapVoteUp = true;
        // The vote is cast as a chat line, "/2", the same as typing it.
        int? chosen = null;
        // The loop is bounded by both the keys and the choices, and a later pressed key overwrites
        // an earlier one, so the highest index wins.
        for (int i = 0; i < VoteNumberKeys.Length && i < ballot.Choices.Count; i++)
        {
            if (_window.Input.Keyboard.WasPressed(VoteNumberKeys[i]))
            {
                chosen = i;
            }
        }

        // And by pointing: the drawn cards from the last frame say where each choice is.
        if (!chosen.HasValue && _window.Input.Mouse.WasPressed(MouseButton.Left) && _remasteredHud is { } panel)
        {
            float mouseX = _window.Input.Mouse.X;
            float mouseY = _window.Input.Mouse.Y;
            // The card rectangles come from the previous frame's draw, so the last card containing
            // the pointer wins, and the press is taken so other handlers don't see it.
            foreach ((int pick, float x, float y, float w, float h) in panel.MapVoteCards)
            {
                if (mouseX >= x && mouseX <= x + w && mouseY >= y && mouseY <= y + h)
                {
                    chosen = pick;
                    _window.Input.Mouse.TakePress(MouseButton.Left);
                }
            }
        }

        // Choices are zero-based, so index 1 is sent as "/2", and re-picking one's own pick sends
        // nothing.
        if (chosen is { } picked && picked != ballot.OwnPick)
        {
            talk.Say(FormattableString.Invariant($"/{picked + 1}"), false);
        }

        // The pointer is free while the vote is up.
        _window.CursorLocked = false;
        _window.Input.Captured = true;
    }

    /// <summary>
    /// Adopts a loaded preview as the menu backdrop and rebuilds each presenter from its resources.
    /// The elapsed time of each stage is collected into one log line.
    /// </summary>
    private void AdoptPreview(MissionPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        // Each stage of the handover is timed and reported once it is done.
        Stopwatch handover = Stopwatch.StartNew();
        StringBuilder stages = new();
        long lapStart = 0;
        // Each lap records the time since the previous lap: stages ending at 40 ms and 65 ms read
        // "world 40, terrain 25".
        void Lap(string stage)
        {
            long now = handover.ElapsedMilliseconds;
            stages.Append(CultureInfo.InvariantCulture, $"{(stages.Length == 0 ? "" : ", ")}{stage} {now - lapStart}");
            lapStart = now;
        }

        // The preview's scene and files become the mission's; the player is forgotten
        // until a mission lays its own over them.
        _scene = preview.Scene;
        _mission.Solids = preview.Solids;
        _mission.Spins = preview.Spins;
        _mission.Models = preview.Models;
        _timeOfDay.Sun = preview.Sun;
        // Terrain is kept only if usable, and the ground falls back to that terrain when the
        // preview has none.
        _mission.Terrain = preview.Mission.Terrain is { } terrain && terrain.IsUsable ? terrain : null;
        _mission.Ground = preview.Ground ?? _mission.Terrain;
        _mission.ForgetPlayer();
        _titleFeatures = null;
        _playerMode = false;

        // Both renderers are per-mission state, not per-scene: the world changes, so the
        // world's renderer is made again from the preview's resources.
        _world?.Dispose();
        WorldPresentationRequest worldRequest = new(_device, preview.Resources, _logger);
        _world = _presentation.Presenters.Create<WorldPresentationRequest, IWorldPresenter>(ref worldRequest);
        // Creating a presenter can yield null, and its inputs are set only when one was made.
        if (_world is not null)
        {
            _world.Materials = _materials;
            _world.DetailMaps = _detailMaps;
            _world.Spins = _mission.Spins;
            _world.Visibility = preview.Visibility;
        }

        if (_world is not null)
        {
            _world.Decoded = preview.Decoded;
        }

        // The backdrop is shown first with the full preview, including its ground detail, and is
        // shown again below once the terrain presenter exists.
        _menuBackdrop.Show(preview);
        UpdateBackdropProfile();

        Lap("world");
        _terrain?.Dispose();
        GroundPresentationRequest groundRequest = new(_device, preview.LevelRoot, preview.Resources, _logger);
        _terrain = _presentation.Presenters.Create<GroundPresentationRequest, ITerrainPresenter>(ref groundRequest);
        // The ground presenter is tried first, and a terrain-surface presenter is built only when
        // that yields none and the preview carries a surface.
        if (_terrain is null && preview.TerrainSurface is { } surface)
        {
            TerrainPresentationRequest terrainRequest = new(_device, surface, _logger, _detailMaps, preview.GroundDetail, _work);
            _terrain = _presentation.Presenters.Create<TerrainPresentationRequest, ITerrainPresenter>(ref terrainRequest);
        }
        // The ground detail now belongs to the renderer, so the backdrop is shown again
        // without its own copy of it.
        _menuBackdrop.Show(preview with { GroundDetail = [] });

        Lap("terrain");
        // The previous soldier prototypes are let go before this mission's are loaded.
        _menuBackdrop.ReleaseSoldiers();
        // In lite backdrop mode the soldiers are released but none are loaded.
        if (!BackdropLite)
        {
            SoldierPresentationRequest soldierRequest = new(_device, preview.Resources, _logger, _mission.MagicObjects, _detailMaps);
            ISoldierBodies? soldiers = _presentation.Presenters.Create<SoldierPresentationRequest, ISoldierBodies>(ref soldierRequest);
            _menuBackdrop.ArmSoldiers(soldiers);
            // The soldier presenter may be null, and terrain is passed only when usable.
            soldiers?.Load(preview.Mission, preview.LevelRoot, preview.Mission.Terrain is { IsUsable: true } onTerrain ? onTerrain : null, preview.Solids.Caster());
        }

        Lap("soldiers");
        // Without a world presenter there is no arming.
        _arming = _world is null ? null : new MissionArming(preview.MissionId, preview.Scene, _world, _logger);

        _sky?.Dispose();
        SkyPresentationRequest skyRequest = new(_device, preview.LevelRoot, preview.FileSystem, preview.Resources, FarPlane, _logger);
        _sky = _presentation.Presenters.Create<SkyPresentationRequest, ISkyPresenter>(ref skyRequest);
        // The shadow pass is built once and kept across previews.
        _shadowPass ??= new ShadowCasterPass(_device);

        Lap("sky");
        // The level constants must be read here, because the day/night binding below uses the
        // deferred lighting they set.
        ApplyLevelConstants(preview.LevelRoot);

        // Without a sun, BoundSun is null and the day/night state is reset from the time-of-day
        // setting alone.
        _timeOfDay.BoundSun = preview.Sun is { } sun
            ? DayNightBinding.Bind(sun, _deferredLighting)
            : null;
        _timeOfDay.DayNight.ResetForLevel(_timeOfDay.BoundSun, ExposureCVars.TimeOfDay.Value);
        // The night colour comes from the sun only when its night marks the sun as a moon.
        if (preview.Sun is { } dayNightSun && _deferredLighting is { } surfaceLighting && surfaceLighting.Night is { } night)
        {
            _timeOfDay.DayNight.SetNightLighting(night.SunIsMoon ? dayNightSun.Colour : null, surfaceLighting.Ambient);
        }

        _baked.AdoptPreviewField(preview.ProbeField);
        Lap("constants");
        // Old caches and fields go before the new lamps and field are applied, and the surface
        // cache is rebuilt only after the new field is in place.
        _gi.DiscardSurfaceCache();
        _gi.DiscardDistanceFields();
        _gi.ApplyLamps(preview.Lamps, preview.MissionId);
        _gi.AdoptBackdropField(preview.DistanceFieldResolution, preview.DistanceField, preview.PendingDistanceField);
        Lap("field");
        _gi.EnsureSurfaceCache();
        Lap("cards");

        // The fog colour is scaled to bytes and clamped, so 0.5 gives 127, and its components go
        // into the colour as Z, Y, X with opaque alpha. Without a sky, the earlier clear colour
        // stays.
        if (_sky is { HasSky: true } sky)
        {
            _scheduler.ClearColour = new Color(
                (byte)Math.Clamp((int)(sky.FogColour.Z * 255f), 0, 255),
                (byte)Math.Clamp((int)(sky.FogColour.Y * 255f), 0, 255),
                (byte)Math.Clamp((int)(sky.FogColour.X * 255f), 0, 255),
                byte.MaxValue);
        }

        ApplyColourLookup(preview.MissionId);
        // The free camera is rebuilt from the new scene before the showcase camera is set up.
        _camera = FreeCameraFactory.Create(_scene, _options.CameraYaw, _options.CameraPitch, _options.CameraHeight);
        ApplyShowcaseCamera(preview.MissionId, preview.PointsOfInterest);

        Lap("grade");
        _logger.Information("Preview", string.Create(
            CultureInfo.InvariantCulture,
            $"The backdrop is now mission {preview.MissionId}; the handover took " +
            $"{handover.ElapsedMilliseconds} ms ({stages} ms), " +
            $"{SinceProcessStart():0} ms after the process started."));
    }
    /// <summary>
    /// Aims the showcase camera at the median of the placements, 1.5 above the ground. With no
    /// scene or no placements, the aim is the zero vector.
    /// </summary>
    private void ApplyShowcaseCamera(int missionId, IReadOnlyList<ShowcasePoint> points)
    {
        Vector3d look = default;
        if (_scene is { } scene && scene.Placements is { Count: > 0 })
        {
            // The median keeps a handful of loose set-pieces that straggled outside a
            // case's footprint from dragging the aim away from the buildings that are there.
            double[] xs = new double[scene.Placements.Count];
            double[] ys = new double[scene.Placements.Count];
            for (int i = 0; i < scene.Placements.Count; i++)
            {
                xs[i] = scene.Placements[i].Position.X;
                ys[i] = scene.Placements[i].Position.Y;
            }

            // The axes are sorted apart, and an even count takes the upper middle: X values 0, 10,
            // 12, 14 and 500 give 12, where 500 does not pull the aim.
            Array.Sort(xs);
            Array.Sort(ys);
            look = new Vector3d(xs[xs.Length / 2], ys[ys.Length / 2], scene.GroundHeight + 1.5);
        }

        // The menu camera setting is looked up by mission and title, and the caster is null when
        // the mission has no solids.
        _showcaseCamera = new MenuShowcaseCamera(
            points,
            look,
            _menuCameras.For(missionId, _titleRuntime.Title.Id),
            _mission.Solids?.Caster());
    }

    // Whether the mission-failed screen is up.
    internal bool ShowsMissionFailed => _session.FailedMenu;

    /// <summary>
    /// Starts a registered mission: shows a loading frame, releases the previous mission, begins
    /// the session with a new level task, loads the mission and brings it up.
    /// </summary>
    private void StartMission(int id)
    {
        // Unregistered ids are logged and ignored, and nothing else changes.
        if (!_missions.TryGet(id, out MissionDescriptor descriptor))
        {
            _logger.Warning("Mission", $"Asked to start mission {id}, which is not registered.");
            return;
        }

        // The hold is up first, so anyone already waiting can go.
        (TickObserver as ISessionHold)?.AnnounceGoing(id.ToString(CultureInfo.InvariantCulture));

        // The warm-up and a loading frame come before the previous mission is released, so
        // something is on screen during the load.
        BeginMissionWarmUp(descriptor);
        PresentLoadingFrame();

        // The mission that was played or shown as the backdrop is let go before this one loads.
        ReleasePlayedMission();

        _logger.Information("Mission", $"Starting {descriptor}.");

        // The new level task hangs under the task tree root, and the cast needs the "Level" type
        // to create a LevelTask.
        LevelTask level = (LevelTask)_loop.Tasks.New(_loop.Tasks.Root, _loop.Types.Get("Level"));
        _session.Begin(descriptor, level);
        UpdateBackdropProfile();

        // Every per-mission marker of the screen-space state another mission left behind:
        // a prompt mid-fade, a terminal that was open. The next mission begins without any.
        _computerOpen = false;
        _computerFlight.Reset();
        _interactionPrompt.Reset();

        LevelLoader levelLoader = new(level, _loop.TaskCommands, _loop.Natives, _resources, _logger);
        TerrainLoader terrainLoader = new(_resources, _loop.Natives, _logger);

        // Sounds belong to the mission, so a later mission does not resolve a sample by
        // name to the previous mission's bytes.
        ResetSoundsForMission();

        // `MISSION:` names wherever the selected mission's resources live, but only when
        // the session actually mounted a separate resource tree.
        if (!ReferenceEquals(_resourceFileSystem, _fileSystem))
        {
            _fileSystem.SetAlias("MISSION:", descriptor.MissionAliasTarget);
        }
        // The loader reads from the resource file system, which may differ from the one the alias
        // was set on.
        LoadedMission loaded = new MissionLoader(_missions, _resourceFileSystem, _resources, levelLoader, _logger, terrainLoader, _audioOut.Bank, _titleRuntime.Formats).Load(id, 30);

        // The gate prepares the level before the loaded mission is brought up.
        new ConditionalContainerGate(_loop.Variables, _logger).Prepare(level);

        BringMissionUp(loaded, level, id, promoted: false);
    }

    /// <summary>
    /// Reads the level's global light, atmosphere, deferred lighting, object shading and model
    /// detail settings from the level task, and pushes fog and sun values to the device.
    /// </summary>
    private void ApplyLevelConstants(GameTask levelRoot)
    {
        _globalLight = GlobalLightSettings.Read(levelRoot);
        SceneAtmosphere? atmosphere = _presentation.ReadAtmosphere(levelRoot);
        _atmosphere = atmosphere;
        // A level without atmosphere gets no fog.
        SceneFog fog = atmosphere is { } a ? new SceneFog(a.FogColour, a.FogDensity) : SceneFog.None;
        _device.SetFog(ref fog);

        if (atmosphere is { } levelAir)
        {
            _logger.Information(
                "Mission",
                $"The level's air: fog {levelAir.FogColour} at {levelAir.FogDensity:G4} per metre, " +
                $"ambient {levelAir.Ambient}.");
        }

        _deferredLighting = _presentation.ReadDeferredLighting(levelRoot);
        if (_deferredLighting is { } someLighting)
        {
            _logger.Information(
                "Mission",
                $"The level's own light: ambient {someLighting.Ambient}, nightfall {someLighting.Nightfall:F2} " +
                $"(its sun is authored, so the day/night sweep is off).");
        }

        // A level without object shading uses the default shading, and the world presenter gets it
        // only when one exists.
        ObjectShading shading = _presentation.ReadObjectShading(levelRoot) ?? ObjectShading.Default;
        if (_world is { } scene)
        {
            scene.Shading = shading;
        }

        LightLooseModels(shading.Sun);
        _modelLod = _presentation.ReadModelLod(levelRoot, _resources, _title?.Services);

        // Without a sun in the shading, the scene sun's ambient and colour are zero.
        _device.SetSceneSun(shading.Sun?.Ambient ?? Vector3f.Zero, shading.Sun?.Colour ?? Vector3f.Zero);
        if (shading.Sun is { } sunLevels)
        {
            _logger.Information(
                "Light",
                $"Objects without a bake are lit by the level's sun: ambient {sunLevels.Ambient}, " +
                $"colour {sunLevels.Colour}, towards {sunLevels.Direction}; " +
                $"bakes are multiplied by {shading.LightmapGain:G2}.");
        }
    }
}
