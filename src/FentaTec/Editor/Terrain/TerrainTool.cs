using System.Collections.Generic;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Viewport;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Terrain;

/// <summary>Drives <see cref="TerrainBrush"/> from the viewport: one <see cref="TerrainStroke"/> per
/// drag, and a ring drawn on the ground where the brush would land.</summary>
internal sealed class TerrainTool
{
    /// <summary>How far the brush reaches from the eye, in metres.</summary>
    private const double ReachMetres = 3000.0;

    /// <summary>Segments in the ring the brush outline is drawn with.</summary>
    private const int RingSegments = 48;

    private readonly IEditorHost _host;
    private readonly MissionWorkspace _workspace;
    private readonly TerrainBrush _brush;
    private readonly LiveWorldLink _live;
    private readonly System.Action<string>? _notify;

    /// <summary>Where the brush currently points, in world metres — or <see langword="null"/> when
    /// the cursor is over empty sky, where there is no ground for it to land on.</summary>
    private FentaTec.Core.Numerics.Vector3d? _at;

    /// <summary>The drag in progress, or <see langword="null"/> when none is.</summary>
    private TerrainStroke? _stroke;

    /// <summary>The paint drag in progress, or <see langword="null"/> when none is.</summary>
    private TerrainPaintStroke? _paint;

    /// <summary>The ground the current drag is shaping or painting.</summary>
    private FentaTec.Game.World.IEditableTerrain? _painting;

    /// <summary>The ground height where the current drag began, which the brush levels towards.</summary>
    private double _flattenTo;

    /// <summary>The objects standing on the ground this drag reshapes, or <see langword="null"/>
    /// when the brush ignores objects or there is no document to find them in.</summary>
    private GroundedObjects? _grounded;

    /// <summary>Whether the drag runs opposite to the current mode - the brush held the other way,
    /// so the button that rose now sinks.</summary>
    private bool _inverted;

    public TerrainTool(IEditorHost host, MissionWorkspace workspace, TerrainBrush brush,
                       LiveWorldLink live, System.Action<string>? notify = null)
    {
        _host = host;
        _workspace = workspace;
        _brush = brush;
        _live = live;
        _notify = notify;
    }

    /// <summary>The brush this tool applies.</summary>
    public TerrainBrush Brush => _brush;

    /// <summary>Whether there is a viewport scene whose ground the brush may shape at all.</summary>
    public bool IsAvailable => _host.Terrain is not null;

    /// <summary>Whether a drag is in progress.</summary>
    public bool IsPainting => _stroke is not null || _paint is not null;

    /// <summary>Where the cursor is aiming, from the current camera pose.</summary>
    public void Hover(in ViewportProjector projector, UiVec2 point)
    {
        var terrain = _host.Terrain;
        if (terrain is not null && projector.TryRay(point, out var direction)
            && TerrainHeightGrids.TryRaycast(terrain, projector.Eye, direction, ReachMetres, out var hit))
        {
            _at = hit;
        }
        else
        {
            _at = null;
        }
    }

    /// <summary>Starts a drag at <paramref name="point"/>. Returns <see langword="false"/> when the
    /// cursor is over empty sky — nothing there to shape — or when there is no material to paint,
    /// so the caller knows not to start orbiting either. <paramref name="inverted"/> runs the drag
    /// opposite to the current mode.</summary>
    public bool Begin(in ViewportProjector projector, UiVec2 point, bool inverted)
    {
        Hover(projector, point);
        if (_host.Terrain is not { } terrain || _at is not { } at)
        {
            return false;
        }

        _painting = terrain;
        _inverted = inverted;
        if (_brush.Mode == TerrainBrushMode.Paint)
        {
            // The unsigned cast folds a negative layer index into the same out-of-range test as
            // one past the end.
            if ((uint)_brush.PaintLayer >= (uint)terrain.PaintLayers.Count)
            {
                _notify?.Invoke(terrain.PaintLayers.Count == 0
                    ? "This mission's ground has no materials to paint."
                    : "Pick a material to paint in the Terrain panel.");
                // Clearing the ground here leaves no half-begun drag behind, so End and Tick find
                // nothing to apply.
                _painting = null;
                return false;
            }
            _paint = new TerrainPaintStroke(terrain, _brush.PaintLayer);
            return true;
        }
        _stroke = new TerrainStroke(terrain);
        // Objects are captured before any height changes, so their starting seat is recorded
        // against the untouched ground.
        _grounded = _brush.Objects != TerrainObjectMode.Ignore && _workspace.Document is { } document
            ? GroundedObjects.Capture(document, _live, terrain) : null;
        // The level target is fixed once at the first hit, so a flatten drag levels everything
        // towards where it began, not towards wherever the cursor has since moved.
        _flattenTo = at.Z;
        _inverted = inverted;
        return true;
    }

