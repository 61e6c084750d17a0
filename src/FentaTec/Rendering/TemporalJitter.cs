namespace FentaTec.Rendering;

/// <summary>
/// The temporal anti-aliasing pass's sub-pixel phase sequence: the Halton 2,3 sequence,
/// returned as pixel offsets in [-0.5, 0.5).
/// </summary>
public static class TemporalJitter
{
    /// <summary>The Halton horizon: one full sequence is 16 distinct phases.</summary>
    public const int Length = 16;

    /// <summary>The offsets for a 0-based frame number, over the fixed Halton horizon.</summary>
    public static (float X, float Y) At(int frame) => At(frame, Length);

    /// <summary>
    /// The offsets for a 0-based frame number over a configurable horizon of at least one
    /// phase. The first 16 values of any horizon ≥ 16 match those of the fixed
    /// <see cref="Length"/>.
    /// </summary>
    public static (float X, float Y) At(int frame, int phases)
    {
        // The uint casts keep a negative frame from giving a negative remainder, and the Max guard
        // turns zero or negative phases into one. The +1 skips Halton index 0, which would give
        // (-0.5, -0.5).
        int phase = (int)((uint)frame % (uint)Math.Max(1, phases)) + 1;
        return (Halton(phase, 2) - 0.5f, Halton(phase, 3) - 0.5f);
    }

    /// <summary>
    /// The radical-inverse Halton sequence value at a (1-based) index for a radix.
    /// </summary>
    public static float Halton(int index, int radix)
    {
        float value = 0f;
        float weight = 1f / radix;
        for (int i = index; i > 0; i /= radix)
        {
            // Each digit of the index in this radix is mirrored past the radix point. Example:
            // index 3, radix 2 is binary 11, giving 0.5 + 0.25 = 0.75.
            value += (i % radix) * weight;
            weight /= radix;
        }
        return value;
    }
}
