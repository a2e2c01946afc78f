/*
 * Decides whether the app should be blocked: a signed manifest of file digests in the application
 * directory is checked first, and only if it fails does a time-limited trial stamp decide. The
 * stamp is kept both in a file and under a current-user registry key. IsBlocked drives the flow:
 * it calls VerifyManifest, which uses HashFile, VerifyFileHash and VerifySignature, and then
 * LoadLatestStamp or CreateStamp. It caches the answer in static fields guarded by syncRoot and
 * refreshes it on an Environment.TickCount64 schedule. BuildManifest produces the text format that
 * VerifyManifest parses.
 */
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Licensing;

internal static class LicenseChecker
{
    /// <summary>
    /// Issue time and grace use the units of the now passed to IsExpiredAt; IsBlocked passes Unix
    /// seconds.
    /// </summary>
    internal readonly record struct TrialStamp(long IssuedAtTicks, int GraceSeconds)
    {
        public bool IsExpiredAt(long now)
        {
            // Expired once the grace has run out, or when now lies more than 86400 before the
            // issue time, so a clock set back over a day also counts. Example: issued 1000 with
            // grace 90000 is expired at now 91000, not at 50000, and expired again at -90000.
            return now >= IssuedAtTicks + GraceSeconds || now < IssuedAtTicks - 86400;
        }
    }

    public const string ManifestFileName = "cylanex.manifest";

    public const string ManifestTag = "cylanex-manifest-v2";

    /// <summary>
    /// Names whose files HashFile hashes as PE images; all of them are also in AllowedFileNames.
    /// </summary>
    private static readonly string[] PeFileNames;

    /// <summary>
    /// Every name a manifest may list; VerifyManifest passes only if each appears exactly once.
    /// </summary>
    public static readonly string[] AllowedFileNames;

    public const string UiCacheFileName = "ui.cache";

    private const long StampTickMask = 3200680433612530673L;

    private const int StampGraceMask = 1372825287;

    private const uint StampCheckMask = 1511506921u;

    private static readonly byte[] ObfuscatedReleaseKey;

    /// <summary>
    /// 0 means not yet judged (or reading failed with an I/O or access error), 1 verified, 2
    /// failed; it is read and written only under syncRoot.
    /// </summary>
    private static int manifestState;

    /// <summary>
    /// TickCount64 deadline before which IsBlocked returns cachedBlocked without locking.
    /// </summary>
    private static long nextCheckTick;

    private static volatile bool cachedBlocked;

    private static readonly object syncRoot;

    static LicenseChecker()
    {
        PeFileNames = new[]
        {
            StringTable.ResourceString88(), StringTable.ResourceString89(), StringTable.ResourceString90(),
            StringTable.ResourceString91(), StringTable.ResourceString92(), StringTable.ResourceString93(),
            StringTable.ResourceString94(), StringTable.ResourceString95(), StringTable.ResourceString96(),
            StringTable.ResourceString97(), StringTable.ResourceString98(), StringTable.ResourceString99()
        };
        AllowedFileNames =
        [
            .. PeFileNames,
            StringTable.ResourceString100(), StringTable.ResourceString101(), StringTable.ResourceString102(),
            StringTable.ResourceString103(), StringTable.ResourceString104(), StringTable.ResourceString105(),
            StringTable.ResourceString106()
        ];
        ObfuscatedReleaseKey = new byte[32];
        syncRoot = new object();
    }

