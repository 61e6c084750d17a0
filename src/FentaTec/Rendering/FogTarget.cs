namespace FentaTec.Rendering;

/// <summary>What colour fog blends the scene toward.</summary>
public enum FogTarget
{
    /// <summary>
    /// Values are fixed integers; keep them stable for stored settings.
    /// </summary>
    Scene = 0,
    HalfScene = 1,
    White = 2,
    MaterialWeightedHalfScene = 3,
}
