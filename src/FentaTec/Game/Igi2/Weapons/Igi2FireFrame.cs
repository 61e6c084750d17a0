using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// One fire bone's pose for one frame — where its transform lands once the pose has been
/// sampled and composed, and the only thing the weapon asks of either
/// (<c>Detail::TransformationMatrix::ApplyModifier</c>).
/// </summary>
/// <remarks>
/// The position is the composed transform's translation; the orientation is its rotation.
/// No composition is done here — the pose arrives composed.
/// </remarks>
public readonly record struct Igi2FireFrame(Vector3d Position, float[] Orientation)
{
    /// <summary>
    /// The composed transform's rotation as its flattened 3×3 rotation (entries 0..8
    /// row-major) — what a projectile's launch <c>Heading</c> carries.
    /// </summary>
    public float[] Orientation { get; init; } = Orientation;
}
