using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Sine lookup over a 4096-entry f32 table, with linear interpolation between entries.
/// </summary>
public static class Igi2SineTable
{
    /// <summary>The sine-table size.</summary>
    public const int Steps = 4096;

    /// <summary>
    /// The angle, in radians, between two adjacent table entries.
    /// </summary>
    public const double Step = 0.0015339808305725455;

    private static readonly float[] Sines = Build();

    /// <summary>
    /// The interpolated sine at an angle given in table-step units.
    /// </summary>
    /// <param name="steps">The angle in table-step units.</param>
    /// <returns>The interpolated sine value for <paramref name="steps"/>.</returns>
    public static X87Single At(X87Single steps)
    {
        // The integer part selects the entry, and the remainder, steps minus index, is the
        // interpolation weight.
        var index = X87Single.ToInt32(steps);
        // Steps is a power of two, so the mask wraps any int, including negatives, into 0..4095.
        // For example, -1 maps to 4095 and 4096 maps to 0.
        var entry = index & (Steps - 1);
        // The next entry wraps the same way, so entry 4095 interpolates toward entry 0 and the
        // table stays continuous over a full turn.
        var difference = (X87Single)(Sines[(entry + 1) & (Steps - 1)] - Sines[entry]);
        return ((steps - (X87Single)(float)index) * difference) + (X87Single)Sines[entry];
    }

    /// <summary>
    /// The sum of two interpolated sines. Both interpolation terms are added first, then
    /// the two table entries, in the order chosen by <paramref name="secondSineFirst"/>.
    /// </summary>
    /// <param name="first">The first interpolated sine angle, in table-step units.</param>
    /// <param name="second">The second interpolated sine angle, in table-step units.</param>
    /// <param name="secondSineFirst">Whether to add the second angle's sine before the first's.</param>
    /// <returns>The sum of the two interpolated sine values.</returns>
    public static X87Single Sum(X87Single first, X87Single second, bool secondSineFirst = false)
    {
        var firstIndex = X87Single.ToInt32(first);
        var secondIndex = X87Single.ToInt32(second);
        // Both interpolation terms are summed before either table entry is added. This grouping,
        // and the order of the final two additions, fixes the rounding of the result.
        var sum = ((first - (X87Single)(float)firstIndex) * (X87Single)Rise(firstIndex))
            + ((second - (X87Single)(float)secondIndex) * (X87Single)Rise(secondIndex));
        return secondSineFirst
            ? sum + (X87Single)Sine(secondIndex) + (X87Single)Sine(firstIndex)
            : sum + (X87Single)Sine(firstIndex) + (X87Single)Sine(secondIndex);
    }

    /// <summary>One table entry, with the index wrapped to <c>0..4095</c>.</summary>
    /// <param name="index">The angle in table-step units.</param>
    /// <returns>The table's sine value for <paramref name="index"/>.</returns>
    public static float Sine(int index)
    {
        return Sines[index & (Steps - 1)];
    }

    /// <summary>
    /// The slope between two adjacent table entries: <c>sin(index + 1 mod 4096) - sin(index mod 4096)</c>.
    /// </summary>
    /// <param name="index">The angle in table-step units.</param>
    /// <returns>The interpolation slope at <paramref name="index"/>.</returns>
    public static float Rise(int index)
    {
        // Both indices are masked separately. At index 4095 this gives Sines[0] minus Sines[4095].
        return Sines[(index + 1) & (Steps - 1)] - Sines[index & (Steps - 1)];
    }

    private static float[] Build()
    {
        var sines = new float[Steps];
        for (var index = 0; index < Steps; index++)
        {
            // Step is 2π/4096, so index 1024 is π/2 and 1.0 is stored there. Each sine is computed
            // in double and then narrowed to float.
            sines[index] = (float)Math.Sin(index * Step);
        }

        return sines;
    }
}
