/*
 * Holds ambient-occlusion options as an immutable value and derives whether occlusion should run
 * and whether its bounce term is wanted.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

public readonly record struct AmbientOcclusionSettings(
    int   Quality         = 0,
    float Radius          = 1.5f,
    float Intensity       = 1f,
    int   BounceQuality   = 0,
    float BounceIntensity = 1f)
{
    public int Quality { get; init; } = Quality;

    public float Radius { get; init; } = Radius;

    public float Intensity { get; init; } = Intensity;

    public int BounceQuality { get; init; } = BounceQuality;

    public float BounceIntensity { get; init; } = BounceIntensity;

    /// <summary>
    /// Off is the default struct, so all fields are zero and Enabled is false.
    /// </summary>
    public static AmbientOcclusionSettings Off { get; }

    /// <summary>
    /// Enabled also holds with zero direct Intensity if bounce is wanted, e.g. Intensity 0,
    /// BounceQuality 1, BounceIntensity 0.5.
    /// </summary>
    public bool Enabled => Quality > 0 && Radius > 0.0f && (Intensity > 0.0f || WantsBounce);

    public bool WantsBounce => BounceQuality > 0 && BounceIntensity > 0.0f;
}
