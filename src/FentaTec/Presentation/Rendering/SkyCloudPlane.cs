using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>The cloud plane's grid and fog fade, pure so a headless suite reads what a frame draws.</summary>
public static class SkyCloudPlane
{
    /// <summary>The near depth the fog pulls the fade start toward.</summary>
    public const float NearCutoff = 409.6f;

    /// <summary>The ceiling on the fade: a slab is never fully faded.</summary>
    public const float MaximumFade = 0.999f;

    /// <summary>Below this fog amount the plane does not fade.</summary>
    public const float MinimumFogAmount = 0.01f;

    /// <summary>The grid's ring count between its centre and its rim.</summary>
    public const int RowCount = 16;

    /// <summary>The vertices per ring.</summary>
    public const int ColumnCount = 20;

    /// <summary>The grid's vertex count: <c>(RowCount + 1) * ColumnCount</c>.</summary>
    public const int VertexCount = 340;

    /// <summary>The grid's index count: two triangles per quad.</summary>
    public const int IndexCount = 1920;

    /// <summary>The rim radius relative to the fog distance.</summary>
    public const float RadiusFactor = 1.5f;

    /// <summary>The depth the fade starts at: the fog distance pulled toward <see cref="NearCutoff"/> by the fog amount.</summary>
    public static float NearDepthOf(float distanceUnits, float fogAmount) =>
        distanceUnits - (distanceUnits - NearCutoff) * fogAmount;

    /// <summary>
    /// The fade at <paramref name="depthUnits"/>: 1 nearer than the fade start or under too little fog,
    /// otherwise the projected fall-off, capped at <see cref="MaximumFade"/>.
    /// </summary>
    public static float FadeAt(float depthUnits, float distanceUnits, float fogAmount)
    {
        float nearDepth = NearDepthOf(distanceUnits, fogAmount);
        // The fog check also comes before the division, so a near-zero fog amount, where nearDepth
        // approaches distanceUnits, never reaches it.
        if (depthUnits < nearDepth || fogAmount < MinimumFogAmount)
        {
            return 1f;
        }

        // The fall-off is 1 at nearDepth and 0 at distanceUnits. For example, with distance 1000,
        // near 500 and depth 800: (500 - 625) / (500 - 1000) = 0.25.
        float fade = (nearDepth - nearDepth * distanceUnits / depthUnits) / (nearDepth - distanceUnits);
        // Depth 0, or near equal to distance (fog amount 0), can yield NaN or infinity; those
        // slabs read as fully faded.
        if (!float.IsFinite(fade))
        {
            return 0f;
        }

        return Math.Clamp(fade, 0f, MaximumFade);
    }

    /// <summary>Advances a texture scroll offset by <paramref name="speed"/>, wrapped into [0, 1).</summary>
    public static float AdvanceScroll(float offset, float speed)
    {
        float advanced = offset + speed;
        if (!float.IsFinite(advanced))
        {
            return 0f; // A degenerate speed cannot wedge the cadence NaN-forever.
        }

        // Floor handles negative speeds too, e.g. -0.25 wraps to 0.75. The check after it catches
        // rounding up to exactly 1.
        advanced -= MathF.Floor(advanced);
        return advanced >= 1f ? 0f : advanced;
    }

