using System.Text.Json;
using GarnoVik.Audio;
using GarnoVik.Audio.Devices.OpenAL;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Input;
using GarnoVik.Core.IO;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Time;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Vfs;
using GarnoVik.Frontend;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.ComputerPlayback;
using GarnoVik.Presentation.Lighting;
using GarnoVik.Rendering;
using GarnoVik.Rendering.OpenGL;
using GarnoVik.Formats.Models;
using GarnoVik.Formats.Models.Pmpk;
using GarnoVik.Game;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Animation;
using GarnoVik.Game.Config;
using GarnoVik.Game.Hud;
using GarnoVik.Game.Menus;
using GarnoVik.Game.Player;
using GarnoVik.Game.Progression;
using GarnoVik.Game.World;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.DevTools;
using GarnoVik.Host.Effects;
using GarnoVik.Host.Levels;
using GarnoVik.Host.Lighting;
using GarnoVik.Host.Missions;
using GarnoVik.Host.Rendering;
using GarnoVik.Host.Services;
using GarnoVik.Core.Scripting;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Picks the eye the frame is drawn from - the viewpoint's, the title's,
    /// the free camera's, a menu showcase, the map, the entry drop or a
    /// cutscene - and whether the lamp and the player's body are shown.
    /// </summary>
    private void ComposeFrameEye(FrameLoopState state, HostConsole console, ref FrameView view)
    {
        Camera3D flashlightBody = default;
        bool smooth = view.SmoothPresentation;
        float tickBlend = view.TickBlend;
        MapSceneView? mapScene = view.MapScene;
        Camera3D? titleEye = _playerMode && TitlePlayer != null
            ? _titlePresentation.Camera(_titlePresentationBlend)
            : null;
        Camera3D eye;
        if (Viewpoint is { } viewpoint)
        {
            bool playerControls = !_session.FailedMenu && !_computerOpen && !_entry.IsCameraActive
                && _mission.Cutscenes?.IsPlaying != true && !mapScene.HasValue && !_menuFlow.OverShowcase;
            var frame = new ViewpointFrame(_playerMode, smooth, tickBlend, titleEye, _camera.Camera, playerControls,
                _menuFlow.MenuMode, _loop.TimeSource.Milliseconds, ThirdPersonWalls());
            eye = viewpoint.ComposeEye(ref frame, ref flashlightBody);
        }
        else
        {
            eye = titleEye ?? _camera.Camera;
            // Without a viewpoint the lamp is carried by the eye itself, so the body and the view
            // coincide.
            flashlightBody = eye;
        }
        // The listener follows the gameplay eye chosen so far, before any showcase, map, entry or
        // cutscene camera replaces it below.
        _earCamera = eye;

        // The lamp is only shown while a viewpoint has a player and nothing else (death, the
        // failed menu, the computer, the entry drop, a cutscene, the map or a showcase) owns the
        // view.
        bool flashlightShown = _playerMode && !_mission.IsPlayerDead && !_session.FailedMenu && !_computerOpen
            && !_entry.IsCameraActive && _mission.Cutscenes?.IsPlaying != true && !mapScene.HasValue
            && !_menuFlow.OverShowcase && (Viewpoint?.HasPlayer ?? false);
        // The body follows the viewpoint's own wish or the console override; either one is enough
        // to show it.
        bool thirdPersonBody = (Viewpoint?.ShowsBody ?? false) || FrameCVars.PlayerBody.Value;
        if (_soldiers is { } soldiers)
            soldiers.PlayerBodyFollowVisible = thirdPersonBody;

        if (_options.LogCamera)
        {
            var look = eye.Orientation.Row3;
            // The look row is taken as a unit vector; clamping keeps Asin defined when rounding
            // pushes Z just past 1.
            float pitch = MathF.Asin(Math.Clamp(look.Z, -1f, 1f));
            float yaw = MathF.Atan2(look.X, look.Y);
            var sun = _timeOfDay.EffectiveSun?.Direction ?? Vector3f.UnitZ;
            _logger.Warning("Camera",
                $"eye {(_playerMode ? "player" : "free")} -campos {eye.Position.X:0.###},{eye.Position.Y:0.###},{eye.Position.Z:0.###} -yaw {yaw:0.#####} -pitch {pitch:0.#####} -sundir {sun.X:0.######},{sun.Y:0.######},{sun.Z:0.######}");
        }

        if (_menuFlow.OverShowcase && _showcaseCamera != null)
        {
            int now = _loop.TimeSource.Milliseconds;
            // Caps the step at 0.1 s so a long gap (a load or a stall) does not jump the showcase
            // camera; a clock that reads earlier than the last stamp gives zero, not a negative
            // step.
            float delta = Math.Clamp((now - state.LastMenuCameraMilliseconds) / 1000f, 0f, 0.1f);
            state.LastMenuCameraMilliseconds = now;
            eye = _showcaseCamera.Update(delta);
        }
        else if (mapScene is { } map)
        {
            eye = map.Camera;
        }

        // The entry drop and a shown cutscene frame are applied last, so they override the
        // showcase, the map and the viewpoint's eye; the entry camera wins over a cutscene.
        if (_entry.IsCameraActive)
            eye = _entry.Camera;
        else if (_mission.CutsceneFrameShown is { } cutscene)
            eye = cutscene.Camera;

        _inspectorEye = eye;
        if (TitlePlayer != null && _playerMode && !console.WantsPointer && !_menuFlow.MenuMode)
        {
            _titleLastLiveLook = _titlePresentation.HasLookPreview;
            var titleCamera = _titlePresentation.Camera(_titlePresentationBlend);
            // Records whether the final eye is still exactly the title's camera, after every
            // override above has had its say.
            _titleLastCameraMatches = eye.Position == titleCamera.Position && eye.Orientation == titleCamera.Orientation;
        }

        view.Eye = eye;
        view.FlashlightBody = flashlightBody;
        view.FlashlightShown = flashlightShown;
        view.ThirdPersonBody = thirdPersonBody;
    }

    private static float VerticalFieldOfView(float aspectRatio, float horizontalTangent)
        => 2f * MathF.Atan(horizontalTangent / MathF.Max(aspectRatio, 0.0001f));

    /// <summary>The vertical field of view a cutscene is shot with, on a 4:3 frame.</summary>
    internal static float CutsceneVerticalFieldOfView(float horizontalTangent)
        => VerticalFieldOfView(4f / 3f, horizontalTangent);

    /// <summary>
    /// Describes the level's distance field clipmaps relative to the eye, or
    /// none when the field is missing or empty.
    /// </summary>
    private DistanceFieldBinding DescribeDistanceField(Vector3d eye)
    {
        var field = _gi.DistanceField;
        if (field == null || !field.Clipmaps.IsValid)
            return DistanceFieldBinding.None;
        var settings = field.Settings;
        // At most four clipmap levels are described, matching the four slots the binding takes;
        // unused slots stay default.
        int levels = Math.Clamp(settings.Levels, 0, 4);
        if (levels <= 0)
            return DistanceFieldBinding.None;
        Span<DistanceFieldLevel> described = stackalloc DistanceFieldLevel[4];
        for (int i = 0; i < levels; i++)
        {
            var origin = field.Origins[i];
            // Origins are made relative to the eye in double precision before narrowing to float,
            // so far-off world coordinates keep their precision near the eye.
            described[i] = new DistanceFieldLevel(
                new Vector3f((float)(origin.X - eye.X), (float)(origin.Y - eye.Y), (float)(origin.Z - eye.Z)),
                settings.VoxelSizeOf(i), field.RangeOfLevel(i));
        }
        return new DistanceFieldBinding(field.Clipmaps, levels, settings.Resolution,
            described[0], described[1], described[2], described[3]);
    }

    /// <summary>Marks the text for re-reading whenever the language setting changes.</summary>
    private void WatchLanguage()
    {
        WhenChanged(LanguageCVars.Language, () =>
        {
            _languageChanged = true;
        });
    }

    /// <summary>
    /// Reads the chosen language's archives (English when this installation
    /// has none for it) and mounts them into the text registry.
    /// </summary>
    private void MountLanguage()
    {
        string language = LanguageCVars.Directory;
        // The menu archive alone decides whether the language is present; the mission and title
        // archives are then read only where they exist.
        if (!_fileSystem.Exists(MenuStringTable.GetArchiveName(language)))
        {
            _logger.Warning(TitleLogCategory, $"No '{language}' text in this installation; using english.");
            language = "english";
        }
        // The archives are re-read from scratch, so a language switch never keeps a previous
        // language's bytes.
        _sessionArchives.Clear();
        foreach (var archive in LanguageArchives(language))
        {
            if (_fileSystem.Exists(archive))
                _sessionArchives[archive] = _fileSystem.ReadAllBytes(archive);
        }
        MountLanguage(_textResources);
        _menuStrings.LanguageDirectory = language;
    }

    /// <summary>
    /// Frees every language's archives from a registry and registers the ones
    /// last read.
    /// </summary>
    private void MountLanguage(ResourceRegistry registry)
    {
        // Every known language is freed, not just the last one, so whatever language was mounted
        // before is gone before the new set is registered.
        foreach (var language in MenuStringTable.LanguageNames)
        {
            foreach (var archive in LanguageArchives(language))
                registry.Free(archive);
        }
        foreach (var (name, bytes) in _sessionArchives)
            registry.Register(name, bytes, false);
    }

    private void ApplyLanguageIfDue(FrameLoopState state)
    {
        if (!_languageChanged)
            return;
        // The flag is cleared first, so a failure while mounting does not retry every frame.
        _languageChanged = false;
        // The language's archives, into the text registry.
        MountLanguage();
        // While a level is loaded the menus resolve text out of the level's
        // registry, which is the title's in the common case; both follow the
        // new language, so either is covered.
        if (!ReferenceEquals(_resources, _textResources))
            MountLanguage(_resources);
        // Rebuilt after both registries hold the new text, so the preview reads the new language.
        RebuildPreviewContext();
        // The shell's mission list was read once, off the registry; read it again.
        if (state.Shell?.Context is { } context)
            context.Missions = ShellMissions();
        _logger.Information(TitleLogCategory, $"Text is now read in '{_menuStrings?.LanguageDirectory}'.");
    }

    /// <summary>
    /// The archives behind a language: its menu strings, its mission strings
    /// and the title's string archives.
    /// </summary>
    private IEnumerable<string> LanguageArchives(string language) => [
        MenuStringTable.GetArchiveName(language),
        MenuStringTable.GetMissionArchiveName(language),
        .._titleRuntime.Layout.StringArchives(language),
    ];

    /// <summary>
    /// Applies the colour table the post setting names, or the one named after
    /// the mission when it names none; without a table the frame is ungraded.
    /// </summary>
    private void ApplyColourLookup(int mission)
    {
        var asked = PostCVars.ColourLookupTable.Value.Trim();
        // An empty or blank setting falls back to the mission's own table, e.g. mission 3 gives
        // "mission3.cube".
        var name = asked.Length > 0 ? asked : FormattableString.Invariant($"mission{mission}");
        // Only the file-name part of the setting is kept, so a name cannot reach outside
        // Assets/luts.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "luts", $"{Path.GetFileName(name)}.cube");
        var lut = ColourLookupTable.Load(path, _logger);
        // Only a table asked for by name is warned about; a missing per-mission table quietly
        // leaves the frame ungraded.
        if (lut == null && asked.Length > 0)
            _logger.Warning("Grade", $"No colour table called '{asked}' in Assets/luts; the frame is ungraded.");
        // Passing null clears any previous grade, so a level without a table does not inherit the
        // last one.
        _device.SetColourLookup(lut);
    }

    /// <summary>
    /// Blocks until the background irradiance bake has finished, the window
    /// closes or the wait runs out, pumping the window and presenting a
    /// cleared frame while it waits.
    /// </summary>
    private GarnoVik.Core.Graphics.IrradianceVolume? WaitForLighting(IrradianceProbeBake bake)
    {
        var started = _loop.TimeSource.Milliseconds;
        while (true)
        {
            if (bake.TryCollect(out var volume))
            {
                _logger.Information("Light", $"Waited {_loop.TimeSource.Milliseconds - started} ms for the probe field.");
                return volume;
            }
            if (_window.IsClosing)
            {
                // The bake is cancelled only when the window closes; a timeout below leaves it
                // running.
                bake.Cancel();
                return null;
            }
            // Pumping and presenting each pass keeps the window responsive while the bake runs.
            _window.PumpEvents();
            _device.Clear(_scheduler.ClearColour);
            _device.SwapBuffers();
            // The timeout is checked after a collect attempt, so a volume landing right at the
            // limit is still taken.
            if (_loop.TimeSource.Milliseconds - started > LightingWaitMilliseconds)
            {
                // The bake carries on; the level is entered unlit and the
                // field blends in when it lands.
                _logger.Warning("Light", $"The probe field did not arrive within {LightingWaitMilliseconds / 1000} s; " +
                    "entering the level unlit and blending it in when it lands.");
                return null;
            }
        }
    }

    /// <summary>
    /// Flips the player's lamp when the player pressed for it and switching is
    /// allowed, and plays the switch's click.
    /// </summary>
    private void UpdateFlashlightSwitch(bool menuMode, bool consoleOpen)
    {
        if (!_flashlight.CanSwitch(menuMode, consoleOpen, _mission.IsPlayerDead)
            || HostedPlayer is not { } player)
            return;
        // Read the press with the profile that is active now.
        player.InputProfile = _configuration.Active;
        if (!player.WasActionPressed(_window.Input, PlayerAction.Flashlight))
            return;
        var burning = _flashlight.Toggle();
        _audioOut.Sounds?.PlayExternal(
            burning ? "remaster.flashlight.on" : "remaster.flashlight.off",
            null, 0.8f, 180, 1f, 2f, 60f);
    }

    /// <summary>
    /// Writes the last composed frame's lighting and the level's lamps as
    /// JSON, to seed a desktop renderer's own controls with what the run
    /// actually lit itself with.
    /// </summary>
    private void WriteLightingDump(string path)
    {
        float lampScale = LocalLightCVars.LocalLightScale.Value;
        float lampRange = LocalLightCVars.LocalLightRange.Value;
        using (var file = File.Create(path))
        using (var json = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("model", _dumpLighting.Model.ToString());
            WriteVector(json, "sunDirectionWorld", _dumpWorldSun);
            WriteVector(json, "sunColour", _dumpLighting.SunColour);
            json.WriteNumber("lightScale", _dumpLighting.Scale);
            WriteVector(json, "ambient", _dumpLighting.AmbientColour);
            json.WriteNumber("skyLightIntensity", _dumpLighting.SkyLightIntensity);
            // With no separate atmosphere colour the sun colour is written, so the field is always
            // present.
            WriteVector(json, "atmosphereSunColour", _dumpLighting.AtmosphereSunColour ?? _dumpLighting.SunColour);
            var night = _dumpLighting.Night;
            json.WriteStartObject("night");
            json.WriteNumber("airglow", night.Airglow);
            json.WriteNumber("cloudCover", night.CloudCover);
            json.WriteNumber("starRadiance", night.StarRadiance);
            WriteVector(json, "moonDirection", night.MoonDirection);
            json.WriteNumber("moonRadiance", night.MoonRadiance);
            json.WriteEndObject();
            json.WriteNumber("timeOfDay", ExposureCVars.TimeOfDay.Value);
            json.WriteBoolean("autoExposure", ExposureCVars.AutoExposure.Value);
            json.WriteNumber("exposure", ExposureCVars.Exposure.Value);
            json.WriteNumber("localLightScale", lampScale);
            json.WriteNumber("localLightRange", lampRange);
            json.WriteNumber("localLightSource", LocalLightCVars.LocalLightSource.Value);
            json.WriteStartArray("lamps");
            for (int i = 0; i < _gi.LightFixtures.Count; i++)
            {
                var fixture = _gi.LightFixtures[i];
                json.WriteStartObject();
                json.WriteNumber("index", i);
                json.WriteString("texture", fixture.Texture);
                json.WriteStartArray("position");
                json.WriteNumberValue(fixture.Position.X);
                json.WriteNumberValue(fixture.Position.Y);
                json.WriteNumberValue(fixture.Position.Z);
                json.WriteEndArray();
                // Point lamps write a zero direction, keeping the field's shape the same for every
                // lamp.
                WriteVector(json, "direction", fixture.IsDirectional ? fixture.Direction : default);
                WriteVector(json, "colour", fixture.Colour);
                // Intensity is capped at 1.5 before the lamp scale, so a scale of 2 gives at most
                // 3.
                json.WriteNumber("intensity", MathF.Min(fixture.Intensity, 1.5f) * lampScale);
                json.WriteNumber("reach", fixture.Radius * lampRange);
                json.WriteNumber("extent", fixture.Extent);
                json.WriteNumber("area", fixture.Area);
                // Without photocells, a switchboard or a level, lamps are written as not following
                // daylight, fully on (level 1) and supplied.
                json.WriteBoolean("followsDaylight", _lamps.Daylight.Photocells?.Follows(i) ?? false);
                json.WriteBoolean("underRoof", LampDaylightControl.IsUnderRoof(fixture, _shelterField));
                json.WriteBoolean("indoors", LampDaylightControl.IsIndoors(fixture, _shelterField, _mission.EffectWalls));
                json.WriteNumber("level", _gi.LampSwitchboard?.LevelOf(i) ?? 1f);
                json.WriteBoolean("supplied", _gi.LampSwitchboard?.IsSupplied(i) ?? true);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
            // Logged inside the using block, before the writer and the file are flushed and
            // closed.
            _logger.Information("Desktop",
                $"Wrote the frame's lighting ({_gi.LightFixtures.Count} lamp(s)) to {path}.");
        }
    }

    private static void WriteVector(Utf8JsonWriter json, string name, Vector3f value)
    {
        json.WriteStartArray(name);
        json.WriteNumberValue(value.X);
        json.WriteNumberValue(value.Y);
        json.WriteNumberValue(value.Z);
        json.WriteEndArray();
    }
}