    /// <summary>Applies one frame of the current drag where the brush points: a dab of paint, or
    /// the brush's shaping over <paramref name="elapsedSeconds"/> (at most a tenth of a second),
    /// run in the opposite mode while the drag is inverted.</summary>
    public void Tick(float elapsedSeconds)
    {
        // A paint drag needs only the cursor's X and Y; it returns early so the shaping path below
        // never runs alongside it.
        if (_paint is { } paint && _at is { X: var px, Y: var py })
        {
            // The last argument is true for a normal drag and false for an inverted one, so the
            // held-the-other-way button applies the paint in reverse.
            paint.Dab(px, py, _brush.RadiusMetres, !_inverted);
            return;
        }
        if (_stroke is not { } stroke || _painting is not { } terrain || _at is not { } at)
        {
            return;
        }
        // Only Protect mode hands the brush a guard; Follow and Ignore shape the ground freely and
        // deal with objects, if at all, in End.
        System.Func<double, double, bool>? protects = _brush.Objects == TerrainObjectMode.Protect && _grounded is { } grounded
            ? grounded.Protects : null;
        _brush.Apply(terrain, at,
            System.Math.Min(elapsedSeconds, 0.1), _flattenTo, stroke,
            _inverted ? TerrainBrush.Opposite(_brush.Mode) : null, protects);
    }

    /// <summary>Ends the current drag, committing what it touched in one history entry — including
    /// the objects on that ground the <see cref="Brush"/>'s <see cref="TerrainObjectMode"/>
    /// says are to move along with it.</summary>
    public void End()
    {
        if (_paint is { } paint)
        {
            if (!paint.IsEmpty)
            {
                // Breaking the merge first keeps this stroke from folding into the previous
                // history entry, so each drag undoes on its own.
                _workspace.History.BreakMerge();
                _workspace.History.Record(paint);
            }
            string where = _at is { } p ? string.Create(CultureInfo.InvariantCulture, $" at {p.X:0}, {p.Y:0}") : string.Empty;
            _host.Logger.Information("Editor",
                paint.IsEmpty ? "The paint stroke" + where + " changed nothing: the ground there already had that material, or lies outside its square." : $"Painted {paint.Count} cell(s)" + where + ".");
            _paint = null;
            _painting = null;
            return;
        }

        if (_stroke is not { } height)
        {
            return;
        }
        // Settling the ground and finishing the stroke come before the objects are asked to
        // follow, so they are seated on the final heights.
        _painting?.Settle();
        height.Finish();
        if (!height.IsEmpty)
        {
            // However many objects moved with the land, the break and the record are one decision
            // between moves, so undoing it once puts all of them back at once.
            IReadOnlyList<IEditorCommand> carried = _brush.Objects == TerrainObjectMode.MoveWithGround
                && _grounded is { } grounded && _workspace.Document is { } document && _painting is { } seated
                    ? grounded.Follow(document, _live, seated)
                    : [];
            // The carried moves are applied here before being recorded, so the history must
            // receive commands that already took effect.
            foreach (var command in carried)
            {
                command.Apply();
            }
            _workspace.History.BreakMerge();
            // A lone height change is recorded as itself; with carried objects all moves sit in
            // one composite under the stroke's name, so one undo restores both ground and objects.
            _workspace.History.Record(carried.Count == 0
                ? height
                : new CompositeCommand(height.Name, [height, .. carried]));
            if (carried.Count > 0)
            {
                _host.Logger.Information("Editor", $"{carried.Count} object(s) moved with the ground.");
            }
        }
        // Taking the clamp count also resets it, so each drag reports only the limits it hit
        // itself.
        if (_painting is { } edited && edited.TakeClampCount() > 0 && edited.LimitDescription is { } note)
        {
            _notify?.Invoke(note);
        }
        _stroke = null;
        _painting = null;
        // Grounded objects are dropped only on this path; the paint path never sets them.
        _grounded = null;
    }

    /// <summary>Abandons a drag, putting back what it had already changed.</summary>
    public void Cancel()
    {
        // Only one of these is non-null during a drag, and undoing before clearing puts back the
        // ground already changed this drag.
        _stroke?.Undo();
        _paint?.Undo();
        _stroke = null;
        _paint = null;
        // _grounded is not cleared here; the next Begin overwrites it.
        _painting = null;
    }

    /// <summary>Multiplies the brush radius — <c>larger</c> false shrinks it instead — clamped to a
    /// range that keeps both a pinpoint and something far wider than a tile usable.</summary>
    public void Resize(bool larger)
        => _brush.RadiusMetres = System.Math.Clamp(_brush.RadiusMetres * (larger ? 1.25 : 0.8), 0.5, 500.0);

