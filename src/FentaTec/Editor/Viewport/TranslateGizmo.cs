using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// The move gizmo: an arrow along each axis of the frame, three one-plane squares between
/// the axes for whole-plane moves, and a free view-plane handle at the pivot.
/// </summary>
internal sealed class TranslateGizmo
{
    /// <summary>The axis handles: <c>0..2</c> are X, Y, Z; the others name translations.</summary>
    public const int Centre = -1, None = -2;

    private static float ArmPixels => 90f * GizmoSize.Scale;
    /// <summary>
    /// The square spans 0.22 to 0.42 of the arm along each of its two axes, so it sits off the
    /// pivot and clear of the centre handle.
    /// </summary>
    private const double SquareStart = 0.22, SquareSize = 0.20; // fractions of the arm
    private const float GrabPixels = 8f;

    /// <summary>Gets whether a handle is being dragged.</summary>
    public bool IsDragging => _dragging != None;

    /// <summary>Gets or sets the snap step; 0 is off. Shift inverts it while dragging.</summary>
    public double Snap { get; set; }

    private Vector3d _start, _startHit, _planeNormal;
    private int _dragging = None;

    /// <summary>Tracks which handle the cursor is over, for the highlight.</summary>
    public void Hover(
        in ViewportProjector projector, Vector3d origin,
        Matrix3f frame, UiVec2 point)
    {
        if (!IsDragging)
        {
            // Hover is frozen during a drag, so the dragged handle stays highlighted even when the
            // cursor leaves it.
            Hot = HandleAt(in projector, origin, AxesOf(frame), point);
        }
    }

    /// <summary>Gets the handle currently under the cursor (<see cref="None"/> if none).</summary>
    public int Hot { get; private set; } = None;

    private Vector3d[] _axes = AxesOf(Matrix3f.Identity);

    /// <summary>
    /// Starts a drag if the cursor is on a handle. The plane is parallel to the dragged
    /// direction and as close as possible to facing the camera — which is what makes a drag
    /// follow the cursor.
    /// </summary>
    public bool Begin(
        in ViewportProjector projector, Vector3d origin, Matrix3f frame, UiVec2 point,
        Func<UiVec2, Vector3d?>? surface = null)
    {
        var axes = AxesOf(frame);
        var handle = HandleAt(in projector, origin, axes, point);
        if (handle == None || !projector.TryRay(point, out var ray))
        {
            return false;
        }

        var toEye = Unit(projector.Eye - origin);
        // An axis drag uses the plane through the axis whose normal is the eye direction with its
        // part along the axis removed, the plane that faces the camera most. A plane handle (3..5)
        // uses the axis it is named for as the normal.
        Vector3d normal = handle switch
        {
            _ when handle is >= 0 and <= 2 => Unit(toEye - axes[handle] * Vector3d.Dot(toEye, axes[handle])),
            _ when handle > 2 => axes[handle - 3],
            _ => toEye, // centre drags on the camera plane
        };

        _planeNormal = normal;
        // If the ray is parallel to the plane or meets it behind the eye, no drag starts and the
        // state is left as it was.
        if (!Meet(projector.Eye, ray, origin, _planeNormal, out _startHit))
        {
            return false;
        }
        _dragging = handle;
        Hot = handle;
        _axes = axes;
        _start = origin;
        _surface = surface;
        return true;
    }

    private Func<UiVec2, Vector3d?>? _surface;

    /// <summary>
    /// Moves the object under the cursor now. <paramref name="toggleSnap"/> is Shift,
    /// which snaps an off drag and un-snaps an on one, as in any editor.
    /// </summary>
    public Vector3d Drag(in ViewportProjector projector, UiVec2 point, bool toggleSnap)
    {
        // Shift with snapping on gives step 0. Shift with snapping off snaps at 0.5. For example,
        // Snap 0.25 gives 0.25 without Shift and 0 with it.
        var step = Snap > 0
            ? toggleSnap ? 0 : Snap
            : toggleSnap ? 0.5 : 0;

        // A centre drag with a surface callback follows the ground under the cursor, and only
        // falls back to the camera plane when the callback returns null.
        if (_dragging == Centre && _surface?.Invoke(point) is { } onTerrain)
        {
            return step > 0 ? SnapEach(onTerrain, step) : onTerrain;
        }

        // If the cursor ray misses the plane, the object goes back to where the drag started, so
        // it never jumps to a far point.
        if (!projector.TryRay(point, out var ray) || !Meet(
                projector.Eye, ray, _start, _planeNormal, out var hit))
        {
            return _start;
        }

        var delta = hit - _startHit;
        // An axis drag keeps only the part of the motion along the axis and snaps that distance.
        // For example, moving 1.3 along X at step 0.5 gives 1.5. Plane and centre drags snap each
        // world component on its own.
        delta = _dragging is >= 0 and <= 2
            ? _axes[_dragging] * Snapped(Vector3d.Dot(delta, _axes[_dragging]), step)
            : step > 0 ? SnapEach(delta, step) : delta;

        // The result is always the start plus the offset, not the last position plus the offset,
        // so rounding does not pile up over frames.
        return _start + delta;
    }

