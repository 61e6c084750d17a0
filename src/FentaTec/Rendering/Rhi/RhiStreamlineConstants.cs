using System.Numerics;

namespace FentaTec.Rendering.Rhi;

/// <summary>
/// The per-frame camera block Streamline features read. Matrices are row-vector convention
/// (point · matrix).
/// </summary>
public readonly record struct RhiStreamlineConstants
{
    public Matrix4x4 CameraViewToClip { get; init; }
    public Matrix4x4 ClipToCameraView { get; init; }
    public Matrix4x4 ClipToPrevClip { get; init; }
    public Matrix4x4 PrevClipToClip { get; init; }

    /// <summary>Sub-pixel jitter offset of this frame, in pixels.</summary>
    public Vector2 Jitter { get; init; }

    /// <summary>Scale that takes the motion vectors as written to the runtime's convention.</summary>
    public Vector2 MotionVectorScale { get; init; }

    public Vector3 CameraPosition { get; init; }
    public Vector3 CameraRight { get; init; }
    public Vector3 CameraUp { get; init; }
    public Vector3 CameraForward { get; init; }

    public float Near { get; init; }
    public float Far { get; init; }

    /// <summary>Vertical field of view in radians.</summary>
    public float VerticalFieldOfView { get; init; }

    /// <summary>Width over height.</summary>
    public float AspectRatio { get; init; }

    public bool DepthInverted { get; init; }
    public bool CameraMotionIncluded { get; init; }
    public bool MotionVectorsJittered { get; init; }

    /// <summary>Drops the history, e.g. after a camera cut.</summary>
    public bool Reset { get; init; }
}
