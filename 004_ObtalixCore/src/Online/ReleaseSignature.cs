using System.Security.Cryptography;

namespace Obtalix.Core.Online;

/// <summary>
/// Verifies a release package against the detached ECDSA signature the server publishes for it,
/// before anything is extracted or moved into place.
/// </summary>
public static class ReleaseSignature
{
    /// <summary><paramref name="publicKeyPem"/> is the published public key in PEM form;
    /// <paramref name="signature"/> is base64.</summary>
    public static bool Verify(Stream data, string signature, string publicKeyPem)
    {
        // A missing key or signature is treated the same as a failed check, not as an exception.
        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(signature))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature must have been made over a SHA-256 hash of the whole stream; the
            // stream is read from its current position.
            return ecdsa.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256);
        }
        // A malformed signature or an unparseable key stops this from installing — the same result as
        // one that does not match.
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            // Any other exception type still propagates to the caller.
            return false;
        }
    }
}
