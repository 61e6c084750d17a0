using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Game.Igi2.Animation;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi2.ViewModel;

/// <summary>
/// A character's segment frame: the body model posed by its animation, with each
/// attaching object of the pose's clip placed on its bone.
/// </summary>
public static class Igi2BodyFrame
{
    /// <summary>Builds the human's segment frame at <paramref name="tick"/> — the main
    /// model first, then every accessory. Empty when there is no pose; the main model
    /// alone when the pose carries no attach clip.</summary>
    public static IReadOnlyList<TitleWorldModel> Build(Igi2Human human, Igi2BodyPose? pose,
        string? model, string? heldModel, long tick, Igi2MuzzleFlashes? flashes = null)
    {
        ArgumentNullException.ThrowIfNull(human);
        // Both the main model and its accessories require a pose, so nothing is returned without
        // one.
        if (pose == null)
            return Array.Empty<TitleWorldModel>();
        Matrix3f orientation = human.Orientation;
        var parts = new List<TitleWorldModel>
        {
            new TitleWorldModel(model, human.Position, orientation, pose.Pose,
                human, tick)
            {
                // The drawn set, not the commanded one: a morph fading out still
                // draws.
                MorphWeights = Igi2MorphWeights.Drawn(human.MorphWeights)
            }
        };
        Igi2AnimationClip? clip = pose.AttachClip;
        if (clip == null)
            return parts;

        // muzzle counts only weapon objects, giving each weapon part its own flash slot in clip
        // order; sequence counts every part for its identity key.
        int muzzle = 0;
        int sequence = 0;
        foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip, pose.AttachTime,
            pose.Pose, heldModel))
        {
            // Part positions are in the body's object space and are turned by the transposed human
            // orientation into the world, matching how Of maps bone offsets.
            Vector3f offset = orientation.Transposed().Transform(part.Position);
            var position = new Vector3d(human.Position.X + offset.X,
                human.Position.Y + offset.Y, human.Position.Z + offset.Z);
            // Accessories carry no pose of their own, so they draw rigid, and are keyed by human
            // and index so the same object keeps its identity across frames.
            parts.Add(new TitleWorldModel(part.Model, position, orientation * part.Orientation,
                null, new AttachedPartKey(human, sequence++), tick)
            {
                MuzzleFlashes = IsWeaponObject(part, heldModel) ? flashes?.Present(muzzle++) : null
            });
        }
        return parts;
    }

    /// <summary>The held weapon's point in the world, read off the pose's attach clip
    /// at the held model. Null when the pose's clip carries no object showing
    /// it.</summary>
    public static Vector3d? HeldWeaponAt(Igi2Human human, Igi2BodyPose? pose,
        string? heldModel)
    {
        ArgumentNullException.ThrowIfNull(human);
        Igi2AnimationClip? clip = pose?.AttachClip;
        // Without a held model no object can match, so this returns early instead of walking the
        // clip.
        if (clip == null || heldModel == null)
            return null;
        foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip, pose!.AttachTime,
            pose.Pose, heldModel))
            if (IsWeaponObject(part, heldModel))
            {
                // This is the same world transform as Build, so the reported point matches the
                // drawn weapon.
                Vector3f offset = human.Orientation.Transposed().Transform(part.Position);
                return new Vector3d(human.Position.X + offset.X, human.Position.Y + offset.Y,
                    human.Position.Z + offset.Z);
            }
        return null;
    }

    /// <summary>True when the object shows the held weapon — it carries the held
    /// model.</summary>
    internal static bool IsWeaponObject(Igi2AttachedPart part, string? heldModel)
        => heldModel != null && string.Equals(part.Model, heldModel, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One attached object's identity across frames.</summary>
internal readonly record struct AttachedPartKey(Igi2Human Body, int Index);
