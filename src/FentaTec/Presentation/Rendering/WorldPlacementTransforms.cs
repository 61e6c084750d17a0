using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

internal sealed class WorldPlacementTransforms
{
    private IPlacementObjects? _objects;

    // The level's object behaviours, or null. Every assignment bumps the
    // swap count that cached claims key on.
    internal IPlacementObjects? Objects
    {
        get => _objects;
        set
        {
            _objects = value;
            // The discard call exists only for its side effect of bumping Swaps.
            _ = Claimed();
        }
    }

    // Live world-entity yaw state: objects an AI keeps turning.
    internal IPlacementSpin? Spins { get; set; }

    // Live world-entity motion, or null.
    internal IPlacementMotion? Motions { get; set; }

    // Destroyed-object state: a destroyable that has taken its destroying hit
    // draws its destroyedReplacement instead.
    internal IPlacementDestruction? Destruction { get; set; }

    // World presence of placements, or null.
    internal IPlacementPresence? Presence { get; set; }

    // The held variant slots, or null.
    internal IPlacementVariant? Variants { get; set; }

    internal bool FrameSmooth { get; set; }

    // Which candidate slot a placement holds: its held variant when it has
    // one, else its light variant. Negative when it holds neither, or the
    // slot is unresolved.
    internal int VariantOf(WorldPlacement placement)
    {
        IReadOnlyList<WorldModelBinding>? variants = placement.Variants;
        if (variants == null)
            return -1;

        // A held slot of zero or more wins. Otherwise the light variant is used. Either one must
        // index a non-null binding.
        int? chosen = Variants?.VariantOf(placement) is int held && held >= 0
            ? held
            : Objects?.LightVariantOf(placement);
        if (chosen is int index && index >= 0 && index < variants.Count && variants[index] != null)
            return index;

        return -1;
    }

    // The placement as drawn: its held variant's or destroyed
    // replacement's model under the placement's own transform, with the
    // live transforms overlaid.
    internal WorldPlacement DisplayedPlacement(WorldPlacement placement)
    {
        WorldPlacement displayed = placement;
        if (VariantOf(placement) is { } v && v >= 0 && placement.Variants![v] is { } variant)
            displayed = placement with { Instance = variant.Instance, Pack = variant.Pack, Model = variant.Model };

        // Applied after the variant, so a destroyed replacement overrides a held variant.
        if (placement.DestroyedReplacement is { } replacement && UsesDestroyedReplacement(placement))
            displayed = placement with
            {
                Instance = replacement.Instance,
                Pack = replacement.Pack,
                Model = replacement.Model
            };

        return ApplyLiveTransforms(placement, displayed);
    }

    // Overlays the live swivel, spin, motion and stand orientation on the
    // displayed placement; the motion samples the spun placement.
    internal WorldPlacement ApplyLiveTransforms(WorldPlacement placement, WorldPlacement displayed)
    {
        if (Objects?.TryGetSwivelOrientation(placement, FrameAlpha, FrameSmooth,
            out Matrix3f stepped) == true)
            displayed = displayed with { Orientation = stepped };

        // Motion samples the placement with its live spin applied, while the swivel orientation
        // stays only on the displayed copy.
        WorldPlacement spun = placement;
        if (Spins?.TryGetOrientation(placement, FrameAlpha, out Matrix3f orientation) == true)
        {
            displayed = displayed with { Orientation = orientation };
            spun = placement with { Orientation = orientation };
        }

        // The motion's orientation replaces any swivel or spin set above.
        if (Motions?.TryGetTransform(spun, FrameAlpha, out Vector3d position, out orientation) == true)
            displayed = displayed with { Position = position, Orientation = orientation };

        // Last step, so the stand orientation overrides every orientation set before it.
        if (Objects?.TryGetStandOrientation(placement, out Matrix3f stand) == true)
            displayed = displayed with { Orientation = stand };

        return displayed;
    }

    // True when the placement draws its destroyedReplacement model: the
    // objects say it wears it, or a destroying hit has landed.
    internal bool UsesDestroyedReplacement(WorldPlacement placement)
    {
        return placement.DestroyedReplacement is { }
            && ((Objects?.WearsDestroyedModel(placement) ?? false)
                || (Destruction?.IsDestroyed(placement) ?? false));
    }

    // True once the object reads as broken, by the objects' state or by a
    // destroying hit.
    internal bool IsBroken(WorldPlacement placement) =>
        (Objects?.IsBroken(placement) ?? false)
        || (Destruction?.IsDestroyed(placement) ?? false);

    // The placements shattered in the current scene; they are not drawn.
    internal HashSet<WorldPlacement> Shattered { get; } = new(ReferenceEqualityComparer.Instance);

    internal float FrameAlpha { get; set; } = 1f;

    // The draw transform for this frame: the objects' when they are set,
    // else the placement's own.
    internal void ResolveDrawTransform(
        WorldPlacement placement,
        out Vector3d drawPosition,
        out Matrix3f drawOrientation,
        out RotorDrawState rotorDraw,
        out bool hasRotorDraw)
    {
        if (Objects is { } bodies)
        {
            // Its result is ignored; the out values it writes are used as they stand.
            bodies.TryGetDrawTransform(
                placement,
                FrameAlpha,
                FrameSmooth,
                out drawPosition,
                out drawOrientation,
                out rotorDraw,
                out hasRotorDraw);
        }
        else
        {
            drawPosition = placement.Position;
            drawOrientation = placement.Orientation;
            rotorDraw = default;
            hasRotorDraw = false;
        }
    }

    // The draw transform of the displayed placement; always succeeds.
    internal bool TryGetDrawTransform(
        WorldPlacement placement,
        out Vector3d positionMetres,
        out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ResolveDrawTransform(
            DisplayedPlacement(placement),
            out positionMetres,
            out orientation,
            out RotorDrawState _,
            out bool _);
        return true;
    }

    internal bool IsClaimed(WorldPlacement placement) => _objects?.Claims(placement) ?? false;

    // Bumps the swap count that cached claims key on.
    private bool Claimed()
    {
        // Increments without a bound; an overflow wraps, which still changes the epoch.
        Swaps++;
        return true;
    }

    internal int Swaps { get; private set; }
}
