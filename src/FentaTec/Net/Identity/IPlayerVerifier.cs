namespace FentaTec.Net.Identity;

/// <summary>Checks a challenge response against the key the request carried.</summary>
public interface IPlayerVerifier
{
    /// <param name="publicKey">The player's own key, exactly as the request carried it (see <see cref="IPlayerIdentity.PublicKey"/>).</param>
    /// <param name="data">The challenge response's signed components.</param>
    /// <param name="signature">The response's signature, for <paramref name="data"/> alone.</param>
    Task<bool> VerifyAsync(byte[] publicKey, byte[] data, byte[] signature);
}
