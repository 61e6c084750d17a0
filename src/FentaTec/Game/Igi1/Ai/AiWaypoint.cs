using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>One route node — 0x05946e/0x5ae70e steer for this point, 0x058fe5 and
/// 0x5af72a read the graph's door byte, and <see cref="Node"/> is what 0x0d03fc24
/// gets advanced past.</summary>
/// <param name="Point">In metres.</param>
/// <param name="Node">The point's index in the graph, or <c>-1</c> for the task's
/// own position — the level road's editor graph has no nodes, so that route is
/// advanced only past index-0 waypoints.</param>
public readonly record struct AiWaypoint(Vector3d Point, int Node, bool Door);
