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
    private static readonly byte[] Entropy = "cylanex-cfg"u8.ToArray();
    private readonly LicenseManager licenseManager;
    private readonly string filePath;

    public SecureConfigStore(LicenseManager licenseManager, string appDataDir = null)
    {
        this.licenseManager = licenseManager;
        string text = appDataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.
            ResourceString58());
        filePath = Path.Combine(text, StringTable.ResourceString76());
    }

    public bool Save(byte[] payload)
    {
        if (licenseManager.GetLicenseState().IsGone() || !licenseManager.IsValidStrict() || !licenseManager.TryGetSessionKey(out byte[] key))
        {
            return false;
        }

        try
        {
            byte[] array = RandomNumberGenerator.GetBytes(12);
            byte[] array2 = new byte[payload.Length];
            byte[] tag = new byte[16];
            var value = new AesGcm(key, 16);
            try
            {
                value.Encrypt(array, payload, array2, tag);
            }
            finally
            {
                ((IDisposable)value).Dispose();
            }

            byte[] array3 = new byte[28 + array2.Length];
            Buffer.BlockCopy(array, 0, array3, 0, 12);
            Buffer.BlockCopy(tag, 0, array3, 12, tag.Length);
            Buffer.BlockCopy(array2, 0, array3, 28, array2.Length);
            byte[] inArr = ProtectedData.Protect(array3, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            string text = filePath + StringTable.ResourceString77();
            File.WriteAllBytes(text, inArr);
            File.Move(text, filePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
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
            byte[] array = ProtectedData.Unprotect(File.ReadAllBytes(filePath), Entropy, DataProtectionScope.CurrentUser);
            if (array.Length < 28)
            {
                return null;
            }

            byte[] array2 = array[..12];
            byte[] array3 = array[12..28];
            byte[] array4 = array[28..];
            byte[] array5 = new byte[array4.Length];
            var value = new AesGcm(key, 16);
            try
            {
                value.Decrypt(array2, array4, array3, array5);
            }
            finally
            {
                ((IDisposable)value).Dispose();
            }

            return array5;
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
