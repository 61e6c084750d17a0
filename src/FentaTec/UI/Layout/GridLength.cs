using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FentaTec.UI.Layout;

/// <summary>A single <see cref="Grid"/> track: auto-sized, a fixed design-space length, or proportional stars.</summary>
public readonly record struct GridLength(GridUnit Unit, float Value)
{
    /// <summary>A track sized to its content.</summary>
    public static GridLength Auto => new(GridUnit.Auto, 0f);

    /// <summary>A proportional track taking a share of leftover space (weight 1 unless otherwise set).</summary>
    public static GridLength Star => new(GridUnit.Star, 1f);

    /// <summary>A fixed track of <paramref name="designUnits"/> design pixels (scaled by <see cref="LayoutContext"/>).</summary>
    public static GridLength Absolute(float designUnits) => new(GridUnit.Absolute, designUnits);

    /// <summary>A proportional track with an explicit weight.</summary>
    public static GridLength Stars(float weight) => new(GridUnit.Star, weight);
}
