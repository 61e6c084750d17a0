using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Numerics;
using Vector3f = GarnoVik.Core.Numerics.Vector3f;

namespace GarnoVik.Game.Igi1.Physics;
/// <summary>
/// Measured limits for one joint, before they are joined to bone indices in a RagdollJoint.
/// </summary>
public readonly record struct RagdollJointRange
{
    /// <summary>
    /// Initialises one corpse joint's measured limits.
    /// </summary>
    /// <param name="SwingAxis">Rest twist axis in the child's bone coordinates.</param>
    /// <param name="SwingLimit">Maximum angle between current and rest twist axes.</param>
    /// <param name="TwistLow">Lowest twist angle about the rest axis.</param>
    /// <param name="TwistHigh">Highest twist angle about the rest axis.</param>
    public RagdollJointRange(Vector3f SwingAxis, float SwingLimit, float TwistLow, float TwistHigh)
    {
        // Stored exactly as given; the clamping to allowed ranges happens in
        // RagdollLimits.Measure.
        this.SwingAxis = SwingAxis;
        this.SwingLimit = SwingLimit;
        this.TwistLow = TwistLow;
        this.TwistHigh = TwistHigh;
    }

    /// <summary>
    /// Gets the rest twist axis in the child's bone coordinates.
    /// </summary>
    public Vector3f SwingAxis { get; init; }

    /// <summary>
    /// Gets the maximum angular deviation from <see cref="SwingAxis"/>, in radians.
    /// </summary>
    public float SwingLimit { get; init; }

    /// <summary>
    /// Gets the lowest twist angle about <see cref="SwingAxis"/>, in radians. Values may be negative.
    /// </summary>
    public float TwistLow { get; init; }

    /// <summary>
    /// Gets the highest twist angle about <see cref="SwingAxis"/>, in radians.
    /// </summary>
    public float TwistHigh { get; init; }

    /// <summary>
    /// Splits the range into its components.
    /// </summary>
    public void Deconstruct(out Vector3f SwingAxis, out float SwingLimit, out float TwistLow, out float TwistHigh)
    {
        SwingAxis = this.SwingAxis;
        SwingLimit = this.SwingLimit;
        TwistLow = this.TwistLow;
        TwistHigh = this.TwistHigh;
    }
}
