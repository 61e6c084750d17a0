using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Numerics;
using Vector3f = GarnoVik.Core.Numerics.Vector3f;

namespace GarnoVik.Game.Igi1.Physics;
/// <summary>
/// Immutable per-bone physics record; all vectors are in the bone's own coordinates, so they stay
/// valid however the bone is posed. An InverseMass of zero marks a static body that impulses cannot
/// move.
/// </summary>
public readonly record struct RagdollBone
{
    /// <summary>
    /// Creates a bone from its already-measured body frame.
    /// </summary>
    /// <param name="Centre">Bone-local corrected centre of mass.</param>
    /// <param name="Aim">Bone-local forward direction parallel to the shaft.</param>
    /// <param name="Reference">Bone-local cross direction.</param>
    /// <param name="HalfLength">Capsule half length in metres.</param>
    /// <param name="Radius">Capsule radius in metres.</param>
    /// <param name="InverseMass">Collision inverse mass in kilograms⁻¹.</param>
    /// <param name="InverseInertia">Rotational inverse inertia in body axes.</param>
    public RagdollBone(
        Vector3f Centre,
        Vector3f Aim,
        Vector3f Reference,
        float HalfLength,
        float Radius,
        float InverseMass,
        Matrix3f InverseInertia)
    {
        // Each parameter shares its property's name, so the this. qualifier is what sends the
        // value to the property rather than back into the parameter.
        this.Centre = Centre;
        this.Aim = Aim;
        this.Reference = Reference;
        this.HalfLength = HalfLength;
        this.Radius = Radius;
        this.InverseMass = InverseMass;
        this.InverseInertia = InverseInertia;
    }

    /// <summary>
    /// Gets the collision centre in bone coordinates.
    /// </summary>
    public Vector3f Centre { get; init; }

    /// <summary>
    /// Gets the unit vector from parent towards child in bone coordinates.
    /// </summary>
    public Vector3f Aim { get; init; }

    /// <summary>
    /// Gets this bone's unit reference-frame vector in bone coordinates.
    /// </summary>
    public Vector3f Reference { get; init; }

    /// <summary>
    /// Gets the capsule half-length, excluding its spherical endpoints.
    /// </summary>
    public float HalfLength { get; init; }

    /// <summary>
    /// Gets the collision capsule radius.
    /// </summary>
    public float Radius { get; init; }

    /// <summary>
    /// Gets the dynamic inverse mass, or zero for a static body.
    /// </summary>
    public float InverseMass { get; init; }

    /// <summary>
    /// Gets the constant inverse inertia in the bone's body frame.
    /// </summary>
    public Matrix3f InverseInertia { get; init; }

    /// <summary>
    /// Splits the bone into its components.
    /// </summary>
    public void Deconstruct(
        out Vector3f Centre,
        out Vector3f Aim,
        out Vector3f Reference,
        out float HalfLength,
        out float Radius,
        out float InverseMass,
        out Matrix3f InverseInertia)
    {
        // The out order matches the constructor's parameter order, so a positional deconstruction
        // can be handed straight back to the constructor.
        Centre = this.Centre;
        Aim = this.Aim;
        Reference = this.Reference;
        HalfLength = this.HalfLength;
        Radius = this.Radius;
        InverseMass = this.InverseMass;
        InverseInertia = this.InverseInertia;
    }
}
