using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Per-frame culling state for one bound scene. Entries are indexed like scene.Placements, so a
/// scene change must rebuild every array before the loop reads them.
/// </summary>
internal sealed class WorldFrameState
{
    private readonly WorldPlacementTransforms _transforms;

    // The culler's frame: one state entry per placement of the current
    // scene, filled by PrepareFrame.
    private WorldFrameEntry[] _frame = [];

    // The scene's draw order, rebuilt on a scene change.
    private int[] _drawOrder = [];

    private readonly WorldSubsetResolver _subsets;
    private readonly OcclusionSettle _occlusionSettle;
    private WorldScene? _frameScene;
    private bool _framePrepared;
    private long _frameNumber;

    // Placements whose drawn transform has left their authored one since
    // the scene was bound. A mover gets its own per-frame draw; the
    // static batches skip it.
    private readonly HashSet<WorldPlacement> _movers = new(ReferenceEqualityComparer.Instance);

    internal WorldFrameState(
        WorldPlacementTransforms transforms,
        WorldSubsetResolver subsets,
        OcclusionSettle occlusionSettle)
    {
        _transforms = transforms;
        _subsets = subsets;
        _occlusionSettle = occlusionSettle;
    }

    internal IPlacementVisibility? Visibility { get; set; }

    internal WorldFrameEntry[] Entries => _frame;

    internal int[] DrawOrder => _drawOrder;

    internal long FrameNumber => _frameNumber;

    internal IReadOnlyCollection<WorldPlacement> Movers => _movers;

    internal void Invalidate()
    {
        _framePrepared = false;
    }

    internal void EnsurePrepared(WorldScene scene)
    {
        // A changed scene reference forces a rebuild even when the frame is still marked prepared,
        // since entries would otherwise index the old placements.
        if (!_framePrepared || !ReferenceEquals(_frameScene, scene))
            PrepareFrame(scene);
    }

    // Records a placement that was drawn last frame and is gone now.
    private void NoteGone(
        bool wasSkipped,
        ResolvedWorldModel? wasModel,
        FentaTec.Core.Numerics.Vector3d wasPosition)
    {
        // Only a placement that was actually drawn with a model leaves a hole in the static
        // casters; one already skipped changed nothing.
        if (!wasSkipped && wasModel != null)
            NoteStaticChange(wasPosition, wasModel);
    }

    // A static placement whose drawn geometry just changed. Saturate
    // past the cap and force the caller's full replacement.
    private void NoteStaticChange(
        FentaTec.Core.Numerics.Vector3d position,
        ResolvedWorldModel? model)
    {
        if (_staticReset || model == null)
            return;
        // Past 4096 changes the list stops growing: it is cleared and a full reset stands in for
        // all of them until the next take.
        if (_staticChanges.Count >= MaxStaticChanges)
        {
            _staticChanges.Clear();
            _staticReset = true;
            return;
        }
        _staticChanges.Add(BoundsOf(position, model));
    }

    private static WorldCasterBounds BoundsOf(
        FentaTec.Core.Numerics.Vector3d position,
        ResolvedWorldModel model)
    {
        FentaTec.Core.Graphics.BoundingSphere b = model.Geometry.Bounds;
        // The radius grows by the centre's offset so the sphere, centred on the placement origin,
        // still covers the model: centre offset 3 and radius 2 give a radius of 5.
        return new WorldCasterBounds(position, b.Centre.Length + b.Radius);
    }

