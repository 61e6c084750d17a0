namespace FentaTec.Rendering;

/// <summary>
/// Per mission time-of-day override, the engine's own dimension (missionbook Display
/// menu; the display options panel's day/night selector).
/// </summary>
public enum MissionTimeOfDay
{
    /// <summary>Level data decides.</summary>
    Default = 0,

    /// <summary>
    /// Overrides the level data to force daytime.
    /// </summary>
    Day = 1,

    Night = 2,
}
