using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Cylanex.App;
using Cylanex.Core;
using Cylanex.Licensing;
using Licensing;

namespace Cylanex.Tests;

public class LicensingTests
{
    [Fact]
    public void Without_a_stored_licence_nothing_is_valid_and_a_refused_import_stores_nothing()
    {
        var manager = new LicenseManager();
        Assert.False(manager.HasStoredLicense);
        Assert.NotEqual(LicenseState.Valid, manager.Current.State);
        Assert.False(LicenseRenewalService.NeedsRefresh(manager.Current));

        var result = manager.ImportRecovered("not a licence");

        Assert.False(result.Success);
        Assert.Equal(CaseLetter.UpperB, result.Status);
        Assert.False(File.Exists(CylanexPaths.In("license")));
        Assert.False(manager.HasStoredLicense);
    }

    [Fact]
    public void NeedsRefresh_only_for_a_valid_licence_in_grace_or_near_its_expiry()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.False(LicenseRenewalService.NeedsRefresh(new(LicenseState.Expired, now.AddDays(5), false)));
        Assert.False(LicenseRenewalService.NeedsRefresh(new(LicenseState.Valid, null, true)));
        Assert.True(LicenseRenewalService.NeedsRefresh(new(LicenseState.Valid, now.AddDays(-3), true)));
        Assert.True(LicenseRenewalService.NeedsRefresh(new(LicenseState.Valid, now.AddDays(29), false)));
        Assert.False(LicenseRenewalService.NeedsRefresh(new(LicenseState.Valid, now.AddDays(31), false)));

        Assert.Equal(now.AddDays(14), LicenseRenewalService.RefreshDeadline(new(LicenseState.Valid, now, false)));
        Assert.Null(LicenseRenewalService.RefreshDeadline(new(LicenseState.Valid, null, false)));
    }

    [Fact]
    public void Only_410_with_the_logical_not_found_code_is_a_recover_signal()
    {
        Assert.True(LicenseRenewalService.IsRecoverSignal(410, "logical_license_not_found"));
        Assert.False(LicenseRenewalService.IsRecoverSignal(410, "license_not_found"));
        Assert.False(LicenseRenewalService.IsRecoverSignal(404, "logical_license_not_found"));
    }

    [Fact]
    public void The_signer_integrity_check_refuses_malformed_and_well_formed_licences_before_reading_them()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"));
        var file = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"{StringTable.ResourceString35()}\":\"{payload}\",\"{StringTable.ResourceString36()}\":\"{Convert.ToBase64String(new byte[64])}\"}}"));
        var wellFormed = StringTable.ResourceString43() + "\n" + file + "\n" + StringTable.ResourceString44();
        var manager = new LicenseManager();

        foreach (var body in new[] { "", "no markers at all", wellFormed })
        {
            Assert.Null(LicenseParser.TryParse(body, new string('0', 64), out var fail));
            Assert.Equal(CaseLetter.UpperB, fail);
            Assert.Equal(new LicenseImportResult(false, CaseLetter.UpperB), manager.ImportRecovered(body));
        }
    }

    [Fact]
    public void SecureConfigStore_refuses_to_save_without_a_valid_licence()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var store = new SecureConfigStore(new LicenseManager(), dir);

        Assert.False(store.Save([1, 2, 3]));
        Assert.Empty(Directory.GetFiles(dir));
        Assert.Null(store.Load());
    }
}

public class FingerprintCodecTests
{
    private static readonly string[] Keys =
    [
        StringTable.ResourceString0(), StringTable.ResourceString1(), StringTable.ResourceString2(),
        StringTable.ResourceString3(), StringTable.ResourceString4(),
    ];

    private static Dictionary<string, string> Values(string seed, params int[] keys) =>
        keys.ToDictionary(k => Keys[k], k => FingerprintCodec.ComputeKeyHash(Keys[k], seed + k));

    [Fact]
    public void A_blob_decodes_to_the_values_it_encodes()
    {
        var values = Values("machine", 0, 1, 2, 3, 4);
        Assert.True(FingerprintCodec.TryDecodeBlob(FingerprintCodec.EncodeBlob(values), out var decoded));
        Assert.Equal(values, decoded);
        Assert.Equal(FingerprintCodec.ComputeKeyHash(Keys[0], " Value "), FingerprintCodec.ComputeKeyHash(Keys[0], "VALUE"));
    }

