using System.Security.Cryptography;

namespace Licensing;

/// <summary>
/// Turns a plaintext PIN into a storable (hash, salt) pair and verifies it again.
/// Only the base64 PBKDF2 derivation and the random salt are returned for storage.
/// </summary>
internal static class PinHasher
{
    /// <summary>
    /// Changing SaltSize, DerivedBytes, Iterations or the hash algorithm makes every stored PIN
    /// hash fail verification.
    /// </summary>
    private const int SaltSize = 16;
    private const int DerivedBytes = 32;
    private const int Iterations = 100_000;

    public static (string Hash, string Salt) CreatePinHash(string pin)
    {
        // A fresh salt per call means the same PIN gives a different stored pair each time.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Convert.ToBase64String(Derive(pin, salt));
        return (hash, Convert.ToBase64String(salt));
    }

    public static bool VerifyPin(string pin, string hash, string salt)
    {
        // With no stored hash or salt, no PIN verifies.
        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
        {
            return false;
        }

        try
        {
            var saltBytes = Convert.FromBase64String(salt);
            var expected = Convert.FromBase64String(hash);
            // FixedTimeEquals also returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(Derive(pin, saltBytes), expected);
        }
        catch
        {
            // Malformed base64 in storage counts as a mismatch.
            return false;
        }
    }

    private static byte[] Derive(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, DerivedBytes);
}
