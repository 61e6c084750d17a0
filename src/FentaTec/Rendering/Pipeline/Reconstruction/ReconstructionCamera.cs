using System.Numerics;

using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Reconstruction;

/// <summary>
/// The reconstruction camera block the pipeline stage builds from a
/// frame's <see cref="ReconstructionFrame"/>. The projection is an
/// inverted-depth perspective in row-vector convention, and the eye's
/// movement between frames is handled as its own translation term relative
/// to the previous eye.
/// </summary>
public static class ReconstructionCamera
{
    /// <summary>
    /// The jitter's vertical sign. The renderer's inverted-depth viewport
    /// flips the vertical jitter, so the reconstruction is handed the
    /// negated value.
    /// </summary>
    public const float VerticalJitterSign = -1.0f;

    /// <summary>
    /// The motion vector sign convention, both axes: the renderer's vectors
    /// point the opposite way to what the reconstruction expects.
    /// </summary>
    public static readonly Vector2 MotionVectorScale = new(-1.0f, -1.0f);

    /// <summary>
    /// The camera block for this frame: projection, its inverse, the
    /// current-to-previous and previous-to-current clip transforms, the
    /// jitter offset, the motion vector scale, the camera basis and position,
    /// the framing, and the reset flag. The clip transforms go through each
    /// frame's own view rotation and the eye's movement between the frames,
    /// so no large origin-relative translation enters them.
    /// </summary>
    public static RhiStreamlineConstants Build(in ReconstructionFrame frame)
    {
        var projection = Projection(frame.Unprojection);
        var inverse = InverseProjection(frame.Unprojection);
        var previous = Projection(frame.PreviousUnprojection);
        var previousInverse = InverseProjection(frame.PreviousUnprojection);
        // The offset is taken in double before narrowing, so two distant but close positions still
        // give a small exact float difference.
        var eye = new Vector3(
            (float)(frame.CameraPosition.X - frame.PreviousCameraPosition.X),
            (float)(frame.CameraPosition.Y - frame.PreviousCameraPosition.Y),
            (float)(frame.CameraPosition.Z - frame.PreviousCameraPosition.Z));
        var rotation = Rotation(frame.ViewToWorld);
        // The rotation is orthonormal, so its transpose is its inverse.
        var previousRotationInverse = Matrix4x4.Transpose(Rotation(frame.PreviousViewToWorld));
        var previousRotation = Rotation(frame.PreviousViewToWorld);
        var rotationInverse = Matrix4x4.Transpose(rotation);
        // Read left to right in row-vector order: unproject to view space, rotate to world axes,
        // move by the eye's offset, rotate into the previous view, then project. Only the eye
        // difference enters, so large absolute positions never lose float precision here.
        var clipToPrevious = inverse * rotation * Matrix4x4.CreateTranslation(eye) * previousRotationInverse * previous;
        // The exact reverse of the chain above: previous unprojection, previous rotation, the
        // negated eye offset, the current inverse rotation, the current projection.
        var previousToClip = previousInverse * previousRotation * Matrix4x4.CreateTranslation(-eye) * rotationInverse * projection;

        var viewToWorld = frame.ViewToWorld;
        return new RhiStreamlineConstants
        {
            CameraViewToClip = projection,
            ClipToCameraView = inverse,
            ClipToPrevClip = clipToPrevious,
            PrevClipToClip = previousToClip,
            Jitter = new Vector2(frame.JitterX, frame.JitterY * VerticalJitterSign),
            MotionVectorScale = MotionVectorScale,
            CameraPosition = new Vector3((float)frame.CameraPosition.X, (float)frame.CameraPosition.Y, (float)frame.CameraPosition.Z),
            CameraRight = new Vector3(viewToWorld.M11, viewToWorld.M21, viewToWorld.M31),
            CameraUp = new Vector3(viewToWorld.M12, viewToWorld.M22, viewToWorld.M32),

            // The view looks down -Z, so the forward axis is the NEGATED
            // third view basis column.
            CameraForward = new Vector3(-viewToWorld.M13, -viewToWorld.M23, -viewToWorld.M33),
            Near = frame.Unprojection.Near,
            Far = frame.Unprojection.Far,

            // From the projection itself: YScale is 1 / tan(vfov / 2).
            VerticalFieldOfView = 2.0f * MathF.Atan(1.0f / MathF.Max(frame.Unprojection.YScale, 1e-6f)),
            AspectRatio = frame.Unprojection.YScale / MathF.Max(frame.Unprojection.XScale, 1e-6f),
            DepthInverted = true,
            CameraMotionIncluded = true,
            MotionVectorsJittered = false,
            Reset = frame.Reset,
        };
    }

