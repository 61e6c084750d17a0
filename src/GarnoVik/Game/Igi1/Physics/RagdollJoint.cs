using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Numerics;
using Vector3f = GarnoVik.Core.Numerics.Vector3f;

namespace GarnoVik.Game.Igi1.Physics;
/// <summary>
/// One ball-socket link between two bones. Parent and Child are indices into the same bone list,
/// and the two anchors describe a single point, each in its own bone's frame.
/// </summary>
public readonly record struct RagdollJoint
{
    /// <summary>
    /// Initializes a ball-socket joint with rigid authored swing and twist limits.
    /// </summary>
    /// <param name="Parent">Parent bone index.</param>
    /// <param name="Child">Child bone index.</param>
    /// <param name="ParentAnchor">Anchor in the parent's bone coordinates.</param>
    /// <param name="ChildAnchor">Matching anchor in the child's bone coordinates.</param>
    /// <param name="SwingAxis">Rest twist axis in the child's bone coordinates.</param>
    /// <param name="SwingLimit">Maximum angle between current and rest twist axes.</param>
    /// <param name="TwistLow">Lowest twist angle about the rest axis.</param>
    /// <param name="TwistHigh">Highest twist angle about the rest axis.</param>
    public RagdollJoint(
        int Parent,
        int Child,
        Vector3f ParentAnchor,
        Vector3f ChildAnchor,
        Vector3f SwingAxis,
        float SwingLimit,
        float TwistLow,
        float TwistHigh)
    {
        // The names match the parameters, so dropping this. would assign each parameter to itself
        // and leave the property at its default.
        this.Parent = Parent;
        this.Child = Child;
        this.ParentAnchor = ParentAnchor;
        this.ChildAnchor = ChildAnchor;
        this.SwingAxis = SwingAxis;
        this.SwingLimit = SwingLimit;
        this.TwistLow = TwistLow;
        this.TwistHigh = TwistHigh;
    }

    /// <summary>
    /// Gets the parent bone index.
    /// </summary>
    public int Parent { get; init; }

    /// <summary>
    /// Gets the child bone index.
    /// </summary>
    public int Child { get; init; }

    /// <summary>
    /// Gets the joint anchor in the parent's bone coordinate system.
    /// </summary>
    public Vector3f ParentAnchor { get; init; }

    /// <summary>
    /// Gets the coincident joint anchor in the child's bone coordinate system.
    /// </summary>
    public Vector3f ChildAnchor { get; init; }

    /// <summary>
    /// Gets the rest twist axis in the child's bone coordinate system.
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
    /// Splits the joint into its components.
    /// </summary>
    public void Deconstruct(
        out int Parent,
        out int Child,
        out Vector3f ParentAnchor,
        out Vector3f ChildAnchor,
        out Vector3f SwingAxis,
        out float SwingLimit,
        out float TwistLow,
        out float TwistHigh)
    {
        // The out order matches the constructor so that positional patterns line up with it.
        Parent = this.Parent;
        Child = this.Child;
        ParentAnchor = this.ParentAnchor;
        ChildAnchor = this.ChildAnchor;
        SwingAxis = this.SwingAxis;
        SwingLimit = this.SwingLimit;
        TwistLow = this.TwistLow;
        TwistHigh = this.TwistHigh;
    }
}
