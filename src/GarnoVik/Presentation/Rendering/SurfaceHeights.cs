/*
 * Keeps ground heights on a 48 by 48 grid of 1.25 m cells that follows the eye. Tick recentres the
 * grid, moving known heights when the eye changes cell, and then refreshes 128 cells in turn with
 * vertical ray casts, so a full pass takes 18 ticks. Before the first Tick and after Clear, At
 * reads negative infinity everywhere.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// A square grid of ground heights centred on the viewer, refilled a few cells
/// per tick by casting rays straight down. Unknown cells read as negative infinity.
/// </summary>
internal sealed class SurfaceHeights
{
    public const int Cells = 48;
    public const float CellMetres = 1.25f;
    public const int CellsPerTick = 128;

    private readonly double[] _heights = new double[Cells * Cells];
    private int _originX;
    private int _originY;
    private int _cursor;
    private bool _centred;

    /// <summary>Height in metres at a point, or negative infinity outside the grid.</summary>
    public double At(double x, double y)
    {
        int cellX = (int)Math.Floor(x / CellMetres) - _originX;
        int cellY = (int)Math.Floor(y / CellMetres) - _originY;
        if (!_centred || cellX < 0 || cellY < 0 || cellX >= Cells || cellY >= Cells)
        {
            return double.NegativeInfinity;
        }

        return _heights[cellY * Cells + cellX];
    }

    public void Tick(Vector3d eyeMetres, WorldRayCast cast, double unitsPerMetre, double fallbackMetres)
    {
        // The origin puts the eye's cell at index 24. For eye X 10 m, floor(8) - 24 = -16, so the
        // grid covers -20 m to 40 m.
        int originX = (int)Math.Floor(eyeMetres.X / CellMetres) - (Cells / 2);
        int originY = (int)Math.Floor(eyeMetres.Y / CellMetres) - (Cells / 2);
        if (!_centred || originX != _originX || originY != _originY)
        {
            Shift(originX - _originX, originY - _originY, _centred);
            _originX = originX;
            _originY = originY;
            _centred = true;
        }

        // Rays run from 40 m above the eye to 60 m below it. The grid and the stored heights are
        // in metres, while the cast uses world units.
        double top = (eyeMetres.Z + 40d) * unitsPerMetre;
        double bottom = (eyeMetres.Z - 60d) * unitsPerMetre;
        WorldRayHit hit = default;
        for (int n = 0; n < CellsPerTick; n++)
        {
            int cell = _cursor;
            _cursor = (_cursor + 1) % (Cells * Cells);
            double x = (_originX + cell % Cells + 0.5) * CellMetres * unitsPerMetre;
            double y = (_originY + cell / Cells + 0.5) * CellMetres * unitsPerMetre;
            // A miss stores fallbackMetres, not negative infinity.
            _heights[cell] = cast(new Vector3d(x, y, top), new Vector3d(x, y, bottom), ref hit)
                ? hit.Position.Z / unitsPerMetre
                : fallbackMetres;
        }
    }

    /// <summary>
    /// Heights stay in the array, but At ignores them until the next Tick, whose Shift sees knew as
    /// false and resets every cell.
    /// </summary>
    public void Clear()
    {
        _centred = false;
        _cursor = 0;
    }

    private void Shift(int byX, int byY, bool knew)
    {
        // On first use, or on a jump of a whole grid or more, no old cell lines up with a new one,
        // so all become unknown.
        if (!knew || Math.Abs(byX) >= Cells || Math.Abs(byY) >= Cells)
        {
            Array.Fill(_heights, double.NegativeInfinity);
            return;
        }

        // Copying runs with the shift so each source is read before it is overwritten. With byX =
        // 1, new column 0 takes old column 1, and column 47 becomes unknown.
        int stepY = byY > 0 ? 1 : -1;
        int stepX = byX > 0 ? 1 : -1;
        int startY = byY > 0 ? 0 : Cells - 1;
        int startX = byX > 0 ? 0 : Cells - 1;
        for (int row = 0; row < Cells; row++)
        {
            int targetY = startY + row * stepY;
            int sourceY = targetY + byY;
            for (int column = 0; column < Cells; column++)
            {
                int targetX = startX + column * stepX;
                int sourceX = targetX + byX;
                _heights[targetY * Cells + targetX] = sourceX >= 0 && sourceX < Cells && sourceY >= 0 && sourceY < Cells
                    ? _heights[sourceY * Cells + sourceX]
                    : double.NegativeInfinity;
            }
        }
    }
}
