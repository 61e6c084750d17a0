using System;
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// A rotation handle: one ring about each axis of the frame, plus a ring that faces the screen.
/// </summary>
/// <remarks>
/// Each ring is drawn as a projected polyline and grabbed along the same polyline. Only the half
/// of a ring facing the camera is drawn, except for the ring being dragged, which is drawn whole.
/// A drag rebuilds the orientation from where it began, using the angle the cursor has swept
/// around the projected centre.
/// </remarks>
internal sealed class RotateGizmo
{
    /// <summary>The index of the screen-facing ring.</summary>
    public const int ViewRing = 3;

    /// <summary>
    /// State below is set by Begin and read by Drag, WorldTurn and the readout until End.
    /// </summary>
    float _startAngle;
    UiVec2 _centre;
    Matrix3f _startOrientation;
    Vector3d _axis;
    double _sign;
    double _turn;
    /// <summary>
    /// -1 while no ring is being dragged; otherwise the ring index 0 to 3.
    /// </summary>
    int _dragging = -1;

    static float RadiusPixels => 80f * GizmoSize.Scale;
    static float ViewRadiusPixels => 96f * GizmoSize.Scale;
    const float GrabPixels = 7f;

    /// <summary>The number of chords each ring is drawn with.</summary>
    const int Segments = 64;

    public int Hot { get; private set; } = -1;

    /// <summary>Only the ring about the frame's third axis is shown and grabbed.</summary>
    public bool UpOnly { get; set; }

    /// <summary>
    /// 0 leaves the angle free; otherwise a drag is rounded to whole multiples of this.
    /// </summary>
    public double SnapDegrees { get; set; }

    public bool IsDragging => _dragging >= 0;

    /// <summary>Remembers which ring the cursor is on, while there is no drag to say.</summary>
    public void Hover(in ViewportProjector projector, Vector3d origin, Matrix3f frame, UiVec2 point)
    {
        if (!IsDragging)
        {
            Hot = RingAt(in projector, origin, frame, point, UpOnly);
        }
    }

    public bool Begin(in ViewportProjector projector, Vector3d origin, Matrix3f frame, Matrix3f orientation, UiVec2 point)
    {
        int axis = RingAt(in projector, origin, frame, point, UpOnly);
        if (axis < 0 || !projector.TryProject(origin, out _centre))
        {
            return false;
        }

        Vector3d toEye = Unit(projector.Eye - origin);
        // The screen-facing ring turns about the line to the eye; the others turn about a row of
        // the frame.
        _axis = axis == ViewRing ? toEye : AxisOf(frame, axis);
        _dragging = axis;
        Hot = axis;
        _startOrientation = orientation;
        // Screen angle at which the drag began; Drag measures every later angle relative to this.
        _startAngle = MathF.Atan2(point.Y - _centre.Y, point.X - _centre.X);
        _turn = 0d;

        // The screen angle's direction depends on whether the axis points toward the eye.
        _sign = Vector3d.Dot(_axis, toEye) >= 0d ? -1d : 1d;
        return true;
    }

    public Matrix3f Drag(UiVec2 point)
    {
        // Measured around the centre projected when the drag began; the centre is not reprojected
        // while dragging.
        double angle = MathF.Atan2(point.Y - _centre.Y, point.X - _centre.X) - _startAngle;
        // IEEERemainder folds the swept angle into [-π, π], so crossing the atan2 seam at ±π does
        // not jump by a full turn; a sweep past half a turn reads as the shorter turn the other
        // way.
        double turn = System.Math.IEEERemainder(angle, 2d * System.Math.PI) * _sign;

        if (SnapDegrees > 0d)
        {
            double step = SnapDegrees * System.Math.PI / 180d;
            // With SnapDegrees 15 the step is about 0.2618 rad, so a 0.40 rad turn rounds to
            // 0.5236 rad (30 degrees).
            turn = System.Math.Round(turn / step) * step;
        }

        // Kept for WorldTurn and the degree readout, which therefore show the snapped value.
        _turn = turn;

        // Rebuilt from where the drag began rather than compounded on its own output.
        return _startOrientation * Matrix3f.RotationAxis(_axis, (float)-turn);
    }

    /// <summary>The total turn since the drag began, about the ring's own axis.</summary>
    public Matrix3f WorldTurn => Matrix3f.RotationAxis(_axis, (float)_turn);

    public void End() => _dragging = -1;

    public void Draw(UiPainter painter, EditorTheme theme, in ViewportProjector projector, Vector3d origin, Matrix3f frame)
    {
        if (!projector.TryProject(origin, out UiVec2 centre))
        {
            return;
        }

        double radius = projector.WorldSizeForPixels(origin, RadiusPixels);
        Vector3d toEye = Unit(projector.Eye - origin);

        // With UpOnly only index 2, the ring about the frame's third row, is drawn.
        int first = UpOnly ? ViewRing - 1 : 0;
        for (int axis = first; axis < 3; axis++)
        {
            bool dragged = _dragging == axis;
            bool otherDragged = IsDragging && !dragged;
            bool hot = Hot == axis;
            Bgra32 colour = hot ? Bgra32.FromRgb(0xff, 0xde, 0x5a) : theme.AxisColor(axis);
            // Rings other than the one being dragged fade so the active ring stands out.
            colour = colour.WithAlpha(otherDragged ? (byte)60 : (byte)230);
            DrawRing(
                painter, in projector, origin, AxisOf(frame, axis), radius, toEye,
                wholeRing: dragged,
                thickness: theme.Px(hot ? 3f : 2f), colour);
        }

        if (UpOnly)
        {
            DrawReadout(painter, theme, centre);
            return;
        }

        // The screen-facing ring is drawn as a flat band in screen space.
        bool viewHot = Hot == ViewRing;
        Bgra32 screen = viewHot
            ? Bgra32.FromRgb(0xff, 0xde, 0x5a)
            : Bgra32.FromRgba(0xff, 0xff, 0xff, IsDragging && _dragging != ViewRing ? (byte)50 : (byte)170);
        // A band whose outer edge is the fixed pixel radius and whose width grows when hovered.
        painter.FillArc(centre, ViewRadiusPixels - theme.Px(viewHot ? 3f : 2f), ViewRadiusPixels, 0f, MathF.PI * 2f, screen);
        painter.FillDot(centre, theme.Px(3f), Bgra32.FromRgba(0xff, 0xff, 0xff, 220));

        DrawReadout(painter, theme, centre);
    }