    [Fact]
    public void Blobs_with_a_wrong_prefix_malformed_hash_or_no_known_claim_are_rejected()
    {
        var good = FingerprintCodec.EncodeBlob(Values("m", 0));
        Assert.False(FingerprintCodec.TryDecodeBlob(null, out _));
        Assert.False(FingerprintCodec.TryDecodeBlob("X" + good, out _));
        Assert.False(FingerprintCodec.TryDecodeBlob(StringTable.ResourceString32(), out _));
        Assert.False(FingerprintCodec.TryDecodeBlob(good + new string('A', 2100), out _));
        var upper = new Dictionary<string, string> { [Keys[0]] = new string('A', 32) };
        Assert.False(FingerprintCodec.TryDecodeBlob(FingerprintCodec.EncodeBlob(upper), out _));
        var unknown = new Dictionary<string, string> { ["other"] = new string('a', 32) };
        Assert.False(FingerprintCodec.TryDecodeBlob(FingerprintCodec.EncodeBlob(unknown), out _));
    }

    [Fact]
    public void Matching_needs_weighted_agreement_up_to_four()
    {
        var licence = Values("a", 0, 1, 2, 3, 4);
        // Only the two weight-1 keys shared: both must agree.
        Assert.True(FingerprintCodec.IsMatchingFingerprint(Values("a", 3, 4), licence));
        var oneDiffers = Values("a", 3, 4);
        oneDiffers[Keys[4]] = Values("b", 4)[Keys[4]];
        Assert.False(FingerprintCodec.IsMatchingFingerprint(oneDiffers, licence));
        // All shared: the weight-3 core key and one weight-1 key reach four.
        var machine = Values("b", 0, 1, 2, 3, 4);
        machine[Keys[0]] = licence[Keys[0]];
        machine[Keys[3]] = licence[Keys[3]];
        Assert.True(FingerprintCodec.IsMatchingFingerprint(machine, licence));
        machine[Keys[3]] = Values("b", 3)[Keys[3]];
        Assert.False(FingerprintCodec.IsMatchingFingerprint(machine, licence));
        Assert.False(FingerprintCodec.IsMatchingFingerprint(new Dictionary<string, string>(), licence));
    }
}

public class LicenseCheckerTests
{
    [Fact]
    public void A_trial_stamp_reads_back_from_its_file_and_expires_after_its_grace_or_a_set_back_clock()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var stamp = LicenseChecker.CreateStamp(dir, 1_000_000);

        Assert.Equal(stamp, LicenseChecker.LoadLatestStamp(dir));
        Assert.InRange(stamp.GraceSeconds, 86400, 86400 + 172800);
        Assert.False(stamp.IsExpiredAt(1_000_000));
        Assert.True(stamp.IsExpiredAt(1_000_000 + stamp.GraceSeconds));
        Assert.False(stamp.IsExpiredAt(1_000_000 - 86400));
        Assert.True(stamp.IsExpiredAt(1_000_000 - 86401));

        File.WriteAllBytes(Path.Combine(dir, StringTable.ResourceString86()), new byte[16]);
        Assert.Null(LicenseChecker.LoadLatestStamp(dir));
    }

    [Fact]
    public void An_unverified_install_starts_a_trial_that_is_not_yet_blocked()
    {
        // The result is cached for the process, so the check runs on the folder the program uses.
        Assert.False(LicenseChecker.IsBlocked(CylanexPaths.DataDir));
        Assert.True(File.Exists(CylanexPaths.In(StringTable.ResourceString86())));
    }

    private static byte[] PeImage(int length)
    {
        var image = new byte[length];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        BitConverter.TryWriteBytes(image.AsSpan(60), 64);
        BitConverter.TryWriteBytes(image.AsSpan(64), 17744u);
        BitConverter.TryWriteBytes(image.AsSpan(88), (ushort)267);
        for (var i = 232; i < length; i++) image[i] = (byte)i;
        return image;
    }

    private static byte[] Hash(byte[] image, string name)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(path, image);
        return LicenseChecker.HashFile(path);
    }

    [Fact]
    public void HashFile_of_a_PE_image_ignores_its_checksum_and_certificate_table()
    {
        var name = StringTable.ResourceString88();
        var image = PeImage(250);
        var withChecksum = (byte[])image.Clone();
        BitConverter.TryWriteBytes(withChecksum.AsSpan(152), 0x1234u);
        // Hashed as the image padded with zeros to a multiple of 8.
        Assert.Equal(SHA512.HashData(image.Concat(new byte[6]).ToArray()), Hash(withChecksum, name));

        var signed = PeImage(256).Concat(new byte[16]).ToArray();
        BitConverter.TryWriteBytes(signed.AsSpan(216), 256u);
        BitConverter.TryWriteBytes(signed.AsSpan(220), 16u);
        Assert.Equal(SHA512.HashData(PeImage(256)), Hash(signed, name));

        // A certificate entry that does not end the file makes the whole file hashed as it is.
        BitConverter.TryWriteBytes(signed.AsSpan(220), 8u);
        Assert.Equal(SHA512.HashData(signed), Hash(signed, name));
        Assert.Equal(SHA512.HashData(withChecksum), Hash(withChecksum, "other.bin"));
    }
}

