using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;
using FentaTec.Host.Menu;
using FentaTec.Presentation.Cameras;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// The <c>-poidump</c> tool: builds every mission's backdrop as the tooling path does (the
    /// places found from the scene, never taken from the library) and writes them to
    /// <paramref name="path"/> in the layout of <c>menu-cameras.json</c> — one entry a mission with
    /// its orbit, as the library already gives it, and the places found. A mission whose backdrop
    /// does not build is left out with a warning.
    /// </summary>
    private void DumpShowcasePoints(string path, MenuStringTable strings)
    {
        if (_missions is null || _previewContext is not { } context)
        {
            _logger.Warning("Preview", "No missions are loaded; no showcase points were written.");
            return;
        }

        using var loader = new MissionPreviewLoader(_gamePath, _missions, _mission.MagicObjects, _baked.ProbeCache, _menuCameras, context, _logger, _work);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        using var stream = File.Create(path);
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        json.WriteStartArray();
        int written = 0;
        foreach (MissionDescriptor mission in _missions.Missions)
        {
            if (_window.IsClosing)
            {
                break;
            }

            MissionPreview? preview;
            try
            {
                preview = loader.BuildForTooling(mission.Id);
            }
            catch (Exception exception) when (exception is EngineFatalException or IOException or InvalidDataException)
            {
                _logger.Warning("Preview", $"Mission {mission.Id} '{strings.Get(mission.Name)}' did not build: {exception.Message}");
                continue;
            }

            if (preview is null)
            {
                continue;
            }

            MenuCameraSpec orbit = _menuCameras.For(mission.Id, context.TitleId);
            json.WriteStartObject();
            json.WriteNumber("mission", mission.Id);
            json.WriteString("title", context.TitleId);
            json.WriteNumber("radius", orbit.Radius);
            json.WriteNumber("height", orbit.Height);
            json.WriteNumber("speed", orbit.SpeedRadiansPerSecond);
            json.WriteNumber("startAngle", orbit.StartAngleRadians);
            json.WriteNumber("pitchBias", orbit.PitchBiasRadians);
            json.WriteStartArray("points");
            foreach (ShowcasePoint point in preview.PointsOfInterest)
            {
                json.WriteStartObject();
                json.WriteNumber("x", point.Centre.X);
                json.WriteNumber("y", point.Centre.Y);
                json.WriteNumber("z", point.Centre.Z);
                json.WriteNumber("radius", point.Orbit.Radius);
                json.WriteNumber("height", point.Orbit.Height);
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
            written++;
            _logger.Information("Preview", $"Mission {mission.Id} '{strings.Get(mission.Name)}': {preview.PointsOfInterest.Count} showcase point(s).");
        }

        json.WriteEndArray();
        _logger.Information("Preview", $"Wrote the showcase points of {written} mission(s) to {path}.");
    }
}
