using System.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// How far a bomb's blast has to travel to reach each place: the wave is walked out from the
/// charge over a grid of cells <see cref="CellMetres"/> across, passing between cells only where
/// the sight ray finds nothing the blast cannot pass, so a wall makes the blast go round it. The
/// field is built a little at a time (<see cref="Advance"/>) and answers once
/// <see cref="IsReady"/>.
/// </summary>
/// <remarks>
/// Distances follow straight lines wherever the charge point a cell was reached from can see the
/// next cell, so in the open they equal the straight distance; round a corner they bend at it.
/// </remarks>
public sealed class BlastWaveField
{
    /// <summary>World units to the metre.</summary>
    private const double UnitsPerMetre = 4096;

    /// <summary>The charge sits 0.4 metres above the point the bomb was planted at.</summary>
    private const double ChargeLiftUnits = 1638.4;

    /// <summary>The grid reaches this share of its horizontal reach below and above the charge.</summary>
    private const double VerticalShare = 0.5;

    private static readonly (int X, int Y, int Z)[] Steps = BuildSteps();

    private readonly WorldRayCast _sight;
    private readonly Vector3d _origin;
    private readonly int _halfX;
    private readonly int _halfZ;
    private readonly int _size;
    private readonly int _height;
    private readonly double[] _metres;
    private readonly int[] _from;
    private readonly bool[] _done;
    private readonly PriorityQueue<int, double> _open = new();

    /// <param name="sight">The ray the blast is stopped by.</param>
    /// <param name="plantedAt">Where the bomb was planted.</param>
    /// <param name="reachMetres">How far from the charge the field is walked.</param>
    public BlastWaveField(WorldRayCast sight, Vector3d plantedAt, double reachMetres)
    {
        _sight = sight ?? throw new ArgumentNullException(nameof(sight));
        ArgumentOutOfRangeException.ThrowIfNegative(reachMetres);
        _origin = plantedAt + new Vector3d(0, 0, ChargeLiftUnits);
        _halfX = (int)Math.Ceiling(reachMetres / CellMetres);
        _halfZ = (int)Math.Ceiling(reachMetres * VerticalShare / CellMetres);
        _size = _halfX * 2 + 1;
        _height = _halfZ * 2 + 1;
        int cells = _size * _size * _height;
        _metres = new double[cells];
        _from = new int[cells];
        _done = new bool[cells];
        Array.Fill(_metres, double.PositiveInfinity);
        Array.Fill(_from, -1);

        int start = Index(_halfX, _halfX, _halfZ);
        _metres[start] = 0;
        _from[start] = start;
        _open.Enqueue(start, 0);
    }

    /// <summary>The edge of one grid cell, in metres.</summary>
    public double CellMetres => 1.5;

    /// <summary>Whether every cell the blast can reach has been walked.</summary>
    public bool IsReady => _open.Count == 0;

    /// <summary>Walks the field on for at most <paramref name="budget"/> of wall-clock time.</summary>
    public void Advance(TimeSpan budget)
    {
        long started = Stopwatch.GetTimestamp();
        while (_open.TryDequeue(out int cell, out double metres))
        {
            if (_done[cell] || metres > _metres[cell])
            {
                continue;
            }

            _done[cell] = true;
            Expand(cell);
            if (budget != TimeSpan.MaxValue && Stopwatch.GetElapsedTime(started) >= budget)
            {
                return;
            }
        }
    }

    /// <summary>
    /// How far the blast travels to reach <paramref name="point"/>, in metres: along the walked
    /// field from the cell the point lies in. A point the blast cannot reach, or one outside the
    /// field, is infinitely far.
    /// </summary>
    public double EffectiveMetres(Vector3d point)
    {
        if (!TryCellOf(point, out int cell) || double.IsPositiveInfinity(_metres[cell]))
        {
            return double.PositiveInfinity;
        }

        // The straight line from the point the cell was reached from is taken where it is open;
        // otherwise the way goes through the cell's centre.
        int from = _from[cell];
        Vector3d anchor = Centre(from);
        if (Open(anchor, point))
        {
            return _metres[from] + (point - anchor).Length / UnitsPerMetre;
        }

        return _metres[cell] + (point - Centre(cell)).Length / UnitsPerMetre;
    }

    private void Expand(int cell)
    {
        (int x, int y, int z) = Coordinates(cell);
        Vector3d centre = Centre(cell);
        int parent = _from[cell];
        Vector3d parentCentre = Centre(parent);
        foreach ((int dx, int dy, int dz) in Steps)
        {
            int nx = x + dx, ny = y + dy, nz = z + dz;
            if (nx < 0 || ny < 0 || nz < 0 || nx >= _size || ny >= _size || nz >= _height)
            {
                continue;
            }

            int next = Index(nx, ny, nz);
            if (_done[next])
            {
                continue;
            }

            Vector3d target = Centre(next);
            if (!Open(centre, target))
            {
                continue;
            }

            // Where the cell's own origin sees the neighbour, the wave runs on straight from it.
            int via = parent != cell && Open(parentCentre, target) ? parent : cell;
            Vector3d viaCentre = via == parent ? parentCentre : centre;
            double metres = _metres[via] + (target - viaCentre).Length / UnitsPerMetre;
            if (metres < _metres[next])
            {
                _metres[next] = metres;
                _from[next] = via;
                _open.Enqueue(next, metres);
            }
        }
    }

    /// <summary>Whether the blast passes from <paramref name="a"/> to <paramref name="b"/>.</summary>
    private bool Open(Vector3d a, Vector3d b) =>
        !_sight(a, b, out WorldRayHit hit) || GameMaterial.IsBlastTransparent(hit.Material);

    private bool TryCellOf(Vector3d point, out int cell)
    {
        double cellUnits = CellMetres * UnitsPerMetre;
        int x = (int)Math.Round((point.X - _origin.X) / cellUnits) + _halfX;
        int y = (int)Math.Round((point.Y - _origin.Y) / cellUnits) + _halfX;
        int z = (int)Math.Round((point.Z - _origin.Z) / cellUnits) + _halfZ;
        bool inside = x >= 0 && y >= 0 && z >= 0 && x < _size && y < _size && z < _height;
        cell = inside ? Index(x, y, z) : -1;
        return inside;
    }

    private int Index(int x, int y, int z) => (z * _size + y) * _size + x;

    private (int X, int Y, int Z) Coordinates(int cell)
    {
        int x = cell % _size;
        int y = cell / _size % _size;
        int z = cell / (_size * _size);
        return (x, y, z);
    }

    private Vector3d Centre(int cell)
    {
        (int x, int y, int z) = Coordinates(cell);
        double cellUnits = CellMetres * UnitsPerMetre;
        return _origin + new Vector3d((x - _halfX) * cellUnits, (y - _halfX) * cellUnits, (z - _halfZ) * cellUnits);
    }

    /// <summary>The six cells that share a face with a cell.</summary>
    private static (int X, int Y, int Z)[] BuildSteps() =>
        [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];
}
