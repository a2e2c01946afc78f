using System.Text;

namespace Licensing;

internal sealed partial class VerifiedDownloader
{
    /// <summary>Verifies the Ed25519 signature of the UTF-8 content; false for a malformed signature or key.</summary>
    private static bool SignatureMatches(string content, byte[] signature, byte[] key)
    {
        if (signature.Length != 64 || key.Length != 32)
            return false;
        try
        {
            return LicenseChecker.VerifySignature(key, Encoding.UTF8.GetBytes(content), signature);
        }
        catch
        {
            return false;
        }
    }
}
