using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.ViewModel;

/// <summary>
/// Convex object composition (<c>CConvexObject::CompositeModel</c>), presented as title-world
/// meshes.
/// </summary>
/// <remarks>
/// <para>An attachment's model is composited under the moving object's sampled transform.
/// The walk lives in the format layer (<see cref="Igi2AttachedParts"/>); what is here is the
/// presentation of it — the body first, then its attachments, in clip order
/// (<c>CProcessor::BuildAndTransformRenderPassOneList</c>).</para>
/// </remarks>
public static class Igi2BodyFrame
{
    /// <summary>
    /// Builds the body model and then one model per attachment the clip yields, in clip order. A
    /// null pose yields no models, and a pose without an attachment clip yields the body alone.
    /// </summary>
    public static IReadOnlyList<TitleWorldModel> Build(Igi2Human human, Igi2BodyPose pose, string model, string? heldModel, long tick,
        Igi2MuzzleFlashes? flashes = null)
    {
        // The human is required; a missing pose is treated as nothing to draw rather than an
        // error.
        ArgumentNullException.ThrowIfNull(human);
        if (pose is null)
        {
            return Array.Empty<TitleWorldModel>();
        }

        // The basis is the body's own, once: every part below sits in it, so nothing yaws twice.
        Matrix3f orientation = human.Orientation;
        List<TitleWorldModel> parts = [new TitleWorldModel(
            model, human.Position, orientation, pose.Pose, human, tick) { MorphWeights = Igi2MorphWeights.Drawn(human.MorphWeights) }];

        // A pose without an attachment clip draws the body alone.
        Igi2AnimationClip? clip = pose.AttachClip;
        if (clip is null)
        {
            return parts;
        }

        // The two counters are kept apart. Index numbers every mount to key its identity, while
        // weaponPart counts only the carried weapon's mounts to pick its flash.
        int weaponPart = 0, index = 0;
        foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip, pose.AttachTime, pose.Pose, heldModel))
        {
            // The mount offset is in the body's frame and is carried into world space through the
            // transposed basis. The same step appears in HeldWeaponAt so that both agree on where
            // the weapon sits.
            Vector3f carried = orientation.Transposed().Transform(part.Position);
            Vector3d position = new(human.Position.X + carried.X, human.Position.Y + carried.Y, human.Position.Z + carried.Z);
            // The key is the body plus the mount ordinal, so two bodies carrying the same model
            // never share an identity.
            TitleWorldModel attached = new(part.Model, position, orientation * part.Orientation, null, new AttachedPartKey(human, index++), tick);

            // Only the carried weapon's own barrels flash; the ordinal counts the weapon's
            // mounts in clip order.
            attached = attached with { MuzzleFlashes = Igi2BodyFrame.IsWeaponObject(part, heldModel)
                ? flashes?.Present(weaponPart++)
                : null };
            parts.Add(attached);
        }

        return parts;
    }

    /// <summary>
    /// The carried weapon's own position, under the clip's mount — the origin its shot is
    /// cast and its events are announced from.
    /// </summary>
    /// <remarks>
    /// The one object <see cref="IsWeaponObject"/> names the weapon, positioned exactly as
    /// <see cref="Build"/> positions its attachments — the same walk, the same basis.
    /// </remarks>
    public static Vector3d? HeldWeaponAt(Igi2Human human, Igi2BodyPose pose, string? heldModel)
    {
        ArgumentNullException.ThrowIfNull(human);
        Igi2AnimationClip? clip = pose?.AttachClip;
        // Without an attachment clip or a held model, no weapon can be found, so the result is
        // null rather than the body position.
        if (clip is null || heldModel is null)
        {
            return null;
        }

        // This walks the same parts as Build and returns the first mount that is the weapon. If
        // the weapon model appears on several mounts, only the first counts.
        foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip, pose!.AttachTime, pose.Pose, heldModel))
        {
            if (!IsWeaponObject(part, heldModel))
            {
                continue;
            }

            Vector3f carried = human.Orientation.Transposed().Transform(part.Position);
            return new Vector3d(human.Position.X + carried.X, human.Position.Y + carried.Y, human.Position.Z + carried.Z);
        }

        // The clip mounts no part whose model matches heldModel.
        return null;
    }

    /// <summary>Whether a mount's model is the carried weapon's own — the object whose barrels flash and whose muzzle is the shot's origin.</summary>
    internal static bool IsWeaponObject(Igi2AttachedPart part, string? heldModel) =>
        heldModel is not null && string.Equals(part.Model, heldModel, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// An attached object's identity — the body it hangs from and which of its mounts it rides.
/// </summary>
/// <remarks>
/// The key is the body <em>and</em> the mount, not either alone: two bodies' same-named weapon
/// object is not the same object.
/// </remarks>
internal readonly record struct AttachedPartKey(Igi2Human Body, int Index);
