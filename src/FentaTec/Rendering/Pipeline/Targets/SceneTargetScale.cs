namespace FentaTec.Rendering.Pipeline.Targets;

/// <summary>What a scene target's size follows.</summary>
public enum SceneTargetScale
{
    /// <summary>The render size the scene is drawn at.</summary>
    Render,

    /// <summary>Half the render size, rounded up.</summary>
    Half,

    /// <summary>The output size the frame is resolved to.</summary>
    Output,

    /// <summary>The render size times the history scale.</summary>
    History,

    /// <summary>A single texel.</summary>
    Texel,
}
