using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>The in-world sun handle: three coloured rings orbiting a point rendered away down
/// the view ray, dragged around their own axis to set the sun direction.
/// <para>
/// The interaction is the same as every 3-D gizmo ever shipped - hover a ring, drag it - but the
/// centre cannot be picked by clicking through the world: the terrain is there and it has no
/// opinion. So the point rides at a fixed distance straight away from the eye, and the picking
/// plane is perpendicular to the view so the mouse keeps working as the camera turns. Dragging a
/// ring keeps exactly the point that was under the cursor where it was under it - the rings follow
/// the mouse, they do not drift away from it the moment it moves.
/// </para>
/// <para>
/// The handle owns no input. It is handed the pointer each frame by the editor, which owns both
/// buttons; while it is active that button is the drag and the navigation camera sits still, and
/// everywhere else does exactly what it always did.
/// </para></summary>
public sealed class SunGizmo
{
    /// <summary>Metres in front of the eye the handle is worked at. Far enough to clear any wall a
    /// test course has in it, near enough that it still reads as AT the sun rather than at the
    /// horizon.</summary>
    private const float DistanceMetres = 6f;

    /// <summary>The rings' own radius, in metres. Roughly the size of a figure, which is what you
    /// are dragging it away from.</summary>
    private const float RadiusMetres = 1.6f;

    /// <summary>A ring is drawn as polygons rather than projected as one: a circle answers for
    /// itself from every angle, and a screen ellipse is the same number of lows from all of them.</summary>
    private const int Segments = 48;

    /// <summary>
    /// How far, in screen pixels, the pointer may be from a drawn ring segment and still hover or
    /// grab it.
    /// </summary>
    private const float PickPixels = 14f;

    /// <summary>
    /// One more point than segments, so the last point repeats the first and the ring closes
    /// without wrapping the index.
    /// </summary>
    private readonly ScreenPoint[][] _rings =
    [
        new ScreenPoint[Segments + 1],
        new ScreenPoint[Segments + 1],
        new ScreenPoint[Segments + 1],
    ];

    /// <summary>
    /// Screen positions from the last Update, reused by Draw and by picking so all three agree on
    /// the same frame.
    /// </summary>
    private ScreenPoint _centre, _sunTip;
    private bool _haveGeometry;

    /// <summary>
    /// -1 means no ring; any other value indexes _rings and the colour table.
    /// </summary>
    private int _dragAxis = -1;
    private int _hoverAxis = -1;
    /// <summary>
    /// The pointer's angle about the centre at the previous frame, so each frame rotates only by
    /// the change since then.
    /// </summary>
    private float _dragAngle;
    private bool _wasDown;

    /// <summary>Whether the handle is showing and accepting drags.</summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Hiding also drops the drag and hover, so showing the handle again never resumes a drag under
    /// a released button.
    /// </summary>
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

    /// <summary>
    /// Same reset as Toggle's hide path, but unconditional, so it is safe to call when already
    /// hidden.
    /// </summary>
    public void Hide()
    {
        Active = false;
        _dragAxis = -1;
        _hoverAxis = -1;
        _haveGeometry = false;
    }

