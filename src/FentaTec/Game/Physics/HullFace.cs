using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// One face plane of a <see cref="ConvexHull"/>: the points <c>x</c> of the plane have
/// <c>Normal · x = Offset</c>, and <see cref="Normal"/> is a unit vector pointing out of the hull.
/// </summary>
public record struct HullFace(Vector3d Normal, double Offset);
