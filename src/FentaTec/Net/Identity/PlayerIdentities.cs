using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FentaTec.Net.Identity;

/// <summary>
/// The identity a program joins with by default, and the two rules both ends of a join share:
/// what a challenge response signs, and the player id a public key stands for.
/// </summary>
public static class PlayerIdentities
{
    /// <summary>
    /// The identity the platform gives this program, where it gives one; null otherwise. One that
    /// can also check proofs (<see cref="IPlayerVerifier"/>) serves a hosting server too.
    /// </summary>
    public static IPlayerIdentity? Default { get; set; }

    /// <summary>
    /// The bytes a challenge response signs: the protocol id (eight bytes, little-endian), then the
    /// challenge and the connection's channel binding, each after its length (four bytes,
    /// little-endian). Binding all three keeps a signature made for another server, another
    /// challenge or another connection from checking here.
    /// </summary>
    public static byte[] ProofOf(ulong protocolId, byte[] challenge, byte[] channelBinding)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(channelBinding);
        var proof = new byte[8 + 4 + challenge.Length + 4 + channelBinding.Length];
        var span = proof.AsSpan();
        BinaryPrimitives.WriteUInt64LittleEndian(span, protocolId);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], challenge.Length);
        challenge.CopyTo(span[12..]);
        int at = 12 + challenge.Length;
        BinaryPrimitives.WriteInt32LittleEndian(span[at..], channelBinding.Length);
        channelBinding.CopyTo(span[(at + 4)..]);
        return proof;
    }

    /// <summary>
    /// The player id a public key stands for: the first sixteen bytes of its SHA-256, in lower-case
    /// hex, so the same key is the same player on every server.
    /// </summary>
    public static string IdOf(byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        return Convert.ToHexStringLower(SHA256.HashData(publicKey).AsSpan(0, 16));
    }
}
