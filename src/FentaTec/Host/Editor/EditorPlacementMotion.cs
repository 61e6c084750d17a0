using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Host.Editor;

/// <summary>The editing intents the gizmos record, laid over whatever the world already draws with: each placement's
/// own per-tick items — its animation's sway and turn — with the user's move and turn on top, about the grabbed
/// point, so a placement in flight stays where it was grabbed rather than swinging on its own axis.</summary>
/// <remarks>The editor no longer writes a placement's pose: it records the user's move and turn here, and the
/// renderer reads them in the pass it already makes over the placements while building a frame, so an editing drag
/// draws through the frame rather than being overwritten by the next one.</remarks>
internal sealed class EditorPlacementMotion : IPlacementMotion
{
    /// <summary>The world's own motion, the base the edit turns rather than a stand-in.</summary>
    public IPlacementMotion? Inner { get; set; }
    /// <summary>
    /// Keyed by owner, so a second SetPose for the same placement replaces the first rather than
    /// stacking on it.
    /// </summary>
    private readonly Dictionary<PlacementKey, EditorPose> _poses = [];

    /// <summary>Whether this changes anything, so a frame over an untouched redraw of a loaded level builds the very
    /// table a build without an editor does rather than one that differs by nothing.</summary>
    public bool IsEmpty => _poses.Count == 0;

    /// <summary>Intends one placement's edited pose.</summary>
    public void SetPose(PlacementKey owner, EditorPose pose) => _poses[owner] = pose;

    /// <summary>Puts the placements back to their own state at once, for closing a level's project — an intent read
    /// once a frame would otherwise carry the closed level's objects a frame beyond the swap.</summary>
    public void Clear() => _poses.Clear();

    /// <inheritdoc/>
    public bool TryGetTransform(WorldPlacement placement, float tickFraction, out Vector3d positionMetres, out Matrix3f orientation)
    {
        // Start from the stored placement, so with no inner motion and no edit this returns false
        // along with the placement's own values.
        positionMetres = placement.Position;
        orientation = placement.Orientation;
        var moved = false;
        // The world's motion is applied first, so an animated sway or turn keeps running
        // underneath the edit.
        if (Inner is { } inner && inner.TryGetTransform(placement, tickFraction, out var worldPosition, out var worldOrientation))
        {
            positionMetres = worldPosition;
            orientation = worldOrientation;
            moved = true;
        }

        // With no edit, the result is exactly the inner motion's, including whether it moved
        // anything.
        if (!_poses.TryGetValue(PlacementKey.Of(placement), out var pose))
        {
            return moved;
        }

        // The user's move then happens about the grabbed point: the offset from the point where the object was
        // grabbed carries through the turn, so a move on a rotating placement stays exactly where it was grabbed
        // rather than swinging because the turn happens about the object's own axis.
        var offset = positionMetres - pose.Pivot;
        // With an identity Turn this is just position plus Offset; with a Turn, a point 2 m from
        // the pivot stays 2 m from it and swings about the pivot, not about the object's own
        // origin.
        positionMetres = pose.Pivot + pose.Offset + pose.Turn.Transform(offset);
        // The turn is composed onto the orientation the inner motion produced, so the object's own
        // turning carries on under the edit.
        orientation = orientation * pose.Turn.Transposed();
        // True even for an identity pose, since a pose is recorded for this owner.
        return true;
    }
}
