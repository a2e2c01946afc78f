/*
 * Validates and unpacks a signed license file. TryParse first runs LicenseChecker.VerifyFileHash
 * on the assembly that contains Ed25519Signer, then pulls the base64 body out from between the two
 * marker strings. It decodes the body into a JSON envelope and checks the Ed25519 signature over
 * the prefix joined with the still-encoded payload string. Only after that does it decode the
 * payload itself. Each outcome is reported through a CaseLetter value.
 */
using System;
using System.Text;
using System.Text.Json;
using App.Strings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Licensing;

/// <summary>
/// The prefix chosen from the file, the verified payload, and the raw signature bytes it was
/// checked against.
/// </summary>
internal sealed class SignedLicense
{
    public required string LicenseKey { get; init; }
    public required JsonElement Payload { get; init; }
    public required byte[] Signature { get; init; }
}

internal static class LicenseParser
{
    public static SignedLicense? TryParse(string licenseFile, string expectedSigningPublicKeyHex, out CaseLetter fail)
    {
        // fail keeps UpperA on success; UpperB marks a failed hash or signature check, LowerA a
        // malformed envelope, and LowerC any exception.
        fail = CaseLetter.UpperA;
        try
        {
            if (!LicenseChecker.VerifyFileHash(typeof(Ed25519Signer).Assembly.Location))
            {
                fail = CaseLetter.UpperB;
                return null;
            }

            var (prefix, b64) = ExtractPrefixAndPayload(licenseFile);
            if (b64 == null)
            {
                fail = CaseLetter.LowerA;
                return null;
            }

            using var file = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            var root0 = file.RootElement;
            var mpString = root0.GetProperty(StringTable.ResourceString35()).GetString() ?? StringTable.ResourceString14();
            var malg = root0.GetProperty(StringTable.ResourceString36()).GetString() ?? StringTable.ResourceString14();
            // A missing ResourceString37 property counts as equal to ResourceString38, so only a
            // present, different value is rejected.
            if ((root0.TryGetProperty(StringTable.ResourceString37(), out var algEl) ? algEl.GetString() : StringTable.ResourceString38()) != StringTable.ResourceString38())
            {
                fail = CaseLetter.LowerA;
                return null;
            }

            // The message that gets verified is the prefix, the separator and the payload string
            // in its base64 form, so changing either the payload or the prefix choice breaks the
            // signature.
            var sib = Encoding.UTF8.GetBytes(prefix + StringTable.ResourceString39() + mpString);
            var sigBytes = Convert.FromBase64String(malg);
            if (!VerifyEd25519(expectedSigningPublicKeyHex, sib, sigBytes))
            {
                fail = CaseLetter.UpperB;
                return null;
            }

            // The payload is decoded only after verification; Clone copies the element so it stays
            // valid once replyDoc is disposed at the end of this scope.
            using var replyDoc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(mpString)));
            var rootReply = replyDoc.RootElement;
            return new SignedLicense
            {
                LicenseKey = prefix,
                Payload = rootReply.Clone(),
                Signature = sigBytes,
            };
        }
        catch
        {
            // Catches missing envelope properties from GetProperty, bad base64 or hex, JSON
            // errors, and exceptions from the hash check.
            fail = CaseLetter.LowerC;
            return null;
        }
    }

    private static (string Prefix, string? Payload) ExtractPrefixAndPayload(string licenseFile)
    {
        licenseFile = licenseFile.Trim();
        // The prefix depends only on whether ResourceString40 occurs anywhere in the file,
        // ignoring case.
        var prefix = licenseFile.Contains(StringTable.ResourceString40(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.ResourceString42()
            : StringTable.ResourceString41();
        var begin = licenseFile.IndexOf(StringTable.ResourceString43(), StringComparison.Ordinal);
        var bodyStart = begin >= 0 ? licenseFile.IndexOf('\n', begin) : -1;
        var end = licenseFile.IndexOf(StringTable.ResourceString44(), StringComparison.Ordinal);
        // The body starts on the line after the begin marker; a missing begin marker, no newline
        // after it, a missing end marker, or an end marker that comes before the body yields a
        // null payload.
        if (bodyStart < 0 || end < 0 || end <= bodyStart)
            return (prefix, null);

        // Every occurrence of ResourceString45 and ResourceString46 in the body is replaced with
        // ResourceString14 before the final trim.
        var body = licenseFile.Substring(bodyStart + 1, end - bodyStart - 1)
            .Replace(StringTable.ResourceString45(), StringTable.ResourceString14())
            .Replace(StringTable.ResourceString46(), StringTable.ResourceString14())
            .Trim();
        return (prefix, body);
    }

    private static bool VerifyEd25519(string publicKeyHex, byte[] message, byte[] signature)
    {
        var signer = new Ed25519Signer();
        // Passing false to Init puts the signer in verify mode; the hex string is decoded as a raw
        // public key read from offset 0, and a malformed key throws into TryParse's catch.
        signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(publicKeyHex), 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.VerifySignature(signature);
    }
}
