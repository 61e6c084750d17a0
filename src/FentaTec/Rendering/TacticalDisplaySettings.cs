/*
 * Immutable display-effect values, all defaulting to zero.
 */
namespace FentaTec.Rendering;

public readonly record struct TacticalDisplaySettings(
    float Amount = 0,
    float Boot = 0,
    float Sweep = 0,
    float SweepPosition = 0,
    float Seconds = 0)
{
    /// <summary>
    /// Only Amount, Boot or Sweep above zero count; SweepPosition and Seconds never do.
    /// </summary>
    public bool IsActive => Amount > 0 || Boot > 0 || Sweep > 0;
}