    private void PrepareFrame(FentaTec.Game.World.WorldScene scene)
    {
        // The counter rises on every prepare, not just on scene changes.
        _frameNumber++;
        if (!ReferenceEquals(_frameScene, scene))
        {
            _frameScene = scene;
            _frame = new WorldFrameEntry[scene.Placements.Count];
            _movers.Clear();
            _staticChanges.Clear();
            // A new scene starts with a full caster rebuild, so the per-change list is dropped.
            _staticReset = true;
            _drawOrder = WorldRenderer.BuildDrawOrder(scene);
            // Entry tokens restart with every scene, so the resolved
            // subsets, the shattered set and the occlusion settle of the
            // last scene go too.
            _subsets.ForgetResolved();
            _transforms.Shattered.Clear();
            _occlusionSettle.Forget();
        }

        for (int i = 0; i < _frame.Length; i++)
        {
            ref WorldFrameEntry entry = ref _frame[i];
            WorldPlacement placement = scene.Placements[i];

            bool wasSkipped = entry.Skip;
            bool wasDestroyed = entry.WasDestroyed;
            int wasVariant = entry.Variant;
            ResolvedWorldModel? wasModel = entry.Model;
            var wasPos = entry.Position;

            // A taken, hidden or out-of-world placement, or one whose owner task is not active, is
            // skipped before any model is resolved. A null presence or objects service leaves this
            // test passing.
            if (_transforms.Objects?.IsTaken(placement) == true
                || ConditionalContainerGate.IsTaskActive(placement.Owner) != true
                || _transforms.Presence?.IsInWorld(placement) == false)
            {
                NoteGone(wasSkipped, wasModel, wasPos);
                entry.Skip = true;
                continue;
            }
            // A broken object with no destroyed swap, or a shattered one,
            // is not drawn.
            bool broken = _transforms.IsBroken(placement)
                || _transforms.Objects?.IsLightGone(placement) == true;
            // The Count check skips the hash lookup in the usual case of nothing shattered.
            bool shattered = _transforms.Shattered.Count > 0
                && _transforms.Shattered.Contains(placement);
            // A broken object that has a destroyed swap is still drawn, as its replacement.
            if ((broken && placement.DestroyedReplacement == null) || shattered)
            {
                NoteGone(wasSkipped, wasModel, wasPos);
                entry.Skip = true;
                continue;
            }
            entry.Skip = false;
            // Cleared here so a culled flag from the last frame cannot outlive a frame without
            // visibility.
            entry.EyeCulled = false;
            entry.IsRotor = placement.IsRotor;

            // The drawn model follows the destroyed swap and the held
            // variant slot; no model means nothing is drawn.
            bool destroyed = _transforms.UsesDestroyedReplacement(placement);
            int variant = _transforms.VariantOf(placement);
            ResolvedWorldModel? model = _subsets.SelectModel(placement, ref entry, destroyed, variant);
            entry.Variant = variant;
            entry.WasDestroyed = destroyed;
            entry.Model = model;
            if (model == null)
            {
                NoteGone(wasSkipped, wasModel, wasPos);
                entry.Skip = true;
                continue;
            }
            entry.Displayed = _transforms.ApplyLiveTransforms(placement, entry.Displayed);
            // The claim state is cached per displayed record and claim
            // epoch.
            int claimEpoch = entry.Displayed.Owner.PlacementEpoch + _transforms.Swaps;
            if (entry.ClaimEpoch != claimEpoch
                || !ReferenceEquals(entry.ClaimFor, entry.Displayed))
            {
                entry.Unclaimed = !_transforms.IsClaimed(entry.Displayed);
                entry.ClaimEpoch = claimEpoch;
                entry.ClaimFor = entry.Displayed;
            }
            // An unclaimed placement draws at its displayed transform; a
            // claimed one takes the objects' draw transform.
            if (entry.Unclaimed)
            {
                entry.Position = entry.Displayed.Position;
                entry.Orientation = entry.Displayed.Orientation;
                entry.Rotor = default;
                entry.HasRotor = false;
            }
            else
            {
                _transforms.ResolveDrawTransform(
                    entry.Displayed, out entry.Position, out entry.Orientation,
                    out entry.Rotor, out entry.HasRotor);
            }
            IPlacementVisibility? visibility = Visibility;
            if (visibility != null)
            {
                // Visibility is tested at the resolved draw position, not the authored one.
                entry.EyeCulled = !visibility.IsVisible(placement, entry.Position);

                // The clip is only resolved for placements that pass the
                // eye test.
                entry.Clip = entry.EyeCulled
                    ? null
                    : visibility.ClipOf(placement, entry.Position);
            }
            else
            {
                entry.EyeCulled = false;
                entry.Clip = null;
            }

            // A placement is dynamic when its drawn transform has
            // moved since this scene authored it: live motion, a
            // live spin, or a destroyed-swap jump. Matching floats
            // mean the transform is static, so those placements
            // keep the batched build path.
            if (entry.HasRotor
                || entry.Position != placement.Position
                || entry.Orientation != placement.Orientation)
            {
                // Add is true only the first time, so a mover reports its static change once. It
                // stays a mover until the scene changes, even if it returns home.
                if (_movers.Add(placement))
                    // Newly moving: its draw now leaves the static
                    // batches.
                    NoteStaticChange(placement.Position, model);
            }
            // Read from the set, so a placement that stopped moving still draws on its own.
            entry.Moving = _movers.Contains(placement);

            // A placement that reappears adds its bounds at the new position.
            if (wasSkipped)
                NoteStaticChange(entry.Position, model);
            else if (wasDestroyed != destroyed || wasVariant != variant)
            {
                NoteStaticChange(wasPos, wasModel);
                NoteStaticChange(entry.Position, model);
            }
        }

        // The draw order restricted to this frame's drawn movers.
        _movingOrder.Clear();
        // Follows the scene draw order, so movers draw in the same relative order as the batches.
        foreach (int i in _drawOrder)
            if (!_frame[i].Skip && _frame[i].Moving)
                _movingOrder.Add(i);
        _framePrepared = true;
    }

