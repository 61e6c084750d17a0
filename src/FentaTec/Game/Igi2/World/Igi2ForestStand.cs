using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One <see cref="ForestTask"/>: the area it covers and its trees.
/// </summary>
/// <param name="TaskId">The forest task's id.</param>
/// <param name="Model">The model this task scatters.</param>
/// <param name="Centre">The task's position.</param>
/// <param name="AreaSize">The task's area, in cells of 4096 units.</param>
/// <param name="ViewCutoff">The trees' culling distance.</param>
/// <param name="RandomScaleRangeX">The X scale range…</param>
/// <param name="RandomScaleRangeY">…the Y scale range (isotropic tasks use the Z range for both)…</param>
/// <param name="Trees">…the trees, positions absolutised (the task's position added in).</param>
public readonly record struct Igi2ForestStand
(
    int TaskId,
    string Model,
    Vector3d Centre,
    float AreaSize,
    float ViewCutoff,
    float RandomScaleRangeX,
    float RandomScaleRangeY,
    IReadOnlyList<Igi2Tree> Trees)
{
    /// <summary>Half the area's extent, in world units.</summary>
    public double HalfExtent => AreaSize * 4096d * 0.5;
}