    /// <summary>Ends the drag.</summary>
    public void End() { _dragging = None; _surface = null; }

    /// <summary>Draws the three axes, the planes, and the centre handle.</summary>
    public void Draw(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector,
        Vector3d origin, Matrix3f frame)
    {
        var axes = AxesOf(frame);
        if (!projector.TryProject(origin, out var centre))
        {
            return;
        }
        // The arm is fixed on screen, so it reads the same size at any zoom.
        var arm = projector.WorldSizeForPixels(origin, ArmPixels);
        var toEye = Unit(projector.Eye - origin);

        // The squares are drawn first so the arrows paint over them.
        for (var i = 0; i < 3; i++)
        {
            if (Square(in projector, origin, arm, axes, i, toEye) is not { } quad)
            {
                continue; // edge-on to the camera: a square would be a line
            }
            var hot = Hot == i + 3;
            var colour = Shade(theme.AxisColor(i), hot);
            painter.FillPolygon(quad, colour.WithAlpha((byte)(hot ? 150 : 70)), filtered: false);
            for (var e = 0; e < 4; e++)
            {
                painter.StrokeLine(quad[e], quad[(e + 1) % 4], theme.Px(1.5f), colour);
            }
        }

        var thickness = theme.Px(3f);
        for (var i = 0; i < 3; i++)
        {
            if (Culled(axes[i], toEye) || !projector.TryProject(origin + axes[i] * arm, out var tip))
            {
                continue; // end-on: nothing to grab
            }

            var hot = Hot == i;
            var colour = Shade(theme.AxisColor(i), hot);
            var direction = tip - centre;
            // The length is clamped to at least 1 pixel, so an axis that projects onto the pivot
            // does not divide by zero.
            var screenLength = MathF.Max(1f, direction.Length);
            var unit = new UiVec2(direction.X / screenLength, direction.Y / screenLength);
            var normal = new UiVec2(-unit.Y, unit.X);
            var head = theme.Px(hot ? 15f : 13f);
            var width = theme.Px(hot ? 6f : 5f);
            var baseAt = new UiVec2(tip.X - unit.X * head, tip.Y - unit.Y * head);
            painter.StrokeLine(centre, baseAt, hot ? thickness * 1.3f : thickness, colour);
            painter.FillTriangle(
                tip,
                new UiVec2(baseAt.X + normal.X * width, baseAt.Y + normal.Y * width),
                new UiVec2(baseAt.X - normal.X * width, baseAt.Y - normal.Y * width),
                colour);
        }

        var centreHot = Hot == Centre;
        var size = theme.Px(centreHot ? 8f : 7f);
        painter.FillDot(centre, size, Bgra32.FromRgba(255, 255, 255, (byte)(centreHot ? 230 : 60)));
        painter.FillArc(centre, size - theme.Px(2f), size, 0, MathF.PI * 2, Bgra32.FromRgba(255, 255, 255, 230));
    }

