using Microsoft.Win32;

namespace Licensing;

/// <summary>This machine as the licence server knows it.</summary>
internal sealed class MachineIdentity
{
    /// <summary>The Windows MachineGuid; null when it cannot be read.</summary>
    public static string? GetMachineId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The hash of this machine's fingerprint values, sent to the licence server as machineHash.</summary>
    public string Id() => FingerprintCodec.ComputeDictionaryHash(Fingerprint.CollectValues());
}
