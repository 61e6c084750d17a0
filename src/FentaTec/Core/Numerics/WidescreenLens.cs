namespace FentaTec.Core.Numerics;

/// <summary>
/// The lens the games author for a 4:3 frame, widened for wider screens. The authored value is a
/// horizontal half-tangent whose vertical half-tangent is three quarters of it; with
/// <see cref="HorPlus"/> set the vertical is kept and the horizontal grows with the aspect ratio
/// (Hor+), otherwise the authored lens is used as it is.
/// </summary>
public static class WidescreenLens
{
    /// <summary>The 4:3 aspect ratio the lenses are authored for.</summary>
    private const float AuthoredAspect = 4f / 3f;

    /// <summary>Whether wider screens widen the horizontal view (Hor+); off keeps the authored lens.</summary>
    public static bool HorPlus { get; set; }

    /// <summary>
    /// The horizontal half-tangent to draw with for an authored 4:3 half-tangent on a screen of
    /// this aspect ratio: with <see cref="HorPlus"/> 1.0 at 16:9 gives 1.333; without it, or with
    /// no aspect ratio, the authored value.
    /// </summary>
    public static float HorizontalTangent(float authoredTangent, float aspectRatio)
        => HorPlus && aspectRatio > 0f ? authoredTangent * (aspectRatio / AuthoredAspect) : authoredTangent;

    /// <summary>The same for a screen of <paramref name="width"/> by <paramref name="height"/>.</summary>
    public static float HorizontalTangent(float authoredTangent, float width, float height)
        => HorizontalTangent(authoredTangent, height > 0f ? width / height : 0f);

    /// <summary>
    /// The authored 4:3 half-tangent a projection was built from: four thirds of its vertical
    /// half-tangent, which Hor+ widening leaves unchanged.
    /// </summary>
    public static float AuthoredTangent(in Matrix4f projection)
        => projection.M22 != 0f ? AuthoredAspect / projection.M22 : 0f;
}
