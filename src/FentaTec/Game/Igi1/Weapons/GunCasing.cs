namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// The launch law for a spent case: a speed drawn from a small range above
/// a minimum, and a pitch drawn in whole degrees.
/// </summary>
public static class GunCasing
{
    public const int SpeedNumerator = 4096000;
    public const int SpeedDenominator = 108000;
    public const int MinimumSpeedKilometresPerHour = 4;
    public const int SpeedRange = 4;
    public const int PitchRangeDegrees = 30;

    /// <summary>Kilometres per hour to world units per tick.</summary>
    public static int SpeedInUnitsPerTick(int kilometresPerHour)
    {
        // Integer maths truncates; example: 4 km/h gives 4096000 * 4 / 108000 = 151 units per
        // tick.
        return SpeedNumerator * kilometresPerHour / SpeedDenominator;
    }

    /// <summary>
    /// The launch speed for a sample in [0, <see cref="SpeedRange"/>), added
    /// to the minimum speed.
    /// </summary>
    public static int LaunchSpeed(int uniformSpeedSample)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(uniformSpeedSample);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(uniformSpeedSample, SpeedRange);

        // Samples 0 to 3 give 4 to 7 km/h, that is 151 to 265 units per tick.
        return SpeedInUnitsPerTick(MinimumSpeedKilometresPerHour + uniformSpeedSample);
    }

    /// <summary>Pitch in radians for a sample in [0, <see cref="PitchRangeDegrees"/>) degrees.</summary>
    public static float LaunchPitch(int uniformPitchSample)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(uniformPitchSample);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(uniformPitchSample, PitchRangeDegrees);

        // Pitch covers 0 to 29 degrees in whole steps.
        return uniformPitchSample * (MathF.PI / 180f);
    }
}
