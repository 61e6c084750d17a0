using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>The placed terrain-discard solids one level contributes, in world terms.</summary>
public sealed class TerrainDiscardBinding
{
    /// <summary>
    /// Keyed weakly on the terrain, so a binding lives no longer than its TerrainData and adds no
    /// strong reference to it.
    /// </summary>
    private static readonly ConditionalWeakTable<TerrainData, TerrainDiscardBinding> Bindings = new();
    private static readonly TerrainDiscardBinding Empty = new(Array.Empty<TerrainDiscardRegion>(), 0);
    private readonly TerrainDiscardRegion[] _regions;

    private TerrainDiscardBinding(TerrainDiscardRegion[] regions, int skipped)
    {
        _regions = regions;
        Regions = new ReadOnlyCollection<TerrainDiscardRegion>(regions);
        Skipped = skipped;
    }

    public IReadOnlyList<TerrainDiscardRegion> Regions { get; }
    public int Skipped { get; }

    /// <summary>Bind every placed solid in the level, deepest resolution first.</summary>
    public static TerrainDiscardBinding Bind(TerrainData terrain, GameTask levelRoot)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(levelRoot);
        var regions = new List<TerrainDiscardRegion>();
        var skipped = 0;
        foreach (var task in levelRoot.Descendants())
        {
            if (task is not DeclaredTask declared
                || !string.Equals(declared.Type.Name, "DiscardTerrain", StringComparison.Ordinal))
                continue;
            // A discard task without a readable position is counted as skipped, not bound.
            if (!WorldScene.TryGetPosition(declared, out var metres))
            {
                skipped++;
                continue;
            }
            // The task is placed in metres; the regions are in world units,
            // 4096 per metre.
            var position = new Vector3d(
                metres.X * 4096d,
                metres.Y * 4096d,
                metres.Z * 4096d);
            // A missing or non-integer Level reads as -1, which TryCreate rejects, so such a task
            // is counted as skipped.
            if (TerrainDiscardRegion.TryCreate(position,
                    DeclaredTaskValues.IntStrict(declared, "Level", -1), out var region)
                && region is not null)
                regions.Add(region);
            else
                skipped++;
        }
        // Deepest size step first.
        regions.Sort(static (a, b) => b.Level.CompareTo(a.Level));
        var binding = new TerrainDiscardBinding(regions.ToArray(), skipped);
        // Remove before Add because the table's Add throws on an existing key; a rebind replaces
        // the old binding.
        Bindings.Remove(terrain);
        Bindings.Add(terrain, binding);
        return binding;
    }

    /// <summary>The level's binding, or an empty one when discard solids were never bound.</summary>
    public static TerrainDiscardBinding For(TerrainData terrain)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        return Bindings.TryGetValue(terrain, out var bound) ? bound : Empty;
    }

    /// <summary>
    /// Whether a descent cursor's cube lies wholly inside a bound discard region.
    /// </summary>
    public bool Discards(in TerrainDescentCursor cursor)
    {
        // The cube test runs on a copy of the cursor centre as a Vector3d.
        var centre = new Vector3d(cursor.Centre.X, cursor.Centre.Y, cursor.Centre.Z);
        foreach (var region in _regions)
            if (region.ContainsCube(centre, cursor.Extent))
                return true;
        return false;
    }

    /// <summary>Does the point sit inside any bound discard solid?</summary>
    public bool Discards(double x, double y, double z)
    {
        foreach (var region in _regions)
            if (region.Contains(x, y, z))
                return true;
        return false;
    }
}
