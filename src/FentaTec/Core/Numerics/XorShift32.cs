using System.Numerics;
using System.Runtime.CompilerServices;

namespace FentaTec.Core.Numerics;

/// <summary>
/// Marsaglia's <c>xor32</c>: three XOR-shifts over one 32-bit state,
/// cycling through every nonzero state, so the period is <c>2^32 - 1</c> and a
/// zero seed must be substituted by the caller.
/// </summary>
public static class XorShift32
{
    /// <summary>
    /// Advances the state and returns it.
    /// </summary>
    public static uint Next(ref uint state)
    {
        // The shifts 13, 17 and 5 must stay together and in this order for the full period; a zero
        // state stays zero forever.
        state = state ^ (state << 13);
        state = state ^ (state >> 17);
        state = state ^ (state << 5);

        return state;
    }

    /// <summary>Uniform in <c>[0, 1)</c>: the high 24 bits, 2^24 equally spaced steps.</summary>
    public static float NextUnit(ref uint state) => (Next(ref state) >> 8) * (1.0f / (1u << 24));

    /// <summary>Uniform in <c>[-1, 1]</c> on a 16-bit grid.</summary>
    public static float NextSigned(ref uint state) =>
        (Next(ref state) & 0xFFFF) / 32767.5f - 1f;
}
