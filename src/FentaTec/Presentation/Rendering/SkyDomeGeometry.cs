using System;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The geometry of the dome that carries the sky colours above the horizon: the point at its
/// top, rings of vertices stepping down from it and a skirt below the horizon. Positions are
/// in a Z-up frame, scaled by the radius passed to <see cref="Build"/>.
/// </summary>
/// <remarks>
/// One <see cref="Bgra32"/> per vertex, taken from the colour table by <see cref="Shade"/>.
/// </remarks>
public static class SkyDomeGeometry
{
    /// <summary>Rings from the zenith cap down to the sky's foot above the horizon.</summary>
    public const int RingCount = 15;

    /// <summary>Vertices on a full ring: one per eighteen degrees of heading.</summary>
    public const int RingVertexCount = 20;

    /// <summary>What one ring steps down.</summary>
    public const float RingStep = 0.10471976f;

    /// <summary>One step around the dome, an angle, not a distance, so the count never distorts it.</summary>
    public const float VertexStep = 2f * MathF.PI / RingVertexCount;

    /// <summary>
    /// How far the skirt drops, as a fraction of the sky radius.
    /// </summary>
    public const float SkirtFraction = -0.5f;

    /// <summary>
    /// The apex, 15 rings of 20 and one skirt ring of 20 make 1 + 300 + 20 = 321 vertices, so every
    /// index fits in the ushort that BuildIndices writes.
    /// </summary>
    public const int VertexCount = 1 + RingCount * RingVertexCount + RingVertexCount;                // 321
    public const int ColourCount = 6;

    /// <summary>Triangle indices, three per triangle: the cap fan then the rest.</summary>
    public const int IndexCount = 3 * RingVertexCount * (1 + 2 * RingCount);                         // 1860

    /// <summary>The index of the first vertex on the last ring above the skirt.</summary>
    public const int HorizonRingStart = 1 + (RingCount - 1) * RingVertexCount;                        // 281

    /// <summary>Where the cap ends and the skirt begins.</summary>
    public const int SkirtStart = 1 + RingCount * RingVertexCount;                                    // 301

    /// <summary>
    /// The vertices' positions and colours, the colours blended from a table of
    /// <see cref="ColourCount"/> entries.
    /// </summary>
    public static (Vector3f[] Positions, Bgra32[] Colours) Build(
        float radius, float halfAngle, ReadOnlySpan<Vector3f> colours)
    {
        // Build reads up to colours[above + 3] with above at most 2, so it needs exactly six
        // entries.
        if (colours.Length != ColourCount)
        {
            throw new ArgumentException(
                $"The dome's colour table has {ColourCount} entries, not {colours.Length}.", nameof(colours));
        }

        var positions = new Vector3f[VertexCount];
        var vertexColours = new Bgra32[VertexCount];

        // The flat at the centre, where the table's top row is what is directly overhead.
        positions[0] = new Vector3f(0f, 0f, radius);
        // With all four corners the same, the blend returns colours[0] whatever the weights, so
        // the apex takes the table's first entry unchanged.
        vertexColours[0] = Shade(colours[0], colours[0], colours[0], colours[0], around: 0f, down: 0f);

        int vertex = 1;
        // Z is the sine of this angle, so it starts at the apex and falls. It is stepped before
        // each ring is placed, so no ring sits on the apex.
        float colatitude = MathF.PI / 2f;

        for (int ring = 0; ring < RingCount; ring++)
        {
            colatitude -= RingStep;

            int above;
            float belowUpper;
            // Rings at or above halfAngle blend entries 0 to 3, and rings below it blend entries 2
            // to 5. Both bands share entries 2 and 3, so the colour joins up across the boundary.
            if (colatitude >= halfAngle)
            {
                above = 0;
                // This is 1 at the top and 0 at halfAngle. Down is its complement, so the lower
                // pair takes over as a ring nears halfAngle.
                belowUpper = (colatitude - halfAngle) / (MathF.PI / 2f - halfAngle);
            }
            else
            {
                above = 2;
                float below = halfAngle * 0.5f;
                // Below half of halfAngle the lower pair is used alone. Above that point the
                // weight rises linearly. For example, with halfAngle 0.4 and angle 0.3, the weight
                // is 0.3 / 0.2 - 1 = 0.5.
                belowUpper = colatitude < below ? 0f : colatitude / below - 1f;
            }

            float down = 1f - belowUpper;
            float cos = MathF.Cos(colatitude) * radius, sin = MathF.Sin(colatitude) * radius;
            float heading = 0f;
            float around = 0f;

            for (int around10 = 0; around10 < RingVertexCount; around10++)
            {
                positions[vertex] = new Vector3f(MathF.Cos(heading) * cos, MathF.Sin(heading) * cos, sin);
                // Around runs 0, 0.1, ... 1.9, so westerly is |around - 1|. It is 1 at the first
                // vertex and 0 at the eleventh, so each ring's colour is mirrored about the
                // eleventh vertex.
                float westerly = around >= 1f ? around - 1f : 1f - around;
                vertexColours[vertex] = Shade(
                    colours[above], colours[above + 1], colours[above + 2], colours[above + 3],
                    around: westerly,
                    down: down);
                vertex++;

                heading += VertexStep;
                around += 0.1f;
            }
        }

        // The skirt's ring is where the cap's ended, dropped; its colour is that ring's own.
        for (int around = 0; around < RingVertexCount; around++)
        {
            // The vertex counter moves in step with the skirt, so this always points at the
            // matching vertex on the horizon ring.
            int source = vertex - RingVertexCount;
            positions[vertex] = new Vector3f(positions[source].X, positions[source].Y, radius * SkirtFraction);
            vertexColours[vertex] = vertexColours[source];
            vertex++;
        }

        return (positions, vertexColours);
    }

