using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// A line-of-sight trace across world geometry that accumulates transparency as it walks the
/// segment from <see cref="Start"/> to <see cref="End"/>.
/// </summary>
public sealed class WorldLineOfSight {
    /// <summary>
    /// A null material source throws; the start and end points need no check because they are value
    /// types.
    /// </summary>
    public WorldLineOfSight(Vector3d start, Vector3d end, IWorldMaterialTransparency materials) {
        ArgumentNullException.ThrowIfNull(materials);
        Start = start;
        End = end;
        Materials = materials;
    }

    public Vector3d Start { get; }
    public Vector3d End { get; }
    public IWorldMaterialTransparency Materials { get; }

    /// <summary>
    /// The transparency that accumulated along the walked segment, starting at 1.
    /// </summary>
    public float Transparency { get; set; } = 1.0f;

    /// <summary>
    /// The predicate tile candidates are filtered through, <see langword="null"/> to accept them all.
    /// </summary>
    public Func<object, bool>? Includes { get; set; }

    /// <summary>
    /// Whether any candidate was hit along the walk.
    /// </summary>
    public bool IsHit { get; set; }

    /// <summary>
    /// The material that stopped the walk, if any.
    /// </summary>
    public int? Material { get; set; }

    /// <summary>
    /// The parametric position where the walk ended.
    /// </summary>
    public float T { get; set; } = 1.0f;

    /// <summary>
    /// Clear means nothing was hit at all, even a fully transparent surface.
    /// </summary>
    public bool IsClear => !IsHit;
    /// <summary>
    /// Blocked needs both a hit and transparency driven to exactly zero; a partly transparent hit
    /// is neither clear nor blocked.
    /// </summary>
    public bool IsBlocked => IsHit && Transparency == 0;
}
