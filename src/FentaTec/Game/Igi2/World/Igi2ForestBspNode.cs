using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One node of a culling BSP over a forest's trees.
/// </summary>
/// <param name="Tree">The tree's index…</param>
/// <param name="Low">…the node's range over those indices…</param>
/// <param name="High">…its upper end…</param>
/// <param name="MinZ">…and the Z range over that range.</param>
/// <param name="MaxZ">The upper end of the Z range.</param>
public readonly record struct Igi2ForestBspNode(
    int Tree,
    int Low,
    int High,
    float MinZ,
    float MaxZ);
