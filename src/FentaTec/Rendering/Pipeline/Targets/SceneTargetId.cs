namespace FentaTec.Rendering.Pipeline.Targets;

/// <summary>
/// The targets a deferred frame renders into and reads back. Some stages name the same texture
/// by what it holds at that point: the composite is the lit target, and the resolved and
/// reconstructed scene are the resolve output.
/// </summary>
public enum SceneTargetId
{
    /// <summary>The scene depth the geometry and forward passes test and write.</summary>
    Depth,

    /// <summary>G-buffer: surface colour.</summary>
    BaseColour,

    /// <summary>G-buffer: surface normal.</summary>
    Normal,

    /// <summary>G-buffer: surface material terms.</summary>
    Material,

    /// <summary>G-buffer: light baked into the surface.</summary>
    Baked,

    /// <summary>The shaded scene, before exposure, that forward draws add to.</summary>
    Lit,

    /// <summary>Per-pixel screen motion.</summary>
    Velocity,

    /// <summary>The colour of the glass layers, drawn apart from the scene.</summary>
    GlassLayer,

    /// <summary>The depth the glass layers test against.</summary>
    GlassDepth,

    /// <summary>The screen reflections the composite adds over the lit scene.</summary>
    Reflection,

    /// <summary>How far each reflection ray travelled before it hit.</summary>
    SpecularHitDistance,

    /// <summary>Ambient occlusion and its bounce light, accumulated over frames.</summary>
    Occlusion,

    /// <summary>The scene depth kept for the next frame to reproject against.</summary>
    PreviousDepth,

    /// <summary>Motion dilated to the nearest surface around each pixel.</summary>
    DilatedVelocity,

    /// <summary>The depth of the nearest surface around each pixel.</summary>
    ClosestDepth,

    /// <summary>How far the history is rejected for parallax and disocclusion.</summary>
    HistoryRejection,

    /// <summary>The rejection relaxed over thin geometry.</summary>
    ThinRelaxedRejection,

    /// <summary>How far the history is rejected for a change in shading.</summary>
    ShadingRejection,

    /// <summary>The shading rejection dilated into a blend weight.</summary>
    RejectionBlend,

    /// <summary>The edge offsets spatial anti-aliasing samples along.</summary>
    SpatialAntiAliasing,

    /// <summary>The shading guide the next frame's rejection compares with.</summary>
    Guide,

    /// <summary>The accumulated history colour, at the history scale.</summary>
    ResolveHistoryColour,

    /// <summary>What the accumulation keeps per history texel besides colour.</summary>
    ResolveHistoryMetadata,

    /// <summary>The temporally resolved scene, at the output size.</summary>
    ResolveOutput,

    /// <summary>Where the frame's lit colour reacts faster than its history.</summary>
    ReactiveMask,

    /// <summary>The scene exposure as a single texel.</summary>
    Exposure,

    /// <summary>The lit target, read as the composited scene.</summary>
    Composite = Lit,

    /// <summary>The resolve output, read as the temporally resolved scene.</summary>
    Resolved = ResolveOutput,

    /// <summary>The resolve output, read as what ray reconstruction wrote.</summary>
    Reconstructed = ResolveOutput,
}
