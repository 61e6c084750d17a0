using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The last rejected arc, kept for the mission's debug states - an attempt that found nothing to
/// detonate on.
/// </summary>
/// <param name="From">The arc's emitter.</param>
/// <param name="To">The arc's aim point.</param>
/// <param name="Hit">The nearest thing the contact test found along it.</param>
public readonly record struct RetailParticleContact(
    Vector3d From,
    Vector3d To,
    WorldRayHit Hit);

/// <summary>
/// The last blood spray and its backstop's answer, kept for the same reader as the grenade's
/// contact.
/// </summary>
/// <param name="Sprayed">There was a body to spray at.</param>
/// <param name="BackstopHit">A continuing short ray along the same heading found a surface.</param>
/// <param name="BackstopMaterial">The surface's Collision.txt Property, or -1.</param>
/// <param name="BackstopMarked">Blood that met it stayed rather than continuing.</param>
/// <param name="BackstopDistanceUnits">How far its ray went before the answer.</param>
public readonly record struct BloodReport(
    bool Sprayed,
    bool BackstopHit,
    int BackstopMaterial,
    bool BackstopMarked,
    double BackstopDistanceUnits);
