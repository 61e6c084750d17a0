/*
 * Holds a helicopter's constants: mass, size, per-axis torque and smoothing, collective steps, top
 * speed and wings are required, while maximum thrust and sleep thresholds are optional init values
 * defaulting to zero.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Immutable helicopter constants decoded from MOVEP.QVM.
/// </summary>
public readonly record struct HelicopterPhysicsDefinition(
    float Mass,
    Vector3f Dimensions,
    Vector3f Torque,
    Vector3f Smoothing,
    float HighCollectiveStep,
    float LowCollectiveStep,
    float MaximumSpeed,
    IReadOnlyList<Wing> Wings)
{
    public float MaximumThrust { get; init; }
    public float SleepSpeed { get; init; }
    public float SleepSpin { get; init; }
}