    /// <summary>
    /// The world-to-camera and camera-to-world 4x4 blocks — both ROW-vector
    /// convention: point · worldToCamera = camera point. Positions are taken
    /// relative to <c>origin</c>.
    /// </summary>
    public static (Matrix4x4 WorldToCamera, Matrix4x4 CameraToWorld) WorldTransforms(
        in Matrix3f viewToWorld, Vector3d cameraPosition, Vector3d origin)
    {
        var relative = new Vector3(
            (float)(cameraPosition.X - origin.X),
            (float)(cameraPosition.Y - origin.Y),
            (float)(cameraPosition.Z - origin.Z));
        var rotation = Rotation(viewToWorld);
        var cameraToWorld = rotation * Matrix4x4.CreateTranslation(relative);
        // Translation first and then the transposed rotation undoes cameraToWorld, which rotates
        // first and then translates.
        var worldToCamera = Matrix4x4.CreateTranslation(-relative) * Matrix4x4.Transpose(rotation);
        return (worldToCamera, cameraToWorld);
    }

    /// <summary>
    /// The clip transform in ROW-vector convention —
    /// clip = row-vector · this matrix. It is
    /// row-for-row <c>Matrix4x4.CreatePerspectiveFieldOfView(vfov, aspect, far, near)</c>
    /// — near and far exchanged, depth mapping far to 0 and near to 1.
    /// Built directly rather than trusting a particular System.Numerics
    /// overload.
    /// </summary>
    public static Matrix4x4 Projection(in DepthUnprojection unprojection)
    {
        float near = unprojection.Near, far = unprojection.Far;
        // The floor keeps near equal to or beyond far from dividing by zero or flipping the depth
        // sign.
        float range = MathF.Max(far - near, 1e-6f);
        return new Matrix4x4(
            unprojection.XScale, 0.0f, 0.0f, 0.0f,
            0.0f, unprojection.YScale, 0.0f, 0.0f,
            0.0f, 0.0f, near / range, -1.0f,
            0.0f, 0.0f, near * far / range, 0.0f);
    }

    /// <summary>
    /// The exact inverse, in closed form rather than a general inversion so
    /// the round trip back to view space is the algebra's exactly.
    /// </summary>
    public static Matrix4x4 InverseProjection(in DepthUnprojection unprojection)
    {
        float near = unprojection.Near, far = unprojection.Far;
        float range = MathF.Max(far - near, 1e-6f);
        // The inverse takes clip depth back to view z = -1 and w = (depth·range + near... )
        // carried as 1/translateZ terms; near must be nonzero or translateZ is zero and the
        // inverse divides by it.
        float scaleZ = near / range, translateZ = near * far / range;
        return new Matrix4x4(
            1.0f / unprojection.XScale, 0.0f, 0.0f, 0.0f,
            0.0f, 1.0f / unprojection.YScale, 0.0f, 0.0f,
            0.0f, 0.0f, 0.0f, 1.0f / translateZ,
            0.0f, 0.0f, -1.0f, scaleZ / translateZ);
    }

    /// <summary>
    /// The transpose of the 3x3 is placed in the upper block because the matrices here are
    /// row-vector: a view-space row times this gives world axes.
    /// </summary>
    private static Matrix4x4 Rotation(in Matrix3f m) => new(
        m.M11, m.M21, m.M31, 0.0f,
        m.M12, m.M22, m.M32, 0.0f,
        m.M13, m.M23, m.M33, 0.0f,
        0.0f, 0.0f, 0.0f, 1.0f);
}
