using System.Runtime.CompilerServices;

namespace FentaTec.Net.Identity;

/// <summary>
/// A key pair a program holds and never transmits, used to sign challenge
/// responses.
/// </summary>
public interface IPlayerIdentity
{
    /// <summary>Whether <see cref="PublicKey"/> and <see cref="SignAsync"/> may be called yet.</summary>
    bool IsReady { get; }

    /// <summary>The public half of the key pair.</summary>
    byte[] PublicKey { get; }

    /// <summary>Signs a challenge response.</summary>
    /// <param name="data">The challenge response, already assembled.</param>
    Task<byte[]> SignAsync(byte[] data);
}
