/*
 * Holds a fire ball's position, size and timings, and counts its life down by one tick per Run
 * call: first the delay, then the lifetime, after which Run returns false.
 */
using FentaTec.Core.Numerics;
using FentaTec.Core.Resources;

namespace FentaTec.Game.World;

/// <summary>
/// The burst that replaces a destroyed unit's bodywork.
/// </summary>
/// <remarks>Port of <c>CExplosionFireBall</c>.</remarks>
public sealed class ExplosionFireBall : IDynamicTask
{
    /// <summary>Model name of the burst sprite.</summary>
    public const string Model = "1006_01_1";

    public ExplosionFireBall(Vector3d position, float size, int lifetime, int fadeout, int delay, int animationDuration)
    {
        Position = position;
        Size = size;
        TotalLifetime = lifetime;
        Lifetime = lifetime;
        Fadeout = fadeout;
        Delay = delay;
        AnimationDuration = animationDuration;
    }

    public Vector3d Position { get; }

    public float Size { get; }

    public int TotalLifetime { get; }

    public int Lifetime { get; private set; }

    public int Fadeout { get; }

    public int Delay { get; private set; }

    public int AnimationDuration { get; }

    /// <summary>
    /// With delay 2 and lifetime 3, Run returns true five times and false on the sixth call; Size,
    /// Fadeout and AnimationDuration are not read here.
    /// </summary>
    public bool Run()
    {
        if (Delay > 0)
        {
            Delay--;
            return true;
        }

        if (Lifetime == 0)
        {
            return false;
        }

        Lifetime--;
        return true;
    }
}