    // Diagnostic only: one line per placement of the owner, what
    // the culler resolved it to.
    internal IEnumerable<string> DescribeForTesting(GameTask owner)
    {
        WorldScene? scene = _frameScene;
        // No prepared frame for the current scene yields nothing rather than mismatched indices.
        if (scene == null || _frame.Length != scene.Placements.Count)
            yield break;
        for (int i = 0; i < _frame.Length; i++)
        {
            WorldPlacement placement = scene.Placements[i];
            if (!ReferenceEquals(placement.Owner, owner))
                continue;
            WorldFrameEntry e = _frame[i];
            // Scaled by 4096 for the printout only.
            FentaTec.Core.Numerics.Vector3d m = e.Position * 4096.0;
            yield return e.Skip
                ? $"{placement.Instance.Name} SKIPPED destroyed={e.WasDestroyed} model={(e.Model == null ? "null" : "set")}"
                : $"{placement.Instance.Name} drawn as {e.Displayed?.Instance.Name} at ({m.X:0},{m.Y:0},{m.Z:0}) destroyed={e.WasDestroyed}";
        }
    }

    // The draw-ordered indices of this frame's drawn movers, read in
    // place from the list PrepareFrame builds.
    internal ReadOnlySpan<int> MovingOrder => CollectionsMarshal.AsSpan(_movingOrder);
    private readonly List<int> _movingOrder = new();

    // Hands over the static caster changes since the last call; true
    // means the caller must rebuild everything against the current set.
    internal bool TakeStaticCasterChanges(List<WorldCasterBounds> changes)
    {
        // The reset flag is cleared on every take, so a caller that ignores a true result misses
        // the rebuild.
        bool reset = _staticReset;
        changes.AddRange(_staticChanges);
        _staticChanges.Clear();
        _staticReset = false;
        return reset;
    }
    private readonly List<WorldCasterBounds> _staticChanges = new();
    /// <summary>
    /// True at start so the first take always asks for a full build.
    /// </summary>
    private bool _staticReset = true;
    private const int MaxStaticChanges = 4096;

    // The bounds of every drawn mover at the transform this frame uses.
    internal void CollectMovableCasters(List<WorldCasterBounds> casters)
    {
        for (int i = 0; i < _frame.Length; i++)
        {
            ref WorldFrameEntry e = ref _frame[i];
            // Static placements are left to the batched caster set.
            if (e.Skip || !e.Moving)
                continue;
            ResolvedWorldModel? model = e.Model;
            if (model != null)
                casters.Add(BoundsOf(e.Position, model));
        }
    }
}
