namespace FentaTec.Rendering;

/// <summary>
/// Per mission weather override, the engine's own vocabulary (missionbook Display menu): the
/// WEATHER.BIN kind field - NONE/RAIN/SNOW - which the real weather system (Phases 12-13)
/// will consume; the dim viewer patches the same byte and reloads.
/// </summary>
public enum MissionWeather
{
    /// <summary>Level data decides (the WEATHER.BIN default is still set in the controls).</summary>
    Default = 0,

    /// <summary>
    /// Values mirror the WEATHER.BIN kind field, so they must stay numerically stable.
    /// </summary>
    Rain = 1,

    Snow = 2,
}