    /// <summary>
    /// Names outside PeFileNames are streamed whole through SHA-512. PE files are read into memory
    /// and, when the headers parse, hashed with the checksum and certificate directory entry zeroed
    /// and any certificate table at the end cut off, so those fields do not affect the digest; any
    /// failed header check falls back to hashing the raw bytes.
    /// </summary>
    public static byte[] HashFile(string i)
    {
        if (!PeFileNames.Contains(Path.GetFileName(i), StringComparer.OrdinalIgnoreCase))
        {
            using FileStream file = File.OpenRead(i);
            return SHA512.HashData(file);
        }

        byte[] array = File.ReadAllBytes(i);
        int num = array.Length;
        // Needs the 'MZ' DOS signature and room for the PE header offset stored at byte 60.
        if (array.Length >= 64 && array[0] == 77 && array[1] == 90)
        {
            int num2 = (int)BitConverter.ToUInt32(array, 60);
            // The offset must leave room for the 4-byte PE signature, the 20-byte file header and
            // the 2-byte optional-header magic.
            if (num2 > 0 && num2 <= array.Length - 24 - 2 && BitConverter.ToUInt32(array, num2) == 17744u)
            {
                int num3 = num2 + 24;
                ushort num4 = BitConverter.ToUInt16(array, num3);
                // Data directories start 112 bytes into a PE32+ optional header and 96 into a PE32
                // one; the certificate entry is the fifth, 32 bytes further on.
                int num5 = num3 + ((num4 == 523) ? 112 : 96) + 32; // security directory entry
                // 523 is the PE32+ magic and 267 the PE32 magic; any other value falls through to
                // a raw hash.
                if (num4 == 523 || num4 == 267)
                {
                    if (num5 + 8 <= array.Length)
                    {
                        uint num6 = BitConverter.ToUInt32(array, num5);
                        uint num7 = BitConverter.ToUInt32(array, num5 + 4);
                        if (num6 != 0 || num7 != 0)
                        {
                            // The certificate table must start after the directory entry, be
                            // 8-aligned, hold at least 8 bytes and end exactly at the end of the
                            // file; otherwise the unmodified file is hashed.
                            if (num6 < num5 + 8 || num6 % 8 != 0 || num7 < 8 || (long)num6 + num7 != num)
                            {
                                return SHA512.HashData(array);
                            }

                            // Hashing stops where the certificate table begins.
                            num = (int)num6;
                        }

                        Array.Clear(array, num3 + 64, 4); // CheckSum
                        Array.Clear(array, num5, 8);
                        // Zero-pads to a multiple of 8, so a 1001-byte length becomes 1008; a
                        // length cut at the table is already aligned by the check above.
                        if (num % 8 != 0)
                        {
                            Array.Resize(ref array, checked(num + (8 - num % 8)));
                            num = array.Length;
                        }

                        return SHA512.HashData(array.AsSpan(0, num));
                    }
                }
            }
        }

        return SHA512.HashData(array);
    }

