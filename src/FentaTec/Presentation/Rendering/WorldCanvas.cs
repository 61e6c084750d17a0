using System;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws 2-D art onto a plane standing in the 3-D world at an anchor point, projected with the
/// same camera that renders the world.
///
/// The plane is upright and turned about the vertical so it faces the eye: it is cut along the
/// part of the camera direction that is horizontal on the ground rather than laid flat, so the
/// art stays face-on as the eye moves around it.
/// </summary>
public readonly partial struct WorldCanvas
{
    private readonly Vector3d _anchor;
    private readonly Vector3d _right;
    private readonly Vector3d _up;
    private readonly Vector3d _eyePosition;
    private readonly Matrix3f _worldToView;
    private readonly double _tangentH;
    private readonly double _tangentV;
    private readonly float _width;
    private readonly float _height;
    private readonly float _metres;

    public WorldCanvas(
        Vector3d anchorMetres,
        in Camera3D eye,
        float horizontalTangent,
        float aspectRatio,
        int width,
        int height,
        float metresPerUnit)
    {
        _anchor = anchorMetres;
        _eyePosition = eye.Position;
        // The transpose serves as the world-to-view rotation only while the eye orientation is a
        // pure rotation, because then the transpose equals the inverse.
        _worldToView = eye.Orientation.Transposed();
        // Clamping both tangents keeps the vertical tangent finite when the inputs are zero or
        // negative. For example, a horizontal tangent of 1 with an aspect ratio of 16/9 gives a
        // vertical tangent of 0.5625.
        _tangentH = Math.Max(0.0001f, horizontalTangent);
        _tangentV = _tangentH / Math.Max(0.0001f, aspectRatio);
        // The output size is held at no less than 1 unit so a zero or negative size never reaches
        // the projection.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _metres = metresPerUnit;

        // Face it toward the eye, within the ground plane.
        var toEye = new Vector3d(_eyePosition.X - anchorMetres.X, _eyePosition.Y - anchorMetres.Y, 0);
        // Only the ground-plane part of the offset is measured, so the eye's height never tilts
        // the canvas.
        // Right is the ground-plane perpendicular of the look towards the anchor; an eye straight
        // above the anchor keeps its own right.
        var ground = Math.Sqrt((toEye.X * toEye.X) + (toEye.Y * toEye.Y));
        _right = ground > 1e-6
            ? new Vector3d(-toEye.Y / ground, toEye.X / ground, 0)
            : eye.Orientation.Row1;
        double length = Math.Sqrt((toEye.X * toEye.X) + (toEye.Y * toEye.Y));

        // The threshold is the same one that the second check below applies to the eye's forward
        // direction.
        if (length < 0.0001)
        {
            // Straight above it there is no horizontal heading to face — fall back to the way the
            // eye is pointing.
            var forward = eye.Orientation.Row3;
            // Row3 is taken as the eye's forward direction and is negated so the fallback still
            // points back toward the eye, like toEye.
            toEye = new Vector3d(-forward.X, -forward.Y, 0);
            length = Math.Sqrt((toEye.X * toEye.X) + (toEye.Y * toEye.Y));
        }

        // If the eye also looks straight up or down there is still no heading, so a fixed outward
        // direction keeps the basis defined.
        var outward = length < 0.0001
            ? new Vector3d(0, -1, 0)
            : new Vector3d(toEye.X / length, toEye.Y / length, 0);

        // Right is outward turned a quarter turn about the vertical, so an outward of (0, -1, 0)
        // gives a right of (1, 0, 0).
        _right = new Vector3d(-outward.Y, outward.X, 0);
        // Up is always world vertical, which keeps the canvas upright whatever the eye's pitch.
        _up = new Vector3d(0, 0, 1);
    }

    /// <summary>How far the anchor stands from the eye, in metres.</summary>
    public double DistanceMetres
    {
        get
        {
            Vector3d offset = _anchor - _eyePosition;
            return Math.Sqrt((offset.X * offset.X) + (offset.Y * offset.Y) + (offset.Z * offset.Z));
        }
    }

    public void Draw(
        SpriteBatch batch,
        TextureHandle texture,
        float x,
        float y,
        float width,
        float height,
        in RectF source,
        Bgra32 colour,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);

        if (!TryCorners(x, y, width, height, out Corners corners))
        {
            return;
        }

        batch.DrawQuad(
            texture,
            new Vertex2D(corners.AX, corners.AY, source.X, source.Y, colour),
            new Vertex2D(corners.BX, corners.BY, source.Right, source.Y, colour),
            new Vertex2D(corners.CX, corners.CY, source.Right, source.Bottom, colour),
            new Vertex2D(corners.DX, corners.DY, source.X, source.Bottom, colour),
            blend);
    }

    public void DrawText(
        SpriteBatch batch,
        TextureHandle atlas,
        float x,
        float y,
        float width,
        float height,
        in RectF source,
        Bgra32 colour,
        in SdfTextParams shading,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);

        if (!TryCorners(x, y, width, height, out Corners corners))
        {
            return;
        }

        batch.DrawTextQuad(
            atlas,
            new Vertex2D(corners.AX, corners.AY, source.X, source.Y, colour),
            new Vertex2D(corners.BX, corners.BY, source.Right, source.Y, colour),
            new Vertex2D(corners.CX, corners.CY, source.Right, source.Bottom, colour),
            new Vertex2D(corners.DX, corners.DY, source.X, source.Bottom, colour),
            shading,
            blend);
    }

    public void Fill(
        SpriteBatch batch,
        float ax,
        float ay,
        float bx,
        float by,
        float cx,
        float cy,
        float dx,
        float dy,
        Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // If any one corner fails to project, the whole quad is dropped instead of being drawn
        // with a missing vertex.
        if (!TryProject(ax, ay, out float pax, out float pay) ||
            !TryProject(bx, by, out float pbx, out float pby) ||
            !TryProject(cx, cy, out float pcx, out float pcy) ||
            !TryProject(dx, dy, out float pdx, out float pdy))
        {
            return;
        }

        batch.DrawQuad(
            TextureHandle.None,
            new Vertex2D(pax, pay, 0, 0, colour),
            new Vertex2D(pbx, pby, 1, 0, colour),
            new Vertex2D(pcx, pcy, 1, 1, colour),
            new Vertex2D(pdx, pdy, 0, 1, colour),
            BlendMode.AlphaBlend);
    }

    /// <summary>
    /// Draws a run of text on the canvas glyph by glyph, either through the font's signed-distance
    /// field treatment or as plain textured quads.
    /// </summary>
    public void DrawText(
        SpriteBatch batch,
        UiFont font,
        ReadOnlySpan<char> text,
        float x,
        float y,
        float size,
        Bgra32 colour,
        in SdfTextParams shading,
        bool signedDistanceField = true)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(font);

        // Without a valid font texture the whole run is skipped before any layout is done.
        if (!font.Texture.IsValid)
        {
            return;
        }

        var run = new GlyphRun(font, text, size, new UiVec2(x, y));

        while (run.MoveNext())
        {
            UiRect destination = run.Current.Destination;

            // Both paths go through TryCorners, so each glyph is culled on its own.
            if (signedDistanceField)
            {
                DrawText(
                    batch,
                    font.Texture.ToTextureHandle(),
                    destination.X,
                    destination.Y,
                    destination.Width,
                    destination.Height,
                    run.Current.Source.ToRectF(),
                    colour,
                    shading);
            }
            else
            {
                Draw(
                    batch,
                    font.Texture.ToTextureHandle(),
                    destination.X,
                    destination.Y,
                    destination.Width,
                    destination.Height,
                    run.Current.Source.ToRectF(),
                    colour);
            }
        }
    }

    /// <summary>
    /// Draws a nine-slice centred on a point of the canvas, <paramref name="halfWidth"/> either side
    /// and <paramref name="radius"/> above and below, each piece as one quad on the canvas.
    /// </summary>
    public void DrawSlice(
        SpriteBatch batch,
        in NineSlice slice,
        float centreX,
        float centreY,
        float halfWidth,
        float radius,
        Bgra32 colour,
        BlendMode blend = BlendMode.AlphaBlend)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // A fully transparent colour, or a zero or negative extent, draws nothing.
        if (!slice.IsValid || radius <= 0f || halfWidth <= 0f || colour.A == 0)
        {
            return;
        }

        // A nine-slice yields at most nine pieces. Only the first count of them are filled in and
        // drawn.
        Span<NineSlicePiece> pieces = stackalloc NineSlicePiece[9];
        var rect = new UiRect(
            centreX - halfWidth,
            centreY - radius,
            halfWidth * 2f,
            radius * 2f);

        int count = slice.GetPieces(rect, radius, pieces);

        for (int index = 0; index < count; index++)
        {
            UiRect destination = pieces[index].Destination;

            Draw(
                batch,
                slice.Texture.ToTextureHandle(),
                destination.X,
                destination.Y,
                destination.Width,
                destination.Height,
                pieces[index].Source.ToRectF(),
                colour,
                blend);
        }
    }

    /// <summary>
    /// Draws a ring band of <paramref name="radius"/> around the canvas origin, filled between the
    /// two radii that bracket its <paramref name="thickness"/> and swept from
    /// <paramref name="startRadians"/> through <paramref name="sweepRadians"/>, with fainter bands
    /// stepping away on either side.
    /// </summary>
    public void DrawArc(
        SpriteBatch batch,
        float radius,
        float thickness,
        float startRadians,
        float sweepRadians,
        Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(batch);

        if (radius <= 0f || thickness <= 0f || sweepRadians <= 0f || colour.A == 0)
        {
            return;
        }

        DrawArcBand(batch, radius, thickness, startRadians, sweepRadians, colour);

        // Each pair of side bands sits a step further out than the last and is dimmer.
        ReadOnlySpan<float> arms = [0.6f, 0.24f];
        // For a radius of 10 and a thickness of 2, the first pair of side bands is centred at 11.3
        // and 8.7 with 60% alpha. The next pair is centred at 11.9 and 8.1 with 24% alpha. Each
        // side band is 0.6 wide.
        float offset = thickness * 0.5f;

        for (int index = 0; index < arms.Length; index++)
        {
            float scale = arms[index];
            // The cast truncates, so an alpha of 255 scaled by 0.6 gives 153.
            Bgra32 arm = colour.WithAlpha((byte)(colour.A * scale));

            DrawArcBand(
                batch,
                radius + offset + 0.3f,
                0.6f,
                startRadians,
                sweepRadians,
                arm);

            // Inner side bands whose radius falls to zero or below are skipped by DrawArcBand, so
            // small rings draw only their outer arms.
            DrawArcBand(
                batch,
                radius - offset - 0.3f,
                0.6f,
                startRadians,
                sweepRadians,
                arm);

            // This moves the next pair of side bands one band width further out.
            offset += 0.6f;
        }
    }

    private void DrawArcBand(
        SpriteBatch batch,
        float radius,
        float thickness,
        float startRadians,
        float sweepRadians,
        Bgra32 colour)
    {
        if (radius <= 0f)
        {
            return;
        }

        // The sweep is capped at one full turn so that larger sweeps do not lay the same segments
        // down twice.
        float sweep = MathF.Min(sweepRadians, MathF.Tau);
        // This gives about one segment per unit of arc length, held between 2 and 360. For
        // example, a radius of 10 over a sweep of π gives 32 segments.
        int steps = Math.Clamp((int)MathF.Ceiling(radius * sweep), 2, 360);

        // The inner edge is clamped at the centre so a band thicker than twice its radius becomes
        // a filled sector rather than folding inside out.
        float inner = MathF.Max(0f, radius - (thickness * 0.5f));
        float outer = radius + (thickness * 0.5f);
        float step = sweep / steps;

        for (int index = 0; index < steps; index++)
        {
            float a = startRadians + (index * step);
            float b = startRadians + ((index + 1) * step);

            Fill(
                batch,
                MathF.Cos(a) * inner,
                MathF.Sin(a) * inner,
                MathF.Cos(b) * inner,
                MathF.Sin(b) * inner,
                MathF.Cos(b) * outer,
                MathF.Sin(b) * outer,
                MathF.Cos(a) * outer,
                MathF.Sin(a) * outer,
                colour);
        }
    }

    private bool TryCorners(float x, float y, float width, float height, out Corners corners)
    {
        corners = default;

        // Empty or negative rectangles draw nothing.
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Corners are projected in the order top-left, top-right, bottom-right, bottom-left, which
        // matches the source coordinates given to each vertex in Draw and DrawText.
        if (!TryProject(x, y, out float ax, out float ay) ||
            !TryProject(x + width, y, out float bx, out float by) ||
            !TryProject(x + width, y + height, out float cx, out float cy) ||
            !TryProject(x, y + height, out float dx, out float dy))
        {
            return false;
        }

        corners = new Corners(ax, ay, bx, by, cx, cy, dx, dy);
        return true;
    }

    /// <summary>
    /// Where canvas point (<paramref name="x"/>, <paramref name="y"/>) lands on the screen, in the
    /// output's pixels with Y down. The canvas origin is the anchor, X runs along the canvas's right
    /// and Y down its face, <see cref="_metres"/> metres a unit. False for a point at or behind the
    /// eye, which has no place on the screen.
    /// </summary>
    public bool TryProject(float x, float y, out float screenX, out float screenY)
    {
        Vector3d world = _anchor + (_right * (x * _metres)) + (_up * (-y * _metres));
        Vector3f view = _worldToView.Transform((Vector3f)(world - _eyePosition));
        // View space looks along +Z, +X right and +Y up.
        if (!(view.Z > 1e-4f))
        {
            screenX = screenY = 0f;
            return false;
        }

        double ndcX = view.X / (view.Z * _tangentH);
        double ndcY = view.Y / (view.Z * _tangentV);
        screenX = (float)((ndcX * 0.5 + 0.5) * _width);
        screenY = (float)((0.5 - (ndcY * 0.5)) * _height);
        return true;
    }

    private readonly record struct Corners(
        float AX,
        float AY,
        float BX,
        float BY,
        float CX,
        float CY,
        float DX,
        float DY);
}
