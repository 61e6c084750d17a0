using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

/// <summary>
/// One wheel of a free-roaming road vehicle: its physics definition, where it sits on the body,
/// the two friction coefficients that decide how much sideways and forward grip it provides, and
/// its radius.
///
/// Bundled into a struct, rather than held as parallel arrays, so a wheel's state can never drift
/// out of step: the force model and the renderer walk a single list rather than several aligned ones.
/// </summary>
/// <param name="Definition">Mounting, steering limit, and spring parameters for this wheel.</param>
/// <param name="OffsetUnits">Parent-local X/Y/Z position in signed game units.</param>
/// <param name="LateralFriction">Coefficient of friction against sideways motion.</param>
/// <param name="LongitudinalFriction">Coefficient of friction against forward or braking motion.</param>
/// <param name="RadiusUnits">Declared wheel radius, or zero when none is given.</param>
public readonly record struct CarWheel(
    CarWheelTypeDefinition Definition,
    Vector3d OffsetUnits,
    float LateralFriction,
    float LongitudinalFriction,
    float RadiusUnits = 0f);