    /// <summary>
    /// The dome's indices: the cap's fan of <see cref="RingVertexCount"/> triangles between the
    /// centre and the first ring, then two triangles per quad through the rest.
    /// </summary>
    public static ushort[] BuildIndices()
    {
        var indices = new ushort[IndexCount];
        int o = 0;

        for (int rim = 0; rim < RingVertexCount; rim++)
        {
            indices[o++] = 0;
            indices[o++] = (ushort)(1 + rim);
            indices[o++] = (ushort)(1 + (rim + 1) % RingVertexCount);
        }

        for (int ring = 0; ring < RingCount; ring++)
        {
            int outer = 1 + ring * RingVertexCount;
            // On the last pass, inner is the skirt ring, which closes the band between the horizon
            // and the skirt.
            int inner = outer + RingVertexCount;

            for (int around = 0; around < RingVertexCount; around++)
            {
                // The modulo wraps the last quad back to vertex 0 of each ring, so the rings stay
                // closed without a duplicate seam vertex.
                int next = (around + 1) % RingVertexCount;
                indices[o++] = (ushort)(outer + around);
                indices[o++] = (ushort)(inner + around);
                indices[o++] = (ushort)(outer + next);

                indices[o++] = (ushort)(outer + next);
                indices[o++] = (ushort)(inner + around);
                indices[o++] = (ushort)(inner + next);
            }
        }

        return indices;
    }

    /// <summary>
    /// The colour of one vertex: the upper and lower pairs blended by <paramref name="around"/>,
    /// the two results blended by <paramref name="down"/>, and each channel clamped to eight bits.
    /// </summary>
    public static Bgra32 Shade(
        Vector3f northAbove, Vector3f southAbove, Vector3f northBelow, Vector3f southBelow,
        float around, float down)
    {
        var above = Vector3f.Lerp(northAbove, southAbove, around);
        var below = Vector3f.Lerp(northBelow, southBelow, around);
        var level = Vector3f.Lerp(above, below, down);

        // B, G, R, then an opaque alpha.
        return new Bgra32(Channel(level.Z), Channel(level.Y), Channel(level.X), 255);
    }

    /// <summary>
    /// Values at or below 0 give 0 and values above 1 give 255. Anything in between is truncated,
    /// so 0.5 becomes 127.
    /// </summary>
    private static byte Channel(float value)
    {
        return (byte)(value <= 0f ? 0 : value > 1f ? 255 : (int)(value * 255f));
    }
}
