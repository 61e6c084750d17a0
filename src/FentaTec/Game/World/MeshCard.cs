namespace FentaTec.Game.World;

/// <summary>
/// One surface card of a baked mesh: an orthographic capture of a box-shaped region of a model,
/// seen along one of the six axes, at its own resolution in each image dimension.
///
/// Each axis has a fixed image basis (<see cref="RightOf"/>/<see cref="UpOf"/>) that stays
/// perpendicular to its viewing direction, including the up and down faces, where a plain
/// world `+Y` up would be degenerate.
///
/// <para>
/// The rectangle is expressed as an explicit <see cref="Centre"/> (the centre of the covered
/// region's face on the <see cref="Direction"/> side — the near plane), <see cref="HalfWidth"/>/<see cref="HalfHeight"/>
/// (half-extents along the card's <see cref="Right"/>/<see cref="Up"/> basis), <see cref="Depth"/>
/// (near-plane-to-far-plane distance along <see cref="Direction"/>), and
/// <see cref="ResolutionU"/>/<see cref="ResolutionV"/> — so a non-square region gets a
/// non-square card instead of a square one.
/// </para>
///
/// <para>Immutable value type.</para>
/// </summary>
/// <param name="Axis">Which of the six axes this card looks along.</param>
/// <param name="Centre">
/// The card rectangle's world-space centre, on the near plane: the covered region's face on the
/// `Direction` side of it.
/// </param>
/// <param name="HalfWidth">Half the width of the card rectangle, measured along <see cref="Right"/>; world units.</param>
/// <param name="HalfHeight">Half the height of the card rectangle, measured along <see cref="Up"/>; world units.</param>
/// <param name="Depth">
/// Distance from the card's near plane to its far plane, measured along <see cref="Direction"/>;
/// world units.
/// </param>
/// <param name="ResolutionU">Texels across this card's image, chosen from the card's own width.</param>
/// <param name="ResolutionV">Texels down this card's image, chosen from the card's own height.</param>
/// <param name="AreaShare">This axis's share of the covered area, in `[0, 1]`.</param>
public readonly record struct MeshCard(
    MeshCardAxis Axis,
    FentaTec.Core.Numerics.Vector3f Centre,
    float HalfWidth,
    float HalfHeight,
    float Depth,
    int ResolutionU,
    int ResolutionV,
    float AreaShare)
{
    /// <summary>Which of the six axes this card looks along.</summary>
    public MeshCardAxis Axis { get; init; } = Axis;

    /// <summary>This card's world-space rectangle centre, on the near plane.</summary>
    public FentaTec.Core.Numerics.Vector3f Centre { get; init; } = Centre;

    /// <summary>Half this card's width, along <see cref="Right"/>; world units.</summary>
    public float HalfWidth { get; init; } = HalfWidth;

    /// <summary>Half this card's height, along <see cref="Up"/>; world units.</summary>
    public float HalfHeight { get; init; } = HalfHeight;

    /// <summary>Near-plane-to-far-plane distance, along <see cref="Direction"/>; world units.</summary>
    public float Depth { get; init; } = Depth;

    /// <summary>This card's width in texels — chosen independently of the height.</summary>
    public int ResolutionU { get; init; } = ResolutionU;

    /// <summary>This card's height in texels.</summary>
    public int ResolutionV { get; init; } = ResolutionV;

    /// <summary>This axis's share of the covered area; see the parameter's note.</summary>
    public float AreaShare { get; init; } = AreaShare;

    /// <summary>
    /// Unit vector of the projection's far-to-near direction — the axis this card looks along,
    /// away from the model through <see cref="Centre"/> (the near plane).
    /// </summary>
    public FentaTec.Core.Numerics.Vector3f Direction => DirectionOf(Axis);

    /// <summary>
    /// Unit vector along this card's own image width. Chosen per face to stay non-degenerate
    /// with <see cref="Direction"/>; see <see cref="RightOf"/>.
    /// </summary>
    public FentaTec.Core.Numerics.Vector3f Right => RightOf(Axis);

    /// <summary>
    /// Unit vector along this card's own image height, always exactly perpendicular to both
    /// <see cref="Direction"/> and <see cref="Right"/>.
    /// </summary>
    public FentaTec.Core.Numerics.Vector3f Up => UpOf(Axis);

    /// <summary>Full width of this card's rectangle (<see cref="HalfWidth"/> * 2); world units.</summary>
    public float Width => HalfWidth * 2f;

    /// <summary>Full height of this card's rectangle (<see cref="HalfHeight"/> * 2); world units.</summary>
    public float Height => HalfHeight * 2f;

    /// <summary>Total texel count of this card's image.</summary>
    public int TexelCount => ResolutionU * ResolutionV;

    /// <summary>The card's far plane centre: <see cref="Centre"/> moved back against <see cref="Direction"/> by <see cref="Depth"/>.</summary>
    public FentaTec.Core.Numerics.Vector3f FarCentre => Centre - Direction * Depth;

    /// <summary>World-space width of one texel column; <see cref="Width"/> divided by <see cref="ResolutionU"/>, or zero without a positive resolution.</summary>
    public float TexelSizeU => ResolutionU > 0 ? Width / ResolutionU : 0f;

    /// <summary>World-space height of one texel row; <see cref="Height"/> divided by <see cref="ResolutionV"/>, or zero without a positive resolution.</summary>
    public float TexelSizeV => ResolutionV > 0 ? Height / ResolutionV : 0f;

    /// <summary>
    /// The outward direction <paramref name="axis"/> looks along — the unit vector of that
    /// axis, signed by its name.
    /// </summary>
    public static FentaTec.Core.Numerics.Vector3f DirectionOf(MeshCardAxis axis) => axis switch
    {
        MeshCardAxis.PositiveX => new(1f, 0f, 0f),
        MeshCardAxis.NegativeX => new(-1f, 0f, 0f),
        MeshCardAxis.PositiveY => new(0f, 1f, 0f),
        MeshCardAxis.NegativeY => new(0f, -1f, 0f),
        MeshCardAxis.PositiveZ => new(0f, 0f, 1f),
        MeshCardAxis.NegativeZ => new(0f, 0f, -1f),
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, "Not one of the six card axes."),
    };

    /// <summary>
    /// Unit vector along this card's own image width for projection <paramref name="axis"/>.
    /// </summary>
    public static FentaTec.Core.Numerics.Vector3f RightOf(MeshCardAxis axis) => axis switch
    {
        MeshCardAxis.PositiveX => new(0f, 1f, 0f),
        MeshCardAxis.NegativeX => new(0f, -1f, 0f),
        MeshCardAxis.PositiveY => new(0f, 0f, 1f),
        MeshCardAxis.NegativeY => new(0f, 0f, -1f),
        MeshCardAxis.PositiveZ => new(1f, 0f, 0f),
        MeshCardAxis.NegativeZ => new(-1f, 0f, 0f),
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, "Not one of the six card axes."),
    };

    /// <summary>
    /// Unit vector along this card's own image height for projection <paramref name="axis"/>,
    /// always exactly perpendicular to both <see cref="DirectionOf"/> and <see cref="RightOf"/>.
    /// </summary>
    public static FentaTec.Core.Numerics.Vector3f UpOf(MeshCardAxis axis) => axis switch
    {
        MeshCardAxis.PositiveX or MeshCardAxis.NegativeX => new(0f, 0f, 1f),
        MeshCardAxis.PositiveY or MeshCardAxis.NegativeY => new(1f, 0f, 0f),
        MeshCardAxis.PositiveZ or MeshCardAxis.NegativeZ => new(0f, 1f, 0f),
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, "Not one of the six card axes."),
    };

    /// <summary>The axis pointing the opposite way from <paramref name="axis"/> (`DirectionOf(Opposite)` is the negation of `DirectionOf(axis)`).</summary>
    public static MeshCardAxis Opposite(MeshCardAxis axis) => axis ^ MeshCardAxis.NegativeX;

    /// <summary><c>axis W&times;H&times;D @ RU&times;RV (share)</c> summary of this card's size and resolution.</summary>
    public override string ToString()
        => $"{Axis} {Width:0.##}x{Height:0.##}x{Depth:0.##} @ {ResolutionU}x{ResolutionV} ({AreaShare:P0})";
}
