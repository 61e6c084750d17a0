namespace FentaTec.Rendering;

/// <summary>Mission.json's weather vocabulary (missionbook). Rain and Snow are the renderer's
/// two weather systems.</summary>
public enum WeatherKind
{
    /// <summary>
    /// Unlike MissionWeather, this has no Default entry; Rain is zero.
    /// </summary>
    Rain = 0,
    Snow = 1,
}
