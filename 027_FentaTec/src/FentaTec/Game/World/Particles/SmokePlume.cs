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
    public float Count { get; set; }

    private static double Draw(IgiRandom random) => (ushort)random.NextRaw() * 0.0000152587890625;

}
