namespace GarnoVik.Game.Weapons;

/// <summary>
/// Flashbang screen effect.
///
/// <para>The blast's <i>distance</i> alone decides whether the player sees it and
/// whether it is close enough for the stronger flash.</para>
/// </summary>
public static class Flashbang
{
    /// <summary>
    /// Distance, in world units, inside which the blast is visible at all.
    /// </summary>
    public const float VisibleRangeUnits = 100000f;

    /// <summary>Strength of the visible flash.</summary>
    public const float VisibleStrength = 1f;

    /// <summary>Strength of the close flash.</summary>
    public const float CloseStrength = 2f;

    /// <summary>
    /// True when the blast is near enough to be seen.
    /// </summary>
    public static bool IsVisible(float distanceInUnits)
    {
        // A strict test, so a blast exactly at the range is not seen.
        return distanceInUnits < VisibleRangeUnits;
    }

    /// <summary>
    /// True when the blast is within its own radius — the
    /// <c>distance - radius &lt; 0.0f</c> test.
    /// </summary>
    public static bool IsClose(float distanceInUnits, float radiusInUnits)
    {
        // Independent of visibility, though a radius below the visible range makes close imply
        // visible.
        return distanceInUnits - radiusInUnits < 0f;
    }

    /// <summary>
    /// The visible and close flash strengths for a blast at this distance.
    /// </summary>
    public static (float Visible, float Close) Effect(float distanceInUnits, float radiusInUnits)
    {
        // Both strengths can be nonzero at once; each is all-or-nothing, with no distance scaling.
        return (
            IsVisible(distanceInUnits) ? VisibleStrength : 0f,
            IsClose(distanceInUnits, radiusInUnits) ? CloseStrength : 0f);
    }
}
