using System.Buffers.Binary;

namespace FentaTec.Net;

/// <summary>Fixed-point encoding for snapshot fields.</summary>
/// <remarks>
/// <para>Snapshots are the class of message this layer exists to serve, and a full float is four
/// bytes per component when everything the receiver needs survives in far fewer: a position travels
/// within a known arena, so sixteen bits of fraction over that range is fine enough and every byte
/// left over is bandwidth for another entity. The ranges are parameters rather than constants of the
/// type because the same codec serves a position in metres and a health value in hit points.</para>
///
/// <para>Bits are counted rather than named after types because the useful widths ride along with the
/// data: an 11-bit x and an 11-bit y plus a 10-bit height is 4 bytes for a position. Angles have their
/// own sixteen-bit code.</para>
/// </remarks>
public static class Quantize
{
    /// <summary>Encodes a value in [<paramref name="min"/>, <paramref name="max"/>] in the stated bits.</summary>
    public static uint ToBits(float value, float min, float max, int bits)
    {
        double steps = MaxSteps(bits);
        // Math.Round defaults to ToEven; ties are rounded away from zero instead.
        var position = ((double)Math.Clamp(float.IsNaN(value) ? min : value, min, max) - min) / ((double)max - min);
        return (uint)Math.Round(position * steps, MidpointRounding.AwayFromZero);
    }

    /// <summary>Inverse of <see cref="ToBits"/>; out-of-range codes clamp rather than extrapolate.</summary>
    public static float FromBits(uint quantized, float min, float max, int bits)
    {
        double steps = MaxSteps(bits);
        // Example: 8 bits over 0 to 255 gives 255 steps, so code 128 decodes to exactly 128.
        return (float)(min + ((double)max - min) * Math.Min(quantized, steps) / steps);
    }

    /// <summary>Round-trips a value, for writers that must apply what the reader will see.</summary>
    public static float RoundTrip(float value, float min, float max, int bits) =>
        FromBits(ToBits(value, min, max, bits), min, max, bits);

    // Sixteen bits is the normal angle code, 0x8000 being half a turn.
    public static ushort AngleToBits(float radians)
    {
        double turn = radians / (2 * Math.PI);
        // The floor keeps negative angles in one turn; a value rounding to a full turn masks back
        // to 0.
        return (ushort)((uint)Math.Round((turn - Math.Floor(turn)) * 65536) & 0xFFFF);
    }

    /// <summary>
    /// Reading the code as signed maps the upper half to negative angles, giving radians in [-π,
    /// π).
    /// </summary>
    public static float AngleFromBits(ushort code) => (float)((short)code * (2 * Math.PI / 65536));

    /// <summary>
    /// 32 bits would overflow the shift, so it is special-cased to the full unsigned range.
    /// </summary>
    private static double MaxSteps(int bits) => bits >= 32 ? uint.MaxValue : (1u << bits) - 1;
}
