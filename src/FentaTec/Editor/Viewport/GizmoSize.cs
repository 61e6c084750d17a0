namespace FentaTec.Editor.Viewport;

/// <summary>
///   The viewport's <b>Gizmo size</b>: how large the selection gizmo is drawn, as a
///   fraction of its natural size.
/// </summary>
internal static class GizmoSize
{
    /// <summary>1 draws the gizmo at its natural size.</summary>
    public static float Scale { get; set; } = 1f;
}
