/*
 * Recomputes the poses of tasks placed along a train consist from the root's track position, and
 * keeps previous-step copies so earlier poses can also be evaluated.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Cutscene-owned recomputation of train-attached actor poses.</summary>
internal static class CutscenePoses
{
    internal static void UpdateDerivedPose(TaskTransformState state)
    {
        // Tasks with no train root, and the root itself, keep their stored pose.
        if (state.TrainRoot == null || ReferenceEquals(state.TrainRoot, state)) return;
        Vector3d position; Matrix3f orientation; EvaluateDynamicPose(state, false, out position, out orientation);
        state.Position = position; state.Orientation = orientation;
    }

    internal static void SnapshotDynamicPose(TaskTransformState state, int simulationOrder)
    { state.PreviousPosition = state.Position; state.PreviousOrientation = state.Orientation; state.PreviousTrackPosition = state.TrackPosition; state.DynamicRevision++; state.LastSimulationOrder = simulationOrder; }

    /// <summary>
    /// Train members report the root's revision, since their poses follow the root's track
    /// position.
    /// </summary>
    internal static int DynamicRevision(TaskTransformState state) => state.TrainRoot?.DynamicRevision ?? state.DynamicRevision;

    internal static void EvaluateDynamicPose(TaskTransformState state, bool previous, out Vector3d position, out Matrix3f orientation)
    {
        var root = state.TrainRoot;
        // The consist places this member by its index using the root's current or previous track
        // position. If placement fails, the stored pose, current or previous, is used.
        if (root?.Consist is { } consist && consist.TryPlace(previous ? root.PreviousTrackPosition : root.TrackPosition, state.ConsistIndex, out position, out orientation)) return;
        position = previous ? state.PreviousPosition : state.Position; orientation = previous ? state.PreviousOrientation : state.Orientation;
    }
}
