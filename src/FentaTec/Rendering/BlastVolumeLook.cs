/*
 * Holds one procedural blast volume as an immutable value and derives the half-size of its
 * bounding box. For CollapseDust, BoxHalfSize is the larger of 1.2×fireball radius and 1.2×column
 * height + 2, at least 1: fireball 5, column 10 gives max(6, 14) = 14. Other kinds take the
 * largest of 1.8×fireball, column + 1.7×fireball and, only when ShockStrength exceeds 0.001,
 * 1.1×shock radius: fireball 5, column 10, shock 20 gives max(9, 18.5, 22) = 22.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>Parameters of a procedural blast volume primitive.</summary>
public readonly record struct BlastVolumeLook(
    Vector3f  CentreView,
    float     RadiusMetres,
    float     AgeSeconds,
    uint      Seed,
    float     FireballRadiusMetres,
    float     Heat,
    float     ColumnHeightMetres,
    float     SmokeDensity,
    float     ShockRadiusMetres,
    float     ShockStrength,
    Vector3f  FireLight,
    float     FireGlow,
    int       Steps,
    BlastVolumeKind Kind = BlastVolumeKind.Fireball)
{
    public Vector3f CentreView { get; init; } = CentreView;

    public float RadiusMetres { get; init; } = RadiusMetres;

    public float AgeSeconds { get; init; } = AgeSeconds;

    public uint Seed { get; init; } = Seed;

    public float FireballRadiusMetres { get; init; } = FireballRadiusMetres;

    public float Heat { get; init; } = Heat;

    public float ColumnHeightMetres { get; init; } = ColumnHeightMetres;

    public float SmokeDensity { get; init; } = SmokeDensity;

    public float ShockRadiusMetres { get; init; } = ShockRadiusMetres;

    public float ShockStrength { get; init; } = ShockStrength;

    public Vector3f FireLight { get; init; } = FireLight;

    public float FireGlow { get; init; } = FireGlow;

    public int Steps { get; init; } = Steps;

    /// <summary>
    /// Defaults to Fireball; every kind except CollapseDust uses the fireball-and-shock bound.
    /// </summary>
    public BlastVolumeKind Kind { get; init; } = Kind;

    /// <summary>Half-size of the box that bounds the simulated mass.</summary>
    public float BoxHalfSize => Kind == BlastVolumeKind.CollapseDust
        ? MathF.Max(MathF.Max(FireballRadiusMetres * 1.2f, ColumnHeightMetres * 1.2f + 2f), 1f)
        : MathF.Max(MathF.Max(MathF.Max(
            FireballRadiusMetres * 1.8f,
            ColumnHeightMetres + FireballRadiusMetres * 1.7f),
            ShockStrength > 0.001f ? ShockRadiusMetres * 1.1f : 0f), 1f);
}
