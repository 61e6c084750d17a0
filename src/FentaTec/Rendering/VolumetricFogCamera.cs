using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The camera a volumetric fog frame is integrated from, this frame and the last: the
/// rotations, the unprojections and the movement between them, for the froxel reprojection.
/// </summary>
/// <param name="CameraDelta">How far the camera moved since the previous frame.</param>
/// <param name="CameraWorld">The camera's world position.</param>
public readonly record struct VolumetricFogCamera(
    Matrix3f ViewToWorld,
    Matrix3f PreviousViewToWorld,
    Vector3f CameraDelta,
    DepthUnprojection Unprojection,
    DepthUnprojection PreviousUnprojection,
    Vector3d CameraWorld);
