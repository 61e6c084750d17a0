using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;
using System.Globalization;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Tile layers, painted by setting the cells of the terrain's visibility bitmaps.
/// </summary>
public sealed partial class Igi1EditableTerrain
{
    public event Action<double, double, double, double>? Painted;

    /// <summary>
    /// One layer per tile the mission carries, with its material, square and cell size.
    /// </summary>
    public IReadOnlyList<TerrainPaintLayer> PaintLayers => _layers ??=
        _surface.Layers.Select((layer, i) =>
        {
            // One unit is 2^-12 m.
            const double MetresPerUnit = 1.0 / (1 << 12);
            // Extent is half the side, so doubling it gives the side in metres.
            var side = 2 * layer.Extent * MetresPerUnit;
            return new TerrainPaintLayer(
                i, string.Create(CultureInfo.InvariantCulture,
                    $"Material {layer.MaterialId}  •  {side:0} m square at {layer.OriginX * MetresPerUnit:0}, {layer.OriginY * MetresPerUnit:0}  •  {side / layer.Size:0.#} m cells"),
                layer.MaterialId, layer.OriginX * MetresPerUnit, layer.OriginY * MetresPerUnit,
                layer.OriginX * MetresPerUnit + side, layer.OriginY * MetresPerUnit + side,
                side / layer.Size);
        }).ToArray();

    /// <summary>
    /// Lays <paramref name="layer"/> visible or hidden over a disc of
    /// <paramref name="radiusMetres"/> about <paramref name="xMetres"/>, <paramref name="yMetres"/>.
    /// A cell whose centre lies within the disc is set.
    /// <para/>
    /// Only the cells that change are appended to <paramref name="changed"/>, so the
    /// caller stores what to undo and nothing more.
    /// </summary>
    public void Paint(
        int layer, double xMetres, double yMetres, double radiusMetres, bool lay,
        ICollection<TerrainPaintCell> changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        // The unsigned compare also rejects a negative layer.
        if ((uint)layer >= (uint)_surface.Layers.Length)
            return;

        var tile = _surface.Layers[layer];
        // Broad-phase in geometry units, which Cell and the radius already live in.
        const double unitsPerMetre = 1 << 12;
        var x = xMetres * unitsPerMetre;
        var y = yMetres * unitsPerMetre;
        var radius = radiusMetres * unitsPerMetre;
        // The cells of the disc's bounding box; clamped to the layer below, since they may lie off
        // it.
        var (firstColumn, firstRow) = Cell(tile, x - radius, y - radius);
        var (lastColumn, lastRow) = Cell(tile, x + radius, y + radius);
        var before = changed.Count;
        for (var row = Math.Max(0, firstRow); row <= Math.Min(tile.Size - 1, lastRow); row++)
            for (var column = Math.Max(0, firstColumn); column <= Math.Min(tile.Size - 1, lastColumn); column++)
            {
                var (cx, cy) = CellCentre(tile, column, row);
                // Read before setting, so the undo knows the cell's old state.
                var seen = tile.Mask.IsSet(column, row);

                if ((cx - x) * (cx - x) + (cy - y) * (cy - y) > radius * radius)
                    continue;
                // The cell as it was, so the undo can lay it back.
                if (_surface.Terrain.Visibility.SetCell(tile.BitmapId, column, row, lay))
                    changed.Add(new(layer, column, row, seen ? (byte)1 : (byte)0, lay ? (byte)1 : (byte)0));
            }

        if (changed.Count > before)
            Painted?.Invoke(
                x - radius, y - radius, x + radius, y + radius);
    }

    /// <summary>Sets what <paramref name="cells"/> say after or before the stroke — the undo's own direction, nothing appended.</summary>
    public void SetPaint(IEnumerable<TerrainPaintCell> cells, bool after)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;
        // The widest cell of all the layers touched, so the repaint pads enough for every one.
        var pad = 0.0;
        foreach (var cell in cells)
        {
            if ((uint)cell.Grid >= (uint)_surface.Layers.Length)
                continue;
            var tile = _surface.Layers[cell.Grid];
            if (!_surface.Terrain.Visibility.SetCell(tile.BitmapId, cell.X, cell.Y, (after ? cell.After : cell.Before) != 0))
                continue;
            var (x, y) = CellCentre(tile, cell.X, cell.Y);
            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x);
            bottom = Math.Max(bottom, y);
            // A cell's width past each centre, so a cell never pokes out of what
            // was repainted — `1 / Scale` is the cell width.
            pad = Math.Max(pad, 1.0 / tile.Scale);
        }
        // Nothing changed when no cell widened the box.
        if (left <= right)
            Painted?.Invoke(left - pad, top - pad, right + pad, bottom + pad);
    }

    private (string Path, byte[] Data)? ChangedMasks()
    {
        var visibility = _surface.Terrain.Visibility;
        return visibility.Revision == _savedMaskRevision
            ? null
            : (MaskMissionPath, visibility.Write());
    }

    private void MarkMasksSaved() => _savedMaskRevision = _surface.Terrain.Visibility.Revision;
}
