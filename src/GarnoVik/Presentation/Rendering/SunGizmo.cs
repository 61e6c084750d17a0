/*
 * Draws a rotation gizmo for the sun direction and turns mouse drags on its rings into rotation
 * callbacks. Each Update projects three rings, a centre and a sun tip into screen pixels and
 * caches them. It then decides hover and drag from the mouse; Draw only renders what the latest
 * active Update cached. Toggle and Hide clear that cache, so nothing is drawn until Update runs
 * again while active.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// Three rings drawn around a point ahead of the camera. Dragging a ring turns
/// the sun about that ring's axis; a short line from the centre shows where the
/// sun points.
/// </summary>
public sealed class SunGizmo
{
    private const float DistanceMetres = 6f;
    private const float RadiusMetres = 1.6f;
    private const int Segments = 48;
    private const float PickPixels = 14f;

    /// <summary>
    /// Each ring has one more point than it has segments, so index Segments repeats the start angle
    /// (2π) and the segment loop closes the ring. The arrays are allocated once and overwritten on
    /// every Update.
    /// </summary>
    private readonly ScreenPoint[][] _rings =
    {
        new ScreenPoint[Segments + 1],
        new ScreenPoint[Segments + 1],
        new ScreenPoint[Segments + 1],
    };

    private ScreenPoint _centre;
    private ScreenPoint _sunTip;
    private bool _haveGeometry;
    /// <summary>
    /// -1 means no ring; 0, 1 and 2 index _rings and are the axis number handed to the rotate
    /// callback.
    /// </summary>
    private int _dragAxis = -1;
    private int _hoverAxis = -1;
    private float _dragAngle;
    private bool _wasDown;

    public bool Active { get; private set; }

    public void Toggle()
    {
        Active = !Active;
        if (!Active)
        {
            _dragAxis = -1;
            _hoverAxis = -1;
            _haveGeometry = false;
        }
    }

    public void Hide()
    {
        Active = false;
        _dragAxis = -1;
        _hoverAxis = -1;
        _haveGeometry = false;
    }

    /// <summary>
    /// Projects the rings for this frame and handles picking and dragging.
    /// <paramref name="rotate"/> receives the axis index and the angle turned.
    /// </summary>
    public void Update(Camera3D eye, in DepthUnprojection unproject, Vector3f sunDirection, int width, int height, float mouseX, float mouseY, bool mouseDown, Action<int, float> rotate)
    {
        ArgumentNullException.ThrowIfNull(rotate);
        // The press is detected before the Active check, so _wasDown keeps tracking the button
        // while hidden. A button already held when the gizmo is switched on therefore does not
        // count as a press.
        bool pressed = mouseDown && !_wasDown;
        _wasDown = mouseDown;
        if (!Active)
        {
            _haveGeometry = false;
            _dragAxis = -1;
            return;
        }

        // Points here are relative to the eye, as Project expects, so the camera's translation
        // never enters. The centre is Row3 of the orientation scaled by 6 m.
        Vector3f centre = eye.Orientation.Row3 * DistanceMetres;
        _centre = Project(eye, in unproject, width, height, centre);

        // Ring 0 spans Y and Z, ring 1 spans X and Z, and ring 2 spans X and Y, so the rings
        // circle the X, Y and Z axes in that order.
        ReadOnlySpan<Vector3f> axisU = [Vector3f.UnitY, Vector3f.UnitX, Vector3f.UnitX];
        ReadOnlySpan<Vector3f> axisV = [Vector3f.UnitZ, Vector3f.UnitZ, Vector3f.UnitY];
        for (int axis = 0; axis < 3; axis++)
        {
            for (int step = 0; step <= Segments; step++)
            {
                float angle = step / (float)Segments * MathF.PI * 2f;
                Vector3f point = centre + axisU[axis] * (MathF.Cos(angle) * RadiusMetres) + axisV[axis] * (MathF.Sin(angle) * RadiusMetres);
                _rings[axis][step] = Project(eye, in unproject, width, height, point);
            }
        }

        // With a unit-length direction the tip sits 2.16 m out, 0.56 m beyond the 1.6 m ring
        // radius.
        _sunTip = Project(eye, in unproject, width, height, centre + sunDirection * 2.16f);
        _haveGeometry = true;

        if (!mouseDown)
        {
            _dragAxis = -1;
        }

        if (_dragAxis < 0)
        {
            _hoverAxis = NearestRing(mouseX, mouseY);
            if (pressed && _hoverAxis >= 0)
            {
                _dragAxis = _hoverAxis;
                _dragAngle = AngleAboutCentre(mouseX, mouseY);
            }
        }
        else
        {
            float current = AngleAboutCentre(mouseX, mouseY);
            // Wrapping keeps the delta small where Atan2 jumps between π and -π. From 3.1 to -3.1
            // the raw change is -6.2, which wraps to about 0.083 radians.
            float delta = WrapPi(current - _dragAngle);
            _dragAngle = current;
            // The callback runs on every drag frame, including frames with a zero delta.
            rotate(_dragAxis, delta);
        }
    }

    public void Draw(SpriteBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!Active || !_haveGeometry)
        {
            return;
        }

        ReadOnlySpan<Bgra32> colours =
        [
            new Bgra32(230, 70, 70, 210),
            new Bgra32(90, 210, 90, 210),
            new Bgra32(90, 140, 235, 210),
        ];

        for (int axis = 0; axis < 3; axis++)
        {
            bool highlighted = axis == _dragAxis || (axis == _hoverAxis && _dragAxis < 0);
            Bgra32 colour = highlighted ? new Bgra32(255, 235, 120, 240) : colours[axis];
            float thickness = highlighted ? 2.4f : 1.5f;
            ScreenPoint[] ring = _rings[axis];
            for (int i = 0; i < Segments; i++)
            {
                ScreenPoint from = ring[i];
                ScreenPoint to = ring[i + 1];
                // A segment with an end behind the near limit is dropped, so a ring crossing the
                // camera plane shows as an open arc.
                if (from.Visible && to.Visible)
                {
                    Line(batch, from.X, from.Y, to.X, to.Y, thickness, colour);
                }
            }
        }

        if (_centre.Visible && _sunTip.Visible)
        {
            var sun = new Bgra32(255, 220, 90, 240);
            Line(batch, _centre.X, _centre.Y, _sunTip.X, _sunTip.Y, 2f, sun);
            Quad(batch, _sunTip.X - 4f, _sunTip.Y - 4f, _sunTip.X + 4f, _sunTip.Y + 4f, sun);
        }
    }

    private int NearestRing(float mouseX, float mouseY)
    {
        int nearest = -1;
        // Starting from PickPixels means only segments within 14 pixels qualify. The strict
        // comparison keeps the lower axis on an exact tie, and -1 comes back when no segment is
        // close enough.
        float best = PickPixels;
        for (int axis = 0; axis < 3; axis++)
        {
            ScreenPoint[] ring = _rings[axis];
            for (int i = 0; i < Segments; i++)
            {
                ScreenPoint from = ring[i];
                ScreenPoint to = ring[i + 1];
                if (from.Visible && to.Visible)
                {
                    float distance = DistanceToSegment(mouseX, mouseY, from.X, from.Y, to.X, to.Y);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = axis;
                    }
                }
            }
        }

        return nearest;
    }

    private float AngleAboutCentre(float x, float y) => MathF.Atan2(y - _centre.Y, x - _centre.X);

    private static float WrapPi(float angle)
    {
        while (angle > MathF.PI)
        {
            angle -= MathF.PI * 2f;
        }

        while (angle < -MathF.PI)
        {
            angle += MathF.PI * 2f;
        }

        return angle;
    }

    private static ScreenPoint Project(Camera3D eye, in DepthUnprojection unproject, int width, int height, Vector3f relative)
    {
        // The transposed orientation maps eye-relative points into view space, where Z is depth.
        // Depths of 0.05 or less are marked invisible rather than divided by.
        Vector3f view = eye.Orientation.Transposed().Transform(relative);
        if (view.Z <= 0.05f)
        {
            return new ScreenPoint(0f, 0f, false);
        }

        float ndcX = view.X * unproject.XScale / view.Z;
        float ndcY = view.Y * unproject.YScale / view.Z;
        float screenX = (ndcX * 0.5f + 0.5f) * width;
        // Y is flipped so NDC +1 lands on the top row: NDC (0, 0) maps to (width/2, height/2), and
        // ndcY 1 maps to screenY 0.
        float screenY = (1f - (ndcY * 0.5f + 0.5f)) * height;
        return new ScreenPoint(screenX, screenY, true);
    }

    private static float DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < 0.0001f)
        {
            float ex = px - ax;
            float ey = py - ay;
            return MathF.Sqrt(ex * ex + ey * ey);
        }

        // t is the clamped projection onto the segment. For point (5, 5) and segment (0, 0)-(10,
        // 0), t = 50/100 = 0.5, so the closest point is (5, 0) and the distance is 5.
        float t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lengthSquared, 0f, 1f);
        float cx = px - (ax + t * dx);
        float cy = py - (ay + t * dy);
        return MathF.Sqrt(cx * cx + cy * cy);
    }

    private static void Line(SpriteBatch batch, float x0, float y0, float x1, float y1, float thickness, Bgra32 colour)
    {
        float dx = x1 - x0;
        float dy = y1 - y0;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 0.001f)
        {
            return;
        }

        // (nx, ny) is the unit normal scaled to half the thickness. For (0, 0)-(10, 0) at
        // thickness 2 it is (0, 1), which puts the corners at y = ±1.
        float nx = -dy / length * (thickness * 0.5f);
        float ny = dx / length * (thickness * 0.5f);
        var v0 = new Vertex2D(x0 + nx, y0 + ny, 0f, 0f, colour);
        var v1 = new Vertex2D(x1 + nx, y1 + ny, 1f, 0f, colour);
        var v2 = new Vertex2D(x1 - nx, y1 - ny, 1f, 1f, colour);
        var v3 = new Vertex2D(x0 - nx, y0 - ny, 0f, 1f, colour);
        batch.DrawQuad(TextureHandle.None, ref v0, ref v1, ref v2, ref v3, BlendMode.Alpha);
    }

    private static void Quad(SpriteBatch batch, float x0, float y0, float x1, float y1, Bgra32 colour)
    {
        var v0 = new Vertex2D(x0, y0, 0f, 0f, colour);
        var v1 = new Vertex2D(x1, y0, 1f, 0f, colour);
        var v2 = new Vertex2D(x1, y1, 1f, 1f, colour);
        var v3 = new Vertex2D(x0, y1, 0f, 1f, colour);
        batch.DrawQuad(TextureHandle.None, ref v0, ref v1, ref v2, ref v3, BlendMode.Alpha);
    }

    private readonly record struct ScreenPoint(float X, float Y, bool Visible);
}
