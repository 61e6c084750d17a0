using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Physics;

/// <summary>One defined physics obj model (<c>DefinePhysicsObjType</c>).</summary>
public sealed record PhysicsObjectType(
    int TaskType,
    string TaskTypeName,
    int Id,
    float Mass,
    Vector3f Size,
    string Name,
    string Description,
    string Model,
    IReadOnlyList<PhysicsContactPointType> ContactPoints,
    float RestSpeed,
    float RestAngularVelocitySquared,
    IReadOnlyList<QvmValue> Parameters,
    IReadOnlyList<QvmValue> Arguments
);
