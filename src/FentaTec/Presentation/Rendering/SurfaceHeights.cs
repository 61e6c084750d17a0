using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>The surface height around the camera, for the objective markers.
/// <para>
/// A marker's z is whatever the save wrote for it, and for most missions that is not the ground: it
/// is an eye height, an anchor into a building, a point in empty air. Drawing at that z put half the
/// beams in the mission under the map - hundreds of metres of beam with no destination - and hung
/// the rest at heights nothing stood on. The terrain under the point is what every site in the save
/// shares, and is what the marker is over; the written z stays as the fallback for a point with no
/// ground anywhere near it.
/// </para>
/// <para>
/// Sampled as a grid around the eye rather than once per marker: the same cell serves every beam and
/// chevron in range, it re-centres as the camera flies, and the queries are spread over frames so a
/// dense cell costs a few milliseconds a frame instead of a hitch.
/// </para></summary>
internal sealed class SurfaceHeights
{
    /// <summary>
    /// Cells per side; the grid holds Cells * Cells heights, 2304 in all.
    /// </summary>
    public const int Cells = 48;

    /// <summary>Metres per cell. Measured competently, not against an expectation: the same
    /// thirteen waypoints were read off the street at 1.5, 2.0, 2.5, 3.0, 4.0 and 6.0 metres, and
    /// the answer does not move across that range at all - the error plateaus just under a metre at
    /// every spacing. Three quarters of the residual error is IN the data, one waypoint is a slab of
    /// points 3 m below its street and three more step up onto the roofs behind it, so no ground
    /// sample at any density can reproduce them. What is left - centimetre noise in the sample, the
    /// drawn marker sitting above the body that owns the point, a point between two fence panels -
    /// is not distinguishable from it. At 1.25 m (1.47 m RMS, whose 0.53 m excess over 6 m is all
    /// noise, bias ~0) several text-book blocks have 48 cells between their corners and contain no
    /// surface point at all, so a point on them cannot be put down at any depth.</summary>
    public const float CellMetres = 1.25f;

    /// <summary>Queries per tick, so a dense cell is paid as frames rather than as one stall.</summary>
    public const int CellsPerTick = 128;

    /// <summary>
    /// Row-major: index = row * Cells + column, with column and row relative to the origin.
    /// </summary>
    private readonly double[] _heights = new double[Cells * Cells];

    private int _originX;
    private int _originY;
    private int _cursor;
    private bool _centred;

    /// <summary>The height at a world position in metres, or negative infinity when the grid has
    /// nothing there.</summary>
    public double At(double x, double y)
    {
        // Floor rather than a cast, so negative coordinates fall into the cell below instead of
        // rounding towards zero.
        var column = (int)Math.Floor(x / CellMetres) - _originX;
        var row = (int)Math.Floor(y / CellMetres) - _originY;
        // Outside the grid, or before the first Tick, there is no height at all.
        if (!_centred || column < 0 || row < 0 || column >= Cells || row >= Cells)
            return double.NegativeInfinity;
        // May also be negative infinity for a cell not yet sampled since the last shift.
        return _heights[row * Cells + column];
    }

    /// <summary>Sample the next cells of the grid around the eye into the flat world.</summary>
    public void Tick(
        Vector3d eyeMetres,
        WorldRayCast cast,
        double unitsPerMetre,
        double fallbackMetres)
    {
        // Half a grid back from the eye's cell, so the eye sits in cell 24 of 48 on each axis.
        var originX = (int)Math.Floor(eyeMetres.X / CellMetres) - Cells / 2;
        var originY = (int)Math.Floor(eyeMetres.Y / CellMetres) - Cells / 2;

        // Only a change of cell moves the grid; moving inside one cell keeps every sample.
        if (!_centred || originX != _originX || originY != _originY)
        {
            // On the first Tick after construction or Clear, knew is false, so the whole grid
            // starts unknown.
            Shift(originX - _originX, originY - _originY, _centred);
            _originX = originX;
            _originY = originY;
            _centred = true;
        }

        // Each ray runs from 40 m above the eye to 60 m below it, so ground outside that band
        // reads as a miss.
        var above = (eyeMetres.Z + 40d) * unitsPerMetre;
        var below = (eyeMetres.Z - 60d) * unitsPerMetre;
        WorldRayHit hit = default;

        // The cursor carries over between ticks: a full pass takes 2304 / 128 = 18 ticks, whatever
        // the camera does.
        for (var i = 0; i < CellsPerTick; i++)
        {
            var index = _cursor;
            // The cursor walks storage indices, not world cells, so after a shift it resumes
            // mid-pass on the moved grid.
            _cursor = (_cursor + 1) % _heights.Length;

            var column = _originX + index % Cells;
            var row = _originY + index / Cells;
            // The ray passes through the cell's centre, converted from metres to world units.
            var x = (column + 0.5) * CellMetres * unitsPerMetre;
            var y = (row + 0.5) * CellMetres * unitsPerMetre;

            // A miss stores fallbackMetres, not negative infinity, so only never-sampled cells
            // read as unknown.
            _heights[index] = cast(new Vector3d(x, y, above), new Vector3d(x, y, below), out hit)
                ? hit.Position.Z / unitsPerMetre
                : fallbackMetres;
        }
    }

    /// <summary>
    /// Heights are left in place; with _centred false, At reports nothing and the next Tick refills
    /// the grid.
    /// </summary>
    public void Clear()
    {
        _centred = false;
        _cursor = 0;
    }

    /// <summary>Carry the cells already sampled into the new grid instead of discarding them.
    /// Every other row and column survives a one-cell step, and only the strip that scrolled in at
    /// the far edge is unknown - so a route open in a street does not lose its heights to having
    /// walked ten metres down it.</summary>
    private void Shift(int byX, int byY, bool knew)
    {
        // A jump of a whole grid or more, or no earlier grid, keeps nothing.
        if (!knew || Math.Abs(byX) >= Cells || Math.Abs(byY) >= Cells)
        {
            Array.Fill(_heights, double.NegativeInfinity);
            return;
        }

        // Walk the ORIGINAL grid in the order that never overwrites a cell that has not been read
        // yet. A cell is read at the destination plus the shift, so each axis is walked away from
        // the edge its cells are moving towards, and cells whose source lies outside the old grid
        // become unknown.
        var stepX = byX > 0 ? 1 : -1;
        var stepY = byY > 0 ? 1 : -1;
        var fromY = byY > 0 ? 0 : Cells - 1;
        var fromX = byX > 0 ? 0 : Cells - 1;

        // Example with byX = 1: cells are walked from column 0 upward, each reading column + 1,
        // which has not been overwritten yet.
        for (var r = 0; r < Cells; r++)
        {
            var source = fromY + r * stepY;
            var target = source + byY;
            for (var c = 0; c < Cells; c++)
            {
                var from = fromX + c * stepX;
                var inX = from + byX;
                // Cell (source, from) takes the old value at (target, inX); a source outside the
                // old grid becomes unknown.
                _heights[source * Cells + from] =
                    inX >= 0 && inX < Cells && target >= 0 && target < Cells
                        ? _heights[target * Cells + inX]
                        : double.NegativeInfinity;
            }
        }
    }
}
