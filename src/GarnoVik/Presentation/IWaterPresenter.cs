using GarnoVik.Game.World;

namespace GarnoVik.Presentation;

/// <summary>
/// Draws mission water sheets and lets the simulation sample their one height.
/// Watermap tiles are bathymetry, not repeated waves, so they stay fixed under
/// the animated surface rather than being drawn as water themselves.
/// </summary>
public interface IWaterPresenter : IDisposable
{
    /// <summary>
    /// Number of water sheets the mission declares; zero means Draw has nothing to show.
    /// </summary>
    int SheetCount { get; }
    /// <summary>
    /// One-line description of the loaded sheets, for diagnostics.
    /// </summary>
    string Summary { get; }
    void Draw(in WaterFrame frame);
}
