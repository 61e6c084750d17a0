using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Fracture;

/// <summary>Tunables for panel fragmentation.</summary>
public readonly record struct PanelFractureOptions(
    float FarCellMetres,
    float NearCellMetres,
    int MostPieces,
    int ChipLargest)
{
    /// <summary>The destructible prop note demands far panel approx 7-8 ft, near panel approx 3-4 ft.</summary>
    public static PanelFractureOptions Full => new(2.3f, 1.0f, 300, 40);

    /// <summary>Wall panels: break, never shatter.</summary>
    public static PanelFractureOptions Light => new(3.6f, 2.0f, 70, 0);
}
