using System.Runtime.CompilerServices;

namespace FentaTec.Core.Collections;

/// <summary>
/// Equality and hash for a key already packed into a <see cref="long"/> that was built from small
/// integers and so spreads nothing across its bits.
/// </summary>
public sealed class PackedKeyComparer : IEqualityComparer<long>
{
    public static PackedKeyComparer Instance { get; } = new();

    /// <summary>
    /// Only the single Instance exists.
    /// </summary>
    private PackedKeyComparer()
    {
    }

    public bool Equals(long x, long y) => x == y;

    // Mixes the whole key with the SplitMix64 finalizer so every bit reaches the hash.
    public int GetHashCode(long obj)
    {
        ulong hash = (ulong)obj;
        // The additive constant is applied before the first shift-xor. For example, keys 1 and 2
        // differ only in low bits, yet they reach well-separated hashes.
        hash = unchecked((hash + 0x9E3779B97F4A7C15UL ^ (hash + 0x9E3779B97F4A7C15UL >> 30)) * 0xBF58476D1CE4E5B9UL);
        hash = unchecked((hash ^ (hash >> 27)) * 0x94D049BB133111EBUL);
        // The 64-bit result is cut to its low 32 bits, which the final shift-xor has already mixed
        // with the high half.
        return (int)(hash ^ (hash >> 31));
    }
}
