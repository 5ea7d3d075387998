// Stand-in for the NetSparkleUpdater package, which is not served here: Ed25519 check of a
// downloaded file with NSec, against the base64 public key AppUpdater gives.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NSec.Cryptography;

namespace NetSparkleUpdater.SignatureVerifiers;

public class Ed25519Checker : ISignatureVerifier
{
    private readonly PublicKey _publicKey;

    /// <param name="mode">Only <see cref="SecurityMode.OnlyVerifySoftwareDownloads"/> exists: every download is checked.</param>
    /// <param name="publicKey">Base64 raw 32-byte Ed25519 public key.</param>
    /// <param name="publicKeyFile">Name of a key file; unused, since the key is always given.</param>
    public Ed25519Checker(SecurityMode mode, string publicKey, string publicKeyFile)
    {
        _publicKey = PublicKey.Import(SignatureAlgorithm.Ed25519, Convert.FromBase64String(publicKey), KeyBlobFormat.RawPublicKey);
    }

    /// <summary>True only when <paramref name="signature"/> (base64) is a valid Ed25519 signature of the file's bytes.</summary>
    public bool VerifySignatureOfFile(string? signature, string filePath)
    {
        if (string.IsNullOrWhiteSpace(signature))
            return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return false; }
        return SignatureAlgorithm.Ed25519.Verify(_publicKey, File.ReadAllBytes(filePath), sig);
    }
}
