using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// The heap a collapsed wall leaves: a low dome over an uneven outline, rising out of the ground
/// over its first ticks. Offsets and heights are in world units, about <see cref="GroundUnits"/>.
/// </summary>
internal sealed class RubbleMound
{
    /// <summary>Ticks the heap takes to rise to its full height.</summary>
    private const int RiseTicks = 45;

    /// <summary>How many waves run round the outline.</summary>
    private const int Lobes = 3;

    private readonly float[] _phases = new float[Lobes];
    private readonly float[] _amounts = new float[Lobes];
    private int _ticks;

    public RubbleMound(Vector3d groundUnits, double radiusUnits, double heightUnits, uint seed)
    {
        GroundUnits = groundUnits;
        RadiusUnits = Math.Max(radiusUnits, 1d);
        HeightUnits = Math.Max(heightUnits, 0d);
        Seed = seed;
        var random = new IgiRandom(seed);
        for (int lobe = 0; lobe < Lobes; lobe++)
        {
            _phases[lobe] = random.NextSingle() * MathF.Tau;
            // Each wave swells the edge by at most 9%, so the outline stays between 73% and 127%.
            _amounts[lobe] = 0.03f + (random.NextSingle() * 0.06f);
        }
    }

    /// <summary>The ground point the heap stands on, in world units.</summary>
    public Vector3d GroundUnits { get; }

    /// <summary>The heap's mean radius.</summary>
    public double RadiusUnits { get; }

    /// <summary>The heap's height at its middle, when risen.</summary>
    public double HeightUnits { get; }

    /// <summary>The seed its outline and its chips are drawn from.</summary>
    public uint Seed { get; }

    /// <summary>How far the outline reaches along <paramref name="angle"/>, as a share of the mean radius.</summary>
    public double EdgeAt(float angle)
    {
        double edge = 1d;
        for (int lobe = 0; lobe < Lobes; lobe++)
        {
            edge += _amounts[lobe] * Math.Sin(((lobe + 2) * angle) + _phases[lobe]);
        }

        return edge;
    }

    /// <summary>
    /// The heap's height at an offset from its ground point, risen in full: the dome falls smoothly
    /// from the middle to nothing at the outline.
    /// </summary>
    public double HeightAt(double dx, double dy)
    {
        double distance = Math.Sqrt((dx * dx) + (dy * dy));
        float angle = MathF.Atan2((float)dy, (float)dx);
        double reach = RadiusUnits * EdgeAt(angle);
        double across = distance / Math.Max(reach, 1d);
        if (across >= 1d)
        {
            return 0d;
        }

        double falloff = 1d - (across * across);
        return HeightUnits * falloff * falloff;
    }

    /// <summary>Advances the heap's rise one tick.</summary>
    public void Tick()
    {
        if (_ticks < RiseTicks)
        {
            _ticks++;
        }
    }

    /// <summary>How far risen the heap is, 0 to 1, <paramref name="blend"/> of the way through the current tick.</summary>
    public float Risen(float blend)
    {
        float ticks = Math.Min(_ticks - 1 + Math.Clamp(blend, 0f, 1f), RiseTicks);
        float t = Math.Clamp(ticks / RiseTicks, 0f, 1f);
        // Eased out: the heap comes up fast and settles.
        return 1f - ((1f - t) * (1f - t));
    }
}
