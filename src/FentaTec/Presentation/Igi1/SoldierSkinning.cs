using System;
using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Rendering;
using static FentaTec.Rendering.FrustumCulling;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// CPU skinning of soldier members: poses skinned and uploaded at once, or held on the member
/// and written later by <see cref="Flush"/>.
/// </summary>
internal static class SoldierSkinning
{
    /// <summary>
    /// Skins the pose into the member's scratch vertices and uploads them to the member's mesh.
    /// The scratch is built from the geometry's vertices on first use. An argument fault while
    /// skinning or uploading returns false.
    /// </summary>
    public static bool Upload(IGraphicsDevice device, SoldierMember member, MeshGeometry geometry,
                              MefModel? model, BonePose pose)
    {
        // An invalid mesh has nowhere to upload to, so the pose is dropped and nothing is marked
        // flipped.
        if (!member.Mesh.IsValid)
        {
            return false;
        }

        Vertex3D[] skin = member.SkinScratch;
        // The scratch is made once per member and reused, so later skins start from the previous
        // skinned vertices rather than the geometry's.
        if (skin is null)
        {
            skin = new Vertex3D[geometry.Vertices.Length];
            geometry.Vertices.CopyTo(skin, 0);
            member.SkinScratch = skin;
        }

        try
        {
            // Bone translations are in model units of 4096 per unit, so the skinner scales them
            // down to match the scratch vertices.
            MefSkinner.Skin(model, pose, 1f / 4096f, skin);
            device.UpdateAnimatedMesh(member.Mesh, skin);
        }
        catch (ArgumentException)
        {
            // A failed skin or upload leaves the flip mark untouched, so callers see no new pose
            // this frame.
            return false;
        }

        member.PoseFlippedSinceFrame = true;
        return true;
    }

    /// <summary>
    /// Holds a pose in the member's slots for <see cref="Flush"/>, keeping the most recent ones.
    /// Returns false when the mesh is invalid or the model is not skinned.
    /// </summary>
    public static bool Defer(SoldierMember member, MefModel? model, BonePose pose)
    {
        if (!member.Mesh.IsValid || !MefSkinner.IsSkinned(model))
        {
            return false;
        }

        BonePose[] held = member.DeferredPoses;
        // With the slots full only the last two poses survive: slot 0 takes the previous newest
        // and slot 1 the incoming pose.
        if (member.DeferredPoseCount == held.Length)
        {
            // Full: the older pose is dropped and the newer one is kept last.
            (held[1], held[0]) = (pose, held[1]);
        }
        else
        {
            // The count grows only up to the slot array's length, which the full branch above
            // guards.
            held[member.DeferredPoseCount++] = pose;
        }

        member.PoseFlippedSinceFrame = true;
        return true;
    }

    /// <summary>
    /// Skins and uploads the member's held poses in order, clearing each slot, and leaves the
    /// member's flip mark as it was before the flush.
    /// </summary>
    public static void Flush(IGraphicsDevice device, SoldierMember member, MeshGeometry geometry,
                             MefModel? model)
    {
        int count = member.DeferredPoseCount;
        if (count == 0)
        {
            return;
        }

        // The count is cleared before uploading, so a pose deferred during the loop is not
        // replayed in this flush.
        member.DeferredPoseCount = 0;
        // The uploads below set the flip mark; it is restored afterwards so a flush alone never
        // reports a new pose.
        bool wasFlipped = member.PoseFlippedSinceFrame;

        for (int index = 0; index < count; index++)
        {
            BonePose held = member.DeferredPoses[index];
            // Each slot is released as it is used so the member holds no stale pose after the
            // flush.
            member.DeferredPoses[index] = null;
            // Without a model the held poses are still discarded rather than kept for a later
            // flush.
            if (model is not null)
            {
                Upload(device, member, geometry, model, held);
            }
        }

        member.PoseFlippedSinceFrame = wasFlipped;
    }
}
