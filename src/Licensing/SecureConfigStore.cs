/*
 * Save and Load share one file in a per-user data folder. Save refuses unless the LicenseManager
 * reports a live, strictly valid license and supplies a session key, while Load needs only the
 * session key. Both zero the key buffer they received once they are done with it.
 */
using System.Security.Cryptography;
using Cylanex.Licensing;
using App.Strings;

namespace Licensing;

/// <summary>
///     Persists the AES-256-GCM-encrypted product configuration, additionally wrapped with DPAPI for
///     the current user. Any failure reads as null, like an unconfigured install.
/// </summary>
internal sealed class SecureConfigStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Extra DPAPI entropy; Load must pass the same bytes, or Unprotect throws and null is
    /// returned.
    /// </summary>
    private static readonly byte[] Entropy = "cylanex-cfg"u8.ToArray();
    private readonly LicenseManager licenseManager;
    private readonly string filePath;

    /// <summary>
    /// appDataDir replaces the default application-data subfolder.
    /// </summary>
    public SecureConfigStore(LicenseManager licenseManager, string appDataDir = null)
    {
        this.licenseManager = licenseManager;
        string dataDir = appDataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.
            ResourceString58());
        filePath = Path.Combine(dataDir, StringTable.ResourceString76());
    }

    public bool Save(byte[] payload)
    {
        if (licenseManager.GetLicenseState().IsGone() || !licenseManager.IsValidStrict() || !licenseManager.TryGetSessionKey(out byte[] key))
        {
            return false;
        }

        try
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] ciphertext = new byte[payload.Length];
            byte[] tag = new byte[TagSize];
            // A key length that AesGcm rejects throws here, and Save returns false.
            var aes = new AesGcm(key, TagSize);
            try
            {
                aes.Encrypt(nonce, payload, ciphertext, tag);
            }
            finally
            {
                aes.Dispose();
            }

            // Blob layout: 12-byte nonce, 16-byte tag, then ciphertext the same length as the
            // payload.
            byte[] blob = new byte[NonceSize + TagSize + ciphertext.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
            Buffer.BlockCopy(tag, 0, blob, NonceSize, tag.Length);
            Buffer.BlockCopy(ciphertext, 0, blob, NonceSize + TagSize, ciphertext.Length);
            byte[] protectedBlob = ProtectedData.Protect(blob, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            // Writes to a side file and then moves it over the target, so the target is replaced
            // in one step rather than partly rewritten.
            string tempPath = filePath + StringTable.ResourceString77();
            File.WriteAllBytes(tempPath, protectedBlob);
            File.Move(tempPath, filePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every path once the key was obtained, including failures.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public byte[] Load()
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        if (!licenseManager.TryGetSessionKey(out byte[] key))
        {
            return null;
        }

        try
        {
            byte[] blob = ProtectedData.Unprotect(File.ReadAllBytes(filePath), Entropy, DataProtectionScope.CurrentUser);
            // Anything shorter than nonce plus tag cannot be a saved blob; exactly 28 bytes
            // decrypts to an empty payload.
            if (blob.Length < NonceSize + TagSize)
            {
                return null;
            }

            byte[] nonce = blob[..NonceSize];
            byte[] tag = blob[NonceSize..(NonceSize + TagSize)];
            byte[] ciphertext = blob[(NonceSize + TagSize)..];
            byte[] plaintext = new byte[ciphertext.Length];
            var aes = new AesGcm(key, TagSize);
            try
            {
                // A wrong key or altered bytes make Decrypt throw, and Load returns null.
                aes.Decrypt(nonce, ciphertext, tag, plaintext);
            }
            finally
            {
                aes.Dispose();
            }

            return plaintext;
        }
        catch
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Any failure, such as a missing directory, is ignored.
    /// </summary>
    public void Delete()
    {
        try
        {
            File.Delete(filePath);
        }
        catch
        {
        }
    }
}
