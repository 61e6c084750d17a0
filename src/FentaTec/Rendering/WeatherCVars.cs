/*
 * Declares archived console variables for level weather: whether particle weather runs, rain or
 * snow, fall speed, forcing weather into every level, the storm, ground wetness and storm
 * intensity. Storm and wetness are also registered with the default graphics preset registry, each
 * along with four string values.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;

namespace FentaTec.Rendering;

/// <summary>
/// CVars for the level's rain, snow and storm: whether and how hard it falls.
/// </summary>
[CVarContainer]
public static class WeatherCVars
{
    /// <summary>
    /// Expression-bodied, so each use reads GraphicsPresetRegistry.Default afresh rather than
    /// keeping a copy.
    /// </summary>
    static GraphicsPresetRegistry Presets => GraphicsPresetRegistry.Default;

    public static readonly BoolCVar WeatherEnabled = CVar.Bool(
        "r_weather_enabled", true, CVarOptions.Archive,
        "Enable the level's rain or snow particle weather.");

    public static readonly EnumCVar<WeatherKind> WeatherStyle = CVar.Choice(
        "r_weather_kind", WeatherKind.Rain, CVarOptions.Archive,
        "Choose rain or snow for the active level weather descriptor.");

    /// <summary>
    /// The minimum and maximum arguments bound the multiplier to 0 through 2, with 1 as the
    /// default.
    /// </summary>
    public static readonly NumericCVar<float> WeatherSpeed = CVar.Float(
        "r_weather_speed", 1f, minimum: 0f, maximum: 2f, CVarOptions.Archive,
        "Weather particle speed multiplier: 0 stops falling, 1 is the tuned speed, 2 is twice as fast.");

    public static readonly BoolCVar WeatherForce = CVar.Bool(
        "r_weather_force", false, CVarOptions.Archive,
        "Make r_weather_kind fall in every level, not only the ones the retail data gives weather.");

    /// <summary>
    /// Of the four preset strings, only the first turns the storm off.
    /// </summary>
    public static readonly BoolCVar Storm = Presets.Define(CVar.Bool(
        "r_storm", true, CVarOptions.Archive,
        "Use the remastered particle storm instead of the original's rain band."),
        "0", "1", "1", "1");

    /// <summary>
    /// Wetness is off in the first two preset strings and on in the last two.
    /// </summary>
    public static readonly BoolCVar Wetness = Presets.Define(CVar.Bool(
        "r_wetness", true, CVarOptions.Archive,
        "Wet the ground while it rains: darker surfaces, standing water and rain ripples."),
        "0", "0", "1", "1");

    /// <summary>
    /// How much of the storm's own tuned drop rate falls: 0 is dry, 1 is the
    /// full rate.
    /// </summary>
    public static readonly NumericCVar<float> StormIntensity = CVar.Float(
        "r_storm_intensity", 1f, minimum: 0f, maximum: 1f, CVarOptions.Archive,
        "How much of the storm's tuned drop rate falls: 0 is dry, 1 is the full rate.");
}
