using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

/// <summary>The smoke plume's fixed data: four sprites and three fade modes (one transparency
/// each).</summary>
public static class SmokePlume
{
    /// <summary>The four sprites a plume can draw with.</summary>
    public static readonly string[] Sprites = ["fireball.spr", "blood1.spr", "smoke2.spr", "smoke1.spr"];

    /// <summary>The fade modes' packed transparency words.</summary>
    public static readonly int[] FadeModeTransparency = [1 << 24 | 8 << 16, 1 << 24 | 8, 1 << 24 | 0x10];

    public const float Range = 409600f;
    public const float ColourScale = 63f;

    /// <summary>
    /// Out-of-range indices clamp to the nearest sprite rather than throwing.
    /// </summary>
    public static string SpriteFor(int index) => Sprites[Math.Clamp(index, 0, Sprites.Length - 1)];

    /// <summary>
    /// The unsigned cast folds negative modes into the out-of-range case, which falls back to mode
    /// 0.
    /// </summary>
    public static int TransparencyFor(int mode) =>
        (uint)mode < (uint)FadeModeTransparency.Length ? FadeModeTransparency[mode] : FadeModeTransparency[0];

}

/// <summary>One live smoke emitter.</summary>
public sealed class SmokePlumeEmitter<TFpu> where TFpu : struct, IX87<TFpu>
{
    /// <summary>The particles owed but not yet emitted: each tick adds a thirtieth of the generate
    /// factor, and every whole one is let out.</summary>
    public float Count { get; set; }

    private static double Draw(IgiRandom random) => (ushort)random.NextRaw() * 0.0000152587890625;

    /// <summary>
    /// One tick of the plume: <paramref name="factor"/> particles a second are owed, and each whole
    /// one owed leaves a random point within <paramref name="radius"/> metres of
    /// <paramref name="position"/>, thrown into the cone of <paramref name="maxAngle"/> about
    /// <paramref name="direction"/> at between <paramref name="minVelocity"/> and
    /// <paramref name="maxVelocity"/> metres a second, spinning at a random rate between the two
    /// rotation speeds. A full system takes no more, and the debt is dropped with it.
    /// </summary>
    public void Emit(Particle2DSystem system, IgiRandom random, double factor, Vector3d position, float radius,
        Vector3f direction, float maxAngle, float minVelocity, float maxVelocity, float intensity,
        float minRotation, float maxRotation, int lifeTicks, int fadeTicks)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(random);
        // A factor of zero or below owes nothing and lets nothing out.
        if (!(factor > 0d)) return;
        Count = ((TFpu)Count + (TFpu)(factor / 30d)).F;
        float reach = ((TFpu)radius * (TFpu)4096f).F;
        float slowest = ((TFpu)minVelocity * (TFpu)(4096d / 30d)).F;
        float fastest = ((TFpu)maxVelocity * (TFpu)(4096d / 30d)).F;
        while (Count >= 1f)
        {
            Count -= 1f;
            // Each offset axis spans -radius to +radius.
            var at = new Vector3d(
                position.X + (Draw(random) * 2d - 1d) * reach,
                position.Y + (Draw(random) * 2d - 1d) * reach,
                position.Z + (Draw(random) * 2d - 1d) * reach);
            float spin = ((TFpu)minRotation + (TFpu)Draw(random) * ((TFpu)maxRotation - (TFpu)minRotation)).F;
            if (!system.AddConeParticle(at, direction, maxAngle, slowest, fastest, intensity, spin, 0f, 1f,
                    lifeTicks, fadeTicks))
            {
                Count = 0f;
                return;
            }
        }
    }

}
