/*
 * Wraps Velopack's HTTP downloader so the release index reaches the updater only after its
 * detached signature verifies. A string or byte download of a URL whose path ends in the release
 * index path triggers a second request for the signature file. That signature is hex-decoded and
 * checked against the manifest text using the key from Unseal. A mismatch throws
 * InvalidDataException, and the manifest is not returned. Whole-file downloads pass straight
 * through without a check. One shared Instance routes every request through a single inner
 * downloader.
 */
using System.IO;
using System.Text;
using Cylanex.Core;
using Velopack.Sources;

namespace Licensing;

/// <summary>
/// Velopack update transport: serves release assets through the standard HTTP downloader
/// and verifies the release manifest against the signature published beside it before
/// exposing it.
/// </summary>
internal sealed partial class VerifiedDownloader : IFileDownloader
{
    public static readonly VerifiedDownloader Instance = new();

    private static readonly byte[] EncryptedToken =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    private readonly HttpClientFileDownloader _inner = new();

    private static byte[] Unseal()
    {
        var key = new byte[EncryptedToken.Length];
        for (int i = 0; i < key.Length; i++)
            key[i] = (byte)(EncryptedToken[i] ^ (41 * i + 197));
        return key;
    }

    /// <summary>
    /// Each call rebuilds the key through Unseal and passes it with the content and signature to
    /// the three-argument overload.
    /// </summary>
    internal static bool SignatureMatches(string content, byte[] signature)
        => SignatureMatches(content, signature, Unseal());

    private static bool IsManifestUrl(string url)
    {
        // Only absolute URLs can be recognized. The comparison ignores case, excludes the query
        // string, and drops the configured path's leading slash so it matches as a suffix of the
        // request path.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.AbsolutePath.EndsWith(CylanexInfo.ReleaseIndexPath.TrimStart('/'), StringComparison.OrdinalIgnoreCase);
    }

    public Task DownloadFile(string url, string targetFile, Action<int> progress,
        IDictionary<string, string> headers, double timeout, CancellationToken cancelToken)
        => _inner.DownloadFile(url, targetFile, progress, headers, timeout, cancelToken);

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string> headers, double timeout)
    {
        var bytes = await _inner.DownloadBytes(url, headers, timeout);
        // The bytes are decoded as UTF-8 only for the check. The caller still gets the original
        // bytes, and only after verification succeeds.
        if (IsManifestUrl(url))
            await VerifyManifestAsync(url, Encoding.UTF8.GetString(bytes), headers, timeout);
        return bytes;
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string> headers, double timeout)
    {
        var s = await _inner.DownloadString(url, headers, timeout);
        if (IsManifestUrl(url))
            await VerifyManifestAsync(url, s, headers, timeout);
        return s;
    }

    // Fetches the manifest's hex-encoded signature (same path plus the signature suffix)
    // and rejects the manifest unless it verifies against the pinned key.
    private async Task VerifyManifestAsync(string url, string manifestJson, IDictionary<string, string> headers, double timeout)
    {
        var sigUrl = new UriBuilder(url);
        // Appending to Path keeps the scheme, host, port and query, so the signature is fetched
        // from beside the manifest with the suffix added to its file name.
        sigUrl.Path += CylanexInfo.ReleaseManifestSignSuffix;

        bool valid;
        try
        {
            var sigHex = await _inner.DownloadString(sigUrl.Uri.ToString(), headers, timeout);
            // Trim removes surrounding whitespace, such as a trailing newline, before hex
            // decoding.
            var sig = Convert.FromHexString(sigHex.Trim());
            valid = SignatureMatches(manifestJson, sig);
        }
        catch (FormatException)
        {
            // Only a FormatException from Convert.FromHexString, caused by non-hex characters or
            // an odd number of digits, becomes a rejection. Failures of the signature request
            // itself propagate to the caller unchanged.
            valid = false;
        }

        if (!valid)
        {
            // The host is logged before throwing so a rejected update can be traced, and the
            // exception message is a fixed code.
            Diag.Event("manifest signature invalid", sigUrl.Host);
            throw new InvalidDataException("release_manifest_signature_invalid");
        }
    }
}
