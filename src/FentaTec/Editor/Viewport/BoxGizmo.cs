using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>A draggable task box drawn over the Game view.</summary>
/// <remarks>
///   The box is centred on <see cref="Box.Centre"/>. Face-handle drags move the centre
///   along the dragged axis so the opposite face stays put.
/// </remarks>
internal sealed class BoxGizmo
{
    /// <summary>One edit box. <paramref name="Half"/> is the half-edge length on each of
    /// the box's own axes.</summary>
    public readonly record struct Box(
        Vector3d Centre, Matrix3f Orientation, Vector3d Half)
    {
        /// <summary>Corner <c>i</c>; a set bit 0/1/2 selects the −X/−Y/−Z side of the
        /// box's own axes, a clear bit the + side.</summary>
        public Vector3d Corner(int index) => TaskVolume.ToWorld(
            Centre, Orientation,
            new Vector3d(
                (index & 1) == 0 ? Half.X : -Half.X,
                (index & 2) == 0 ? Half.Y : -Half.Y,
                (index & 4) == 0 ? Half.Z : -Half.Z));

        /// <summary>World centre of one of the six faces; faces 0/2/4 are the box's +X/+Y/+Z
        /// faces and 1/3/5 the matching negatives.</summary>
        public Vector3d FaceCentre(int face)
            => Centre + FaceDirection(face) * BoxGizmo.Component(Half, face / 2);

        /// <summary>World direction of a face's outward normal, numbered as in
        /// <see cref="FaceCentre"/>.</summary>
        public Vector3d FaceDirection(int face)
        {
            // Even face numbers are the + side and odd ones the − side, so face 3 is −Y.
            var sign = (face & 1) == 0 ? 1.0 : -1.0;
            var local = (face / 2) switch
            {
                0 => new Vector3d(sign, 0, 0),
                1 => new Vector3d(0, sign, 0),
                _ => new Vector3d(0, 0, sign),
            };
            // A zero centre applies only the orientation, which turns the local unit axis into a
            // world direction rather than a point.
            return TaskVolume.ToWorld(Vector3d.Zero, Orientation, local);
        }
    }

    /// <summary>How close to a handle, in pixels, the pointer must be to pick it.</summary>
    private const float GrabPixels = 8f;

    /// <summary>The handle the cursor is over, or <c>-1</c> — computed by
    /// <see cref="Hover"/> once a frame.</summary>
    public int Hot { get; private set; } = -1;

    /// <summary>The face being dragged, or <c>-1</c> between drags.</summary>
    private int _face = -1;

    /// <summary>True while a handle is being dragged.</summary>
    public bool IsDragging => _face >= 0;

    /// <summary>Metres per drag step; zero disables snapping.</summary>
    public double Snap { get; set; }

    private Vector3d _startCentre, _startHalf, _direction;
    private UiVec2 _pointerStart, _axisScreen;
    private double _pixelsPerMetre;

    /// <summary>Records the handle under the pointer for this frame; does nothing while a
    /// drag is in progress, so the handle does not change under the cursor.</summary>
    public void Hover(
        in ViewportProjector projector, in Box box, UiVec2 point)
    {
        // Freezing Hot during a drag keeps the dragged handle highlighted even when the pointer
        // slides past another face's handle.
        if (!IsDragging)
            Hot = FaceAt(projector, box, point);
    }

    /// <summary>Starts a drag when the pointer is over a handle, and returns whether it did.</summary>
    public bool Begin(
        in ViewportProjector projector, in Box box, UiVec2 point)
    {
        var face = FaceAt(projector, box, point);
        if (face < 0)
            return false;

        // Screen direction of the axis, measured from the face centre: this is how far one
        // metre of drag moves, and which way is "out".
        var centre = box.FaceCentre(face);
        var direction = box.FaceDirection(face);
        if (!projector.TryProject(centre, out var a)
            || !projector.TryProject(centre + direction, out var b))
            return false;

        // This is the screen offset of one metre along the face normal. For example, a face whose
        // metre spans 40 px gives an axis 40 px long.
        var axis = new UiVec2(b.X - a.X, b.Y - a.Y);
        var length = axis.Length;
        // Under half a pixel per metre, dividing by this length in Drag would blow up the motion,
        // so the drag is refused.
        if (length < 0.5f)
            return false; // pointing at the camera — no direction to drag along

        _face = face;
        Hot = face;
        _direction = direction;
        // The unit screen axis and its pixel length are kept apart: Drag dots the pointer's travel
        // with the first and divides by the second.
        _axisScreen = new UiVec2(axis.X / length, axis.Y / length);
        _pixelsPerMetre = length;
        _pointerStart = point;
        _startCentre = box.Centre;
        _startHalf = box.Half;
        return true;
    }

