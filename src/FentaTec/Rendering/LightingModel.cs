namespace FentaTec.Rendering;

/// <summary>How scene lighting is sourced.</summary>
public enum LightingModel
{
    /// <summary>
    /// Ordered from fully precomputed lighting to fully runtime lighting.
    /// </summary>
    Baked = 0,
    Hybrid = 1,
    Dynamic = 2,
}
