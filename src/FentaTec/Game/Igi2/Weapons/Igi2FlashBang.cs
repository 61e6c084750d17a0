/*
 * Spawns a flash-bang effect at a fixed position. Prepare asks the explosion world for a smoke
 * particle system. Run then adds three particles with randomised values and plays the flash sound.
 * Prepare must come first, or there is no system to add to; without a system, or when the world
 * has no particle manager, Run plays only the sound.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi2.Weapons;

public sealed class Igi2FlashBang : IDynamicTask
{
    private readonly Igi2ExplosionWorld world;
    private readonly Vector3d position;

    public Igi2FlashBang(Igi2ExplosionWorld world, Vector3d position)
    {
        this.world = world;
        this.position = position;
    }

    public Particle2DSystem? System { get; private set; }

    internal void Prepare() => System = world.Particles?.New("smoke1.spr", false, 0, default, new Vector3f(127f, 127f, 127f), 2457.6f, 2457.6f, 819200f, 16777224, 0, 0.014583333f, 0f, 20, null);

    public bool Run()
    {
        for (int i = 0; i < 3; i++)
        {
            // Each draw keeps the low 16 bits of a random value and scales them by 1/65536 into
            // [0, 1). Adding 1 gives a factor in [1, 2) before the fixed scale factors are
            // applied.
            float t = ((new X87Single((ushort)world.Random.NextRaw()) * new X87Single(1.52587890625e-05) + new X87Single(1)) * new X87Single(1.5) * new X87Single(4096.0 * 1000.0) * new X87Single(9.259259059035685e-06)).F;
            float y = ((new X87Single((ushort)world.Random.NextRaw()) * new X87Single(1.52587890625e-05) + new X87Single(1)) * new X87Single(0.25)).F;
            X87Single random = new X87Single((ushort)world.Random.NextRaw()) * new X87Single(1.52587890625e-05);
            // One draw feeds both terms, so (random − 0.5) doubled spreads z over ±π/72 around a
            // fixed offset; for example, random 0.75 adds π/144.
            float z = ((random - new X87Single(0.5) + random - new X87Single(0.5)) * new X87Single(MathF.PI / 72f) + new X87Single(0.02036217600107193)).F;
            System?.AddParticle(position, new Vector3f(0f, 0f, t), y, z, 0f, 1f, 90, 30);
        }
        world.Sound("explo_flash", position);
        return false;
    }
}

public readonly record struct Igi2FlashBangHit(Vector3d Position, float Range, int Team, Igi2DetectionWorld Sight);
