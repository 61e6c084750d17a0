/*
 * Casts a ray from origin to end and returns whether it hit, with the hit details in an out
 * parameter.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public delegate bool WorldRayCast(Vector3d origin, Vector3d end, out WorldRayHit hit);
