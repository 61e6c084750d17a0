using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// The dust a building gives back when it goes: a dense, heavy column that heaves up where
/// the footprint stood and rides there for a moment before it is washed away. Its own clock,
/// like every other effect here; its own seed, so everyone's hangs the same way.
/// </summary>
public sealed class CollapseCloud
{
    private float _footprintMetres;
    private float _heightMetres;

    public CollapseCloud(Vector3d groundMetres, float footprintMetres, float heightMetres, uint seed, int delayTicks)
    {
        _footprintMetres = footprintMetres;
        _heightMetres = heightMetres;
        GroundMetres = groundMetres;
        Seed = seed;
        // A delay makes Ticks negative, so Age stays below zero until the cloud is due. Density is
        // 0 over that time.
        Ticks = -Math.Max(delayTicks, 0);
    }

    public Vector3d GroundMetres { get; }
    public uint Seed { get; }

    public int Ticks { get; private set; }

    public void Tick() => Ticks++;

    public float Age(float blend) => (Ticks + Math.Clamp(blend, 0f, 1f)) / BombBlast.TickRate;

    /// <summary>The head of it: the collapse racing along the ground then rolling on outward.</summary>
    public float RadiusMetres(float age)
        => _footprintMetres * (0.55f + 1.05f * (1f - MathF.Exp(-MathF.Max(age, 0f) / 0.9f)) + 0.04f * MathF.Max(age, 0f));

    /// <summary>Heaves up almost at once, then hangs longer than the blast's own aftermath.</summary>
    public float HeightMetres(float age)
        => MathF.Max(_heightMetres, 3f) * (0.45f + 0.85f * BombBlast.Smooth(0f, 2.5f, age) - 0.2f * BombBlast.Smooth(4f, 14f, age));

    /// <summary>
    /// Density is 0 at or before age 0 and peaks by 0.5 s. By 14 s it has thinned to 25%, and it
    /// stays there from then on.
    /// </summary>
    public static float Density(float age)
        => age <= 0f ? 0f : BombBlast.Smooth(0f, 0.5f, age) * (1f - 0.75f * BombBlast.Smooth(3f, 14f, age));
}
