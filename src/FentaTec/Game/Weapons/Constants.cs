namespace FentaTec.Game.Weapons;

/// <summary>
/// The whole-number rates the weapons' simulation converts by: ticks to the second and world
/// units to the metre. Held as floats, so a division by either keeps its fraction (a 15-tick arm
/// time gives half a second).
/// </summary>
public static class Constants
{
    /// <summary>Simulation ticks to the second.</summary>
    public const float IntegerTicksPerSecond = 30f;

    /// <summary>World units to the metre.</summary>
    public const float IntegerUnitsPerMetre = 4096f;
}
