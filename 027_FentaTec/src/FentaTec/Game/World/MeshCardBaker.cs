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
