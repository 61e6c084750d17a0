/*
 * Bundles a vehicle's pose, a target position, fire and activity flags, view angles and length,
 * line of sight and weapon rates into one immutable value.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

public readonly record struct AiVehicleCombatInput(
    Vector3d VehiclePosition,
    Matrix3f VehicleOrientation,
    Vector3d TargetPosition,
    bool IsVehicleActive,
    bool CanFire,
    float ViewAlphaDegrees,
    float ViewGammaDegrees,
    float ViewLengthMetres,
    bool HasLineOfSight,
    float MuzzleVelocityMetresPerSecond,
    int RoundsPerMinute);
