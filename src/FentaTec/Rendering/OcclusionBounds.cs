using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The world box a terrain-occlusion query tests, kept apart from its GPU handle so the bounds
/// question a sector answers can be tested without an OpenGL query existing.
/// </summary>
public readonly record struct OcclusionBounds(Vector3f Minimum, Vector3f Maximum);
