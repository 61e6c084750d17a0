using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>
/// One bone segment of a living occupant's skeleton, in level-space
/// units, for the debug overlay's dump of the collision skeleton.
/// </summary>
/// <param name="From">The segment's near end.</param>
/// <param name="To">The segment's far end.</param>
/// <param name="Radius">The segment's radius.</param>
/// <param name="Label">The segment's label.</param>
public readonly record struct BoneDebugMark(
    Vector3d From, Vector3d To, double Radius, string Label);
