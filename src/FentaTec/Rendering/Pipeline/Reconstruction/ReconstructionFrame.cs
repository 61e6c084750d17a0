namespace FentaTec.Rendering.Pipeline.Reconstruction;

using FentaTec.Core.Numerics;

/// <summary>
/// The per-frame inputs every reconstruction pass needs, whatever it reconstructs.
/// </summary>
public readonly record struct ReconstructionFrame(
    DepthUnprojection Unprojection,
    DepthUnprojection PreviousUnprojection,
    Matrix3f ViewToWorld,
    Matrix3f PreviousViewToWorld,
    Vector3d CameraPosition,
    Vector3d PreviousCameraPosition,
    float JitterX,
    float JitterY,
    bool Reset);
