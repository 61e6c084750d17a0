using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;

namespace GarnoVik.Game.Igi2.ViewModel;

/// <summary>
/// The resolution pass, shared by the attaching-object arrays' two readers:
/// body limbs' accessories consume it (<see cref="Igi2BodyFrame"/>), first-person
/// hands' view models consume it (<see cref="Igi2FirstPersonFrame"/>).
/// </summary>
public static class Igi2AttachedParts
{
    /// <summary>The reserved attachment name: its model is whatever the character is
    /// holding.</summary>
    public const string WeaponAttachName = "weapon";

    /// <summary>The attaching objects at <paramref name="time"/> in a body's object
    /// space: the current link when one targets the attaching object, else its base
    /// mapping. Objects without a model or on a bone outside the pose are skipped.</summary>
    public static IEnumerable<Igi2AttachedPart> Of(Igi2AnimationClip clip, int time,
        BonePose pose, string? heldModel, Func<string, string>? modelOf = null)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(pose);
        for (int i = 0; i < clip.AttachObjects.Count; i++)
        {
            Igi2AnimationAttachObject part = clip.AttachObjects[i];
            // The reserved weapon name takes the held model regardless of modelOf; any other name
            // maps through modelOf when given, else stands as the model name itself.
            string? model = string.Equals(part.Name, WeaponAttachName, StringComparison.OrdinalIgnoreCase)
                ? heldModel
                : modelOf == null ? part.Name : modelOf(part.Name);
            // A null or empty model skips the object, so an empty hand draws no weapon rather than
            // a blank part.
            if (string.IsNullOrEmpty(model))
                continue;

            (int bone, Vector3f translation, Matrix3f orientation) = Resolve(clip, i, time);
            // Resolve can return a bone the pose lacks, for example from a link or a clip built
            // for another rig, so it is range-checked before indexing.
            if (bone < 0 || bone >= pose.BoneCount)
                continue;

            Matrix3f boneOrientation = pose.Rotations[bone];
            // The bone orientation is applied transposed, so the offset is carried out of the
            // bone's frame into object space before the bone's position is added.
            Vector3f relative = boneOrientation.Transposed().Transform(translation);
            Vector3f origin = pose.Positions[bone];
            yield return new Igi2AttachedPart(
                model,
                new Vector3f(relative.X + origin.X, relative.Y + origin.Y, relative.Z + origin.Z),
                boneOrientation * orientation);
        }
    }

    /// <summary>One attaching object's bone, translation and orientation at
    /// <paramref name="time"/>, running the same bone-and-link resolution as
    /// <see cref="Of"/>. Name matching is case-insensitive.</summary>
    public static bool TryFind(Igi2AnimationClip clip, int time, string name,
        out int bone, out Vector3f position, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(clip);
        for (int i = 0; i < clip.AttachObjects.Count; i++)
        {
            // Only the first object with a matching name is resolved; later duplicates are never
            // reached.
            if (string.Equals(clip.AttachObjects[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                (bone, position, orientation) = Resolve(clip, i, time);
                return true;
            }
        }
        // On a miss the outputs are bone 0, a zero position and identity, so callers must check
        // the return value rather than the bone.
        bone = 0;
        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }

    /// <summary>Places an object in its parent's frame at <paramref name="relative"/> /
    /// <paramref name="relativeOrientation"/>: the offset is turned by the attach
    /// bone and moved to the bone's position, then turned by the parent's orientation
    /// over the parent origin; the orientation is the parent's times the bone's times
    /// the relative one.</summary>
    public static (Vector3d Position, Matrix3f Orientation) Place(
        Vector3d parentPosition, Matrix3f parent, Vector3f bonePosition, Matrix3f bone,
        Vector3f relative, Matrix3f relativeOrientation)
    {
        // Every product and sum runs in X87Single, and operands are summed in their listed order,
        // so reordering terms or computing in plain float can change the last bits of the result.
        X87Single turnedX = (X87Single)bone.M12 * (X87Single)relative.Y + (X87Single)bone.M11 * (X87Single)relative.X + (X87Single)bone.M13 * (X87Single)relative.Z;
        X87Single turnedY = (X87Single)bone.M22 * (X87Single)relative.Y + (X87Single)bone.M21 * (X87Single)relative.X + (X87Single)bone.M23 * (X87Single)relative.Z;
        X87Single turnedZ = (X87Single)bone.M31 * (X87Single)relative.X + (X87Single)bone.M33 * (X87Single)relative.Z + (X87Single)bone.M32 * (X87Single)relative.Y;
        // Reading .F rounds the turned offset to single before the bone position is added, so each
        // stage keeps single precision.
        X87Single seatX = (X87Single)turnedX.F + (X87Single)bonePosition.X;
        X87Single seatY = (X87Single)turnedY.F + (X87Single)bonePosition.Y;
        X87Single seatZ = (X87Single)turnedZ.F + (X87Single)bonePosition.Z;
        // Here the parent matrix is applied untransposed, whereas the bone rows are indexed by the
        // relative components above; swapping either convention moves the part.
        float offsetX = (seatZ * (X87Single)parent.M13 + seatY * (X87Single)parent.M12 + seatX * (X87Single)parent.M11).F;
        float offsetY = (seatX * (X87Single)parent.M21 + seatZ * (X87Single)parent.M23 + seatY * (X87Single)parent.M22).F;
        float offsetZ = (seatX * (X87Single)parent.M31 + seatZ * (X87Single)parent.M33 + seatY * (X87Single)parent.M32).F;
        // Only the final sum with the parent origin keeps the wider Value, so large world
        // coordinates are not rounded to single precision.
        var position = new Vector3d(
            ((X87Single)offsetX + (X87Single)parentPosition.X).Value,
            ((X87Single)offsetY + (X87Single)parentPosition.Y).Value,
            ((X87Single)offsetZ + (X87Single)parentPosition.Z).Value);

        // r is parent times bone, kept unrounded until it is multiplied by the relative
        // orientation below.
        X87Single r11 = (X87Single)parent.M11 * (X87Single)bone.M11 + (X87Single)parent.M13 * (X87Single)bone.M31 + (X87Single)parent.M12 * (X87Single)bone.M21;
        X87Single r12 = (X87Single)parent.M11 * (X87Single)bone.M12 + (X87Single)parent.M13 * (X87Single)bone.M32 + (X87Single)parent.M12 * (X87Single)bone.M22;
        X87Single r13 = (X87Single)parent.M13 * (X87Single)bone.M33 + (X87Single)parent.M12 * (X87Single)bone.M23 + (X87Single)parent.M11 * (X87Single)bone.M13;
        X87Single r21 = (X87Single)parent.M22 * (X87Single)bone.M21 + (X87Single)parent.M23 * (X87Single)bone.M31 + (X87Single)parent.M21 * (X87Single)bone.M11;
        X87Single r22 = (X87Single)parent.M22 * (X87Single)bone.M22 + (X87Single)parent.M21 * (X87Single)bone.M12 + (X87Single)parent.M23 * (X87Single)bone.M32;
        X87Single r23 = (X87Single)parent.M22 * (X87Single)bone.M23 + (X87Single)parent.M21 * (X87Single)bone.M13 + (X87Single)parent.M23 * (X87Single)bone.M33;
        X87Single r31 = (X87Single)parent.M31 * (X87Single)bone.M11 + (X87Single)parent.M32 * (X87Single)bone.M21 + (X87Single)parent.M33 * (X87Single)bone.M31;
        X87Single r32 = (X87Single)parent.M32 * (X87Single)bone.M22 + (X87Single)parent.M33 * (X87Single)bone.M32 + (X87Single)parent.M31 * (X87Single)bone.M12;
        X87Single r33 = (X87Single)parent.M31 * (X87Single)bone.M13 + (X87Single)parent.M32 * (X87Single)bone.M23 + (X87Single)parent.M33 * (X87Single)bone.M33;
        return (
            position,
            new Matrix3f(
                (r11 * (X87Single)relativeOrientation.M11 + r13 * (X87Single)relativeOrientation.M31 + r12 * (X87Single)relativeOrientation.M21).F,
                (r11 * (X87Single)relativeOrientation.M12 + r13 * (X87Single)relativeOrientation.M32 + r12 * (X87Single)relativeOrientation.M22).F,
                (r11 * (X87Single)relativeOrientation.M13 + r13 * (X87Single)relativeOrientation.M33 + r12 * (X87Single)relativeOrientation.M23).F,
                (r21 * (X87Single)relativeOrientation.M11 + r23 * (X87Single)relativeOrientation.M31 + r22 * (X87Single)relativeOrientation.M21).F,
                (r21 * (X87Single)relativeOrientation.M12 + r23 * (X87Single)relativeOrientation.M32 + r22 * (X87Single)relativeOrientation.M22).F,
                (r21 * (X87Single)relativeOrientation.M13 + r23 * (X87Single)relativeOrientation.M33 + r22 * (X87Single)relativeOrientation.M23).F,
                (r33 * (X87Single)relativeOrientation.M31 + r32 * (X87Single)relativeOrientation.M21 + r31 * (X87Single)relativeOrientation.M11).F,
                (r31 * (X87Single)relativeOrientation.M12 + r33 * (X87Single)relativeOrientation.M32 + r32 * (X87Single)relativeOrientation.M22).F,
                (r31 * (X87Single)relativeOrientation.M13 + r33 * (X87Single)relativeOrientation.M33 + r32 * (X87Single)relativeOrientation.M23).F));
    }

    /// <summary>Object <paramref name="index"/>'s bone, translation and orientation
    /// at <paramref name="time"/>: its own mapping, then the latest link that has
    /// begun by <paramref name="time"/> and targets it.</summary>
    private static (int Bone, Vector3f Position, Matrix3f Orientation) Resolve(
        Igi2AnimationClip clip, int index, int time)
    {
        Igi2AnimationAttachObject own = clip.AttachObjects[index];
        int bone = own.Bone;
        Vector3f translation = own.Position;
        // The base mapping's orientation goes through RelativeOrientation, while a link's is only
        // transposed; the two sources are stored in different conventions.
        Matrix3f orientation = Igi2Pose.RelativeOrientation(own.Orientation);
        foreach (Igi2AnimationLink link in clip.Links)
        {
            // Stopping at the first future link relies on Links being sorted by time; an unsorted
            // run would drop later-starting links that should already apply.
            if (link.Time > time)
                break; // the run is time-ordered
            // No early exit: a later link for the same object overrides an earlier one, so the
            // latest begun link wins.
            if (link.AttachObject == index)
            {
                bone = link.Bone;
                translation = link.Translation;
                orientation = link.Orientation.Transposed();
            }
        }
        return (bone, translation, orientation);
    }
}