    void DrawReadout(UiPainter painter, EditorTheme theme, UiVec2 centre)
    {
        if (!IsDragging)
        {
            return;
        }

        // Invariant culture keeps the decimal point independent of the user's locale; one decimal
        // place at most, so 12.34 reads "12.3°".
        string text = (_turn * 180d / System.Math.PI).ToString("0.#", CultureInfo.InvariantCulture) + "°";
        var at = new UiVec2(centre.X + theme.Px(14f), centre.Y - theme.Px(26f));
        float width = theme.Font.MeasureWidth(text.AsSpan(), theme.TextSize) + theme.Px(12f);
        EditorDraw.Fill(painter, theme, new UiRect(at.X, at.Y, width, theme.ControlHeight), Bgra32.FromRgba(0, 0, 0, 170));
        EditorDraw.Label(painter, theme, text, new UiRect(at.X + theme.Px(6f), at.Y, width, theme.ControlHeight), theme.Text);
    }

    /// <summary>The ring grabbed, by the same screen polylines the strokes are drawn along.</summary>
    static int RingAt(in ViewportProjector projector, Vector3d origin, Matrix3f frame, UiVec2 point, bool upOnly)
    {
        if (!projector.TryProject(origin, out UiVec2 centre))
        {
            return -1;
        }

        double radius = projector.WorldSizeForPixels(origin, RadiusPixels);
        Vector3d toEye = Unit(projector.Eye - origin);

        int first = upOnly ? ViewRing - 1 : 0;
        for (int axis = first; axis < 3; axis++)
        {
            (Vector3d u, Vector3d v) = Basis(AxisOf(frame, axis));
            UiVec2? previous = null;
            for (int i = 0; i <= Segments; i++)
            {
                Vector3d offset = Offset(u, v, radius, i);
                // A point counts as facing while its offset points toward the eye or just behind
                // it, by up to 5% of the radius, so the drawn half overlaps the silhouette
                // slightly instead of stopping short.
                bool facing = Vector3d.Dot(offset, toEye) >= -0.05 * radius;
                // A point that is not facing, or will not project, breaks the polyline, so no
                // segment is tested across the hidden half or across a point off the projection.
                UiVec2? next = facing && projector.TryProject(origin + offset, out UiVec2 p) ? p : null;
                if (previous is { } a && next is { } b && UiVec2.DistanceToSegment(point, a, b) <= GrabPixels)
                {
                    return axis;
                }

                previous = next;
            }
        }

        // The screen-facing ring is a circle of fixed pixel radius around the centre.
        float distance = UiVec2.Distance(point, centre);

        // The screen-facing ring is tested only after the axis rings, so an axis ring wins where
        // they overlap.
        return !upOnly && MathF.Abs(distance - ViewRadiusPixels) <= GrabPixels ? ViewRing : -1;
    }

    /// <summary>
    /// A circle about the axis, drawn where it faces the camera, or whole when asked.
    /// </summary>
    static void DrawRing(
        UiPainter painter, in ViewportProjector projector, Vector3d origin, Vector3d axis,
        double radius, Vector3d toEye, bool wholeRing, float thickness, Bgra32 colour)
    {
        (Vector3d u, Vector3d v) = Basis(axis);
        UiVec2? previous = null;
        for (int i = 0; i <= Segments; i++)
        {
            Vector3d offset = Offset(u, v, radius, i);
            bool facing = wholeRing || Vector3d.Dot(offset, toEye) >= -0.05 * radius;
            UiVec2? next = facing && projector.TryProject(origin + offset, out UiVec2 p) ? p : null;
            if (previous is { } a && next is { } b)
            {
                painter.StrokeLine(a, b, thickness, colour);
            }

            previous = next;
        }
    }

    static Vector3d AxisOf(Matrix3f frame, int axis)
    {
        Vector3f row = axis switch
        {
            0 => frame.Row1,
            1 => frame.Row2,
            _ => frame.Row3,
        };
        return Unit(new Vector3d(row.X, row.Y, row.Z));
    }

    /// <summary>Two unit vectors spanning the plane perpendicular to the axis.</summary>
    static (Vector3d U, Vector3d V) Basis(Vector3d axis)
    {
        // The helper must not be near parallel to the axis or the cross product collapses; Z is
        // swapped for X once |Z| reaches 0.9.
        Vector3d helper = System.Math.Abs(axis.Z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        Vector3d u = Unit(Vector3d.Cross(axis, helper));
        return (u, Vector3d.Cross(axis, u));
    }

    static Vector3d Offset(Vector3d u, Vector3d v, double radius, int index)
    {
        (double sin, double cos) = System.Math.SinCos(index * 2d * System.Math.PI / Segments);
        return (u * cos + v * sin) * radius;
    }

    static Vector3d Unit(Vector3d v)
    {
        double length = v.Length;
        // A zero-length vector, such as the eye sitting on the origin, falls back to +Z instead of
        // dividing by zero.
        return length > 1e-9 ? v / length : new Vector3d(0, 0, 1);
    }
}
