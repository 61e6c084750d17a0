using FentaTec.Core.Numerics;

namespace FentaTec.Core.Graphics;

/// <summary>
/// A sphere, given by its centre and radius, that bounds a piece of geometry.
/// </summary>
public readonly record struct BoundingSphere(Vector3f Centre, float Radius)
{
    /// <summary>
    /// The sphere about the centre of the vertices' box that reaches the farthest of them; a zero
    /// sphere at the origin for none.
    /// </summary>
    public static BoundingSphere FromVertices(ReadOnlySpan<Vertex3D> vertices)
    {
        if (vertices.IsEmpty) return default;

        Vector3f min = vertices[0].Position, max = min;
        foreach (Vertex3D vertex in vertices)
        {
            Vector3f p = vertex.Position;
            min = new Vector3f(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
            max = new Vector3f(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
        }

        var centre = new Vector3f((min.X + max.X) * 0.5f, (min.Y + max.Y) * 0.5f, (min.Z + max.Z) * 0.5f);
        float reach = 0f;
        foreach (Vertex3D vertex in vertices)
        {
            Vector3f d = vertex.Position - centre;
            reach = MathF.Max(reach, d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        return new BoundingSphere(centre, MathF.Sqrt(reach));
    }
}
