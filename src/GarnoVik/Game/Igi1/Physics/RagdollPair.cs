using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Numerics;
using Vector3f = GarnoVik.Core.Numerics.Vector3f;

namespace GarnoVik.Game.Igi1.Physics;
/// <summary>
/// An unordered pair of bone indices; nothing here rejects First equal to Second or sorts the two.
/// </summary>
public readonly record struct RagdollPair
{
    /// <summary>
    /// Initialises a pair.
    /// </summary>
    /// <param name="First">One bone index.</param>
    /// <param name="Second">The other bone index.</param>
    public RagdollPair(int First, int Second)
    {
        this.First = First;
        this.Second = Second;
    }

    /// <summary>
    /// Gets the first bone index.
    /// </summary>
    public int First { get; init; }

    /// <summary>
    /// Gets the second bone index.
    /// </summary>
    public int Second { get; init; }

    /// <summary>
    /// Splits the pair into its bone indices.
    /// </summary>
    public void Deconstruct(out int First, out int Second)
    {
        // Returns the indices in stored order, so (a, b) and (b, a) come back different.
        First = this.First;
        Second = this.Second;
    }
}
