/*
 * Bit flags for 2D particles; each is a distinct single bit, so they combine with bitwise OR.
 */
namespace FentaTec.Game.World.Particles;

public static class Particle2DFlags
{
    public const int Additive = 0x8;
    public const int Darkening = 0x10;
    public const int DepthTested = 0x40000;
    public const int FadesByOpacity = 0x80000;
    public const int Filtered = 0x1000000;
}
