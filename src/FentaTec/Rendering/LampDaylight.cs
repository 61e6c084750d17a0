namespace FentaTec.Rendering;

/// <summary>
/// How pooled lights shade where the sky is bright. The pure policy's functions are the
/// whole story; see <see cref="LampLighting.PackBlock(IReadOnlyList{LampLight}, byte)"/>
/// for the wTotal table.
/// </summary>
public enum LampDaylight
{
    /// <summary>wTotal == 0x200: day washes lamps away. The default, and what the dim
    /// viewer did before the rule existed - so defaults change nothing.</summary>
    Off = 0,

    /// <summary>Daylight scales down only where the sky is actually seen
    /// (missionref invariant 4b): a street lamp still carries a bright night.</summary>
    Outdoors = 1,

    /// <summary>The probe's raw daylight: every lamp off a sunlit surface carries a
    /// bright day - the game's own arithmetic. A tool control, not a recommendation.</summary>
    Everywhere = 2,
}
