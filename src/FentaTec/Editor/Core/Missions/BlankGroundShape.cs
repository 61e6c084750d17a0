namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// The ground of a blank mission.
/// The relief is deterministic value noise over a 2-D lattice, seeded by the blank's own seed and sampled at the point being shaped, so the same mission always has the same ground.
/// </summary>
public static class BlankGroundShape
{
    /// <summary>
    /// The maximum relief in metres above or below the start height.
    /// </summary>
    public const double AmplitudeMetres = 25;

    /// <summary>
    /// The lattice spacing in metres of the lowest octave.
    /// </summary>
    public const double WavelengthMetres = 420;

    /// <summary>
    /// The metres over which the ground eases back to its original height approaching the grid edge.
    /// </summary>
    public const double EdgeMetres = 100;

    // Within PadMetres of a pad the relief is off, easing in over PadEaseMetres beyond it.
    private const double PadMetres = 22;
    private const double PadEaseMetres = 60;
    private const int Octaves = 5;

    /// <summary>
    /// The height one terrain point takes in a blank mission.
    /// </summary>
    public static double Height(
        BlankGround ground, int seed, double x, double y, double original, double startHeight,
        IReadOnlyList<(double X, double Y)> pads, double edgeDistance = double.PositiveInfinity)
    {
        ArgumentNullException.ThrowIfNull(pads);
        // Flat ground always returns the original height, even near the grid edge.
        if (ground == BlankGround.Flat)
            return original;
        double generated = startHeight;
        if (ground == BlankGround.Seeded)
        {
            // The weight of the relief, smallest near the closest pad.
            double pinned = 1;
            foreach ((double padX, double padY) in pads)
                pinned = Math.Min(pinned, SmoothStep(PadMetres, PadMetres + PadEaseMetres,
                    Math.Sqrt(((x - padX) * (x - padX)) + ((y - padY) * (y - padY)))));
            generated += Noise(seed, x, y) * AmplitudeMetres * pinned;
        }
        // At the grid edge the original height is kept, and from 100 m inward the generated height
        // is used in full.
        return original + ((generated - original) * SmoothStep(0, EdgeMetres, edgeDistance));
    }

    /// <summary>
    /// The relief value in -1..1 at one sample point, smoothed value noise over several octaves of halving amplitude.
    /// </summary>
    public static double Noise(int seed, double x, double y)
    {
        double total = 0, amplitude = 1, weight = 0, frequency = 1 / WavelengthMetres;
        for (int octave = 0; octave < Octaves; octave++)
        {
            // Each octave uses its own offset seed so the layers do not line up; octave 1 samples
            // at 210 m spacing with half the weight.
            total += amplitude * ValueNoise(seed + (octave * 1013), x * frequency, y * frequency);
            weight += amplitude;
            amplitude *= 0.5;
            frequency *= 2;
        }
        // Dividing by the weight sum, 1.9375 for five octaves, keeps the result within -1..1.
        return total / weight;
    }

    private static double ValueNoise(int seed, double x, double y)
    {
        int cellX = (int)Math.Floor(x), cellY = (int)Math.Floor(y);
        double fractionX = x - cellX, fractionY = y - cellY;
        // The smoothstep curve removes the creases a straight blend leaves at every lattice crossing.
        double weightX = fractionX * fractionX * (3 - (2 * fractionX));
        double weightY = fractionY * fractionY * (3 - (2 * fractionY));
        double low = double.Lerp(Lattice(seed, cellX, cellY), Lattice(seed, cellX + 1, cellY), weightX);
        double high = double.Lerp(Lattice(seed, cellX, cellY + 1), Lattice(seed, cellX + 1, cellY + 1), weightX);
        return double.Lerp(low, high, weightY);
    }

    // A stateless integer hash of the lattice point, so the shape a point takes never depends on evaluation order.
    private static double Lattice(int seed, int x, int y)
    {
        uint hash = (uint)seed * 0x9E37_79B1u;
        hash ^= (uint)x * 0x85EB_CA77u;
        hash = (hash << 13) | (hash >> 19);
        hash ^= (uint)y * 0xC2B2_AE3Du;
        hash ^= hash >> 16;
        hash *= 0x7FEB_352Du;
        hash ^= hash >> 15;
        hash *= 0x846C_A68Bu;
        hash ^= hash >> 16;
        // The hash maps to -1 at zero and to 1 at its maximum.
        return (hash / (double)uint.MaxValue * 2) - 1;
    }

    private static double SmoothStep(double from, double to, double value)
    {
        double fraction = Math.Clamp((value - from) / (to - from), 0, 1);
        // The ease is flat at both ends; a value halfway between the bounds gives 0.5.
        return fraction * fraction * (3 - (2 * fraction));
    }
}
