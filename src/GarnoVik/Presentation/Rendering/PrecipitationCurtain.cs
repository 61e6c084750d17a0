/*
 * Holds one precipitation curtain's position in doubles plus a float seed.
 */
namespace GarnoVik.Presentation.Rendering;

internal struct PrecipitationCurtain
{
    public double X;
    public double Y;
    public double Z;
    public float Seed;
}
