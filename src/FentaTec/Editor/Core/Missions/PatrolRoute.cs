using System.Collections.Generic;

namespace FentaTec.Editor.Core.Missions;

/// <summary>One stretch of a route, between two waypoints.</summary>
/// <param name="Node">The node walked to.</param>
/// <param name="Run">Whether the run animation is played over the stretch.</param>
/// <param name="Actions">Pauses held along the way, in order.</param>
public sealed record PatrolWaypoint(int Node, bool Run, IReadOnlyList<PatrolAction> Actions)
{
    /// <summary>A stretch walked at the walk animation, without a pause, to <paramref name="node"/>.</summary>
    public static PatrolWaypoint WalkTo(int node) => new(node, false, []);
}

/// <summary>A pause held at one waypoint.</summary>
/// <param name="Kind">What is held.</param>
/// <param name="Value">Its argument, where it takes one.</param>
public sealed record PatrolAction(PatrolPause Kind, double Value = 0);
