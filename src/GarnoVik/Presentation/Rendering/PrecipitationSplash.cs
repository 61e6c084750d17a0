/*
 * Mutable state for one precipitation splash: its position, velocity, age, life, radius, variant,
 * and small and U-flip flags.
 */
using GarnoVik.Core.Numerics;

namespace GarnoVik.Presentation.Rendering;

internal struct PrecipitationSplash
{
    public double X;
    public double Y;
    public double Z;
    public Vector3f Velocity;
    public float Age;
    public float Life;
    public float Radius;
    public int Variant;
    public bool Small;
    public bool FlipU;
}
