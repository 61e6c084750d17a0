using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// One limb, measured from its own parent's pivot.
/// </summary>
/// <param name="Centre">Where the limb's own pivot is, measured from its parent's.</param>
/// <param name="Aim">The limb's long axis, in its own frame. Points from <see cref="Centre"/>
/// towards the far end.</param>
/// <param name="Reference">Any vector not parallel to <paramref name="Aim"/>, used to fix a
/// zero-twist direction.</param>
/// <param name="HalfLength">Half the limb's length.</param>
/// <param name="Radius">The limb's radius.</param>
/// <param name="InverseMass">Reciprocal mass; zero for an immovable limb.</param>
/// <param name="InverseInertia">The limb's moment of inertia about its own pivot, inverted.</param>
public readonly record struct RagdollBone(
    Vector3f Centre,
    Vector3f Aim,
    Vector3f Reference,
    float HalfLength,
    float Radius,
    float InverseMass,
    Matrix3f InverseInertia);
