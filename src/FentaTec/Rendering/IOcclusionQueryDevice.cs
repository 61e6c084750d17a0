namespace FentaTec.Rendering;

/// <summary>
/// Conditional-draw substrate. A backend that returns null from
/// CreateConditionalRenderDevice simply does not offer this path - no alternative occluder geometry
/// is invented for it.
/// </summary>
public interface IOcclusionQueryDevice
{
    /// <summary>
    /// Allocates one query. Returns null when the backend's query pool is exhausted; the caller
    /// must then draw that conditional record conservatively (drawn) rather than fail.
    /// </summary>
    OcclusionQueryHandle CreateOcclusionQuery();

    /// <summary>
    /// One-frame-old visibility result. Unresolved queries (or a null handle) return true so the
    /// conditional draw is unconditional - never more culled than the game's mask said. Cleared at
    /// each frame's query-reset point.
    /// </summary>
    bool OcclusionVisible(OcclusionQueryHandle query);

    /// <summary>
    /// Tests one conditional record's triangle-strip bounds into its query, writing depth and
    /// colour masks off and prohibiting every state that writes or consumes visual output - depth
    /// state, colour and depth bound render targets, raster, blend, stencil - while allowing the
    /// swapchain barrier transition the sample resolve itself requires. The recorder thereby owns
    /// query-active, depth, colour, mask, viewport and scissor state outright; nothing leaks into
    /// live rendering.
    /// </summary>
    void IssueOcclusionQuery(
        OcclusionQueryHandle query,
        in FentaTec.Core.Numerics.Matrix4f modelView,
        in OcclusionBounds bounds);

    /// <summary>Releases a query. Deferred until any frame that issued it has ended, like mesh resources.</summary>
    void DestroyOcclusionQuery(OcclusionQueryHandle query);
}
