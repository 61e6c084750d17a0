namespace FentaTec.UI.Editor.Widgets;

/// <summary>The side a wire endpoint is anchored to. Carried on the model rather than derived from
/// geometry so a wire keeps leaving the same side of its nodes across pans and zooms.</summary>
public enum CanvasEdge
{
    /// <summary>
    /// Anchor sides are fixed per endpoint, so this is never recomputed from positions.
    /// </summary>
    Top,
    Bottom,
    Left,
    Right,
}
