using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// The world's per-frame write state: which placements draw and with what pose. <c>DrawFrame</c>
/// recomputes it once, after every simulation step has run and before any pass reads it, so the
/// one-producer/many-reader rule holds. The draw orders and the resolved-model cache belong to it
/// because both are rebuilt from what this method decides.
/// </summary>
internal sealed class WorldFrameState
{
    internal GenericPickupRegistry? GenericPickups { get; set; }

    internal IPlacementVisibility? Visibility { get; set; }

    private readonly WorldPlacementTransforms _transforms;
    private readonly WorldSubsetResolver      _subsets;
    private readonly OcclusionSettle          _occlusionSettle;

    /// <summary>The scene the per-frame state below was built for.</summary>
    private WorldScene? _frameScene;
    private bool        _framePrepared;
    private long        _frameNumber;

    /// <summary>The current frame, one entry per placement, reused between frames.</summary>
    private WorldFrameEntry[] _frame = Array.Empty<WorldFrameEntry>();

    /// <summary>The world's draw order, built once per scene.</summary>
    private int[] _drawOrder = Array.Empty<int>();

    /// <summary>The placements that change pose between one simulation step and the next — moving
    /// platforms, animated props. The shadow map must cover them.</summary>
    private readonly HashSet<WorldPlacement> _movers =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>The placements that change pose between one simulation step and the next — moving
    /// platforms, animated props. The shadow map must cover them.</summary>
    internal IReadOnlyCollection<WorldPlacement> Movers => _movers;

    internal WorldFrameState(WorldPlacementTransforms transforms, WorldSubsetResolver subsets,
        OcclusionSettle occlusionSettle)
    {
        _transforms      = transforms;
        _subsets         = subsets;
        _occlusionSettle = occlusionSettle;
    }

    /// <summary>The built frame — each placement's entry, in <see cref="EntryIndex"/> order. Owned here
    /// and rebuilt once a frame.</summary>
    internal WorldFrameEntry[] Entries => _frame;

    /// <summary>The world's draw order, built by <c>WorldRenderer.BuildDrawOrder</c> once per scene.</summary>
    internal int[] DrawOrder => _drawOrder;

    /// <summary>The frame number the built frame belongs to. A derived cache above this layer compares
    /// it to know whether it needs renewing — the world or the loading progress redraw without the
    /// simulation ever renewing the frame.</summary>
    internal long FrameNumber => _frameNumber;

    /// <summary>Marks the per-frame state spent. A scene that returns to a world it left — a death
    /// reload, the main menu — builds new placements at addresses the ones it just left still
    /// occupy, so the state cannot compare scene identities to know whether it is stale.</summary>
    internal void Invalidate() => _framePrepared = false;

    /// <summary>Builds the world's per-frame state — which placements draw, and their poses — when
    /// the simulation has run since it was last built. Idempotent within a frame.</summary>
    internal void EnsurePrepared(WorldScene scene)
    {
        // Either a spent flag or a different scene forces a rebuild. The flag alone covers a
        // reloaded world whose new scene may share the old one's identity.
        if (!_framePrepared || !ReferenceEquals(_frameScene, scene)) PrepareFrame(scene);
    }

    /// <summary>An account of every placement of <paramref name="owner"/> in the built frame —
    /// <c>{name} drawn as {shown} at (x,y,z) destroyed=...</c> when it draws,
    /// <c>{name} SKIPPED destroyed=... model=null</c> when it does not.</summary>
    internal IEnumerable<string> DescribeForTesting(GameTask owner)
    {
        WorldScene? scene = _frameScene;
        // A frame built for a different placement count would misalign entries with placements, so
        // the account yields nothing rather than pairing them wrongly.
        if (scene is null || _frame.Length != scene.Placements.Count) yield break;
        for (int i = 0; i < _frame.Length; i++)
        {
            WorldPlacement placement = scene.Placements[i];
            if (!ReferenceEquals(placement.Owner, owner)) continue;
            WorldFrameEntry entry = _frame[i];
            // Positions in the frame are held divided by 4096, so scaling back gives placed units;
            // 0.5 becomes 2048.
            Vector3d p = entry.Position * 4096d;
            yield return entry.Skip
                ? $"{placement.Instance.Name} SKIPPED destroyed={entry.WasDestroyed} " +
                  $"model={(entry.Model is null ? "null" : "set")}"
                : $"{placement.Instance.Name} drawn as {entry.Displayed?.Instance.Name} " +
                  $"at ({p.X:0},{p.Y:0},{p.Z:0}) destroyed={entry.WasDestroyed}";
        }
    }

