using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Cameras;
using FentaTec.Rendering;
using FentaTec.UI.Animation;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>
/// One bomb going off, as the player experiences it: light from a single world-space source,
/// a shock sphere, the ball of fire, a smoke column rising into the sky, and the flash, the stun
/// and the trauma for the player. It advances at 30 ticks a second.
/// </summary>
public sealed class BombBlast
{
    /// <summary>Heard at this speed, not read as the effect races ahead of the boom.</summary>
    public const float SoundMetresPerSecond = 343f;
    /// <summary>Seconds until a spent blast is taken away; everything in it has faded long before.</summary>
    public const float LifeSeconds = 20f;

    /// <summary>
    /// The radius is floored at 1 m, so every sphere scaled from it and every Smooth range built
    /// from it keeps a nonzero width.
    /// </summary>
    public BombBlast(Vector3d centreMetres, float radiusMetres, uint seed)
    {
        CentreMetres = centreMetres;
        RadiusMetres = MathF.Max(radiusMetres, 1f);
        Seed = seed;
    }

    public Vector3d CentreMetres { get; }

    /// <summary>The bomb's blast radius; the per-effect spheres are this scaled.</summary>
    public float RadiusMetres { get; }

    /// <summary>Content, so everyone's instance of the same blast looks the same.</summary>
    public uint Seed { get; }

    public int Ticks { get; private set; }

    /// <summary>
    /// The blast is spent after 600 ticks, which is 20 s at 30 ticks a second.
    /// </summary>
    public bool IsSpent => Ticks / (float)TickRate >= LifeSeconds;

    public static int TickRate => 30;

    /// <summary>A blast's look must not depend on who saw it or when.</summary>
    public static uint SeedAt(Vector3d atUnits)
    {
        // This is an FNV-1a style hash over the rounded unit coordinates. Positions that round to
        // the same whole units get the same seed, and negative values wrap through long into the
        // low 32 bits.
        uint h = 2166136261u;
        h = (h ^ (uint)(long)Math.Round(atUnits.X)) * 16777619u;
        h = (h ^ (uint)(long)Math.Round(atUnits.Y)) * 16777619u;
        h = (h ^ (uint)(long)Math.Round(atUnits.Z)) * 16777619u;
        // A zero hash is swapped for a fixed nonzero value, so a seed is never 0.
        return h == 0 ? 0x9e3779b9u : h;
    }

    public void Tick() => Ticks++;

    /// <summary>Seconds, sub-tick at the clock's blend so the motion does not stair-step at 30 Hz.</summary>
    public float Age(float blend) => (Ticks + Math.Clamp(blend, 0f, 1f)) / TickRate;

    /// <summary>When the sound reaches someone this far away.</summary>
    public static float ArrivalSeconds(float distanceMetres) => MathF.Max(0f, distanceMetres) / SoundMetresPerSecond;

    /// <summary>
    /// How bright the blast is: nothing before it, then on instantly and bright, then a couple of seconds
    /// of guttering like a fire that is burning out.
    /// </summary>
    public float LightLevel(float age)
    {
        if (age < 0f)
            return 0f;
        // The light ramps from 0 to full over the first 35 ms, so it never pops on at a hard edge.
        float onset = Smooth(0f, 0.035f, age);
        // The point itself is gone quickly (the fireball cools); the crater and what
        // is on fire go on burning a little longer.
        float burnout = MathF.Exp(-age / 0.16f);
        // The residual starts at 0.28 and fades out between 0.25 s and 3 s. At age 0.16 s, for
        // example, the burnout is about 0.37 and the residual is still the full 0.28.
        float residual = 0.28f * (1f - Smooth(0.25f, 3f, age));
        // The guttering: two beats of a flame not at a steady heat.
        float flicker = 1f + 0.18f * MathF.Sin(age * 23f + (Seed & 0xff)) * MathF.Sin(age * 7.3f + ((Seed >> 8) & 0xff));
        // The flicker only scales the residual. The quick burnout stays steady, so the first
        // instant never wobbles.
        return onset * (burnout + residual * flicker);
    }

    /// <summary>
    /// The colour temperature of the flash: white-hot at the instant of burst, cooling toward a
    /// deep orange as the fireball burns down.
    /// </summary>
    public static float LightKelvin(float age) => Interpolate.Lerp(6500f, 1700f, Smooth(0f, 1.4f, age));

    /// <summary>
    /// How far the flash reaches stays near full as the light dies down: burning out is getting
    /// dimmer, not a smaller light.
    /// </summary>
    public float LightReachMetres(float age) => RadiusMetres * Interpolate.Lerp(4.5f, 2.2f, Smooth(0f, 1.5f, age));

    /// <summary>
    /// The leading edge of the pressure wave: it races out and then stalls, which is why a hard
    /// bang is over almost as soon as it is heard.
    /// </summary>
    public float ShockRadiusMetres(float age)
        => RadiusMetres * 5.5f * (1f - MathF.Exp(-age / 0.32f));

    /// <summary>
    /// How hard the shock field pushes at the instant it passes: it builds over the first moments of the
    /// burst, holds, then gives up as the wave stalls.
    /// </summary>
    public static float ShockStrength(float age)
        => age < 0f ? 0f : Smooth(0f, 0.02f, age) * (1f - Smooth(0.15f, 0.9f, age));

    /// <summary>The cloud of fire: fast to flower, then rolling and growing a little more.</summary>
    public float FireballRadiusMetres(float age)
        => RadiusMetres * (0.6f * (1f - MathF.Exp(-age / 0.08f)) + 0.22f * Smooth(0.1f, 3f, age));

    /// <summary>How much of the fireball is still burning rather than smoking.</summary>
    public static float FireballHeat(float age) => 1f - Smooth(0.15f, 3f, age);

    /// <summary>The stem of the column: pushed up by the burst, then buoyant.</summary>
    public float ColumnHeightMetres(float age)
        => RadiusMetres * (0.35f + 1.25f * Smooth(0.1f, 6f, age));

    /// <summary>How much of the column is still smoke rather than being washed away and thinning.</summary>
    public static float SmokeDensity(float age)
        => Smooth(0.05f, 0.6f, age) * (1f - Smooth(9f, LifeSeconds, age));

    /// <summary>Flash and stun: full at the point, gone by a few radii away.</summary>
    public float ConcussionAt(float distanceMetres)
        => 1f - Smooth(RadiusMetres * 0.6f, RadiusMetres * 3f, distanceMetres);

    /// <summary>Trauma keeps more of its strength over distance than the flash: you feel a near miss.</summary>
    public float TraumaAt(float distanceMetres)
        => 1f - Smooth(RadiusMetres * 0.8f, RadiusMetres * 7f, distanceMetres);

    /// <summary>
    /// This is a smoothstep, returning 0 at or below `from` and 1 at or above `to`. For example,
    /// Smooth(0, 2, 1) = 0.5.
    /// </summary>
    public static float Smooth(float from, float to, float x)
    {
        // The width is floored at 1e-6, so from == to (or to < from) becomes a step at `from`
        // instead of a division by zero.
        float t = Math.Clamp((x - from) / MathF.Max(to - from, 1e-6f), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
