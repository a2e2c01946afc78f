/*
 * Keeps one UTC instant in a DPAPI-protected 8-byte file under the given directory. GetLastSeen
 * returns null for a missing, undecryptable, wrong-sized or out-of-range file. SetLastSeen writes
 * through a side file and ignores any failure.
 */
using System.Security.Cryptography;
using App.Strings;

namespace Licensing;

internal sealed class SeenTimestampStore
{
    private static readonly byte[] Entropy = "cylanex-seen"u8.ToArray();
    private readonly string filePath;

    public SeenTimestampStore(string protectedDir)
    {
        filePath = Path.Combine(protectedDir, StringTable.ResourceString78());
    }

    public DateTimeOffset? GetLastSeen()
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(filePath), Entropy, DataProtectionScope.CurrentUser);
            if (data.Length != 8)
            {
                return null;
            }

            long ticks = BitConverter.ToInt64(data, 0);
            // Ticks outside DateTime's range become null before the DateTimeOffset is built.
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
            {
                return null;
            }

            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch
        {
            return null;
        }
    }

    public void SetLastSeen(DateTimeOffset value)
    {
        try
        {
            // Only UtcTicks are stored, so the offset is dropped and GetLastSeen returns the same
            // instant at offset zero.
            byte[] data = ProtectedData.Protect(BitConverter.GetBytes(value.UtcTicks), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            string tempPath = filePath + StringTable.ResourceString77();
            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
        }
    }
}
