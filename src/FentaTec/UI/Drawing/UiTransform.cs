using FentaTec.UI.Layout;

namespace FentaTec.UI.Drawing;

/// <summary>
/// A 2D transform made of a uniform scale followed by a translation.
/// A point maps to <c>point * Scale + Offset</c>.
/// </summary>
/// <param name="Scale">Uniform scale factor.</param>
/// <param name="Offset">Translation added after scaling.</param>
public readonly record struct UiTransform(float Scale, UiVec2 Offset)
{
    /// <summary>
    /// The no-op transform: scale one, no offset.
    /// </summary>
    public static UiTransform Identity => new(1f, default);

    /// <summary>True when this transform cannot alter any point.</summary>
    public bool IsIdentity => Scale == 1f && Offset.X == 0f && Offset.Y == 0f;

    /// <summary>
    /// A pure translation.
    /// </summary>
    public static UiTransform Translate(float dx, float dy) => new(1f, new UiVec2(dx, dy));

    /// <summary>
    /// A uniform scale about a fixed pivot: the offset is chosen so the pivot itself lands
    /// where it started.
    /// </summary>
    public static UiTransform ScaleAbout(float scale, UiVec2 pivot) =>
        new(scale, new UiVec2(pivot.X - (pivot.X * scale), pivot.Y - (pivot.Y * scale)));

    /// <summary>
    /// Maps a point under this transform.
    /// </summary>
    public UiVec2 Apply(UiVec2 point) =>
        new(point.X * Scale + Offset.X, point.Y * Scale + Offset.Y);

    /// <summary>
    /// Maps a rect under this transform: its origin is mapped as a point and its size is scaled.
    /// </summary>
    public UiRect Apply(UiRect rect) =>
        new(rect.X * Scale + Offset.X, rect.Y * Scale + Offset.Y, rect.Width * Scale, rect.Height * Scale);

    /// <summary>
    /// Composes two transforms: <c>this.Then(inner)</c> applies <paramref name="inner"/>
    /// first and then this one. The inner offset is scaled by the outer scale before the
    /// outer offset is added.
    /// </summary>
    public UiTransform Then(UiTransform inner) =>
        new(
            Scale * inner.Scale,
            new UiVec2((inner.Offset.X * Scale) + Offset.X, (inner.Offset.Y * Scale) + Offset.Y));
}