    /// <summary>
    /// Writes a header line, then one "name digest" line per entry in the given order, each ending
    /// in '\n'.
    /// </summary>
    public static string BuildManifest(IEnumerable<(string Name, string Digest)> entries)
    {
        StringBuilder stringBuilder = new StringBuilder(StringTable.ResourceString79()).Append('\n');
        foreach (var item in entries)
        {
            string item2 = item.Name;
            string item3 = item.Digest;
            stringBuilder.Append(item2).Append(' ').Append(item3)
                .Append('\n');
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Steps run in order and the first failure returns false: the manifest must exist, a second
    /// file must pass VerifyFileHash, and the text must start with the header and contain the
    /// marker. Then a 64-byte Ed25519 signature must cover the body, and every listed file is
    /// checked on disk.
    /// </summary>
    public static bool VerifyManifest(string protectedDir, byte[] publicKey)
    {
        string text = Path.Combine(protectedDir, StringTable.ResourceString80());
        if (!IsFile(text))
        {
            return false;
        }

        if (!VerifyFileHash(Path.Combine(protectedDir, StringTable.ResourceString81())))
        {
            return false;
        }

        string text2 = File.ReadAllText(text);
        // The signed body runs up to and including the character at num, and the hex signature is
        // read from five characters past num to the end.
        int num = text2.LastIndexOf(StringTable.ResourceString82(), StringComparison.Ordinal);
        if (num < 0 || !text2.StartsWith(StringTable.ResourceString83(), StringComparison.Ordinal))
        {
            return false;
        }

        string text3 = text2[..(num + 1)];
        byte[] array;
        try
        {
            array = Convert.FromHexString(text2[(num + 5)..].Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        if (array.Length != 64 || !VerifySignature(publicKey, Encoding.UTF8.GetBytes(text3), array))
        {
            return false;
        }

        HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Skip(1) drops the header line; empty lines, such as the one after the final '\n', are
        // ignored.
        foreach (string item in text3.Split('\n').Skip(1))
        {
            if (item.Length == 0)
            {
                continue;
            }

            // Splitting at the last space lets names contain spaces; a line with no space, or one
            // that starts with its only space, fails.
            int num2 = item.LastIndexOf(' ');
            if (num2 <= 0)
            {
                return false;
            }

            string name = item[..num2];
            // An unknown name, or a name repeated in any letter case, rejects the whole manifest.
            if (!AllowedFileNames.Contains(name, StringComparer.OrdinalIgnoreCase) || !hashSet.Add(name))
            {
                return false;
            }

            string text4 = Path.Combine(protectedDir, name);
            if (!IsFile(text4))
            {
                return false;
            }

            // Digests are compared case-insensitively against the uppercase hex from HashFile.
            if (!string.Equals(Convert.ToHexString(HashFile(text4)), item[(num2 + 1)..],
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Every allowed name must also have been listed, so a manifest that omits a file fails.
        return AllowedFileNames.All(hashSet.Contains);
    }

    /// <summary>
    /// Returns false for missing paths and for directories; other exceptions, such as access
    /// errors, reach the caller.
    /// </summary>
    private static bool IsFile(string i)
    {
        try
        {
            return (File.GetAttributes(i) & FileAttributes.Directory) == 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    internal static bool VerifyFileHash(string dll)
    {
        if (!IsFile(dll))
        {
            return false;
        }

        using FileStream file = File.OpenRead(dll);
        // Convert.ToHexString yields uppercase and == is ordinal, so the stored digest must match
        // in uppercase.
        return Convert.ToHexString(SHA256.HashData(file)) == StringTable.ResourceString84();
    }

    public static bool VerifySignature(byte[] key, byte[] input, byte[] sig)
    {
        Ed25519Signer ed25519Signer = new Ed25519Signer();
        // Reads a 32-byte Ed25519 public key from offset 0 of key.
        ed25519Signer.Init(forSigning: false, new Ed25519PublicKeyParameters(key, 0));
        ed25519Signer.BlockUpdate(input, 0, input.Length);
        return ed25519Signer.VerifySignature(sig);
    }

    private static string GetRegistryValueName(string i)
    {
        // A fixed prefix plus the first 6 bytes of SHA-256 over the lowercased path gives 12 hex
        // characters, so paths that differ only in case share one value.
        return StringTable.ResourceString85() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(i.ToLowerInvariant())), 0, 6);
    }

    /// <summary>
    /// Layout of the 16 bytes: 0-7 hold the issue time XORed with StampTickMask, 8-11 the grace
    /// XORed with StampGraceMask, and 12-15 a check word made by XORing the issue time's low and
    /// high halves, the grace and StampCheckMask.
    /// </summary>
    private static byte[] EncodeStamp(TrialStamp stamp)
    {
        byte[] array = new byte[16];
        BitConverter.TryWriteBytes(array.AsSpan(0), stamp.IssuedAtTicks ^ StampTickMask);
        BitConverter.TryWriteBytes(array.AsSpan(8), stamp.GraceSeconds ^ StampGraceMask);
        BitConverter.TryWriteBytes(array.AsSpan(12), (uint)stamp.IssuedAtTicks ^ (uint)(stamp.IssuedAtTicks >> 32) ^ (uint)stamp.GraceSeconds ^ StampCheckMask);
        return array;
    }

    private static TrialStamp? DecodeStamp(byte[] i)
    {
        if (i == null || i.Length != 16)
        {
            return null;
        }

        long num = BitConverter.ToInt64(i, 0) ^ StampTickMask;
        int num2 = BitConverter.ToInt32(i, 8) ^ StampGraceMask;
        // Recomputes the check word from the unmasked fields; if any byte was altered, the words
        // differ and the stamp is treated as absent.
        if ((int)BitConverter.ToUInt32(i, 12) != ((int)((uint)num ^ (uint)(num >> 32)) ^ num2 ^ (int)StampCheckMask))
        {
            return null;
        }

        return new TrialStamp(num, num2);
    }

    /// <summary>
    /// Any read or decode failure, including a missing file, yields null.
    /// </summary>
    private static TrialStamp? LoadStampFromFile(string i)
    {
        try
        {
            return DecodeStamp(File.ReadAllBytes(Path.Combine(i, StringTable.ResourceString86())));
        }
        catch
        {
            return null;
        }
    }

    private static TrialStamp? LoadStampFromRegistry(string i)
    {
        try
        {
            using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringTable.ResourceString87());
            // A missing key, a missing value or a non-binary value reaches DecodeStamp as null and
            // yields null.
            return DecodeStamp(registryKey?.GetValue(GetRegistryValueName(i)) as byte[]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When both sources hold a stamp, the earlier issue time wins; for example, file 2000 and
    /// registry 1500 give 1500. Otherwise whichever exists is returned, or null.
    /// </summary>
    internal static TrialStamp? LoadLatestStamp(string i)
    {
        TrialStamp? stamp = LoadStampFromFile(i);
        TrialStamp? stamp2 = LoadStampFromRegistry(i);
        if (stamp.HasValue)
        {
            TrialStamp stamp3 = stamp.GetValueOrDefault();
            if (stamp2.HasValue)
            {
                TrialStamp stamp4 = stamp2.GetValueOrDefault();
                if (stamp3.IssuedAtTicks > stamp4.IssuedAtTicks)
                {
                    return stamp4;
                }

                return stamp3;
            }
        }

        TrialStamp? stamp5 = stamp;
        if (!stamp5.HasValue)
        {
            return stamp2;
        }

        return stamp5;
    }

    internal static TrialStamp CreateStamp(string i, long v)
    {
        // GetInt32(172800) returns 0 to 172799, so the grace is one to just under three days in
        // seconds.
        TrialStamp stamp = new TrialStamp(v, 86400 + RandomNumberGenerator.GetInt32(172800));
        byte[] array = EncodeStamp(stamp);
        // The file and registry writes fail silently and independently of each other; the stamp is
        // returned either way.
        try
        {
            Directory.CreateDirectory(i);
            File.WriteAllBytes(Path.Combine(i, StringTable.ResourceString86()), array);
        }
        catch
        {
        }

        try
        {
            using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(StringTable.ResourceString87());
            registryKey.SetValue(GetRegistryValueName(i), array, RegistryValueKind.Binary);
        }
        catch
        {
        }

        return stamp;
    }

    private static byte[] GetReleaseKey()
    {
        byte[] array = new byte[ObfuscatedReleaseKey.Length];
        for (int i = 0; i < array.Length; i++)
        {
            // Each byte is XORed with 61*i+145 truncated to a byte: index 0 uses 145, index 1 uses
            // 206, and index 2 uses 267, which wraps to 11.
            array[i] = (byte)(ObfuscatedReleaseKey[i] ^ (61 * i + 145));
        }

        return array;
    }

    /// <summary>
    /// i is the directory holding the stamp file and the path that keys the registry value.
    /// </summary>
    public static bool IsBlocked(string i)
    {
        long tickCount = Environment.TickCount64;
        // Lock-free fast path while the cached result is still fresh.
        if (tickCount < Volatile.Read(ref nextCheckTick))
        {
            return cachedBlocked;
        }

        lock (syncRoot)
        {
            // Checked again under the lock, so threads queued behind the first one reuse its
            // result.
            if (tickCount < nextCheckTick)
            {
                return cachedBlocked;
            }

            // Only state 0 triggers verification, so a verdict of 1 or 2 lasts for the process
            // lifetime; I/O and access errors leave the state at 0, and a later check retries.
            if (manifestState == 0)
            {
                try
                {
                    manifestState = (VerifyManifest(AppContext.BaseDirectory, GetReleaseKey()) ? 1 : 2);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            bool result = false;
            // Only a failed manifest consults the trial; a verified or still undecided manifest
            // leaves the result false.
            if (manifestState == 2)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                long v = now.ToUnixTimeSeconds();
                TrialStamp? stamp = LoadLatestStamp(i);
                // A stamp created here is issued at now with a grace of at least 86400, so it is
                // never expired on this call.
                TrialStamp stamp2 = stamp ?? CreateStamp(i, v);
                result = stamp2.IsExpiredAt(v);
            }

            cachedBlocked = result;
            // The next check comes in 60000 ms while the state is undecided and in 600000 ms
            // otherwise; cachedBlocked is written first, so the fast path never pairs a new
            // deadline with an old result.
            Volatile.Write(ref nextCheckTick, tickCount + ((manifestState == 0) ? 60000 : 600000));
            return result;
        }
    }
}
