using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The wave function of an I.G.I. 2 water sheet, sampled for height and
/// surface normal at any point and time.
/// </summary>
public sealed class Igi2WaterWaveField
{
    public const float PhaseScale = 8192f;
    public const float AttenuationScale = 1f / 4096f;
    public const float SampleScale = 40.96f;

    private readonly Igi2WaterWaveTrain[] _trains;

    private Igi2WaterWaveField(Igi2WaterWaveTrain[] trains, float phase, float attenuation, float sampleStep)
    {
        _trains = trains;
        Phase = phase;
        AttenuationPerUnit = attenuation;
        SampleStep = sampleStep;
    }

    public IReadOnlyList<Igi2WaterWaveTrain> Trains => _trains;

    public float Phase { get; }
    public float AttenuationPerUnit { get; }

    public float SampleStep { get; }

    public bool IsFlat => _trains.Length == 0;

    public static Igi2WaterWaveField For(Igi2WaterSheet sheet)
    {
        // Only the first four waves of a sheet are used; any beyond that are dropped, and a sheet
        // with no waves yields a flat field.
        var count = Math.Min(sheet.Waves.Count, 4);
        var trains = new Igi2WaterWaveTrain[count];
        float frequencySum = 0;

        for (var index = 0; index < count; index++)
        {
            var wave = sheet.Waves[index];
            var angle = wave.Angle * 2f * MathF.PI;
            trains[index] = new Igi2WaterWaveTrain(
                MathF.Sin(angle),
                MathF.Cos(angle),
                2f * MathF.PI / (wave.Frequency * 4096f),
                wave.Amplitude * 4096f,
                wave.Speed);
            frequencySum += wave.Frequency;
        }

        // The finite-difference step grows with the mean frequency: two waves of frequency 1 and 3
        // give 40.96 / 2 * 4 = 81.92 units.
        var step = count == 0 ? 0f : SampleScale / count * frequencySum;
        // The sheet radius, doubled, is added to every train's projected position as a fixed
        // spatial offset.
        var phase = (float)(sheet.Radius * 2.0);
        return new Igi2WaterWaveField(trains, phase, sheet.FadeOut * AttenuationScale, step);
    }

    /// <summary>
    /// The water height at a point. <paramref name="radius"/> is the horizontal
    /// range from the centre, which scales every train through
    /// <see cref="AttenuationAt"/>.
    /// </summary>
    public float HeightAt(float x, float y, double seconds, float radius = 0f)
    {
        var attenuation = AttenuationAt(radius);
        float height = 0f;
        for (var index = 0; index < _trains.Length; index++)
        {
            var train = _trains[index];
            var argument = ((x * train.DirectionX) + (y * train.DirectionY) + Phase) * train.SpatialFrequency
                + ((float)seconds * train.Speed);
            // Every train shares the same attenuation, so the fade scales the whole sum rather
            // than each train separately.
            height += MathF.Sin(argument) * train.AmplitudeUnits * attenuation;
        }

        return height;
    }

    /// <summary>
    /// The fade coefficient: <c>1</c> near the centre, falling off as the
    /// inverse of the scaled range beyond it.
    /// </summary>
    public float AttenuationAt(float radius)
    {
        // Stays at 1 until radius * AttenuationPerUnit reaches 1. Past that it is its inverse, so
        // with FadeOut 4096 a radius of 4 gives 0.25.
        var attenuation = radius * AttenuationPerUnit;
        return attenuation < 1f ? 1f : 1f / attenuation;
    }

    /// <summary>
    /// The slope normal: the cross product of the finite differences in X and
    /// Y, one sample step apart. Unit length, always.
    /// </summary>
    public Vector3f NormalAt(float x, float y, double seconds, float radius = 0f)
    {
        // A flat field also has a step of zero, which would make the raw vector all zeros.
        if (IsFlat)
        {
            return Vector3f.UnitZ;
        }

        var height = HeightAt(x, y, seconds, radius);
        // These are forward differences only, so the normal leans slightly towards +X and +Y
        // compared with a centred estimate.
        var slopeX = HeightAt(x + SampleStep, y, seconds, radius) - height;
        var slopeY = HeightAt(x, y + SampleStep, seconds, radius) - height;

        // (-s * slopeX, -s * slopeY, s * s), scaled back to unit.
        var raw = new Vector3f(
            -SampleStep * slopeX,
            -SampleStep * slopeY,
            SampleStep * SampleStep);
        var length = MathF.Sqrt((raw.X * raw.X) + (raw.Y * raw.Y) + (raw.Z * raw.Z));
        // The zero-length fallback guards the division; with a non-zero step the Z component is
        // always positive.
        return length > 0 ? new Vector3f(raw.X / length, raw.Y / length, raw.Z / length) : Vector3f.UnitZ;
    }

    public override string ToString() => $"I.G.I. 2 water, {_trains.Length} wave train(s)";
}
