namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Identifies the IGM resource and render part that use a LIST.IGM lightmap stream.
/// </summary>
public readonly record struct Igi2LightmapBinding(string ResourceName, int Variant, int ModelIndex, int Lod);
