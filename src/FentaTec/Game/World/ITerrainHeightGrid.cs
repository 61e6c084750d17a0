/*
 * Named grid of terrain heights, read and written per sample, that converts between grid cells and
 * metre coordinates and carries a changed flag.
 */
namespace FentaTec.Game.World;

public interface ITerrainHeightGrid
{
    string Name { get; }
    int Width { get; }
    int Height { get; }
    bool IsChanged { get; }
    (double X, double Y) SampleMetres(int x, int y);
    (double X, double Y) ToGrid(double xMetres, double yMetres);
    double GetHeight(int x, int y);
    void SetHeight(int x, int y, double zMetres);
}
