namespace FentaTec.Core.Numerics;

/// <summary>
/// Integer conversions and alignment as the game performs them.
/// </summary>
public static class IgiMath
{
    /// <summary>
    /// Truncates a floating value to signed 64-bit integer, yielding the
    /// hardware's indefinite value when the magnitude is not representable.
    /// </summary>
    public static long Trunc(double value)
    {
        // Both bounds are exact doubles, so anything outside them is
        // unrepresentable and yields the indefinite value.
        return value >= -9.223372036854775808e18 && value < 9.223372036854775808e18
            ? (long)value
            : long.MinValue;
    }

    /// <summary>Truncates to int, or the indefinite int32 the IA-32 conversion
    /// yields when the magnitude is not representable.</summary>
    public static int TruncToInt32(double value)
    {
        // The lower bound is inclusive because -2^31 is representable; 2^31 is not. NaN fails both
        // comparisons and so gives int.MinValue.
        return value >= -2147483648.0 && value < 2147483648.0
            ? (int)value
            : int.MinValue;
    }

    /// <summary>Truncates a single-precision value to int, as
    /// <see cref="TruncToInt32(double)"/> does a double - the widening is
    /// exact, so the two can never disagree.</summary>
    public static int TruncToInt32(float value) => TruncToInt32((double)value);

    /// <summary>Rounds <paramref name="value"/> up to a power-of-two
    /// alignment.</summary>
    public static int AlignUp(int value, int alignment)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        // The mask below is valid only for a power of two; for example, 13 aligned to 8 gives (13
        // + 7) & ~7 = 16.
        if (!IsPowerOfTwo(alignment))
        {
            throw new ArgumentOutOfRangeException(
                nameof(alignment),
                alignment,
                "Alignment must be a positive power of two.");
        }

        // Values within alignment - 1 of int.MaxValue wrap around and come out negative.
        return (value + (alignment - 1)) & ~(alignment - 1);
    }

    /// <summary>Whether <paramref name="value"/> is a positive power of
    /// two.</summary>
    public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;
}
