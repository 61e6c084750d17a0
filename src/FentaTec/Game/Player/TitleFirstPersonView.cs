using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Player;

/// <summary>A read-only first-person world/view model at one exact tick.</summary>
public sealed record TitleFirstPersonView(
    Vector3d Origin,
    Matrix3f Orientation,
    float ObjectFieldOfView,
    long Tick,
    IReadOnlyList<TitleViewModelPart> Parts)
{
    /// <summary>
    /// Defaults to 1, meaning the current pose is shown as is, with no blend from a previous one.
    /// </summary>
    public float PoseInterpolation { get; init; } = 1.0f;
}

/// <summary>One weapon view-model part in the same world space as the view.</summary>
public sealed record TitleViewModelPart(
    string Model,
    BonePose Pose,
    Vector3f Position,
    Matrix3f Orientation)
{
    /// <summary>
    /// Null when there is no earlier pose to interpolate from.
    /// </summary>
    public BonePose? PreviousPose { get; init; }

    public IReadOnlyList<TitleMuzzleFlash>? MuzzleFlashes { get; init; }
}
