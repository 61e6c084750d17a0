using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>The per-frame inputs a flashlight shadow pass consumes. The caller owns every
/// resource for the frame; this struct only gathers them so the pass takes one argument rather
/// than nine.
/// </summary>
public readonly record struct FlashlightShadowFrame(
    IRhiAccelerationStructure World,
    IRhiTextureView CutoutMasks,
    ulong RecordAddress,
    Vector3f CameraPosition,
    Matrix3f ViewToWorld,
    DepthUnprojection Unprojection,
    FlashlightLight Light,
    long FrameIndex,
    bool Raw = false);
