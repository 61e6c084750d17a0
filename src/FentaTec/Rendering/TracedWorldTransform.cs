using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Composition rule for the traced path's per-draw world-from-model transform, exposed as a
/// pure function so every backend can stamp the exact same world transform.
/// </summary>
public static class TracedWorldTransform
{
    /// <summary>
    /// Composes a draw's world-from-model transform. The upper-left 3x3 linear part is
    /// <paramref name="viewToWorld"/> times the modelView's own rotation/scale; the translation
    /// column is the modelView translation mapped through <paramref name="viewToWorld"/> plus
    /// <paramref name="cameraPosition"/>, so a vertex lands at
    /// <c>viewToWorld * (modelView * vertex) + cameraPosition</c>. The bottom row is
    /// <c>(0, 0, 0, 1)</c>.
    /// </summary>
    public static Matrix4f From(in Matrix4f modelView, in Matrix3f viewToWorld, Vector3f cameraPosition)
    {
        // Only the linear part's rotation/scale participates in the camera-relative composition;
        // isolating the 3x3 keeps the result independent of whatever the model-view's last row
        // happens to hold.
        Matrix3f modelView3 = new(
            modelView.M11, modelView.M12, modelView.M13,
            modelView.M21, modelView.M22, modelView.M23,
            modelView.M31, modelView.M32, modelView.M33);
        // The viewToWorld factor comes first, so model-view rotation and scale are applied before
        // the camera-to-world rotation.
        Matrix3f world3 = viewToWorld * modelView3;

        // The modelView translation is camera-relative; mapping it through viewToWorld brings it
        // into world space.
        Matrix3f linear = viewToWorld;
        // This is viewToWorld times the model-view translation column (M14, M24, M34), written out
        // row by row instead of built as a vector.
        float translationX = linear.M11 * modelView.M14 + linear.M12 * modelView.M24 + linear.M13 * modelView.M34;
        float translationY = linear.M21 * modelView.M14 + linear.M22 * modelView.M24 + linear.M23 * modelView.M34;
        float translationZ = linear.M31 * modelView.M14 + linear.M32 * modelView.M24 + linear.M33 * modelView.M34;

        // The camera position is added only to the translation column, so the result places
        // vertices in absolute world space, while world3 stays purely rotation and scale.
        return new Matrix4f(
            world3.M11, world3.M12, world3.M13, translationX + cameraPosition.X,
            world3.M21, world3.M22, world3.M23, translationY + cameraPosition.Y,
            world3.M31, world3.M32, world3.M33, translationZ + cameraPosition.Z,
            0f, 0f, 0f, 1f);
    }
}
