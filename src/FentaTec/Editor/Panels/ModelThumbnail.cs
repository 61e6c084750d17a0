using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Viewport;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Editor.Panels;

/// <summary>
/// A square picture of a model's <b>standing</b> pose: its diffuse textures, the standing clip when it has one, and the same
/// fixed angle as the preview that opens it, so what a library entry shows is the model it opens, up to scaling. None of it
/// touches a window or a GPU.
/// </summary>
internal static class ModelThumbnail
{
    /// <summary>The same angles the live preview starts at, so the library's picture matches the preview it opens.</summary>
    private const float Yaw = 0.6f;
    private const float Pitch = 0.3f;

    /// <summary>
    /// The drawing, in row-major BGRA32 with the top of the square first; <c>null</c> when the model has nothing to draw in it.
    /// </summary>
    /// <param name="texture">Each draw record's texture, <c>null</c> for an untextured one.</param>
    /// <param name="animator">The model's animator, when it has one; the model is then posed in its standing clip.</param>
    public static Bgra32[]? Render(MefModel model, int size, Func<MefDrawRecord, RasterTexture?> texture, IModelAnimator? animator = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(texture);

        var meshVertices = model.Vertices;
        // With no vertices or no triangles there is nothing to frame or draw.
        if (meshVertices.Length == 0 || model.TriangleCount == 0) return null;

        var vertices = new Vertex3D[meshVertices.Length];
        var minimum = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
        var maximum = new Vector3f(float.MinValue, float.MinValue, float.MinValue);

        // The pose rewrites the vertices it is given, and the model itself has to come out unchanged.
        for (var i = 0; i < meshVertices.Length; i++)
        {
            var v = meshVertices[i];
            vertices[i] = new(v.Position, v.Normal, v.DiffuseU, v.DiffuseV);
        }

        // Resolved once up front, for the clip choice and the drawing alike.
        var triangles = model.DrawRecords.Select(r => model.Triangles(r).ToList()).ToArray();

        // The same choice of standing clip the preview opens with, so the picture and the preview agree.
        if (animator is not null)
        {
            var clip = ModelPoses.Standing(animator, vertices, triangles.SelectMany(t => t));
            // Only the first frame of the standing clip is used, so the picture is the same each
            // time it is drawn.
            if (clip >= 0) animator.Pose(clip, 0f, vertices);
        }

        // Bounds come from the posed vertices, so the framing fits the standing pose rather than
        // the rest one.
        foreach (var v in vertices)
        {
            minimum = new(MathF.Min(minimum.X, v.Position.X), MathF.Min(minimum.Y, v.Position.Y), MathF.Min(minimum.Z, v.Position.Z));
            maximum = new(MathF.Max(maximum.X, v.Position.X), MathF.Max(maximum.Y, v.Position.Y), MathF.Max(maximum.Z, v.Position.Z));
        }

        var centre = (minimum + maximum) * 0.5f;
        // The floor keeps a model that is a single point from giving a zero radius and an eye
        // sitting on it.
        var radius = MathF.Max(0.001f, ((maximum - minimum) * 0.5f).Length);

        var orientation = Matrix3f.RotationZ(-Yaw) * Matrix3f.RotationX(-Pitch);
        // The same 2.6-radius distance as the preview at zoom 1, so the picture matches what the
        // preview opens with.
        var eye = orientation.Transform(centre) + new Vector3f(0f, -radius * 2.6f, 0f);
        var focal = size * 1.2f;

        var raster = new ModelRaster();
        // The default background stays as filled, unlike the preview's input-coloured backdrop.
        raster.Begin(size, size, default);
        for (var i = 0; i < triangles.Length; i++)
            raster.Draw(vertices, triangles[i], texture(model.DrawRecords[i]), orientation, eye, focal);

        return raster.Pixels.ToArray();
    }
}
