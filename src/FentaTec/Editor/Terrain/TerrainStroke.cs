using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Editor.Core.Commands;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>The dabs of one mouse-down, committed once. It holds every sample any dab changed,
/// with its height before the stroke and after it.</summary>
internal sealed class TerrainStroke : IEditorCommand
{
    private IEditableTerrain _terrain;

    /// <summary>Keyed by object identity rather than the grid's <see cref="ITerrainHeightGrid.Name"/>.
    /// A name can be empty or shared, and two grids keyed by it would collapse into one.</summary>
    private readonly Dictionary<(ITerrainHeightGrid Grid, int X, int Y), (double Before, double After)> _samples;

    public TerrainStroke(IEditableTerrain terrain)
    {
        _terrain = terrain;
        _samples = [];
    }

    public string Name => "Sculpt Terrain";

    public bool IsEmpty => _samples.Count == 0;

    /// <summary>Notes the sample's height before any dab touches it, so the finished edit can
    /// be undone in one step. The first value seen stays the stroke's "before".</summary>
    public void Remember(ITerrainHeightGrid grid, int x, int y)
    {
        // Only the first Remember for a sample reads its height, so later dabs cannot overwrite
        // the original "before".
        if (!_samples.ContainsKey((grid, x, y)))
        {
            var height = grid.GetHeight(x, y);
            _samples[(grid, x, y)] = (height, height);
        }
    }

    /// <summary>Reads the final height of every remembered sample once, after the last dab.
    /// That height is the "after" of the whole stroke.</summary>
    public void Finish()
    {
        // Keys are copied first, because assigning to the dictionary while enumerating it would
        // throw.
        foreach (var key in _samples.Keys.ToArray())
        {
            var grid = key.Grid;
            // Until Finish runs, "after" equals "before", so Apply before Finish would restore the
            // old heights.
            _samples[key] = (_samples[key].Before, grid.GetHeight(key.X, key.Y));
        }
    }

    public void Apply() => Put(after: true);

    public void Undo() => Put(after: false);

    private void Put(bool after)
    {
        var bounds = new Dictionary<ITerrainHeightGrid, (int left, int top, int right, int bottom)>();
        foreach (var ((grid, x, y), (before, final)) in _samples)
        {
            grid.SetHeight(x, y, after ? final : before);
            // One rectangle per grid covers every changed sample, so each grid is refreshed only
            // once.
            bounds[grid] = bounds.TryGetValue(grid, out var b)
                ? (Math.Min(b.left, x), Math.Min(b.top, y), Math.Max(b.right, x), Math.Max(b.bottom, y))
                : (x, y, x, y);
        }

        foreach (var (grid, b) in bounds)
        {
            _terrain.Refresh(grid, b.left, b.top, b.right, b.bottom);
        }

        _terrain.Settle();
    }
}
