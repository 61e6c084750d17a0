namespace FentaTec.Rendering;

/// <summary>
///     Index data for <see cref="GLPrimitiveType.Triangles" /> drawn from
///     <see cref="GLPrimitiveType.Quads" /> vertex streams.
/// </summary>
public static class QuadIndices
{
    /// <summary>The vertices one quad takes in the vertex stream.</summary>
    public const int VerticesPerQuad = 4;

    /// <summary>The indices one quad takes: two triangles.</summary>
    public const int IndicesPerQuad = 6;

    /// <summary>
    /// Returns six indices per quad, two triangles over its four vertices; zero quads gives an
    /// empty array. A quad count of 1 yields 0,1,2, 0,2,3.
    /// </summary>
    public static ushort[] Build(int quads)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quads);
        // 16 bit indices bound the vertex count; anything beyond this
        // wants 32 bit indices and a different upload path.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(quads, 16384);

        // At the 16384 cap this is 98304 entries, and the highest index written is 65535, the last
        // a ushort can hold.
        var indices = new ushort[quads * IndicesPerQuad];
        for (var quad = 0; quad < quads; quad++)
        {
            // Vertices are emitted 0:(0,0) 1:(1,0) 2:(1,1) 3:(0,1), and
            // wound so both triangles face the same way as the quad.
            var vertex = quad * VerticesPerQuad;
            var slot = quad * IndicesPerQuad;
            indices[slot + 0] = (ushort)vertex;
            indices[slot + 1] = (ushort)(vertex + 1);
            indices[slot + 2] = (ushort)(vertex + 2);
            // The second triangle reuses the diagonal 0 to 2 from the first, so the pair covers
            // the quad without overlap.
            indices[slot + 3] = (ushort)vertex;
            indices[slot + 4] = (ushort)(vertex + 2);
            indices[slot + 5] = (ushort)(vertex + 3);
        }

        return indices;
    }
}