    /// <summary>The box for the pointer's position now. The opposite face stays where it
    /// was, so only the dragged face follows the cursor.</summary>
    /// <param name="fine">True to move at a tenth of the speed, for fine control.</param>
    public (Vector3d Centre, Vector3d Half) Drag(UiVec2 point, bool fine)
    {
        // This is the pointer's travel projected onto the face's screen axis, in metres. At 40 px
        // per metre, 20 px along the axis is 0.5 m, or 0.05 m with fine set. Movement across the
        // axis counts for nothing.
        var along = ((point.X - _pointerStart.X) * _axisScreen.X
                     + (point.Y - _pointerStart.Y) * _axisScreen.Y)
                    / _pixelsPerMetre * (fine ? 0.1 : 1.0);

        var axis = _face / 2;
        // The full edge length is used, so along adds directly to the box's size on that axis.
        var startExtent = BoxGizmo.Component(_startHalf, axis) * 2.0;
        // The box never collapses below 1 cm, even when the pointer is dragged past the opposite
        // face.
        var extent = Math.Max(0.01, startExtent + along);
        // With Snap 0.5 an extent of 2.3 becomes 2.5. The outer Max keeps a snapped box at least
        // one step wide, never zero.
        if (Snap > 0)
            extent = Math.Max(Snap, Math.Round(extent / Snap) * Snap);

        var half = axis switch
        {
            0 => new Vector3d(extent * 0.5, _startHalf.Y, _startHalf.Z),
            1 => new Vector3d(_startHalf.X, extent * 0.5, _startHalf.Z),
            _ => new Vector3d(_startHalf.X, _startHalf.Y, extent * 0.5),
        };
        // The centre moves outward by half the size change, so the opposite face stays fixed.
        // Growing the extent from 4 to 5 moves the centre 0.5 m toward the dragged face.
        return (_startCentre + _direction * ((extent - startExtent) * 0.5), half);
    }

    /// <summary>Releases the drag.</summary>
    public void End() => _face = -1;

    /// <summary>Draws the box and, when <paramref name="handles"/> is set, its face handles.</summary>
    public void Draw(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector,
        in Box box, bool handles, Bgra32? colour = null)
    {
        DrawEdges(painter, theme, projector, box, colour ?? theme.Accent.WithAlpha(220));
        if (handles)
            DrawHandles(painter, theme, projector, box);
    }

    /// <summary>Draws only the twelve edges — the selection outline, which should not
    /// carry the task boxes' grab handles.</summary>
    public static void DrawEdges(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector,
        in Box box, Bgra32 colour)
    {
        // One wireframe cube, drawn as twelve lines.
        Span<UiVec2> points = stackalloc UiVec2[8];
        // A corner that fails to project, such as one behind the eye, drops every edge that
        // touches it instead of drawing a wild line.
        Span<bool> ok = stackalloc bool[8];
        for (var i = 0; i < 8; i++)
            ok[i] = projector.TryProject(box.Corner(i), out points[i]);

        for (var corner = 0; corner < 8; corner++)
        for (var axis = 1; axis < 8; axis <<= 1)
        {
            // Each corner has three neighbours, one per bit — every edge once.
            var other = corner | axis;
            // other equals corner when the bit is already set. Drawing only from the corner with
            // the bit clear visits each of the twelve edges exactly once.
            if (other != corner && ok[corner] && ok[other])
                painter.StrokeLine(points[corner], points[other], theme.Px(1.5f), colour);
        }
    }

    private void DrawHandles(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector, in Box box)
    {
        // A dot on each face centre; the hot one is larger and yellow.
        for (var face = 0; face < 6; face++)
        {
            // A face centre that can't be projected gets no dot, so it also can't be grabbed in
            // FaceAt.
            if (!projector.TryProject(box.FaceCentre(face), out var at))
                continue;

            var engaged = face == Hot;
            painter.FillDot(
                at, theme.Px(engaged ? 7f : 5f),
                engaged
                    ? Bgra32.FromRgb(0xFF, 0xDE, 0x5A)
                    : theme.AxisColor(face / 2),
                UiBlend.AlphaBlend);
        }
    }

    /// <summary>The face whose handle lies within reach of <paramref name="point"/>, or −1.</summary>
    private static int FaceAt(
        in ViewportProjector projector, in Box box, UiVec2 point)
    {
        var best = -1;
        // Starting the best distance at GrabPixels makes that distance the reach limit. Because
        // the test is <=, a later face wins an exact tie.
        var bestDistance = GrabPixels;
        for (var face = 0; face < 6; face++)
        {
            if (!projector.TryProject(box.FaceCentre(face), out var handle))
                continue;
            var distance = UiVec2.Distance(handle, point);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = face;
            }
        }
        return best;
    }

    /// <summary>
    /// Axis 0 is X and 1 is Y; any other value falls to Z.
    /// </summary>
    private static double Component(in Vector3d v, int axis) =>
        axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
}