    /// <summary>Work the handle with this frame's pointer, rotating the sun through <paramref
    /// name="rotate"/> while a ring is being dragged.</summary>
    /// <param name="rotate">Handed a ring index (0 = azimuth about world Z, so left-right;
    /// 1 and 2 = elevation about the two world axes the sun is not already about) and the angle,
    /// in radians, to turn the sun by. The rings are the GAME's axes, so a camera at azimuth 90
    /// finds the vertical ring running across the screen.</param>
    public void Update(
        Camera3D eye,
        in FentaTec.Rendering.DepthUnprojection unproject,
        Vector3f sunDirection,
        int width,
        int height,
        float mouseX,
        float mouseY,
        bool mouseDown,
        Action<int, float> rotate)
    {
        // Checked before the inactive return, so a null callback fails even while the handle is
        // hidden.
        ArgumentNullException.ThrowIfNull(rotate);
        var pressed = mouseDown && !_wasDown;
        _wasDown = mouseDown;

        // Inactive frames clear the geometry so Draw shows nothing stale if the handle is
        // reactivated before the next Update.
        if (!Active)
        {
            _haveGeometry = false;
            _dragAxis = -1;
            return;
        }

        // The centre sits at a fixed offset along the eye's forward row, relative to the eye, so
        // it moves with every camera turn.
        var forward = eye.Orientation.Row3 * DistanceMetres;
        _centre = Project(eye, unproject, width, height, forward);

        // The rings' axes are the world axes, not anything derived from the sun: otherwise
        // dragging azimuth would stop being "about the vertical" the instant the sun swings
        // east, and the form a dragger learns would shift under them.
        ReadOnlySpan<Vector3f> normals = [Vector3f.UnitY, Vector3f.UnitX, Vector3f.UnitX];
        // Paired with normals: each ring is swept in the plane of its two vectors, so rings 1 and
        // 2 share UnitX and differ only in the second axis.
        ReadOnlySpan<Vector3f> inPlane = [Vector3f.UnitZ, Vector3f.UnitZ, Vector3f.UnitY];

        for (var ring = 0; ring < 3; ring++)
        {
            for (var segment = 0; segment <= Segments; segment++)
            {
                // Runs to segment == Segments, giving 2*pi, which lands on the first point and
                // fills the closing slot.
                var angle = segment / (float)Segments * MathF.PI * 2f;
                var point = forward
                    + normals[ring] * (MathF.Cos(angle) * RadiusMetres)
                    + inPlane[ring] * (MathF.Sin(angle) * RadiusMetres);
                _rings[ring][segment] = Project(eye, unproject, width, height, point);
            }
        }

        // The tip stands just beyond the ring radius along the sun direction, so the spoke always
        // pokes out past the rings.
        _sunTip = Project(eye, unproject, width, height, forward + sunDirection * (RadiusMetres + 0.56f));
        _haveGeometry = true;

        // Releasing the button ends the drag on this frame, before hover is worked out again.
        if (!mouseDown)
            _dragAxis = -1;

        if (_dragAxis < 0)
        {
            // Hover, so the ring a click would grab is lit before anyone clicks.
            _hoverAxis = NearestRing(mouseX, mouseY);
            // A press only starts a drag on a hovered ring; a press elsewhere leaves the camera to
            // the editor.
            if (pressed && _hoverAxis >= 0)
            {
                _dragAxis = _hoverAxis;
                _dragAngle = AngleAboutCentre(mouseX, mouseY);
            }
        }
        else
        {
            var angle = AngleAboutCentre(mouseX, mouseY);
            // Wrapped so a pointer crossing the left of the centre, where Atan2 jumps from about
            // pi to -pi, gives a small turn: 3.0 to -3.0 is -6.0 raw, 0.28 wrapped.
            var delta = WrapPi(angle - _dragAngle);
            _dragAngle = angle;
            // Reports only the increment, so the caller accumulates the rotation rather than
            // setting an absolute angle.
            rotate(_dragAxis, delta);
        }
    }

    public void Draw(SpriteBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!Active || !_haveGeometry)
            return;

        ReadOnlySpan<Bgra32> colours =
        [
            new Bgra32(230, 70, 70, 210),
            new Bgra32(90, 210, 90, 210),
            new Bgra32(90, 140, 235, 210),
        ];

        for (var ring = 0; ring < 3; ring++)
        {
            // The dragged ring stays lit even if the pointer leaves it; hover lights a ring only
            // when nothing is being dragged.
            var highlight = ring == _dragAxis || (ring == _hoverAxis && _dragAxis < 0);
            var colour = highlight ? new Bgra32(255, 235, 120, 240) : colours[ring];
            var thickness = highlight ? 2.4f : 1.5f;

            var points = _rings[ring];
            for (var segment = 0; segment < Segments; segment++)
            {
                var a = points[segment];
                var b = points[segment + 1];
                // A segment with either end behind the eye is skipped, leaving a gap instead of a
                // line to a meaningless screen point.
                if (a.Visible && b.Visible)
                    Line(batch, a.X, a.Y, b.X, b.Y, thickness, colour);
            }
        }