    /// <summary>Resolves every placement's draw decision once for this frame. Simulation has run
    /// by now, so doors, lift cars and the stand-turret swing are settled.</summary>
    private void PrepareFrame(WorldScene scene)
    {
        // The counter advances on every rebuild, including the first build of a new scene, so a
        // cache above this layer sees a change even when the scene is the same.
        _frameNumber++;
        if (!ReferenceEquals(_frameScene, scene))
        {
            _frameScene = scene;
            // Entries are indexed by placement, so the array is sized to the placement count and
            // reallocated only when the scene changes.
            _frame      = new WorldFrameEntry[scene.Placements.Count];
            // A scene once allocated has fixed placements, so its draw order is built once per scene.
            _movers.Clear();
            _drawOrder  = WorldRenderer.BuildDrawOrder(scene);
            // Cached model resolutions refer to the previous scene's placements and must not be
            // reused.
            _subsets.ForgetResolved();
            // The occlusion-settle phases belong to the scene that produced them.
            _occlusionSettle.Forget();
        }

        for (int i = 0; i < _frame.Length; i++)
        {
            // The entry is edited in place; an entry that skips keeps its stale fields from an
            // earlier frame, and readers must check Skip first.
            ref WorldFrameEntry entry = ref _frame[i];
            WorldPlacement placement = scene.Placements[i];

            // A collected pickup no longer exists in the world. A placement whose owner task is not
            // active belongs to an inactive set and must not draw.
            if (GenericPickups?.IsCollected(placement.Owner) == true
                || !ConditionalContainerGate.IsTaskActive(placement.Owner)
                || Visibility?.IsVisible(placement) == false)
            {
                // Skipped entries leave Moving and the pose untouched, and the placement stays in
                // the mover set if it was added earlier.
                entry.Skip = true;
                continue;
            }

            // A destroyed placement with a counterpart falls through, and UsesDestroyedReplacement
            // below then picks the counterpart. Alarm-speaker light loss is only checked here, so
            // a speaker whose light is gone skips unless it has a counterpart.
            if (_transforms.Destructibles?.IsDestroyed(placement) == true
                || _transforms.Destruction?.IsDestroyed(placement) == true
                || _transforms.AlarmSpeakers?.IsLightGone(placement.Owner) == true)
            {
                // A destroyed placement with no destroyed counterpart no longer draws. A placement
                // with a destroyed counterpart draws that instead.
                if (placement.DestroyedReplacement is null)
                {
                    entry.Skip = true;
                    continue;
                }
            }

            entry.Skip       = false;
            entry.IsRotor    = placement.IsRotor;
            entry.Clip       = Visibility?.ClipOf(placement);

            // Resolve the registry picks up front — the model selection needs them.
            bool wasDestroyed = _transforms.UsesDestroyedReplacement(placement);
            int  variant      = _transforms.VariantOf(placement);

            // SelectModel receives the entry by reference and may set Displayed before the live
            // transforms read it below.
            ResolvedWorldModel? model = _subsets.SelectModel(placement, ref entry, wasDestroyed, variant);
            entry.Variant    = variant;
            entry.WasDestroyed = wasDestroyed;
            entry.Model      = model;
            // Variant and destroyed state are stored even when no model resolves, so the test
            // account can report why the placement skipped.
            if (model is null) { entry.Skip = true; continue; }

            // Live transforms first, then the draw transform resolves from the displayed placement.
            entry.Displayed = _transforms.ApplyLiveTransforms(placement, entry.Displayed);
            _transforms.ResolveDrawTransform(entry.Displayed,
                out entry.Position, out entry.Orientation, out entry.Rotor, out entry.HasRotor);

            // A rotor, or a placement whose pose left its placed one, counts as a mover.
            if (entry.HasRotor || entry.Position != placement.Position || entry.Orientation != placement.Orientation)
                _movers.Add(placement);
            // Membership is sticky: once a placement moves in a scene it counts as moving every
            // later frame, even back at its placed pose.
            entry.Moving = _movers.Contains(placement);
        }

        // This is set only after every entry is written, so EnsurePrepared never treats a
        // half-built frame as current.
        _framePrepared = true;
    }
}
