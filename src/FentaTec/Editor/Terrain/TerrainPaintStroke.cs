using System.Collections.Generic;
using FentaTec.Editor.Core.Commands;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>One undoable texture-paint stroke. It holds every cell any dab touched, together
/// with that cell's value from before the stroke first reached it.</summary>
internal sealed class TerrainPaintStroke : IEditorCommand
{
    private IEditableTerrain _terrain;
    private readonly int _layer;

    /// <summary>Each cell, keyed by its grid and position.</summary>
    private readonly Dictionary<(int Grid, int X, int Y), TerrainPaintCell> _cells;

    private readonly List<TerrainPaintCell> _scratch;

    public TerrainPaintStroke(IEditableTerrain terrain, int layer)
    {
        _terrain = terrain;
        _layer = layer;
        _cells = [];
        _scratch = [];
    }

    public string Name => "Paint Terrain";

    public bool IsEmpty => _cells.Count == 0;

    public int Count => _cells.Count;

    public void Dab(double xMetres, double yMetres, double radiusMetres, bool lay)
    {
        _scratch.Clear();
        _terrain.Paint(_layer, xMetres, yMetres, radiusMetres, lay, _scratch);
        foreach (var cell in _scratch)
        {
            // When a later dab reaches a cell again, the newest cell is kept but with its first
            // Before, so undo goes back to the state before the stroke.
            _cells[(cell.Grid, cell.X, cell.Y)] =
                _cells.TryGetValue((cell.Grid, cell.X, cell.Y), out var first) ? cell with { Before = first.Before } : cell;
        }
    }

    /// <summary>
    /// The flag chooses between each cell's value after the stroke and its Before.
    /// </summary>
    public void Apply() => _terrain.SetPaint(_cells.Values, true);

    public void Undo() => _terrain.SetPaint(_cells.Values, false);
}
