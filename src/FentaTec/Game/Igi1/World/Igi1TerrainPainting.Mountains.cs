using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Formats.Textures;
using System.Globalization;

namespace FentaTec.Game.Igi1.World;

public sealed partial class Igi1EditableTerrain
{
    /// <summary>
    /// A mountain area's heights as a bake reads them, copied so an edit after the
    /// snapshot does not reach a bake in flight.
    /// </summary>
    private sealed record Mountain(
        long MinX, long MinY, long Side, int Width, long Spacing, double[] Heights)
    {
        /// <summary>The height at a point in game units, from the nearest lattice corner below it.</summary>
        public double HeightUnits(long x, long y)
        {
            // Integer division rounds toward zero; the clamp keeps points off the lattice on its
            // edge.
            var cx = (int)Math.Clamp((x - MinX) / Spacing, 0, Width - 1);
            var cy = (int)Math.Clamp((y - MinY) / Spacing, 0, Width - 1);
            return Heights[cy * Width + cx] * (1 << 12);
        }
    }

    /// <summary>A mountain area's lattice of heights, in metres, every 4 m.</summary>
    private sealed class MountainGrid : ITerrainHeightGrid
    {
        private readonly Igi1EditableTerrain _owner;
        private readonly long _spacing;
        private double[] _heights;
        private int _changes;
        private int _savedChanges;

        public MountainGrid(Igi1EditableTerrain owner, long minX, long minY, long side)
        {
            _owner = owner;
            // 4 m between corners, so a 512 m side gives 129 corners across.
            _spacing = 4 * (1 << 12);
            _heights = [];
            MinX = minX;
            MinY = minY;
            Side = side;
        }

        public long MinX { get; }

        public long MinY { get; }

        public long Side { get; }

        public string Name => string.Create(CultureInfo.InvariantCulture,
            $"mountain area at {MinX / 4096.0:0}, {MinY / 4096.0:0}");

        public int Width => (int)(Side / _spacing) + 1;

        public int Height => Width;

        public bool IsChanged => _changes != _savedChanges;

        /// <summary>Drops onto the ground at every corner, within 2 km of <paramref name="near"/>.</summary>
        public void Sample(double near)
        {
            _heights = new double[Width * Height];
            const double unitsPerMetre = 1 << 12;
            // Drops from 2 km above the ground near the point down to 2 km below it; a missed drop
            // takes that nearby height instead.
            const double reach = 2048 * unitsPerMetre;
            var hit = default(TerrainGround);
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                {
                    double xUnits = MinX + x * _spacing;
                    double yUnits = MinY + y * _spacing;
                    _heights[y * Width + x] =
                        _owner._surface.Terrain.TryDrop(xUnits, yUnits, near + reach, 2 * reach, false, out hit)
                            ? hit.Height / unitsPerMetre
                            : near / unitsPerMetre;
                }
        }

        public Mountain Snapshot() =>
            new(MinX, MinY, Side, Width, _spacing, (double[])_heights.Clone());

        public (double X, double Y) SampleMetres(int x, int y) =>
            ((MinX + x * _spacing) / 4096.0, (MinY + y * _spacing) / 4096.0);

        public (double X, double Y) ToGrid(double xMetres, double yMetres) =>
            ((xMetres * 4096.0 - MinX) / _spacing, (yMetres * 4096.0 - MinY) / _spacing);

        public double GetHeight(int x, int y) => _heights[y * Width + x];

        public void SetHeight(int x, int y, double zMetres)
        {
            // The edges stay as sampled, so the area meets the ground around it.
            if (x <= 0 || y <= 0 || x >= Width - 1 || y >= Height - 1 || _heights[y * Width + x] == zMetres)
                return;
            _heights[y * Width + x] = zMetres;
            _changes++;
        }

        public void MarkSaved() => _savedChanges = _changes;
    }

    private readonly List<MountainGrid> _mountains = [];
    private (byte[] Ctr, byte[] Cmd)? _beforeMountains;
    // An edit behind the bake's snapshot is the next rebuild to queue.
    private bool _rebuildPending;
    private int _mountainRevision;
    private int _savedMountainRevision;
    private int _mountainClamps;

    // The bake in flight, if any.
    private Task<(byte[] Ctr, byte[] Cmd, int Clamped)?>? _building;
}
