using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Detection;

/// <summary>Last known state of one target seen by AI detection.</summary>
public sealed class Igi2DetectionItem
{
    /// <summary>
    /// All three clocks start at the creation tick, so a new item reads as just detected and just
    /// visible until a sight check moves BecameVisibleTick.
    /// </summary>
    internal Igi2DetectionItem(IAiDetectable target, int tick)
    {
        Target = target;
        DetectionTick = tick;
        BecameVisibleTick = tick;
    }

    public IAiDetectable Target { get; }

    /// <summary>
    /// Both countdowns start at zero, so the first Check measures a new item at once.
    /// </summary>
    public int TicksToConeUpdate { get; internal set; }
    public int TicksToFullUpdate { get; internal set; }

    public int DetectionTick { get; }

    public int BecameVisibleTick { get; internal set; }

    /// <summary>
    /// Which of the three target points gets the next line-of-sight test; it cycles 0, 1, 2.
    /// </summary>
    public int CurrentPoint { get; internal set; }
    public double Distance { get; internal set; }

    /// <summary>True once a line of sight to any point has been established.</summary>
    public bool HasBeenFullVisible { get; internal set; }

    /// <summary>Known from a gunshot or a noise since the last visual contact.</summary>
    public bool IsCreatedByGunShot { get; set; }

    /// <summary>Not forgotten once the cone loses it.</summary>
    public bool IsKeepInListAfterLostSight { get; set; }

    public bool IsIdentifying { get; set; }

    public Vector3d LastVisiblePosition { get; internal set; }

    /// <summary>
    /// One slot per target point; a point is FullVisible only while its ConeVisible is also set.
    /// </summary>
    public bool[] ConeVisible { get; } = new bool[3];
    public bool[] FullVisible { get; } = new bool[3];
    /// <summary>
    /// Holds the material crossed on the last visible ray to that point, or null when the ray was
    /// fully clear.
    /// </summary>
    public int?[] Materials { get; } = new int?[3];

    public bool IsFullVisible => FullVisible[0] || FullVisible[1] || FullVisible[2];
    public bool IsConeVisible => ConeVisible[0] || ConeVisible[1] || ConeVisible[2];
}