    private static int HandleAt(
        in ViewportProjector projector, Vector3d origin, Vector3d[] axes, UiVec2 point)
    {
        if (!projector.TryProject(origin, out var centre))
        {
            return None;
        }
        // The centre handle is tested first and gets a slightly larger radius, so it wins over any
        // arm that passes through the pivot.
        if (UiVec2.Distance(point, centre) <= GrabPixels + 2.4f)
        {
            return Centre;
        }

        var arm = projector.WorldSizeForPixels(origin, ArmPixels);
        var toEye = Unit(projector.Eye - origin);
        var best = None;
        var bestDistance = GrabPixels;
        for (var i = 0; i < 3; i++)
        {
            if (Culled(axes[i], toEye) || !projector.TryProject(origin + axes[i] * arm, out var tip))
            {
                continue;
            }
            var distance = UiVec2.DistanceToSegment(point, centre, tip);
            // The nearest arm within GrabPixels wins, and arms are checked before squares, so an
            // arm that crosses a square takes the click.
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        if (best != None)
        {
            return best;
        }

        for (var i = 0; i < 3; i++)
        {
            if (Square(in projector, origin, arm, axes, i, toEye) is { } quad && Inside(quad, point))
            {
                return 3 + i;
            }
        }
        return None;
    }

    /// <summary>Projects the plane square about <paramref name="normalAxis"/> (0..2), or null if edge-on.</summary>
    private static UiVec2[]? Square(
        in ViewportProjector projector, Vector3d origin, double arm,
        Vector3d[] axes, int normalAxis, Vector3d toEye)
    {
        // A plane seen end-on is a line: its handle must go.
        if (System.Math.Abs(Vector3d.Dot(axes[normalAxis], toEye)) < 0.15)
        {
            return null;
        }
        // The square lies in the plane of the other two axes, cyclically. For example, normal Z
        // (2) gives the X and Y axes.
        var a = axes[(normalAxis + 1) % 3] * arm;
        var b = axes[(normalAxis + 2) % 3] * arm;
        var start = origin + a * SquareStart + b * SquareStart;
        var quad = new UiVec2[4];
        Vector3d[] corners =
        [
            start,
            start + a * SquareSize,
            start + a * SquareSize + b * SquareSize,
            start + b * SquareSize,
        ];
        for (var i = 0; i < 4; i++)
        {
            // If any corner fails to project, the whole square is dropped rather than drawn
            // half-done.
            if (!projector.TryProject(corners[i], out quad[i]))
            {
                return null;
            }
        }
        return quad;
    }

    private static Vector3d[] AxesOf(Matrix3f frame) =>
    [
        Unit(new Vector3d(frame.M11, frame.M12, frame.M13)),
        Unit(new Vector3d(frame.M21, frame.M22, frame.M23)),
        Unit(new Vector3d(frame.M31, frame.M32, frame.M33)),
    ];

    private static bool Culled(Vector3d axis, Vector3d toEye) =>
        System.Math.Abs(Vector3d.Dot(axis, toEye)) > 0.985;

    private static bool Inside(UiVec2[] quad, UiVec2 point)
    {
        var inside = false;
        // This is the even-odd ray-crossing test. The Y comparison skips horizontal edges, so the
        // division never hits zero.
        for (int i = 0, j = quad.Length - 1; i < quad.Length; j = i++)
        {
            if ((quad[i].Y > point.Y) != (quad[j].Y > point.Y)
                && point.X < (quad[j].X - quad[i].X) * (point.Y - quad[i].Y) / (quad[j].Y - quad[i].Y) + quad[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static bool Meet(
        Vector3d eye, Vector3d ray, Vector3d through, Vector3d normal, out Vector3d hit)
    {
        hit = default;
        var direction = Vector3d.Dot(ray, normal);
        if (System.Math.Abs(direction) < 1e-6)
        {
            return false;
        }
        var t = Vector3d.Dot(through - eye, normal) / direction;
        if (t <= 0)
        {
            return false; // behind the eye
        }
        hit = eye + ray * t;
        return true;
    }

    private static Vector3d Unit(Vector3d v)
    {
        var length = v.Length;
        // A zero-length vector maps to +Z, so degenerate frames and an eye at the pivot still give
        // a usable direction.
        return length > 1e-9 ? v / length : new Vector3d(0, 0, 1);
    }

    private static Bgra32 Shade(Bgra32 colour, bool hot) =>
        hot ? Bgra32.FromRgb(255, 222, 90) : Bgra32.FromRgba(colour.R, colour.G, colour.B, 215);

    private static double Snapped(double value, double step) =>
        step > 0 ? System.Math.Round(value / step) * step : value;

    private static Vector3d SnapEach(Vector3d v, double step) =>
        new(Snapped(v.X, step), Snapped(v.Y, step), Snapped(v.Z, step));
}
