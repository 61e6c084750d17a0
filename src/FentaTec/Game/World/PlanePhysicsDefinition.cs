using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Immutable fixed-wing controller data decoded from MOVEAPFN.QVM, kept in
/// QvmValue argument form.
/// </summary>
public readonly record struct PlanePhysicsDefinition(
    IReadOnlyList<QvmValue> Arguments)
{
    public int ArgumentCount => Arguments.Count;

    /// <summary>
    /// Out-of-range indices, including negatives via the unsigned cast, read as QvmValue.Zero
    /// rather than throwing.
    /// </summary>
    public QvmValue ArgumentAt(int index) =>
        (uint)index < (uint)Arguments.Count ? Arguments[index] : QvmValue.Zero;

    /// <summary>
    /// Arguments 14, 15 and 16 map to X, Y and Z; missing ones become zero.
    /// </summary>
    public Vector3f ControlRetention =>
        new(ArgumentAt(14).ToSingle(), ArgumentAt(15).ToSingle(),
            ArgumentAt(16).ToSingle());

    public float HighThrustStep => ArgumentAt(20).ToSingle();
    public float LowThrustStep => ArgumentAt(21).ToSingle();
}
