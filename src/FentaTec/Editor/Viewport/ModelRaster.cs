using System;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// The viewport's 3D world, drawn with the model's actual geometry, textures
/// and shading.
///
/// <para>A software rasteriser: triangles go into a colour and depth buffer
/// the toolkit can put on screen. Each triangle is lit by a single shade
/// factor that scales the sampled texel's colour.</para>
/// </summary>
internal sealed class ModelRaster
{
    private Bgra32[] _colour = Array.Empty<Bgra32>();
    private float[] _depth = Array.Empty<float>();

    private const float Near = 0.01f;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>The frame rendered. Valid until the next <see cref="Begin"/>.</summary>
    public ReadOnlySpan<Bgra32> Pixels => _colour.AsSpan(0, Width * Height);

    /// <summary>
    /// Reset for a new frame.
    /// </summary>
    public void Begin(int width, int height, Bgra32 background)
    {
        // Width and height are held to at least one, so the buffers are never empty and the centre
        // used by Project is never zero.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);

        int count = Width * Height;
        // The buffers only grow: a smaller frame reuses the larger arrays, and Pixels exposes just
        // the first Width * Height entries.
        if (_colour.Length < count)
        {
            _colour = new Bgra32[count];
            _depth = new float[count];
        }

        _colour.AsSpan(0, count).Fill(background);
        // MaxValue as the cleared depth lets the first fragment at any pixel pass the depth test.
        _depth.AsSpan(0, count).Fill(float.MaxValue);
    }

