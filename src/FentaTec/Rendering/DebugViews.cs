namespace FentaTec.Rendering;

/// <summary>
/// Whether a debug view reports the frame's renderer-owned values instead
/// of the frame itself.
/// </summary>
public static class DebugViews
{
    /// <summary>
    /// Every view other than None, Lighting and LampLight counts as a mask view.
    /// </summary>
    public static bool IsMask(this DebugView view) => view is not (DebugView.None or DebugView.Lighting) && view is not DebugView.LampLight;
}
