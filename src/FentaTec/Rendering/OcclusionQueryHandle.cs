namespace FentaTec.Rendering;

/// <summary>
/// A GPU query id for a terrain-occlusion test. It owns nothing; the renderer that issued it
/// owns the disposal, because a query that outlives its renderer's context is a
/// use-after-dispose rather than a leak.
/// </summary>
public readonly record struct OcclusionQueryHandle(uint Id)
{
    /// <summary>No query.</summary>
    public static OcclusionQueryHandle None { get; } = default;

    /// <summary>Whether this is a real query rather than the default.</summary>
    public bool IsValid => Id != 0;
}