    /// <summary>Draws the brush's footprint and the ring where it would land.</summary>
    public void Draw(UiPainter painter, EditorTheme theme, in ViewportProjector projector)
    {
        var terrain = _host.Terrain;
        if (terrain is null)
        {
            return;
        }
        // The same unsigned test as in Begin, so no square is drawn for a layer Begin would
        // refuse.
        if (_brush.Mode == TerrainBrushMode.Paint
            && (uint)_brush.PaintLayer < (uint)terrain.PaintLayers.Count)
        {
            DrawSquare(painter, theme, projector, terrain, terrain.PaintLayers[_brush.PaintLayer]);
        }
        else if (terrain.IsPartial)
        {
            foreach (var grid in terrain.Grids)
            {
                DrawOutline(painter, theme, projector, grid);
            }
        }

        if (_at is not { } centre)
        {
            return;
        }
        var colour = IsPainting ? FentaTec.Core.Graphics.Bgra32.FromRgb(0xFF, 0xDE, 0x5A) : theme.Accent;
        UiVec2? previous = null;
        // Running to RingSegments inclusive makes the last point land on the first (angle 2π),
        // closing the ring.
        for (var i = 0; i <= RingSegments; i++)
        {
            var angle = i * (2.0 * System.Math.PI / RingSegments);
            var x = centre.X + System.Math.Cos(angle) * _brush.RadiusMetres;
            var y = centre.Y + System.Math.Sin(angle) * _brush.RadiusMetres;
            // Points off the ground fall back to the centre's height so the ring stays whole at
            // the edge of the terrain.
            var z = terrain.TryGetHeight(x, y, out var sampled) ? sampled : centre.Z;
            // The small lift keeps the ring from sinking into the ground it lies on.
            var projected = projector.TryProject(new FentaTec.Core.Numerics.Vector3d(x, y, z + 0.05), out var p) ? (UiVec2?)p : null;
            // A point that cannot be projected, such as one behind the eye, breaks the line
            // instead of joining across the gap.
            if (previous is { } from && projected is { } to)
            {
                painter.StrokeLine(from, to, theme.Px(1.5f), colour);
            }
            previous = projected;
        }
        if (projector.TryProject(centre, out var middle))
        {
            painter.FillDot(middle, theme.Px(3.0f), colour, UiBlend.SourceOver);
        }
    }

    /// <summary>Outlines the paint layer's square on the ground, following its heights.</summary>
    private static void DrawSquare(UiPainter painter, EditorTheme theme, in ViewportProjector projector,
                                   IEditableTerrain terrain, TerrainPaintLayer layer)
    {
        var colour = theme.Accent.WithAlpha(150);
        (double X, double Y)[] corners =
        [
            (layer.MinX, layer.MinY), (layer.MaxX, layer.MinY), (layer.MaxX, layer.MaxY), (layer.MinX, layer.MaxY),
        ];
        const int StepsPerEdge = 32;
        for (var edge = 0; edge < 4; edge++)
        {
            (double X, double Y) start = corners[edge];
            (double X, double Y) end = corners[(edge + 1) % 4];
            UiVec2? previous = null;
            for (var step = 0; step <= StepsPerEdge; step++)
            {
                // Multiplying before dividing keeps each step exact in doubles; with 32 steps,
                // step 16 lands at the edge's midpoint.
                var x = start.X + (end.X - start.X) * step / StepsPerEdge;
                var y = start.Y + (end.Y - start.Y) * step / StepsPerEdge;
                var projected = terrain.TryGetHeight(x, y, out var z)
                    && projector.TryProject(new FentaTec.Core.Numerics.Vector3d(x, y, z + 0.1), out var p) ? (UiVec2?)p : null;
                if (previous is { } from && projected is { } to)
                {
                    painter.StrokeLine(from, to, theme.Px(1f), colour);
                }
                previous = projected;
            }
        }
    }

    /// <summary>Outlines the edges of one height grid on the ground, following its heights, so
    /// where the editable ground ends can be seen.</summary>
    private static void DrawOutline(UiPainter painter, EditorTheme theme, in ViewportProjector projector,
                                    ITerrainHeightGrid grid)
    {
        var colour = theme.Accent.WithAlpha(150);
        // About 32 samples per edge whatever the grid size: a 257-wide grid steps every 8 cells,
        // and any grid narrower than 65 steps every cell.
        var step = System.Math.Max(1, (grid.Width - 1) / 32);
        (int X, int Y)[] corners =
        [
            (0, 0), (grid.Width - 1, 0), (grid.Width - 1, grid.Height - 1), (0, grid.Height - 1),
        ];
        for (var edge = 0; edge < 4; edge++)
        {
            (int X, int Y) start = corners[edge];
            (int X, int Y) end = corners[(edge + 1) % 4];
            // Integer division can stop short of the far corner; the next edge starts from that
            // corner, so the outline still closes.
            var steps = System.Math.Max(System.Math.Abs(end.X - start.X), System.Math.Abs(end.Y - start.Y)) / step;
            UiVec2? previous = null;
            for (var i = 0; i <= steps; i++)
            {
                // The Max guard avoids dividing by zero on a one-cell edge, where steps is zero.
                var cellX = start.X + (end.X - start.X) * i / System.Math.Max(1, steps);
                var cellY = start.Y + (end.Y - start.Y) * i / System.Math.Max(1, steps);
                var (x, y) = grid.SampleMetres(cellX, cellY);
                var projected = projector.TryProject(
                        new FentaTec.Core.Numerics.Vector3d(x, y, grid.GetHeight(cellX, cellY) + 0.1), out var p)
                    ? (UiVec2?)p : null;
                if (previous is { } from && projected is { } to)
                {
                    painter.StrokeLine(from, to, theme.Px(1f), colour);
                }
                previous = projected;
            }
        }
    }
}
