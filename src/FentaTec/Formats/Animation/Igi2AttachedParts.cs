using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Where a clip's attachments land: every attach object, the bone it rides and the <c>ATTL</c> links.
/// The pose supplies the bones, the attachments supply the pieces that ride them.
/// </summary>
public static class Igi2AttachedParts
{
    /// <summary>
    /// The name the equipment list uses for the held weapon: every record with it names the item in hand, not a model of its own.
    /// </summary>
    public const string WeaponAttachName = "weapon";

    /// <summary>
    /// Where every attachment stands for one frame of the clip: the model it carries and the
    /// rigid transform of that model, bone-local record space and pose rotation combined.
    /// <para>
    /// The weapon attachment carries <paramref name="heldModel"/>; every other attachment carries the model
    /// <paramref name="modelOf"/> makes of its name, or its name itself when no mapping is given. Attachments
    /// without a model, or on a bone the pose does not hold, are skipped.
    /// </para>
    /// </summary>
    public static IEnumerable<Igi2AttachedPart> Of(Igi2AnimationClip clip, int time, BonePose pose, string heldModel,
        Func<string, string> modelOf = null)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(pose);
        for (int i = 0; i < clip.AttachObjects.Count; i++)
        {
            Igi2AnimationAttachObject att = clip.AttachObjects[i];
            // The weapon name is matched without regard to case, so "Weapon" and "WEAPON" also
            // take the held model.
            string model = string.Equals(att.Name, WeaponAttachName, StringComparison.OrdinalIgnoreCase)
                ? heldModel
                : modelOf == null ? att.Name : modelOf(att.Name);
            // A null or empty model skips the attachment, so a missing held weapon or a mapping
            // that returns empty leaves no part behind.
            if (string.IsNullOrEmpty(model)) continue;
            (int bone, Vector3f local, Matrix3f orientation) = Resolve(clip, i, time);
            // The unsigned compare rejects a negative bone and one past the pose's end in a single
            // test.
            if ((uint)bone >= (uint)pose.BoneCount) continue;

            Matrix3f global = pose.Rotations[bone];
            // The pose rotation is applied transposed to carry the bone-local record offset into
            // pose space.
            Vector3f offset = global.Transposed().Transform(local);
            Vector3f origin = pose.Positions[bone];
            // Each component is summed in double and rounded once to float, so offset plus origin
            // is not rounded twice.
            yield return new Igi2AttachedPart(model, new Vector3f(
                (float)((double)offset.X + origin.X), (float)((double)offset.Y + origin.Y), (float)((double)offset.Z + origin.Z)), global * orientation);
        }
    }

    /// <summary>Where the named attachment stands at <paramref name="time"/>, with its link already taken into account.</summary>
    public static bool TryFind(Igi2AnimationClip clip, int time, string name, out int bone,
        out Vector3f position, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(clip);
        for (int i = 0; i < clip.AttachObjects.Count; i++)
        {
            if (!string.Equals(clip.AttachObjects[i].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            (bone, position, orientation) = Resolve(clip, i, time);
            return true;
        }

        // On a miss the outputs are bone 0, a zero position and identity, never left undefined.
        bone = 0;
        position = default;
        orientation = Matrix3f.Identity;
        return false;
    }

    /// <summary>
    /// A piece placed on another rigidly: the relative offset is turned by the bone matrix and moved to the
    /// bone position, the result is turned by the parent matrix and moved to the parent position, and the
    /// orientation is parent times bone times the relative orientation. Every step is evaluated with x87
    /// single-precision rounding in the order the engine performs it.
    /// </summary>
    public static (Vector3d Position, Matrix3f Orientation) Place(Vector3d parentPosition, Matrix3f parent,
        Vector3f bonePosition, Matrix3f bone, Vector3f relative, Matrix3f relativeOrientation)
    {
        // The operand order in each sum follows the engine's and must stay as written: x87
        // rounding makes a reordered sum differ in the last bits.
        X87Single turnedX = (X87Single)bone.M12 * (X87Single)relative.Y + (X87Single)relative.X * (X87Single)bone.M11 + (X87Single)relative.Z * (X87Single)bone.M13;
        X87Single turnedY = (X87Single)bone.M22 * (X87Single)relative.Y + (X87Single)bone.M21 * (X87Single)relative.X + (X87Single)bone.M23 * (X87Single)relative.Z;
        X87Single turnedZ = (X87Single)relative.X * (X87Single)bone.M31 + (X87Single)relative.Z * (X87Single)bone.M33 + (X87Single)bone.M32 * (X87Single)relative.Y;

        // The relative offset turned by the bone matrix is moved to the bone position before the
        // parent turn is applied.
        X87Single boneSpaceX = (X87Single)turnedX.F + (X87Single)bonePosition.X;
        X87Single boneSpaceY = (X87Single)turnedY.F + (X87Single)bonePosition.Y;
        X87Single boneSpaceZ = (X87Single)turnedZ.F + (X87Single)bonePosition.Z;

        // Each parent-space term is rounded to single precision here, before the parent position
        // is added.
        float parentSpaceX = (boneSpaceZ * (X87Single)parent.M13 + boneSpaceY * (X87Single)parent.M12 + boneSpaceX * (X87Single)parent.M11).F;
        float parentSpaceY = (boneSpaceX * (X87Single)parent.M21 + boneSpaceZ * (X87Single)parent.M23 + boneSpaceY * (X87Single)parent.M22).F;
        float parentSpaceZ = (boneSpaceX * (X87Single)parent.M31 + boneSpaceZ * (X87Single)parent.M33 + boneSpaceY * (X87Single)parent.M32).F;

        // The position is kept in double from this last sum, so only the final addition sets its
        // precision.
        var x = ((X87Single)parentSpaceX + (X87Single)parentPosition.X).Value;
        var y = ((X87Single)parentSpaceY + (X87Single)parentPosition.Y).Value;
        var z = ((X87Single)parentSpaceZ + (X87Single)parentPosition.Z).Value;
        var position = new Vector3d(x, y, z);

        // These nine values are parent times bone, each summed in the engine's order; they are
        // then multiplied by the relative orientation.
        X87Single m11 = (X87Single)bone.M11 * (X87Single)parent.M11 + (X87Single)parent.M13 * (X87Single)bone.M31 + (X87Single)bone.M21 * (X87Single)parent.M12;
        X87Single m12 = (X87Single)bone.M12 * (X87Single)parent.M11 + (X87Single)parent.M13 * (X87Single)bone.M32 + (X87Single)parent.M12 * (X87Single)bone.M22;
        X87Single m13 = (X87Single)parent.M13 * (X87Single)bone.M33 + (X87Single)parent.M12 * (X87Single)bone.M23 + (X87Single)parent.M11 * (X87Single)bone.M13;
        X87Single m21 = (X87Single)bone.M21 * (X87Single)parent.M22 + (X87Single)bone.M31 * (X87Single)parent.M23 + (X87Single)bone.M11 * (X87Single)parent.M21;
        X87Single m22 = (X87Single)bone.M22 * (X87Single)parent.M22 + (X87Single)bone.M12 * (X87Single)parent.M21 + (X87Single)bone.M32 * (X87Single)parent.M23;
        X87Single m23 = (X87Single)bone.M23 * (X87Single)parent.M22 + (X87Single)parent.M21 * (X87Single)bone.M13 + (X87Single)bone.M33 * (X87Single)parent.M23;
        X87Single m31 = (X87Single)parent.M31 * (X87Single)bone.M11 + (X87Single)bone.M21 * (X87Single)parent.M32 + (X87Single)parent.M33 * (X87Single)bone.M31;
        X87Single m32 = (X87Single)parent.M32 * (X87Single)bone.M22 + (X87Single)parent.M33 * (X87Single)bone.M32 + (X87Single)parent.M31 * (X87Single)bone.M12;
        X87Single m33 = (X87Single)parent.M31 * (X87Single)bone.M13 + (X87Single)parent.M32 * (X87Single)bone.M23 + (X87Single)parent.M33 * (X87Single)bone.M33;

        // The bottom row lists its terms in a different order from the rows above; that order is
        // deliberate and must be kept.
        var orientation = new Matrix3f(
            (m11 * (X87Single)relativeOrientation.M11 + m13 * (X87Single)relativeOrientation.M31 + m12 * (X87Single)relativeOrientation.M21).F,
            (m11 * (X87Single)relativeOrientation.M12 + m13 * (X87Single)relativeOrientation.M32 + m12 * (X87Single)relativeOrientation.M22).F,
            (m11 * (X87Single)relativeOrientation.M13 + m13 * (X87Single)relativeOrientation.M33 + m12 * (X87Single)relativeOrientation.M23).F,
            (m21 * (X87Single)relativeOrientation.M11 + m23 * (X87Single)relativeOrientation.M31 + m22 * (X87Single)relativeOrientation.M21).F,
            (m21 * (X87Single)relativeOrientation.M12 + m23 * (X87Single)relativeOrientation.M32 + m22 * (X87Single)relativeOrientation.M22).F,
            (m21 * (X87Single)relativeOrientation.M13 + m23 * (X87Single)relativeOrientation.M33 + m22 * (X87Single)relativeOrientation.M23).F,
            (m33 * (X87Single)relativeOrientation.M31 + m32 * (X87Single)relativeOrientation.M21 + m31 * (X87Single)relativeOrientation.M11).F,
            (m31 * (X87Single)relativeOrientation.M12 + m33 * (X87Single)relativeOrientation.M32 + m32 * (X87Single)relativeOrientation.M22).F,
            (m31 * (X87Single)relativeOrientation.M13 + m33 * (X87Single)relativeOrientation.M33 + m32 * (X87Single)relativeOrientation.M23).F);
        return (position, orientation);
    }

    /// <summary>
    /// A record's rotation as an attachment uses it: the first two columns of the record become the first
    /// two rows, and the third row is rebuilt as their cross product.
    /// </summary>
    public static Matrix3f RelativeOrientation(Matrix3f record)
    {
        X87Single firstX = (X87Single)record.M11;
        X87Single firstY = (X87Single)record.M21;
        X87Single firstZ = (X87Single)record.M31;
        X87Single secondX = (X87Single)record.M12;
        X87Single secondY = (X87Single)record.M22;
        X87Single secondZ = (X87Single)record.M32;

        // The third row is the cross product of the two rows built above, so any third row stored
        // in the record is never read.
        X87Single thirdX = secondZ * firstY - secondY * firstZ;
        // The negation is applied to the whole difference after it is rounded, which is not always
        // the same as computing secondX * firstZ - secondZ * firstX.
        X87Single thirdY = -(secondZ * firstX - secondX * firstZ);
        X87Single thirdZ = secondY * firstX - secondX * firstY;
        return new Matrix3f(firstX.F, firstY.F, firstZ.F, secondX.F, secondY.F, secondZ.F, thirdX.F, thirdY.F, thirdZ.F);
    }

    private static (int Bone, Vector3f Position, Matrix3f Orientation) Resolve(Igi2AnimationClip clip, int index, int time)
    {
        Igi2AnimationAttachObject attachment = clip.AttachObjects[index];
        int bone = attachment.Bone;
        var position = attachment.Position;
        var orientation = RelativeOrientation(attachment.Orientation);
        // Links are read in stored order and the loop stops at the first one later than the time,
        // so it only works when links are sorted by time.
        foreach (Igi2AnimationLink link in clip.Links)
        {
            if (link.Time > time) break;
            // Of the links up to the time, the last one for this attach object wins.
            if (link.AttachObject != index) continue;
            bone = link.Bone;
            position = link.Translation;
            // A link's orientation is transposed, whereas the attach object's own orientation goes
            // through RelativeOrientation.
            orientation = link.Orientation.Transposed();
        }

        return (bone, position, orientation);
    }
}
