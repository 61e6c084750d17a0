using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Cameras;

// Framerate-independent low-frequency value noise: fixed random knots in game time,
// smoothstep-interpolated, and summed over two incommensurate octaves so the motion is
// aperiodic.
public sealed class SmoothValueNoise
{
    /// <summary>
    /// Knots repeat every 64 steps of the coordinate, so one octave on its own is periodic.
    /// </summary>
    private const int TableSize = 64;
    private const float OctaveRatio = 2.37f;
    private const float OctaveWeight = 0.35f;
    private readonly float[] _noise = new float[TableSize];

    public SmoothValueNoise(uint seed)
    {
        var random = new IgiRandom(seed);
        for (var i = 0; i < _noise.Length; i++)
        {
            // Maps each knot to [-1, 1).
            _noise[i] = random.NextSingle() * 2f - 1f;
        }
    }

    public float Channel(float seconds, float frequency, float phase)
    {
        // Normalised so the summed octaves stay within [-1, 1].
        return (Octave(seconds, frequency, phase) + OctaveWeight * Octave(seconds, frequency * OctaveRatio, phase + 11f)) / (1f + OctaveWeight);
    }

    private float Octave(float seconds, float frequency, float phase)
    {
        var coordinate = seconds * frequency + phase;
        // Floor rather than a cast, so negative coordinates still pick the knot below, with t in
        // [0, 1).
        var knot = MathF.Floor(coordinate);
        var integer = (int)knot;
        var t = coordinate - knot;
        // Adds TableSize after the modulo because C# % keeps the sign, so -1 maps to 63.
        var a = _noise[(integer % TableSize + TableSize) % TableSize];
        var b = _noise[((integer + 1) % TableSize + TableSize) % TableSize];

        // Hermite smoothstep between neighbouring knots.
        var blend = t * t * (3f - 2f * t);
        return a + (b - a) * blend;
    }
}
