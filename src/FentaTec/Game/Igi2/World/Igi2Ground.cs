using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The stepped-tile ground heightfield of a level — the I.G.I. 2 floor the actor
/// walks on.
/// </summary>
/// <remarks>
/// Initializes a new instance of the class.
/// </remarks>
public sealed partial class Igi2Ground(Igi2TerrainSurface surface) : IGroundHeightField
{
    private readonly IReadOnlyList<Igi2TerrainTile> _tiles =
        (surface ?? throw new ArgumentNullException(nameof(surface))).Tiles;

    private readonly Igi2DiscardBox[] _discards = surface.DiscardBoxes;
    private readonly Vector3d _origin = surface.Origin;

    /// <summary>Gets the terrain surface.</summary>
    public Igi2TerrainSurface Surface { get; } = surface;

    /// <summary>Gets whether the level has no terrain at all.</summary>
    public bool IsEmpty => _tiles.Count == 0;

    /// <inheritdoc />
    public bool TryGetGround(double x, double y, double z, double aboveUnits,
        out TerrainGround ground)
    {
        ground = default;
        if (!TrySample(x, y, out var at))
            return false;
        // Rejects ground that is more than aboveUnits above z or more than 16385 units below it;
        // e.g. at z = 100 with aboveUnits 50, heights from -16285 to 150 count.
        if (at.Height > z + aboveUnits || at.Height < z - 16385d)
            return false;
        ground = at;
        return true;
    }

    /// <inheritdoc />
    public bool TryTraceDescent(Vector3d from, Vector3d target,
        out TerrainGround ground)
    {
        ground = default;
        // Only a downward move can land.
        if (target.Z >= from.Z)
            return false;
        // The start has to be on or above the ground and the target on or below it, so the path
        // crosses the surface.
        if (!TrySample(from.X, from.Y, out var start) || from.Z < start.Height)
            return false;
        if (!TrySample(target.X, target.Y, out var end) || target.Z > end.Height)
            return false;

        var above = from.Z - start.Height;
        var below = target.Z - end.Height;
        var span = above - below;
        // Treats both gaps as changing linearly along the path: above 30 and below -10 give span
        // 40 and fraction 0.75. A zero span means both points sit on the ground, so the start
        // height is used.
        var fraction = span > 0d ? above / span : 0d;
        var z = from.Z + (target.Z - from.Z) * Math.Clamp(fraction, 0d, 1d);
        // The normal comes from the target sample, not from the crossing point.
        ground = new TerrainGround(z, end.NormalX, end.NormalY, end.NormalZ);
        return true;
    }

    /// <summary>
    /// The ground under a world point: the tile height and normal there, in world units. A point
    /// outside every tile, or inside a discard box, where the terrain is cut away, has none.
    /// </summary>
    private bool TrySample(double x, double y, out TerrainGround ground)
    {
        ground = default;
        // Samples and discard boxes are both measured from the surface origin.
        var localX = (float)(x - _origin.X);
        var localY = (float)(y - _origin.Y);
        if (!Igi2TerrainVertex.TrySample(_tiles, localX, localY, out var sample)
            || Igi2DiscardBox.AnyContains(_discards, localX, localY))
            return false;
        ground = new TerrainGround(sample.RelativeZ + _origin.Z, sample.Normal.X, sample.Normal.Y,
            sample.Normal.Z);
        return true;
    }

    /// <inheritdoc />
    public override string ToString()
        => $"I.G.I. 2 ground over {_tiles.Count} tile(s), {_discards.Length} discard(s)";
}
