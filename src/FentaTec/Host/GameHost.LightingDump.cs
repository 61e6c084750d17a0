/*
 * Writes the last lit frame's lighting to a JSON file on request: the sun, ambient and night terms
 * from the captured frame, the exposure and local-light console variables, then one entry per
 * level lamp. Lamp entries are filled from several sources that share the fixture index: the
 * fixture list, the daylight photocells, the shelter field and the switchboard. The output is
 * written only when a lit frame was recorded.
 */
using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Host.Lighting;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// Writes the last composed frame's lighting and the level's lamps as
    /// JSON, to seed a desktop renderer's own controls with what the run
    /// actually lit itself with.
    /// </summary>
    private void WriteLightingDump(string path)
    {
        // A run that never lit a frame has no lighting to write.
        if (_dumpLighting is not { } lighting)
        {
            _logger.Warning("Desktop", $"No frame was lit, so there is no lighting to write to {path}.");
            return;
        }

        // Read once, so every lamp is scaled by the same values that are also written at the top
        // level.
        float lampScale = LocalLightCVars.LocalLightScale.Value;
        float lampRange = LocalLightCVars.LocalLightRange.Value;
        // File.Create replaces any existing file. The writer is disposed before the stream, so its
        // buffered JSON is flushed into the still-open file.
        using (var file = File.Create(path))
        using (var json = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("model", lighting.Model.ToString());
            WriteVector(json, "sunDirectionWorld", _dumpWorldSun);
            WriteVector(json, "sunColour", lighting.SunColour);
            json.WriteNumber("lightScale", lighting.Scale);
            WriteVector(json, "ambient", lighting.AmbientColour);
            json.WriteNumber("skyLightIntensity", lighting.SkyLightIntensity);
            // Falls back to the sun colour when no separate atmosphere colour was captured.
            WriteVector(json, "atmosphereSunColour", lighting.AtmosphereSunColour ?? lighting.SunColour);
            var night = lighting.Night;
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
            // The index i is the key that the photocells and switchboard also use for this lamp.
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
                // A lamp that is not directional is written with a zero direction vector.
                WriteVector(json, "direction", fixture.IsDirectional ? fixture.Direction : default);
                WriteVector(json, "colour", fixture.Colour);
                // Capped at 1.5 before scaling: with intensity 2.0 and scale 0.8 the output is 1.5
                // × 0.8 = 1.2.
                json.WriteNumber("intensity", MathF.Min(fixture.Intensity, 1.5f) * lampScale);
                // For example, a radius of 10 with a range of 1.5 is written as a reach of 15.
                json.WriteNumber("reach", fixture.Radius * lampRange);
                json.WriteNumber("extent", fixture.Extent);
                json.WriteNumber("area", fixture.Area);
                // Written as false when the level has no photocells.
                json.WriteBoolean("followsDaylight", _lamps.Daylight.Photocells?.Follows(i) ?? false);
                json.WriteBoolean("underRoof", LampDaylightControl.IsUnderRoof(fixture, _shelterField));
                json.WriteBoolean("indoors", LampDaylightControl.IsIndoors(fixture, _shelterField, _mission.EffectWalls));
                // Without a switchboard, every lamp is written as fully on (level 1) and supplied.
                json.WriteNumber("level", _gi.LampSwitchboard?.LevelOf(i) ?? 1f);
                json.WriteBoolean("supplied", _gi.LampSwitchboard?.IsSupplied(i) ?? true);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
            _logger.Information("Desktop",
                $"Wrote the frame's lighting ({_gi.LightFixtures.Count} lamp(s)) to {path}.");
        }
    }
}