    /// <summary>
    /// The layer's grid in grid units: rings growing with the square of their row, at the plane's height,
    /// textured by the layer's scale and scroll and faded by the fog along <paramref name="forward"/>.
    /// </summary>
    public static void Fill(Span<Vertex3D> vertices, in SkyCloudLayerSample layer, Vector3f forward)
    {
        // The size is fixed so it matches the index buffer from BuildIndices.
        if (vertices.Length != VertexCount)
        {
            throw new ArgumentException($"A cloud grid holds {VertexCount} vertices, not {vertices.Length}.", nameof(vertices));
        }

        // Dividing by UnitsPerPosition turns world units into grid units; a zero UnitsPerPosition
        // gives non-finite positions.
        float radius = layer.DistanceUnits * RadiusFactor / layer.UnitsPerPosition;
        float height = layer.PlaneHeightUnits / layer.UnitsPerPosition;
        for (int row = 0; row <= RowCount; row++)
        {
            float fraction = row / (float)RowCount;
            // Squaring the row fraction bunches rings near the centre: row 8 of 16 sits at a
            // quarter of the radius.
            float ring = radius * fraction * fraction;
            for (int column = 0; column < ColumnCount; column++)
            {
                // Ring 0 has all its vertices at the centre, so its quads have zero area.
                float azimuth = column * (MathF.Tau / ColumnCount);
                Vector3f position = new(MathF.Cos(azimuth) * ring, MathF.Sin(azimuth) * ring, height);
                // The depth is the vertex's projection on forward, scaled back into world units
                // for FadeAt.
                float fade = FadeAt(
                    (forward.X * position.X + forward.Y * position.Y + forward.Z * position.Z) * layer.UnitsPerPosition,
                    layer.DistanceUnits,
                    layer.FogAmount);
                float u = position.X * layer.UnitsPerPosition * layer.TextureScale + layer.ScrollU;
                float v = position.Y * layer.UnitsPerPosition * layer.TextureScale + layer.ScrollV;
                // Vertices are laid out row-major, ColumnCount per ring; BuildIndices relies on
                // this layout.
                vertices[row * ColumnCount + column] = new Vertex3D(
                    position,
                    Vector3f.Zero,
                    u,
                    v,
                    0f,
                    0f,
                    ToColour(layer.Colour, fade * layer.Alpha),
                    default);
            }
        }
    }

    /// <summary>The grid's two-triangle quads over its <see cref="ColumnCount"/> ring-column pitch.</summary>
    public static ushort[] BuildIndices()
    {
        // This fills 16 rows × 20 columns × 6 = 1920 indices. The highest index, 339, fits in a
        // ushort.
        ushort[] indices = new ushort[IndexCount];
        int cursor = 0;
        for (int row = 0; row < RowCount; row++)
        {
            for (int column = 0; column < ColumnCount; column++)
            {
                // Wrapping the last column to 0 closes each ring, so the grid has no seam.
                int next = (column + 1) % ColumnCount;
                int lowerLeft = row * ColumnCount + column;
                int lowerRight = row * ColumnCount + next;
                int upperLeft = (row + 1) * ColumnCount + column;
                int upperRight = (row + 1) * ColumnCount + next;
                indices[cursor++] = (ushort)lowerLeft;
                indices[cursor++] = (ushort)upperLeft;
                indices[cursor++] = (ushort)lowerRight;
                indices[cursor++] = (ushort)lowerRight;
                indices[cursor++] = (ushort)upperLeft;
                indices[cursor++] = (ushort)upperRight;
            }
        }
        return indices;
    }

    /// <summary>
    /// Channels go in B, G, R, A order, so colour.Z is written first. Values are truncated, not
    /// rounded, and clamped to 0..255.
    /// </summary>
    private static Bgra32 ToColour(Vector3f colour, float alpha) =>
        new(
            (byte)Math.Clamp((int)(colour.Z * 255f), 0, 255),
            (byte)Math.Clamp((int)(colour.Y * 255f), 0, 255),
            (byte)Math.Clamp((int)(colour.X * 255f), 0, 255),
            (byte)Math.Clamp((int)(alpha * 255f), 0, 255));
}

/// <summary>The cloud layer's current look.</summary>
/// <param name="PlaneHeightUnits">The plane's height in world units.</param>
/// <param name="DistanceUnits">The fog distance; the grid's rim lies at <see cref="SkyCloudPlane.RadiusFactor"/> times it.</param>
/// <param name="FogAmount">The fog amount, 0..1.</param>
/// <param name="UnitsPerPosition">World units per grid unit.</param>
/// <param name="TextureScale">Texture coordinates per world unit.</param>
/// <param name="ScrollU">The texture's horizontal scroll offset.</param>
/// <param name="ScrollV">The texture's vertical scroll offset.</param>
/// <param name="Alpha">The layer's opacity.</param>
/// <param name="Colour">The layer's RGB colour, 0..1 per channel.</param>
public readonly record struct SkyCloudLayerSample(
    float PlaneHeightUnits,
    float DistanceUnits,
    float FogAmount,
    float UnitsPerPosition,
    float TextureScale,
    float ScrollU,
    float ScrollV,
    float Alpha,
    Vector3f Colour);
