using FentaTec.Game.World.Fracture;

namespace FentaTec.Presentation.Rendering.Blast
{
    /// <summary>
    /// The per-quality limits of a burst: the cell-grid density, the pieces budget, the placements
    /// budget and the number of substeps.
    /// </summary>
    public readonly record struct ShatterBudget(float CellScale, int MostPieces, int MostPlacements, int Substeps)
    {
        /// <summary>Low qualities get a coarse cell-grid, quality 2 and up the full one.</summary>
        public static ShatterBudget For(int quality) => quality < 2
            ? new ShatterBudget(0.4f, 90, 6, 1)
            : new ShatterBudget(1.0f, 560, 14, 2);

        /// <summary>
        /// A CellScale of 1 or more maps to Full panel fracture and anything lower to Light, so
        /// quality 0 and 1 (0.4) get Light and quality 2 and up (1.0) get Full.
        /// </summary>
        public PanelFractureOptions Panels => CellScale >= 1f ? PanelFractureOptions.Full : PanelFractureOptions.Light;
    }
}
