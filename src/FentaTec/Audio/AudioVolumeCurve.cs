namespace FentaTec.Audio;

/// <summary>
/// The volume curve: gains converted to a logarithmic level, 1000 units per
/// halving, through a lookup table with one entry per 0.0001 of gain.
/// </summary>
public static class AudioVolumeCurve
{
    /// <summary>Entries in the lookup table: one per 0.0001 of gain, from 0 to 1.</summary>
    public const int EntryCount = 10000 + 1;

    /// <summary>The floor; levels at or below it are heard as silence.</summary>
    public const int MinimumMillibels = -10000;

    /// <summary>A gain of 1.0.</summary>
    public const int MaximumMillibels = 0;

    /// <summary>Level units per halving of the gain.</summary>
    public const int UnitsPerHalving = 1000;

    /// <summary>Units per halving over ln 2: turns a natural log into level units.</summary>
    private const double NaturalLogScale = 1442.695040888849;

    /// <summary>The level a gain is played at.</summary>
    /// <param name="gain">A gain between 0 and 1.</param>
    /// <returns>The floor for 0, negative gains and NaN; 0 at 1 and above.</returns>
    public static int ToMillibels(float gain)
    {
        // NaN fails every comparison, so it has to be tested on its own; otherwise it would fall
        // through to the cast.
        if (float.IsNaN(gain) || gain <= 0f)
        {
            return MinimumMillibels;
        }
        // Truncates towards zero. For example, 0.5 gives index 5000, which is about -1000, one
        // halving. Gains above 1 clamp to the last entry, 0.
        int index = (int)(gain * 10000f);
        return Table[Math.Clamp(index, min: 0, max: EntryCount - 1)];
    }

    /// <summary>The amplitude a level is heard at.</summary>
    /// <param name="millibels">0 or below.</param>
    /// <returns><c>pow(2, level / 1000)</c>, and exact silence at the floor and below.</returns>
    public static float ToGain(int millibels) =>
        millibels > MinimumMillibels ? (float)Math.Pow(2d, millibels / 1000d) : 0f;

    /// <summary>
    /// <paramref name="gain"/> as it is played: rounded through the level table.
    /// </summary>
    public static float Quantise(float gain) => ToGain(ToMillibels(gain));

    /// <summary>The level for a pan position.</summary>
    /// <param name="pan">-1 (left) … 1 (right).</param>
    /// <param name="reverseStereo">The output-channel swap.</param>
    /// <returns>
    /// The level of <c>1 - |pan|</c>, signed by side: positive to the right,
    /// negative to the left; the sign flips when the stereo is reversed.
    /// </returns>
    public static int PanToMillibels(float pan, bool reverseStereo = false)
    {
        // NaN is treated as centre, which gives level 0 and a positive side.
        pan = float.IsNaN(pan) ? 0f : Math.Clamp(pan, min: -1f, max: 1f);
        // A pan of exactly 0 counts as the right side, so the centre returns +0.
        int side = pan >= 0f ? 1 : -1;
        // This is the attenuation of the far channel. For example, a pan of 0.5 gives
        // ToMillibels(0.5), about -1000, on the left.
        int level = ToMillibels(1f - Math.Abs(pan));
        return side * (reverseStereo ? -1 : 1) * -level;
    }

    /// <summary>
    /// The level of each gain <c>i / 10000</c>, clamped to the floor and 0.
    /// </summary>
    private static int[] Build()
    {
        int[] table = new int[EntryCount];
        // The log of 0 is minus infinity, so entry 0 is set to the floor directly.
        table[0] = MinimumMillibels;
        for (int index = 1; index < EntryCount; index++)
        {
            // For example, index 1, a gain of 0.0001, gives about -13288, which the clamp raises
            // to -10000.
            double level = Math.Log(index * 0.0001) * NaturalLogScale;
            // The cast truncates towards zero, so each level rounds up towards 0, which is louder.
            table[index] = Math.Clamp((int)level, MinimumMillibels, max: 0);
        }
        return table;
    }

    /// <summary>
    /// Declared after the constants it uses. As a static readonly field it is built once, before
    /// its first use.
    /// </summary>
    private static readonly int[] Table = Build();
}
