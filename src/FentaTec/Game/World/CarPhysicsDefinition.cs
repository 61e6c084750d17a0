/*
 * Bundles a car's physics constants with their raw QvmValue arguments, offering bounds-checked
 * argument reads and a driven-wheel count recomputed from the wheel list on every read.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Immutable native car constants decoded from QPHYSIX.QVM.
/// </summary>
public readonly record struct CarPhysicsDefinition(
    float Mass,
    Vector3f Dimensions,
    int BodyCount,
    IReadOnlyList<PhysicsContactPointType> Bodies,
    float SteeringRetention,
    float EngineForce,
    float ThrottleRetention,
    int AerodynamicSurfaceCount,
    IReadOnlyList<CarWheelTypeDefinition> Wheels,
    string DestroyedModel,
    IReadOnlyList<QvmValue> Arguments)
{
    public const int MaximumExplosionPoints = 10;

    public IReadOnlyList<int> ExplosionPoints { get; init; } = [];
    public bool SkidSteer { get; init; }
    public string EngineSoundSet { get; init; } = string.Empty;

    public int ArgumentCount => Arguments.Count;

    /// <summary>
    /// Casting to uint turns a negative index into a huge value, so one comparison rejects both
    /// ends; index -1 or Count yields QvmValue.Zero rather than throwing.
    /// </summary>
    public QvmValue ArgumentAt(int index) =>
        (uint)index < (uint)Arguments.Count ? Arguments[index] : QvmValue.Zero;

    public int DrivenWheelCount
    {
        get
        {
            var driven = 0;
            // Only wheels that are engine-driven and also have a contact point are counted; an
            // empty wheel list gives 0.
            for (var index = 0; index < Wheels.Count; index++)
                if (Wheels[index].IsEngine && Wheels[index].HasContactPoint) driven++;
            return driven;
        }
    }
}
