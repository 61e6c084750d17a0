/*
 * Turns a human's first-person view into a list of view-model parts for the renderer. The view's
 * object clip is sampled onto a skeleton cached per rig, giving the posed object model. Each
 * attaching object the clip resolves is then added with its place, and parts showing the held
 * model get a muzzle flash slot. When model attachments are given, each attached part is expanded
 * depth-first through the seats of the model it names, each child placed in its parent's frame.
 * The skeleton cache and the rotation buffer live on the instance and are reused from call to
 * call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi2.Animation;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.World;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi2.ViewModel
{
    /// <summary>
    /// The first-person presentation over the renderer-neutral frame contract: the
    /// view's object model posed by its clip, with the clip's attaching objects and
    /// the held weapon's muzzle flashes.
    /// </summary>
    public sealed class Igi2FirstPersonFrame
    {
        /// <summary>
        /// Same text as the reserved name in Igi2AttachedParts, whose pass is the one that maps
        /// that object to heldModel.
        /// </summary>
        public const string WeaponAttachName = "weapon";

        /// <summary>One human's view-model frame this instant, or null when the view
        /// has no object rig or model, is in zoom mode, the human is dead, or the
        /// object clip is missing or does not fit the rig.</summary>
        public TitleFirstPersonView? Build(Igi2Human human, string? heldModel,
            long tick, Igi2ModelAttachments? attachments = null,
            Igi2MuzzleFlashes? flashes = null)
        {
            ArgumentNullException.ThrowIfNull(human);
            Igi2HumanView view = human.View;
            Igi2BoneHierarchy? objectRig = view.ObjectRig;
            if (objectRig == null || view.ObjectModel.Length == 0
                || view.IsZoomMode
                || human.IsDead)
                return null;
            // Rig and clip must have equal bone counts, because the rotation buffer is sized by
            // the clip and evaluated against the rig's skeleton.
            Igi2AnimationClip clip = view.ObjectAnimation.Clip;
            if (clip == null || clip.BoneCount != objectRig.BoneCount)
                return null;

            // Skeletons are built once per rig object; the cache compares rigs by reference, so
            // two distinct rig instances each get their own entry.
            if (!_skeletons.TryGetValue(objectRig, out BoneSkeleton skeleton))
            {
                skeleton = objectRig.CreateSkeleton();
                _skeletons[objectRig] = skeleton;
            }
            // The buffer is reallocated only when the bone count changes, for example from 20 to
            // 24 bones; clips of the same size reuse it.
            if (_rotations.Length != clip.BoneCount)
                _rotations = new Quaternion32[clip.BoneCount];

            Vector3f translation = Igi2ClipSampler.Sample(clip,
                view.ObjectAnimation.Time, true, _rotations);
            BonePose pose = BonePose.Evaluate(skeleton, _rotations, translation);
            // The posed object model comes first, at the view origin with no turn; attached parts
            // follow in clip order.
            var parts = new List<TitleViewModelPart>
            {
                new TitleViewModelPart(view.ObjectModel, pose, default, Matrix3f.Identity)
            };
            // Flash slots count only weapon parts: the first part carrying the held model gets
            // slot 0 and the next gets slot 1, whatever other parts lie between them.
            int muzzle = 0;
            foreach (Igi2AttachedPart part in Igi2AttachedParts.Of(clip,
                view.ObjectAnimation.Time, pose, heldModel,
                attachments == null ? null : attachments.ModelOf))
            {
                var model = new TitleViewModelPart(part.Model, pose: null,
                    part.Position, part.Orientation)
                {
                    MuzzleFlashes = Igi2BodyFrame.IsWeaponObject(part, heldModel)
                        ? flashes?.Present(muzzle++) : null
                };
                // Expand yields the part itself first, then its descendants.
                if (attachments == null)
                    parts.Add(model);
                else
                    parts.AddRange(attachments.Expand(model));
            }
            return new TitleFirstPersonView(view.ObjectPosition,
                view.ObjectOrientation,
                view.ObjectFieldOfView, tick, parts);
        }

        private readonly Dictionary<Igi2BoneHierarchy, BoneSkeleton> _skeletons =
            new Dictionary<Igi2BoneHierarchy, BoneSkeleton>(ReferenceEqualityComparer.Instance);

        private Quaternion32[] _rotations = Array.Empty<Quaternion32>();
    }

    /// <summary>Attached objects' names resolved the way their instances name models.</summary>
    public sealed class Igi2ModelAttachments
    {
        private const int MaxAncestors = 16;

        public Igi2ModelAttachments(Func<string, MefModel?> models,
            Igi2MagicObjTypes? magic)
        {
            _models = models;
            _magic = magic;
        }

        /// <summary>
        /// Without a type table, a name is its own model name.
        /// </summary>
        public string? ModelOf(string name) => _magic == null ? name : _magic.ModelOf(name);

        public IEnumerable<TitleViewModelPart> Expand(TitleViewModelPart part)
        {
            ArgumentNullException.ThrowIfNull(part);
            return Walk(part, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        private IEnumerable<TitleViewModelPart> Walk(TitleViewModelPart part, HashSet<string> ancestors)
        {
            yield return part;
            // Posed parts are not expanded. A part reached with 16 models on the path is still
            // yielded, but its seats are not walked.
            if (part.Pose != null || ancestors.Count >= MaxAncestors)
                yield break;
            // A model already on the current path is yielded but not expanded again, which ends
            // cycles such as A seating B seating A.
            if (!ancestors.Add(part.Model))
                yield break;
            MefModel? model = _models(part.Model);
            if (model != null)
            {
                var parent = Igi2Pose.FromMatrix(
                    new Vector3d(part.Position.X, part.Position.Y, part.Position.Z),
                    part.Orientation);
                foreach (MefAttachment seat in model.Attachments)
                {
                    string? child = ModelOf(seat.Name);
                    // An empty name or the literal "none" means the seat holds nothing.
                    if (string.IsNullOrEmpty(child)
                        || string.Equals(child, "none", StringComparison.Ordinal))
                        continue;
                    Igi2Pose pose = parent.Attach(seat);
                    var attached = new TitleViewModelPart(child, pose: null,
                        new Vector3f((float)pose.Position.X, (float)pose.Position.Y,
                            (float)pose.Position.Z), pose.ToMatrix());
                    foreach (TitleViewModelPart descendant in Walk(attached, ancestors))
                        yield return descendant;
                }
            }
            // Removing the model on the way back lets sibling branches reuse it, so only the
            // current path is tracked, not the whole tree.
            ancestors.Remove(part.Model);
        }

        private Func<string, MefModel?> _models;
        private Igi2MagicObjTypes? _magic;
    }
}
