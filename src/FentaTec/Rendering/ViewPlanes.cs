namespace FentaTec.Rendering;

/// <summary>
/// The near and far planes every renderer builds its projection from - one pair, so a spatially
/// truthful pass (the machine card's screen scan, computed on the renderers' side of the card
/// transfer) models the eye the art was drawn through.
/// </summary>
public static class ViewPlanes
{
    /// <summary>m</summary>
    public const float NearMetres = 0.1f;

    /// <summary>m</summary>
    public const float FarMetres = 100_000f;
}
