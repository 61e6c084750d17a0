namespace FentaTec.Rendering;

/// <summary>Which targeting mask bank a silhouette joins.</summary>
public enum SilhouetteGroup
{
    /// <summary>
    /// Each group is a separate bank of the targeting mask.
    /// </summary>
    Hostile = 0,
    Team = 1,
    Disabled = 2,
}
