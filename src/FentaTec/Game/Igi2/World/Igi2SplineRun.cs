namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One spline path and the placements that sit along it.
/// </summary>
public readonly record struct Igi2SplineRun(Igi2SplinePath? Path, IReadOnlyList<Igi2Placement> Segments);
