/*
 * Immutable shadow and shelter-map parameters, whose defaults match the shadow console variables
 * and whose derived properties tell whether each is usable.
 */
namespace FentaTec.Rendering;

public readonly record struct ShadowSettings(
    int CascadeCount = 3,
    int Resolution = 2048,
    float Distance = 220.0f,
    float SplitBlend = 0.75f,
    float DepthBias = 1.0f,
    float NormalBias = 0.35f,
    float ContactReach = 0.35f,
    float ContactThickness = 0.5f,
    float FilterRadius = 1.0f)
{
    public const int MaxCascades = 4;

    public bool TracedSun { get; init; } = true;
    public bool SunLit { get; init; } = true;

    public static ShadowSettings Off { get; } = new(CascadeCount: 0);

    /// <summary>
    /// A zero or negative cascade count, resolution or distance disables shadows, so Off only has
    /// to set CascadeCount to 0.
    /// </summary>
    public bool Enabled => CascadeCount > 0 && Resolution > 0 && Distance > 0f;

    /// <summary>
    /// Clamps to 0..MaxCascades: a CascadeCount of 6 gives 4, and -1 gives 0.
    /// </summary>
    public int EffectiveCascades => Math.Clamp(CascadeCount, 0, MaxCascades);
}

public readonly record struct ShelterMapTransform(
    float OriginX,
    float OriginY,
    float CellMetres,
    int Width,
    int Height,
    float LowestZ,
    float HeightScale,
    float HeadroomMetres,
    float ReachMetres)
{
    public static ShelterMapTransform None { get; } = default;

    /// <summary>
    /// None is all zeros, so it is never present.
    /// </summary>
    public bool IsPresent => Width > 0 && Height > 0 && CellMetres > 0f;
}
