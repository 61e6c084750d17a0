/*
 * An explosion tied to its explosion world. The base class gets the world's random generator and
 * the request's count and period, and when the explosion goes off it calls back into the world
 * with itself.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Explosion record.</summary>
public sealed class Igi2Explosion : Explosion0
{
    private readonly Igi2ExplosionWorld _world;

    internal Igi2Explosion(Igi2ExplosionWorld world, Igi2ExplosionRequest request, Vector3f direction, ExplosionFragments fragments)
        : base(world.Random, request.Count, request.Period)
    {
        _world = world;
        Request = request;
        Direction = direction;
        Fragments = fragments;
    }

    /// <summary>Explosion request.</summary>
    public Igi2ExplosionRequest Request { get; }

    /// <summary>Explosion direction.</summary>
    public Vector3f Direction { get; }

    /// <summary>Fragment tables.</summary>
    public ExplosionFragments Fragments { get; }

    /// <summary>
    /// Hands the whole explosion back to the owning world.
    /// </summary>
    protected override void GoOff() => _world.GoOff(this);
}
