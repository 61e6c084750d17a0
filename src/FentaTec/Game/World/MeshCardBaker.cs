namespace FentaTec.Game.World;

/// <summary>
/// Plans a model's mesh cards from its geometry. Each card is sized along its own
/// right/up/outward basis, and its resolution follows its own world-space width and height.
/// </summary>
public static partial class MeshCardBaker
{
    /// <summary>
    /// Each card's texel count per side is clamped to this range, so a tiny model still gets an
    /// 8-texel image and a huge one stops at 128.
    /// </summary>
    public const int MinimumResolution = 8;
    public const int MaximumResolution = 128;
    public const float DefaultTexelsPerUnit = 8f;
    public const float DefaultMinimumAreaShare = 0.02f;
    private const float MinimumDepth = 0.01f;
    private const int DirectionCount = 6;

    /// <summary>Bakes the cards of a mesh's geometry.</summary>
    public static IReadOnlyList<MeshCard> Bake(
        MeshGeometry geometry,
        float texelsPerUnit = DefaultTexelsPerUnit,
        float minimumAreaShare = DefaultMinimumAreaShare)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        return Bake(geometry.Vertices, geometry.Indices, texelsPerUnit, minimumAreaShare);
    }

    /// <summary>
    /// Bakes the cards of a vertex and triangle list: each triangle goes to the one of the six
    /// axes its face normal leans furthest along, and each axis holding at least
    /// <paramref name="minimumAreaShare"/> of the whole surface area gets a card over the box of
    /// its triangles, in <see cref="MeshCardAxis"/> order. Degenerate triangles count for nothing.
    /// </summary>
    public static IReadOnlyList<MeshCard> Bake(
        ReadOnlySpan<FentaTec.Core.Graphics.Vertex3D> vertices,
        ReadOnlySpan<ushort> indices,
        float texelsPerUnit = DefaultTexelsPerUnit,
        float minimumAreaShare = DefaultMinimumAreaShare)
    {
        Span<float> area = stackalloc float[DirectionCount];
        var min = new FentaTec.Core.Numerics.Vector3f[DirectionCount];
        var max = new FentaTec.Core.Numerics.Vector3f[DirectionCount];
        float total = 0f;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            if (indices[i] >= vertices.Length || indices[i + 1] >= vertices.Length || indices[i + 2] >= vertices.Length)
            {
                continue;
            }

            var a = vertices[indices[i]].Position;
            var b = vertices[indices[i + 1]].Position;
            var c = vertices[indices[i + 2]].Position;
            var normal = FentaTec.Core.Numerics.Vector3f.Cross(b - a, c - a);
            // The cross product's length is twice the triangle's area.
            float twice = normal.Length;
            if (!(twice > 1e-12f) || !float.IsFinite(twice))
            {
                continue;
            }

            float ax = MathF.Abs(normal.X), ay = MathF.Abs(normal.Y), az = MathF.Abs(normal.Z);
            var axis = ax >= ay && ax >= az
                ? normal.X >= 0f ? MeshCardAxis.PositiveX : MeshCardAxis.NegativeX
                : ay >= az
                    ? normal.Y >= 0f ? MeshCardAxis.PositiveY : MeshCardAxis.NegativeY
                    : normal.Z >= 0f ? MeshCardAxis.PositiveZ : MeshCardAxis.NegativeZ;
            int slot = (int)axis;
            var low = Min(Min(a, b), c);
            var high = Max(Max(a, b), c);
            if (area[slot] == 0f)
            {
                min[slot] = low;
                max[slot] = high;
            }
            else
            {
                min[slot] = Min(min[slot], low);
                max[slot] = Max(max[slot], high);
            }

            area[slot] += twice * 0.5f;
            total += twice * 0.5f;
        }

        var cards = new List<MeshCard>(DirectionCount);
        if (total <= 0f)
        {
            return cards;
        }

        for (int slot = 0; slot < DirectionCount; slot++)
        {
            float share = area[slot] / total;
            if (area[slot] <= 0f || share < minimumAreaShare)
            {
                continue;
            }

            var centre = (min[slot] + max[slot]) * 0.5f;
            cards.Add(Card((MeshCardAxis)slot, centre, max[slot] - min[slot], share, texelsPerUnit));
        }

        return cards;
    }

    private static FentaTec.Core.Numerics.Vector3f Min(FentaTec.Core.Numerics.Vector3f a, FentaTec.Core.Numerics.Vector3f b)
        => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));

    private static FentaTec.Core.Numerics.Vector3f Max(FentaTec.Core.Numerics.Vector3f a, FentaTec.Core.Numerics.Vector3f b)
        => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    /// <summary>Builds a card from independent spans measured along its own right/up/outward basis.</summary>
    private static MeshCard Card(
        MeshCardAxis axis,
        FentaTec.Core.Numerics.Vector3f centre,
        FentaTec.Core.Numerics.Vector3f size,
        float share,
        float texelsPerUnit)
    {
        var direction = MeshCard.DirectionOf(axis);
        var right = MeshCard.RightOf(axis);
        var up = MeshCard.UpOf(axis);
        float width = AbsDot(right, size);
        float height = AbsDot(up, size);
        float depth = AbsDot(direction, size);
        // The region's centre moves half its depth outward along Direction, onto the near plane
        // that Centre describes; the far plane then lies Depth behind it.
        var rectangleCentre = centre + direction * (depth * 0.5f);
        // Depth is floored at MinimumDepth so a flat region still gets a far plane distinct from
        // its near one.
        return new MeshCard(axis, rectangleCentre, width * 0.5f, height * 0.5f, MathF.Max(depth, MinimumDepth),
            Resolution(width, texelsPerUnit), Resolution(height, texelsPerUnit), share);
    }

    /// <summary>
    /// Example: a 3.2-unit span at 8 texels per unit gives ceil(25.6) = 26 texels, and a 0.5-unit
    /// span gives 4, which is raised to 8.
    /// </summary>
    private static int Resolution(float worldSize, float texelsPerUnit)
        => Math.Clamp((int)MathF.Ceiling(worldSize * texelsPerUnit), MinimumResolution, MaximumResolution);

    /// <summary>
    /// The absolute value makes a span positive even when the basis vector points down a negative
    /// axis.
    /// </summary>
    private static float AbsDot(FentaTec.Core.Numerics.Vector3f axis, FentaTec.Core.Numerics.Vector3f extent)
        => MathF.Abs(axis.X * extent.X + axis.Y * extent.Y + axis.Z * extent.Z);
}
