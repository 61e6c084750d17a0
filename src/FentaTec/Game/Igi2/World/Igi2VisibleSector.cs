using FentaTec.Game.World.Sectors;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A sector seen during rendering, with the screen windows through which it
/// is visible.
/// </summary>
public sealed class Igi2VisibleSector
{
    private readonly List<
        SectorScreenRect> _windows = [];

    internal Igi2VisibleSector(
        int index,
        Igi2Sector sector,
        SectorScreenRect first)
    {
        Index = index;
        Sector = sector;
        // The first window starts the bounds, so the bounds are never empty once the sector is
        // seen.
        Bounds = first;
        _windows.Add(first);
    }

    /// <summary>
    /// The id of the sector.
    /// </summary>
    public int Index { get; }

    public Igi2Sector Sector { get; }

    /// <summary>
    /// The union of the windows; it grows as windows are added.
    /// </summary>
    public SectorScreenRect Bounds { get; private set; }

    /// <summary>
    /// Every window found so far, each also united into
    /// <see cref="Bounds"/>.
    /// </summary>
    public IReadOnlyList<
        SectorScreenRect> ClipWindows => _windows;

    public override string ToString()
    {
        return $"sector {Index} ({Sector.Model}), {_windows.Count} windows, {Bounds}";
    }

    internal void Add(
        SectorScreenRect window)
    {
        _windows.Add(window);
        // Bounds only grow; a window already inside them leaves them unchanged but is still
        // listed.
        Bounds = Bounds.Union(window);
    }

    /// <summary>
    /// Past four windows, replaces them all with their union.
    /// </summary>
    internal void Collapse()
    {
        // Four or fewer windows are kept as they are; a fifth makes the list fall back to a single
        // union rectangle, trading clip precision for a short list.
        if (_windows.Count <= 4)
        {
            return;
        }

        _windows.Clear();
        // The bounds stay as they were, so they still cover everything the removed windows did.
        _windows.Add(Bounds);
    }
}