public class LicensingHelpersTests
{
    [Fact]
    public void A_pin_verifies_only_against_its_own_hash_and_salt()
    {
        var (hash, salt) = PinHasher.CreatePinHash("1234");
        Assert.True(PinHasher.VerifyPin("1234", hash, salt));
        Assert.False(PinHasher.VerifyPin("1235", hash, salt));
        Assert.False(PinHasher.VerifyPin("1234", "", salt));
        Assert.False(PinHasher.VerifyPin("1234", "not base64!", salt));
        Assert.NotEqual(hash, PinHasher.CreatePinHash("1234").Hash);
    }

    [Fact]
    public void Refusal_codes_count_only_with_their_status_and_the_known_ones_are_stored_and_read_back()
    {
        Assert.Equal(StoreRefusalReason.InvalidExpired, RefusalReasonMapper.ParseReason(402, LaunchGateStatusCodes.RemoteInvalidExpired));
        Assert.Equal(StoreRefusalReason.TokenRevoked, RefusalReasonMapper.ParseReason(410, LaunchGateStatusCodes.RemoteTokenRevoked));
        Assert.Equal(StoreRefusalReason.CapacityReached, RefusalReasonMapper.ParseReason(409, LaunchGateStatusCodes.RemoteActivationCapacityReached));
        Assert.Equal(StoreRefusalReason.Failed, RefusalReasonMapper.ParseReason(409, LaunchGateStatusCodes.RemoteTokenRevoked));
        Assert.Equal(StoreRefusalReason.Failed, RefusalReasonMapper.ParseReason(402, null));

        foreach (var reason in new[] { StoreRefusalReason.InvalidExpired, StoreRefusalReason.TokenRevoked, StoreRefusalReason.CapacityReached })
        {
            RefusalReasonStore.SaveReason(reason);
            Assert.Equal(reason, RefusalReasonStore.LoadReason());
        }
        RefusalReasonStore.SaveReason(StoreRefusalReason.Failed);
        Assert.Equal(StoreRefusalReason.CapacityReached, RefusalReasonStore.LoadReason());
        RefusalReasonStore.DeleteReason();
        Assert.Null(RefusalReasonStore.LoadReason());
        Assert.Null(RefusalReasonStore.ParseReasonName(" unknown "));
    }

    [Fact]
    public void Server_statuses_map_to_licence_statuses()
    {
        Assert.Equal(LicenseClient.LicenseStatus.Suspended, LicenseClient.MapStatusCode(410, CylanexText.Header(0x1b)));
        Assert.Equal(LicenseClient.LicenseStatus.Unknown, LicenseClient.MapStatusCode(410, "other"));
        Assert.Equal(LicenseClient.LicenseStatus.Revoked, LicenseClient.MapStatusCode(404, CylanexText.Header(0x16)));
        Assert.Equal(LicenseClient.LicenseStatus.Conflict, LicenseClient.MapStatusCode(409, CylanexText.Header(0x23)));
        Assert.Equal(LicenseClient.LicenseStatus.Expired, LicenseClient.MapStatusCode(409, "other"));
        Assert.Equal(LicenseClient.LicenseStatus.Unknown, LicenseClient.MapStatusCode(409, null));
        Assert.Equal(LicenseClient.LicenseStatus.Forbidden, LicenseClient.MapStatusCode(403, CylanexText.Header(0x1c)));
        Assert.Equal(LicenseClient.LicenseStatus.Invalid, LicenseClient.MapStatusCode(422, "other"));
        Assert.Equal(LicenseClient.LicenseStatus.Unknown, LicenseClient.MapStatusCode(400, null));
        Assert.Equal(LicenseClient.LicenseStatus.RateLimited, LicenseClient.MapStatusCode(429, null));
    }
}
