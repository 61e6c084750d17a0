/*
 * Works out poses for cutscene transforms that may be attached to a train root. An attached state
 * takes its pose from the root's consist placement at the root's current or previous track
 * position, and otherwise uses its own stored pose. Snapshotting copies the current pose and track
 * position into the previous fields and increments a revision counter.
 */
namespace FentaTec.Game.World;

internal static class CutscenePoses
{
    internal static void UpdateDerivedPose(CutsceneTransformState state)
    {
        // There is nothing to derive without a root or when the state is its own root, so its
        // stored pose is left unchanged.
        if (state.TrainRoot is null || ReferenceEquals(state.TrainRoot, state))
            return;
        EvaluateDynamicPose(state, false, out var position, out var orientation);
        state.Position = position;
        state.Orientation = orientation;
    }

    internal static void SnapshotDynamicPose(CutsceneTransformState state, int simulationOrder)
    {
        state.PreviousPosition = state.Position;
        state.PreviousOrientation = state.Orientation;
        state.PreviousTrackPosition = state.TrackPosition;
        state.DynamicRevision++;
        state.LastSimulationOrder = simulationOrder;
    }

    internal static int DynamicRevision(CutsceneTransformState state)
    {
        // An attached state reports its root's revision, so it counts as changed whenever the root
        // is snapshotted.
        return state.TrainRoot?.DynamicRevision ?? state.DynamicRevision;
    }

    internal static void EvaluateDynamicPose(
        CutsceneTransformState state,
        bool previous,
        out FentaTec.Core.Numerics.Vector3d position,
        out FentaTec.Core.Numerics.Matrix3f orientation)
    {
        var train = state.TrainRoot;
        if (train is not null)
        {
            var consist = train.Consist;
            if (consist is not null)
            {
                var track = previous
                    ? train.PreviousTrackPosition
                    : train.TrackPosition;
                if (consist.TryPlace(
                    track,
                    state.ConsistIndex,
                    out position,
                    out orientation))
                {
                    return;
                }
            }
        }

        // This fallback runs when there is no root, the root has no consist, or TryPlace fails.
        position = previous ? state.PreviousPosition : state.Position;
        orientation = previous ? state.PreviousOrientation : state.Orientation;
    }
}
