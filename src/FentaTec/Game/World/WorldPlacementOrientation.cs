using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Game.World;

/// <summary>
/// Placement-orientation and camera-lens resolution carved out of <see
/// cref="WorldScene"/>. Decomposes the original engine's <c>SSManager</c>
/// orientation handling.
/// </summary>
/// <remarks>
/// The type-specific branches translated:
/// <list type="bullet">
/// <item><c>SCamera</c> — the holder gets the yaw-only <c>Holder Gamma</c> matrix; the
/// lens gets <c>Holder Gamma + Camera Gamma</c> roll and <c>Camera Alpha</c> pitch, not
/// the geometric holder-gamma + object-gamma pair (<c>SSManager.Camera.java:220-256</c>).</item>
/// <item><c>Door</c> — the editor stores <c>(x, y, z)</c>, but the runtime applies
/// <c>y = x</c>, <c>p = y</c> and <c>r = z</c>.</item>
/// <item><c>Fence</c> — yaw-only runtime basis (<c>SSManager.Fence.java:142-183</c>).</item>
/// </list>
/// <para>The camera-lens magic point is the first magic vertex of the security
/// camera model. The original engine transforms it, scales it by 1/4096, and adds
/// the camera object's world position (<c>SSManager.CreateCamera.java:53-61</c>).</para>
/// </remarks>
internal static class WorldPlacementOrientation
{
    /// <summary>
    /// Resolves the rotation for one model slot of a placed task. Type-specific rules for cameras,
    /// doors and fences come first; any other task uses "Orientation", then "Gamma", then identity.
    /// </summary>
    internal static Matrix3f PlacementOrientation(DeclaredTask task, int modelSlot)
    {
        // A camera has two independently handled submodels. The holder modifier,
        // not the post-edit placement gamma, contributes the holder rotation
        // (`SSManager.Camera.java:220-235`).
        if (string.Equals(task.Type.Name, "SCamera", StringComparison.Ordinal))
        {
            // Slot 0 is the holder; every other slot of a camera takes the lens rotation below.
            if (modelSlot == 0)
            {
                return CameraHolderOrientation(task);
            }

            // The lens branch is intentionally separate from the placement
            // object's geometric placement gamma.
            float holderYaw = DeclaredTaskValues.RealStrict(task, "Holder Gamma", 0f);
            float cameraPitch = DeclaredTaskValues.RealStrict(task, "Camera Alpha", 0f);
            float cameraRoll = DeclaredTaskValues.RealStrict(task, "Camera Gamma", 0f);
            // Holder yaw and camera roll add into one angle, so a holder at 1.0 with a camera
            // gamma of 0.5 turns the lens by 1.5.
            return Matrix3f.FromEngineEulerAngles(cameraPitch, 0f, holderYaw + cameraRoll);
        }

        // Editor `Door` tasks store `Orientation = (x, y, z)`, but the retail
        // editor applies the runtime convention `y = x`, `p = y`, `r = z`
        // (`SSManager.Door.java:61-70`).
        if (string.Equals(task.Type.Name, "Door", StringComparison.Ordinal) &&
            task.TryGetValue("Orientation", out var orientation) &&
            orientation is Vector3f orientationVector)
        {
            // A Door whose Orientation is not a Vector3f skips this branch and falls through to
            // the generic Orientation handling.
            return RetailOrientation.EulerMatrix(orientationVector.X, orientationVector.Y, orientationVector.Z);
        }

        // Runtime `Fence.BuildGeometry` uses `gamma`, not the generic 3-tuple
        // placement (`SSManager.Fence.java:142-183`).
        if (string.Equals(task.Type.Name, "Fence", StringComparison.Ordinal) &&
            task.TryGetValue("Gamma", out var fenceGamma) &&
            fenceGamma is float fenceYaw)
        {
            // Only a float Gamma qualifies; a Fence without one falls back to the generic path.
            return RetailOrientation.EulerMatrix(0f, 0f, fenceYaw);
        }

        if (task.TryGetValue("Orientation", out var value))
        {
            // Any other stored type gives identity instead of throwing.
            return value switch
            {
                Vector3f vector => WorldScene.ToOrientation(vector),
                float yaw => Matrix3f.RotationZ(yaw),
                _ => Matrix3f.Identity
            };
        }

        // A missing or non-float Gamma leaves the object unrotated.
        if (!task.TryGetValue("Gamma", out var gamma) || gamma is not float gammaValue)
        {
            return Matrix3f.Identity;
        }

        return Matrix3f.RotationZ(gammaValue);
    }

    private static Matrix3f CameraHolderOrientation(DeclaredTask task)
    {
        return Matrix3f.RotationZ(DeclaredTaskValues.RealStrict(task, "Holder Gamma", 0f));
    }

    /// <summary>
    /// Returns the lens world position, or the holder position unchanged when the model or its
    /// first magic vertex cannot be found.
    /// </summary>
    internal static Vector3d CameraLensPosition(
        DeclaredTask task,
        Vector3d holderPosition,
        Dictionary<string, (MtpInstance Instance, LoadedPack Pack, MefModel Mef)> byName)
    {
        // `SSManager.Camera.java:237-249` uses the second model slot. The
        // magic vertex is local integer geometry, not an authored runtime
        // placement value; the original reads its MEF magic-vertex array and
        // applies `M.multVertor(M.magicVertexArray[0]).mul(0.00024414063f) +
        // camera.getPos()`.
        Vector3f magicVertex = default;
        // An empty authored model name counts as absent and falls back to the default security
        // camera model.
        var modelName = task.TryGetValue(WorldScene.SecurityCameraModelParameters[0], out var authored)
            && authored is string authoredName && authoredName.Length > 0
            ? authoredName
            : WorldScene.SecurityCameraModels[0];
        if (!byName.TryGetValue(modelName, out var model) ||
            !model.Mef.TryGetMagicVertex(0, out magicVertex))
        {
            return holderPosition;
        }

        // Only the yaw-only holder basis turns the vertex, never the lens pitch and roll.
        var basis = CameraHolderOrientation(task).Transposed();
        var local = basis.Transform(magicVertex);
        // Magic vertices are in 1/4096 units, so a local offset of 8192 moves the lens 2.0 from
        // the holder.
        return new Vector3d(holderPosition.X + local.X / 4096.0, holderPosition.Y + local.Y / 4096.0,
            holderPosition.Z + local.Z / 4096.0);
    }
}
