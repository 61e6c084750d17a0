/*
 * Keeps a fixed-size vertex array of camera-facing quads that callers refill each frame. Each Add
 * takes the running vertex count and returns the new one, which goes into the next Add. Trim then
 * clears leftovers from a longer previous fill. BuildIndices gives the index list for the full
 * capacity, which never changes.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>One editable camera-facing <see cref="Vertex3D"/> batch for particles, beams, and glows.</summary>
public sealed class GlowQuadBatch {
    public const int VerticesPerQuad = 4;
    public const int IndicesPerQuad = 6;
    /// <summary>
    /// The vertex count from the previous Trim, which is the upper end of what may still hold old
    /// quads.
    /// </summary>
    private int _lastUsed;

    public GlowQuadBatch(int capacity) {
        Vertices = new Vertex3D[capacity * VerticesPerQuad];
        Mesh = MeshHandle.None;
        // U0 and V0 start at 0, so by default each quad maps the whole texture.
        U1 = 1;
        V1 = 1;
    }

    public Vertex3D[] Vertices { get; }
    public MeshHandle Mesh { get; set; }
    public float U0 { get; set; }
    public float V0 { get; set; }
    public float U1 { get; set; }
    public float V1 { get; set; }

    public int Add(int used, Vector3d pointMetres, float half, Bgra32 colour, double biasMetres,
                   in Camera3D eye) {
        // A full batch, a point at the eye or a degenerate axis all return used unchanged, so the
        // quad is skipped without error.
        if (used + VerticesPerQuad > Vertices.Length) return used;
        Vector3d toEye = pointMetres - eye.Position;
        double distance = toEye.Length;
        if (distance <= 1e-6) return used;

        // direction is the unit vector from the point toward the eye and doubles as the quad
        // normal.
        Vector3d direction = toEye / -distance;
        // Z is the reference axis unless direction lies close to it, in which case X keeps the
        // cross product from nearly vanishing.
        Vector3d reference = Math.Abs(direction.Z) < 0.9
            ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        Vector3d right = Vector3d.Cross(reference, direction);
        double length = right.Length;
        if (length <= 1e-9) return used;
        right /= length;
        Vector3d up = Vector3d.Cross(direction, right);
        // Adding direction * biasMetres pulls the quad toward the eye; positions stay relative to
        // the eye.
        toEye += direction * biasMetres;

        var axis0 = new Vector3f((float)(right.X * half), (float)(right.Y * half), (float)(right.Z * half));
        var axis1 = new Vector3f((float)(up.X * half), (float)(up.Y * half), (float)(up.Z * half));
        var position = new Vector3f((float)toEye.X, (float)toEye.Y, (float)toEye.Z);
        var normal = new Vector3f((float)direction.X, (float)direction.Y, (float)direction.Z);
        Vertices[used] = new Vertex3D(position - axis0 - axis1, normal, U0, V0, 0, 0, colour);
        Vertices[used + 1] = new Vertex3D(position + axis0 - axis1, normal, U1, V0, 0, 0, colour);
        Vertices[used + 2] = new Vertex3D(position + axis0 + axis1, normal, U1, V1, 0, 0, colour);
        Vertices[used + 3] = new Vertex3D(position - axis0 + axis1, normal, U0, V1, 0, 0, colour);
        return used + VerticesPerQuad;
    }

    public void Trim(int used) {
        if (_lastUsed > used) Array.Clear(Vertices, used, _lastUsed - used);
        _lastUsed = used;
    }

    /// <summary>
    /// Indices are ushort, so they address vertices correctly only while capacity is at most 16384
    /// quads.
    /// </summary>
    public ushort[] BuildIndices() {
        int quads = Vertices.Length / VerticesPerQuad;
        var indices = new ushort[quads * IndicesPerQuad];
        for (int quad = 0; quad < quads; quad++) {
            int vertex = quad * VerticesPerQuad;
            int index = quad * IndicesPerQuad;
            indices[index] = (ushort)vertex;
            indices[index + 1] = (ushort)(vertex + 1);
            indices[index + 2] = (ushort)(vertex + 2);
            indices[index + 3] = (ushort)vertex;
            indices[index + 4] = (ushort)(vertex + 2);
            indices[index + 5] = (ushort)(vertex + 3);
        }
        return indices;
    }
}