    /// <summary>
    /// Draws one draw record's triangles into the frame: each vertex turned by
    /// <paramref name="view"/> and taken from <paramref name="eye"/> (y is the depth), clipped
    /// at the near plane, projected with <paramref name="focal"/> pixels of focal length, and
    /// shaded by how squarely the triangle faces the eye.
    /// </summary>
    public void Draw(Vertex3D[] vertices, IEnumerable<(int A, int B, int C)> triangles,
        RasterTexture? texture, Matrix3f view, Vector3f eye, float focal)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(triangles);
        Span<Vertex3D> polygon = stackalloc Vertex3D[4];
        foreach (var (ia, ib, ic) in triangles)
        {
            // Indices past the vertex array (a damaged model) draw nothing rather than throw.
            if ((uint)ia >= (uint)vertices.Length || (uint)ib >= (uint)vertices.Length || (uint)ic >= (uint)vertices.Length)
            {
                continue;
            }

            var a = ToView(vertices[ia], view, eye);
            var b = ToView(vertices[ib], view, eye);
            var c = ToView(vertices[ic], view, eye);

            // One shade for the whole triangle: its facing towards the eye, either winding, over a
            // floor so a grazing face stays visible.
            var normal = Vector3f.Cross(b.Position - a.Position, c.Position - a.Position);
            var middle = (a.Position + b.Position + c.Position) * (1f / 3f);
            float normalLength = normal.Length;
            float middleLength = middle.Length;
            float facing = normalLength > 1e-12f && middleLength > 1e-12f
                ? MathF.Abs(Vector3f.Dot(normal, middle)) / (normalLength * middleLength)
                : 1f;
            float shade = 0.35f + 0.65f * facing;

            int count = ClipNear(a, b, c, polygon);
            if (count < 3)
            {
                continue;
            }

            var first = Project(polygon[0].Position, focal);
            // A clipped corner leaves a quad, drawn as a fan of two triangles.
            for (int i = 1; i + 1 < count; i++)
            {
                Fill(first, Project(polygon[i].Position, focal), Project(polygon[i + 1].Position, focal),
                    polygon[0], polygon[i], polygon[i + 1], texture, shade);
            }
        }
    }

    /// <summary>A vertex in the eye's frame, keeping its texture coordinate.</summary>
    private static Vertex3D ToView(in Vertex3D vertex, Matrix3f view, Vector3f eye)
        => new(view.Transform(vertex.Position) - eye, vertex.Normal, vertex.DiffuseU, vertex.DiffuseV);

    /// <summary>
    /// The part of a triangle in front of the near plane, as up to four corners written to
    /// <paramref name="output"/>; returns how many.
    /// </summary>
    private static int ClipNear(in Vertex3D a, in Vertex3D b, in Vertex3D c, Span<Vertex3D> output)
    {
        int count = 0;
        ReadOnlySpan<Vertex3D> corners = [a, b, c];
        for (int i = 0; i < 3; i++)
        {
            var from = corners[i];
            var to = corners[(i + 1) % 3];
            bool fromIn = from.Position.Y >= Near;
            bool toIn = to.Position.Y >= Near;
            if (fromIn)
            {
                output[count++] = from;
            }

            // An edge crossing the plane contributes the point where it crosses.
            if (fromIn != toIn)
            {
                float t = (Near - from.Position.Y) / (to.Position.Y - from.Position.Y);
                output[count++] = new Vertex3D(
                    from.Position + (to.Position - from.Position) * t,
                    from.Normal,
                    from.DiffuseU + (to.DiffuseU - from.DiffuseU) * t,
                    from.DiffuseV + (to.DiffuseV - from.DiffuseV) * t);
            }
        }

        return count;
    }

    /// <summary>A world-space point to buffer positions: with y as depth, so z points up.</summary>
    private (float X, float Y, float InverseDepth) Project(Vector3f p, float focal)
        => (
            Width * 0.5f + p.X * focal / p.Y,
            Height * 0.5f - p.Z * focal / p.Y,
            1f / p.Y);

    /// <summary>Fill one clipped triangle, the colour the shader leaves and the depth.</summary>
    private void Fill(
        (float X, float Y, float W) a, (float X, float Y, float W) b, (float X, float Y, float W) c,
        in Vertex3D va, in Vertex3D vb, in Vertex3D vc,
        RasterTexture? texture, float shade)
    {
        // Twice the signed screen area; its sign follows the winding, and dividing the edge
        // functions by it keeps the weights positive inside either winding.
        float area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // Degenerate or sub-pixel-thin triangles are dropped before 1/area can blow up.
        if (MathF.Abs(area) < 1e-6f)
        {
            return;
        }

        // The bounding box is clamped to the buffer, so a triangle partly off screen only loops
        // over visible pixels.
        int x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
        int x1 = Math.Min(Width - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
        int y0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
        int y1 = Math.Min(Height - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
        if (x0 > x1 || y0 > y1)
        {
            return;
        }

        float inverseArea = 1f / area;
        // u/w and v/w are screen-linear, so they interpolate with the
        // barycentric weights and divide back by the interpolated 1/w.
        float du0 = va.DiffuseU * a.W, du1 = vb.DiffuseU * b.W, du2 = vc.DiffuseU * c.W;
        float dv0 = va.DiffuseV * a.W, dv1 = vb.DiffuseV * b.W, dv2 = vc.DiffuseV * c.W;

        for (int y = y0; y <= y1; y++)
        {
            float py = y + 0.5f;
            int row = y * Width;
            for (int x = x0; x <= x1; x++)
            {
                float px = x + 0.5f;
                // Edge functions at the pixel centre, normalised: wa + wb + wc is 1, so wc comes
                // from the other two.
                float wa = ((b.X - px) * (c.Y - py) - (b.Y - py) * (c.X - px)) * inverseArea;
                float wb = ((c.X - px) * (a.Y - py) - (c.Y - py) * (a.X - px)) * inverseArea;
                float wc = 1f - wa - wb;
                // A pixel is covered only when all three weights are non-negative; pixels exactly
                // on an edge are drawn by both triangles sharing it.
                if (wa < 0 || wb < 0 || wc < 0)
                {
                    continue;
                }

                float invW = wa * a.W + wb * b.W + wc * c.W;
                // Depth is recovered from the interpolated 1/w, because 1/w, not w, is linear
                // across the screen.
                float depth = 1f / invW;
                // Strictly nearer wins: an equal depth keeps the pixel already drawn.
                if (depth >= _depth[row + x])
                {
                    continue;
                }

                Bgra32 taken = new(200, 200, 200, 255);
                if (texture is not null)
                {
                    float u = (wa * du0 + wb * du1 + wc * du2) / invW;
                    float v = (wa * dv0 + wb * dv1 + wc * dv2) / invW;
                    taken = Sample(texture, u, v);
                    // Texels below half alpha are cut out before depth is written, so what lies
                    // behind stays visible through them.
                    if (texture.AlphaTest && taken.A < 128)
                    {
                        continue;
                    }
                }

                // The depth is written only once the pixel is known to be drawn.
                _depth[row + x] = depth;
                // Shade scales RGB, alpha is 255.
                _colour[row + x] = new Bgra32(
                    (byte)Math.Min(255, taken.B * shade),
                    (byte)Math.Min(255, taken.G * shade),
                    (byte)Math.Min(255, taken.R * shade),
                    255);
            }
        }
    }

    /// <summary>Nearest texel, top-left origin, wrapping — DiffuseU/DiffuseV's convention.</summary>
    private static Bgra32 Sample(RasterTexture texture, float u, float v)
    {
        // Subtracting the floor wraps any u or v into [0, 1), negatives included: -0.25 becomes
        // 0.75.
        float uu = u - MathF.Floor(u);
        float vv = v - MathF.Floor(v);
        // The Min guards against uu * Width rounding up to Width when uu is just below 1.
        int x = Math.Min(texture.Width - 1, (int)(uu * texture.Width));
        int y = Math.Min(texture.Height - 1, (int)(vv * texture.Height));
        return texture.Pixels[y * texture.Width + x];
    }
}
