using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// One torch whose beam the rain passes through, for <c>FentaTec.Presentation.Rendering.StormRenderer</c>
/// to catch: where it burns, how far it throws light, how it tints the drops, and the direction it is
/// held at (zero for a source with none in particular).
/// </summary>
public readonly record struct StormLamp(Vector3f Position, float Reach, Vector3f Radiance, Vector3f Facing);
