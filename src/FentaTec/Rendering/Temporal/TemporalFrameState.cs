using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Temporal;

/// <summary>
/// Complete state of one temporal-reconstruction frame, produced once by the scene
/// setup and consumed unchanged by every pass.
/// <para>
/// <list type="bullet">
/// <item><see cref="ViewToWorld"/> is camera-to-world.</item>
/// <item><see cref="PreviousViewToWorld"/> is the previous frame's camera-to-world;
///   the reprojection block stores its transpose, the inverse rotation.</item>
/// <item><see cref="CameraDelta"/> is the signed world-space camera translation.</item>
/// <item><see cref="JitterX"/>/<see cref="JitterY"/> are the current frame's
///   subpixel offset; the previous frame's offset is carried alongside.</item>
/// </list>
/// </para>
/// </summary>
public readonly record struct TemporalFrameState(
    Matrix3f ViewToWorld,
    Matrix3f PreviousViewToWorld,
    Vector3f CameraDelta,
    DepthUnprojection Unprojection,
    DepthUnprojection PreviousUnprojection,
    float JitterX,
    float JitterY,
    float PreviousJitterX,
    float PreviousJitterY,
    int Width,
    int Height)
{
    /// <summary>
    /// Render resolution, and its reciprocal as the passes read it.
    /// </summary>
    public int Width
    {
        // Width and Height are redeclared as get/init properties initialised from the positional
        // parameters, which keeps them settable with a with-expression.
        get;
        init;
    } = Width;

    /// <inheritdoc cref="Width"/>
    public int Height
    {
        get;
        init;
    } = Height;

    /// <inheritdoc cref="Width"/>
    public float InverseWidth
        => 1f / Math.Max(1, Width);

    /// <inheritdoc cref="Width"/>
    public float InverseHeight
        => 1f / Math.Max(1, Height);
}
