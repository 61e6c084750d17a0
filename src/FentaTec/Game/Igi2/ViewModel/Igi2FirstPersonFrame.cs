using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.ViewModel;

/// <summary>
/// Builds the first-person view model composition: the sampled view rig, then the parts its
/// attachment walk yields. The skeleton is kept per hierarchy and the rotation buffer is
/// reused across frames, so steady frames allocate no new pose state.
/// </summary>
public sealed class Igi2FirstPersonFrame
{
    /// <summary>The name of the hand mount the weapon model is attached under.</summary>
    public const string WeaponAttachName = "weapon";

    /// <summary>One skeleton per hierarchy instance, built by <see cref="Igi2BoneHierarchy.CreateSkeleton"/>.</summary>
    private readonly Dictionary<Igi2BoneHierarchy, BoneSkeleton> _skeletons = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Starts empty and is replaced only when the clip's bone count changes. Steady frames
    /// therefore reuse the same buffer.
    /// </summary>
    private Quaternion32[] _rotations = [];

    /// <summary>Builds the first-person composition for the local view's current frame.</summary>
    public TitleFirstPersonView? Build(Igi2Human human, string? heldModel, long tick, Igi2ModelAttachments? attachments = null,
        Igi2MuzzleFlashes? flashes = null)
    {
        ArgumentNullException.ThrowIfNull(human);
        Igi2HumanView view = human.View;
        Igi2BoneHierarchy? rig = view.ObjectRig;
        // No view is built without a rig, a model, or a clip. It is also skipped in zoom mode, on
        // death, and when the clip's bone count differs from the rig's, since sampling then would
        // not line up with the skeleton.
        if (rig is null || view.ObjectModel.Length == 0 || view.IsZoomMode || human.IsDead
            || view.ObjectAnimation.Clip is not { } clip || clip.BoneCount != rig.BoneCount)
        {
            return null;
        }

        // Sample, compose, evaluate: the skeleton is built once per hierarchy and the rotation
        // buffer is reused while the bone count holds.
        if (!_skeletons.TryGetValue(rig, out BoneSkeleton? skeleton))
        {
            // Skeletons are keyed by hierarchy reference, not by value, so each rig instance
            // builds its own once.
            skeleton = rig.CreateSkeleton();
            _skeletons[rig] = skeleton;
        }

        if (_rotations.Length != clip.BoneCount)
        {
            _rotations = new Quaternion32[clip.BoneCount];
        }

        // Sampling writes into the shared rotation buffer. The buffer must already be sized to the
        // clip's bone count before this call.
        Vector3f pivot = Igi2ClipSampler.Sample(clip, view.ObjectAnimation.Time, true, _rotations);
        BonePose pose = BonePose.Evaluate(skeleton, _rotations, pivot);

        List<TitleViewModelPart> parts =
        [
            new(view.ObjectModel, pose, default, Matrix3f.Identity),
        ];

        // Each attached part sits in the view model's own space; only the carried weapon's
        // parts carry muzzle flashes. With an attachment lookup, each part expands into the
        // parts its model contributes.
        int weaponPart = 0;
        // With an attachment lookup, mount names are resolved to models through ModelOf before the
        // walk yields them.
        foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip, view.ObjectAnimation.Time, pose, heldModel,
            attachments is null ? null : new Func<string, string>(attachments.ModelOf)))
        {
            TitleViewModelPart attached = new(
                part.Model,
                null,
                part.Position,
                part.Orientation);

            // The flash ordinal advances before expansion. Each weapon mount takes one slot,
            // however many parts it expands into.
            attached = attached with { MuzzleFlashes = Igi2BodyFrame.IsWeaponObject(part, heldModel) ? flashes?.Present(weaponPart++) : null };
            if (attachments is null)
            {
                parts.Add(attached);
            }
            else
            {
                // Expansion replaces the single part with every part its model contributes, and
                // those parts inherit the flashes assigned above.
                parts.AddRange(attachments.Expand(attached));
            }
        }

        return new TitleFirstPersonView(
            view.ObjectPosition,
            view.ObjectOrientation,
            view.ObjectFieldOfView,
            tick,
            parts);
    }
}
