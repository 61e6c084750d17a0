using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Physics;

/// <summary>
/// Adds every collision triangle whose bounds overlap the box from <paramref name="low"/> to
/// <paramref name="high"/> to <paramref name="into"/>.
/// </summary>
public delegate void CollisionTriangleGather(Vector3d low, Vector3d high, List<CollisionTriangle> into);
