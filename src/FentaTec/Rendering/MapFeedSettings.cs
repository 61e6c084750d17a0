namespace FentaTec.Rendering;

/// <summary>
/// The map-screen feed look, passed explicitly by argument.
/// </summary>
public readonly record struct MapFeedSettings(
    float Amount,
    float Boot,
    float Sweep,
    float SweepPosition,
    float Seconds,
    float Dim,
    float Burst,
    float Curvature,
    float ScanlineDensity,
    float ScanlineStrength,
    float Grain,
    (float, float, float) Shadow,
    (float, float, float) Body,
    (float, float, float) Highlight)
{
    /// <summary>
    /// True when the feed is on.
    /// </summary>
    /// <remarks>
    /// This reads Amount alone on purpose.
    /// </remarks>
    public bool IsActive => Amount > 0f;
}
