using System.Runtime.CompilerServices;
using FentaTec.Game.World;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Core.Threading;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Mountain areas: ground off the heightmaps, sampled onto a coarse lattice of
/// its own and baked into the terrain's octree and geometry.
/// </summary>
public sealed partial class Igi1EditableTerrain
{
    public const string MaskMissionPath = "terrain/terrain.bit";
    public event Action<double, double, double, double>? Rebuilt;

    /// <summary>
    /// Who rebuilds off the caller's thread. Left unset, the bake runs where the
    /// edit lands.
    /// </summary>
    public IWorkScheduler? Work { get; set; }

    public IReadOnlyList<ITerrainHeightGrid> Mountains => _mountains;

    public ITerrainHeightGrid? AddMountain(Core.Numerics.Vector3d pointMetres)
    {
        const double unitsPerMetre = 1 << 12;
        // 512 m a side.
        const long Side = 512L * (1 << 12);
        // Floor rather than truncation, so negative coordinates snap to the square below them.
        var minX = (long)Math.Floor(pointMetres.X * unitsPerMetre / Side) * Side;
        var minY = (long)Math.Floor(pointMetres.Y * unitsPerMetre / Side) * Side;

        if (!_surface.Terrain.IsUsable
            || _mountains.Any(m => m.MinX == minX && m.MinY == minY)
            || !TryGround(
                pointMetres.X * unitsPerMetre, pointMetres.Y * unitsPerMetre, 1 << 30, 2L << 30,
                out var near))
            return null;

        // A heightmap may only overlap the area when it lies whole inside it.
        var clear = _grids
            .Where(g => Overlaps(g.Square, minX, minY, Side))
            .ToArray();
        // A grid crossing the area's border would be cut in two, so no area is added then.
        if (clear.Any(g => g.Square.Left < minX || g.Square.Top < minY
                || g.Square.Right > minX + Side || g.Square.Bottom > minY + Side))
            return null;

        var grid = new MountainGrid(this, minX, minY, Side);
        grid.Sample(near);
        // The heightmaps inside are flattened: the mountain answers for that ground now.
        foreach (var cleared in clear)
        {
            cleared.Absorb();
            var (left, top, right, bottom) = cleared.Square;
            Changed?.Invoke(left, top, right, bottom);
        }
        // The geometry before any mountain is kept once; every bake starts again from it.
        _beforeMountains ??=
            (_surface.Terrain.Octree.Data.ToArray(), _surface.Terrain.Commands.Data.ToArray());
        _mountains.Add(grid);
        _allGrids = null;
        Rebuild();
        return grid;
    }

    public void RemoveMountain(ITerrainHeightGrid area)
    {
        if (area is not MountainGrid grid || !_mountains.Remove(grid))
            return;
        _allGrids = null;
        Rebuild();
        Rebuilt?.Invoke(
            grid.MinX, grid.MinY, grid.MinX + grid.Side, grid.MinY + grid.Side);
    }

    /// <summary>Waits for the rebuild, whether or not an edit is pending.</summary>
    public void Settle()
    {
        // Takes bakes in turn until none is in flight, since taking one may have started another.
        while (_building is not null)
            Take(_building.GetAwaiter().GetResult());
        if (_rebuildPending)
            Take(Build(Snapshot()));
    }

    /// <summary>
    /// Takes a finished rebuild without waiting on one that has not finished, and
    /// starts the one pending behind it.
    /// </summary>
    public void Poll()
    {
        if (_building is { IsCompleted: true } done)
        {
            Take(done.GetAwaiter().GetResult());
            if (_rebuildPending)
                StartRebuild();
        }
    }

    /// <summary>A mountain was edited: starts a rebuild, or queues one behind the bake in flight.</summary>
    private void Reshaped()
    {
        _mountainRevision++;
        if (_building is null)
            StartRebuild();
        else
            _rebuildPending = true;
    }

    private void Rebuild()
    {
        // Waits for any bake in flight, then bakes now, so the result matches the mountains at
        // this moment.
        _building?.GetAwaiter().GetResult();
        _building = null;
        Take(Build(Snapshot()));
    }

    /// <summary>Starts a bake of the mountains as they are now on <see cref="Work"/>.</summary>
    private void StartRebuild()
    {
        _rebuildPending = false;
        var snapshot = Snapshot();
        _building = (Work ?? InlineWorkScheduler.Instance)
            .Run(() => Build(snapshot));
    }

    /// <summary>Copies of the mountains for a bake; an edit after this is the next rebuild's.</summary>
    private Mountain[] Snapshot()
    {
        _rebuildPending = false;
        return _mountains.Select(m => m.Snapshot()).ToArray();
    }

    private (byte[], byte[], int)? Build(Mountain[] mountains)
    {
        // With no geometry kept from before the mountains, there is nothing to bake onto.
        if (_beforeMountains is not (var ctr, var cmd))
            return null;

        const int Level = 10;
        var clamped = 0;
        foreach (var m in mountains)
        {
            var triangles = TerrainRegionBuild.Build(
                ctr, cmd, Level, m.MinX, m.MinY, (x, y) => m.HeightUnits(x, y));
            // A mountain whose build fails is skipped and the rest still build.
            if (triangles is null)
                continue;
            // Each mountain is built over the previous one's result.
            ctr = triangles.Ctr;
            cmd = triangles.Cmd;
            clamped += triangles.Clamped;
        }
        return (ctr, cmd, clamped);
    }

    private void Take((byte[], byte[], int)? built)
    {
        _building = null;
        if (built is not (var ctr, var cmd, var clamped))
            return;
        _surface.Terrain.ReplaceGeometry(
            TerrainOctree.Read(ctr), TerrainCommands.Read(cmd));
        _mountainClamps += clamped;
        // Bumped again so the baked geometry counts as changed until saved.
        _mountainRevision++;
        foreach (var m in _mountains)
            Rebuilt?.Invoke(m.MinX, m.MinY, m.MinX + m.Side, m.MinY + m.Side);
    }

    private (byte[] Ctr, byte[] Cmd)? ChangedMountains() =>
        _beforeMountains is { } && _mountainRevision != _savedMountainRevision
            ? (_surface.Terrain.Octree.Data.ToArray(), _surface.Terrain.Commands.Data.ToArray())
            : null;

    private void MarkMountainsSaved() => _savedMountainRevision = _mountainRevision;

    /// <summary>Whether a point in game units lies within a mountain area.</summary>
    private bool InMountain(double xUnits, double yUnits) => _mountains.Any(m =>
        xUnits >= m.MinX && yUnits >= m.MinY && xUnits <= m.MinX + m.Side
        && yUnits <= m.MinY + m.Side);

    /// <summary>Whether a grid's square overlaps a mountain area.</summary>
    private static bool Overlaps(
        (double Left, double Top, double Right, double Bottom) square,
        long minX, long minY, long side) =>
        square.Right > minX && square.Left < minX + side
        && square.Bottom > minY && square.Top < minY + side;
}
