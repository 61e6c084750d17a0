using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One cluster of emitter triangles promoted to a point light.
/// </summary>
/// <remarks>
/// <para><see cref="HalfLength"/> and <see cref="HalfWidth"/> default to 0, in which case the
/// fixture is treated as a plain point light.</para>
/// <para><see cref="Direction"/>/<see cref="Axis"/> are only meaningful when <see
/// cref="IsDirectional"/>.</para>
/// </remarks>
public readonly record struct LightFixture(
    string Texture, Vector3d Position, float Radius, Vector3f Colour, float Area, float Extent,
    int TriangleCount,
    Vector3f Direction = default, Vector3f Axis = default,
    float HalfLength = 0f, float HalfWidth = 0f)
{
    /// <summary>Has a real emit direction (the squared length of <see cref="Direction"/> exceeds
    /// 0.25).</summary>
    public bool IsDirectional => Direction.X * Direction.X + Direction.Y * Direction.Y + Direction.Z * Direction.Z > 0.5f * 0.5f;

    /// <summary>Luma of <see cref="Colour"/> using the Rec.709 weights.</summary>
    public float Luminance => 0.2126f * Colour.X + 0.7152f * Colour.Y + 0.0722f * Colour.Z;

    /// <summary>
    /// Light strength scales with both emitter area and perceived brightness, so a large dim
    /// cluster can match a small bright one. For example, Area 2 with Luminance 0.5 gives 1.0. Zero
    /// area or black colour gives 0.
    /// </summary>
    public float Intensity => Area * Luminance;

    /// <summary>Directional and with a non-zero <see cref="HalfLength"/> and <see
    /// cref="HalfWidth"/>.</summary>
    public bool HasRect => IsDirectional && HalfLength > 0f && HalfWidth > 0f;

    public override string ToString() =>
        $"{(string.IsNullOrEmpty(Texture) ? "<none>" : Texture)} at {Position} "
        + $"r={Radius:0.##}m from {TriangleCount} triangle(s)";
}
