namespace FentaTec.Rendering.Pipeline.Targets;

/// <summary>Whether a scene target keeps the frame before alongside the current one.</summary>
public enum SceneTargetHistory
{
    /// <summary>One texture, rewritten every frame.</summary>
    None,

    /// <summary>Two textures that swap each frame, so last frame's stays readable.</summary>
    Previous,
}