        // A spoke from the axle to the tip, so the three rings plainly meet at something.
        if (_centre.Visible && _sunTip.Visible)
        {
            var spoke = new Bgra32(255, 220, 90, 240);
            Line(batch, _centre.X, _centre.Y, _sunTip.X, _sunTip.Y, 2f, spoke);
            Quad(batch, _sunTip.X - 4, _sunTip.Y - 4, _sunTip.X + 4, _sunTip.Y + 4, spoke);
        }
    }

    /// <summary>
    /// Returns the ring with the closest visible segment within PickPixels, or -1; ties keep the
    /// earlier ring.
    /// </summary>
    private int NearestRing(float mouseX, float mouseY)
    {
        var best = -1;
        // Starting at the pick radius means nothing farther than it can ever win.
        var bestDistance = PickPixels;

        for (var ring = 0; ring < 3; ring++)
        {
            var points = _rings[ring];
            for (var segment = 0; segment < Segments; segment++)
            {
                var a = points[segment];
                var b = points[segment + 1];
                if (!a.Visible || !b.Visible)
                    continue;

                var distance = DistanceToSegment(mouseX, mouseY, a.X, a.Y, b.X, b.Y);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = ring;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Screen y grows downward, so this angle increases clockwise on screen.
    /// </summary>
    private float AngleAboutCentre(float x, float y) => MathF.Atan2(y - _centre.Y, x - _centre.X);

    /// <summary>Into [-pi, pi]: the turn between two successive angles is whichever way round is
    /// SHORT, or a drag that crossed the boundary would spin the sun the long way.</summary>
    private static float WrapPi(float angle)
    {
        // Loops rather than one subtraction so any input lands in range; successive Atan2
        // differences need at most one step.
        while (angle > MathF.PI)
            angle -= MathF.PI * 2f;
        while (angle < -MathF.PI)
            angle += MathF.PI * 2f;
        return angle;
    }

    /// <summary>
    /// Takes an eye-relative point, not a world position, so the camera's translation never enters.
    /// </summary>
    private static ScreenPoint Project(
        Camera3D eye,
        in FentaTec.Rendering.DepthUnprojection unproject,
        int width,
        int height,
        Vector3f relative)
    {
        // The transposed orientation is the inverse rotation, taking the offset into the camera's
        // axes.
        var view = eye.Orientation.Transposed().Transform(relative);
        // Points at or behind 0.05 along the view axis are marked invisible rather than divided by
        // a tiny or negative depth.
        if (view.Z <= 0.05f)
            return new ScreenPoint(0, 0, false);

        // Exactly inverts the depth fragment's reconstruction, so the handle agrees with the
        // voxels - the same unprojection the reticle and the structure ghost use.
        var cameraX = view.X * unproject.XScale / view.Z;
        var cameraY = view.Y * unproject.YScale / view.Z;
        // Normalised -1..1 maps to 0..width: cameraX 0 gives width / 2.
        var x = (cameraX * 0.5f + 0.5f) * width;
        // Flipped because screen y grows downward: cameraY 1 gives 0, the top edge.
        var y = (1f - (cameraY * 0.5f + 0.5f)) * height;
        return new ScreenPoint(x, y, true);
    }

    private static float DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lengthSq = dx * dx + dy * dy;

        float cx, cy;
        // A near-zero segment is treated as a point, avoiding a divide by its squared length.
        if (lengthSq < 0.0001f)
        {
            cx = ax;
            cy = ay;
        }
        else
        {
            // The projection onto the segment, clamped so a pointer beyond an end measures to that
            // end.
            var t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lengthSq, 0f, 1f);
            cx = ax + t * dx;
            cy = ay + t * dy;
        }

        var ex = px - cx;
        var ey = py - cy;
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>A thick line, as a quad across it - SpriteBatch has no line primitive, and a
    /// one-pixel ring is a ring a user grabs at by luck.</summary>
    private static void Line(
        SpriteBatch batch,
        float x0,
        float y0,
        float x1,
        float y1,
        float thickness,
        Bgra32 colour)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no direction to build a normal from, so nothing is drawn.
        if (length < 0.001f)
            return;

        // A unit perpendicular scaled to half the thickness, placed either side of the line.
        var nx = -dy / length * (thickness * 0.5f);
        var ny = dx / length * (thickness * 0.5f);

        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(x0 + nx, y0 + ny, 0, 0, colour),
            new Vertex2D(x1 + nx, y1 + ny, 1, 0, colour),
            new Vertex2D(x1 - nx, y1 - ny, 1, 1, colour),
            new Vertex2D(x0 - nx, y0 - ny, 0, 1, colour),
            BlendMode.AlphaBlend);
    }

    /// <summary>
    /// An axis-aligned filled rectangle between two corners.
    /// </summary>
    private static void Quad(SpriteBatch batch, float x0, float y0, float x1, float y1, Bgra32 colour)
    {
        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(x0, y0, 0, 0, colour),
            new Vertex2D(x1, y0, 1, 0, colour),
            new Vertex2D(x1, y1, 1, 1, colour),
            new Vertex2D(x0, y1, 0, 1, colour),
            BlendMode.AlphaBlend);
    }

    /// <summary>One projected point. <see cref="Visible"/> is false when the point is behind the
    /// eye - a sphere the size of a lignte carriage can clip the near plane, and a ring with one
    /// bad point must not throw.</summary>
    private readonly record struct ScreenPoint(float X, float Y, bool Visible);
}
