using System.Security.Cryptography;

namespace FentaTec.Net.Identity;

/// <summary>
/// An identity on an ECDSA key over NIST P-256: the public key goes out as the uncompressed point
/// (65 bytes, 0x04 then X and Y) and a signature as r then s (64 bytes), over the SHA-256 of the
/// signed data.
/// </summary>
public sealed class EcdsaPlayerIdentity : IPlayerIdentity
{
    private static readonly Lazy<bool> Supported = new(() =>
    {
        try
        {
            using var probe = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return true;
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            return false;
        }
    });

    private readonly ECDsa _key;

    private EcdsaPlayerIdentity(ECDsa key)
    {
        _key = key;
        ECParameters parameters = key.ExportParameters(false);
        PublicKey = [0x04, .. parameters.Q.X!, .. parameters.Q.Y!];
    }

    /// <summary>Whether the platform's cryptography offers ECDSA over P-256.</summary>
    public static bool IsSupported => Supported.Value;

    /// <summary>A fresh key pair that lives only as long as this program: a new player each run.</summary>
    public static EcdsaPlayerIdentity CreateEphemeral() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <inheritdoc />
    public bool IsReady => true;

    /// <inheritdoc />
    public byte[] PublicKey { get; }

    /// <inheritdoc />
    public Task<byte[]> SignAsync(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Task.FromResult(_key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }
}
