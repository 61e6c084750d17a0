namespace FentaTec.Game.World;

/// <summary>
/// A height source for <see cref="TerrainHeightGrids.March"/>: the ground height under a point,
/// or false where the point lies off the source's grid.
/// </summary>
public delegate bool HeightAt(double x, double y, out double z);
