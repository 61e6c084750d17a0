namespace FentaTec.Rendering;

/// <summary>
/// Conditions a mission asks for: the time of day, the weather.
/// </summary>
/// <remarks>
/// The mission's content file (<c>*.GAM</c>) chooses the level's time of day and weather
/// itself (<c>level.time</c>, <c>level.weather</c>), overriding the level file's own values.
/// </remarks>
/// <param name="TimeOfDay"><see cref="MissionTimeOfDay.Default"/> keeps the level file's hour;
/// the other values force the sun's window.</param>
/// <param name="Weather"><see cref="MissionWeather.Default"/> keeps the level file's weather
/// preference; the other values force that state.</param>
public readonly record struct MissionConditions(MissionTimeOfDay TimeOfDay, MissionWeather Weather) : IEquatable<MissionConditions>
{
    /// <summary>The hour of sunrise on the clock.</summary>
    public const float SunriseHour = 6f;
    /// <summary>The hour of sunset on the clock.</summary>
    public const float SunsetHour = 18f;
    /// <summary>How far past sunrise or sunset a forced day or night starts.</summary>
    public const float HorizonOffsetHours = 1f;

    /// <summary>Conditions that change nothing: the level file's own.</summary>
    public static MissionConditions Default => new(MissionTimeOfDay.Default, MissionWeather.Default);

    /// <summary>The clock hour a forced day or night starts at, or <c>-1</c> where
    /// the level file's own hour stands.</summary>
    public float StartHour => TimeOfDay switch
    {
        MissionTimeOfDay.Day => SunriseHour + HorizonOffsetHours,
        MissionTimeOfDay.Night => SunsetHour + HorizonOffsetHours,
        _ => -1f,
    };

    /// <summary>The weather style the mission forces, or the level's <paramref name="preference"/>
    /// where it forces none.</summary>
    public WeatherKind WeatherStyle(WeatherKind preference) => Weather switch
    {
        MissionWeather.Rain => WeatherKind.Rain,
        MissionWeather.Snow => WeatherKind.Snow,
        _ => preference,
    };

    /// <summary>Whether weather is part of the conditions: clear sky counts, as a forced answer.</summary>
    public bool ForcesWeather => Weather != MissionWeather.Default;
}
