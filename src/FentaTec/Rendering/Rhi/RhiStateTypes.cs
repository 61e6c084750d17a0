/*
 * Immutable value records describe pipeline state (blend, color target, depth-stencil, primitive,
 * vertex layout) and clear colors, with presets for common blend modes.
 */
using System.Collections.Generic;

namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiBlendState(RhiBlendComponent Color, RhiBlendComponent Alpha)
{
    /// <summary>
    /// Color and alpha use the same blend component, so both channels blend alike.
    /// </summary>
    public static RhiBlendState AlphaBlend => new(RhiBlendComponent.AlphaBlend, RhiBlendComponent.AlphaBlend);

    public static RhiBlendState Additive => new(RhiBlendComponent.Additive, RhiBlendComponent.Additive);
}

public readonly record struct RhiColorTargetState(
    RhiTextureFormat Format,
    RhiBlendState? Blend = null,
    RhiColorWrite Write = RhiColorWrite.All);

public readonly record struct RhiDepthStencilState(
    RhiTextureFormat Format,
    bool DepthWrite,
    RhiCompare DepthCompare,
    float DepthBiasConstant = 0f,
    float DepthBiasSlopeScale = 0f);

/// <summary>
/// Omitted arguments default to a triangle list with back-face culling and counter-clockwise front
/// faces.
/// </summary>
public readonly record struct RhiPrimitiveState(
    RhiPrimitiveTopology Topology = RhiPrimitiveTopology.TriangleList,
    RhiCullMode CullMode = RhiCullMode.Back,
    RhiFrontFace FrontFace = RhiFrontFace.CounterClockwise,
    RhiIndexFormat? StripIndexFormat = null);

public readonly record struct RhiVertexElement(int Location, RhiVertexFormat Format, int Offset);

/// <summary>
/// Record equality compares Attributes with the list's own Equals, which is reference equality for
/// ordinary lists, so equal contents in separate lists make unequal layouts.
/// </summary>
public sealed record RhiVertexBufferLayout(
    int Stride,
    RhiVertexStepMode StepMode,
    IReadOnlyList<RhiVertexElement> Attributes);

public readonly record struct RhiClearColor(float R, float G, float B, float A)
{
    /// <summary>
    /// All four channels are zero.
    /// </summary>
    public static RhiClearColor Transparent => new(0f, 0f, 0f, 0f);
}
