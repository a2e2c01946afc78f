using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cylanex.Core;
using Cylanex.Licensing;

namespace Cylanex.App;

/// <summary>
/// Renews already activated licenses through the license API.
/// </summary>
public sealed class LicenseRenewalService
{
    private static readonly TimeSpan ExpiryWindow = TimeSpan.FromDays(335);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan SuspendConfirmWindow = TimeSpan.FromHours(24);
    private static readonly TimeSpan GraceNoticeInterval = TimeSpan.FromDays(7);
    private static readonly TimeSpan Normality = TimeSpan.FromDays(30);

    /// <summary>True when a valid license sits in grace or close to its expiry
    /// and a renewal attempt is worth making.</summary>
    public static bool NeedsRefresh(LicenseInfo info)
    {
        if (info.State != LicenseState.Valid || info.Expiry is null)
            return false;
        // In grace, or with under 30 days left until expiry.
        return info.InGrace || info.Expiry.Value - DateTimeOffset.UtcNow < Normality;
    }

    /// <summary>The moment after which the license stops being honored offline.</summary>
    public static DateTimeOffset? RefreshDeadline(LicenseInfo info) =>
        info.Expiry?.Add(LicenseManager.OfflineGrace);

    private readonly LicenseManager license;
    private readonly Action onLicenseRefreshed;
    private readonly Action<string> notify;
    private readonly Func<Task<string?>>? storeKeyProvider;
    private readonly Func<Task<string?>>? storeReactivate;
    private readonly string statePath;
    private Timer? timer;
    private int running;

    /// <summary>
    /// <paramref name="storeKeyProvider"/> yields the Store token sent along when renewing a Store device;
    /// <paramref name="storeReactivate"/> yields a renewed license for Store installs.
    /// </summary>
    public LicenseRenewalService(
        LicenseManager license,
        Action onLicenseRefreshed,
        Action<string> notify,
        Func<Task<string?>>? storeKeyProvider = null,
        Func<Task<string?>>? storeReactivate = null)
    {
        this.license = license;
        this.onLicenseRefreshed = onLicenseRefreshed;
        this.notify = notify;
        this.storeKeyProvider = storeKeyProvider;
        this.storeReactivate = storeReactivate;
        statePath = Path.Combine(CylanexPaths.DataDir, "license-refresh.json");
    }

    public void Start()
    {
        // The first run waits a random 60–179 seconds after start, which spreads clients out
        // instead of having them all call the server at launch.
        TimeSpan firstRun = TimeSpan.FromSeconds(60 + Random.Shared.Next(0, 120));
        timer = new Timer(OnTick, null, firstRun, TimeSpan.FromHours(24));
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private void OnTick(object? state)
    {
        _ = TickAsync();
    }

    private async Task TickAsync()
    {
        // The daily timer can fire while a slow run is still going; the flag drops any overlapping
        // tick instead of running two renewals against the same state file.
        if (Interlocked.Exchange(ref running, 1) == 1)
            return;

        try
        {
            try
            {
                await RunOnceAsync();
            }
            catch (Exception ex)
            {
                Diag.Log(Diag.App, $"Ошибка: {ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            // Always cleared, even when RunOnceAsync throws, so a single failure does not block
            // every later tick.
            Interlocked.Exchange(ref running, 0);
        }
    }

    private async Task RunOnceAsync()
    {
        NoteMismatchedActivation();
        RenewalState state = LoadState();
        LicenseIdentity? identity = license.Identity;
        (RenewalAction action, string? payload) = Decide(identity, state);
        if (action == RenewalAction.None)
            return;

        NotifyWhenNearExpiry();
        // NotifyWhenNearExpiry wrote its own state to disk, so the copy loaded earlier is stale;
        // reloading keeps the grace notice time from being overwritten by the SaveState below.
        state = LoadState();

        // Do not attempt more often than RetryInterval.
        DateTime now = DateTime.UtcNow;
        if (state.LastAttemptUtc is { } last && now - last < RetryInterval)
            return;

        // The attempt is stamped and saved before the request, so a crash, timeout or exception
        // mid-request still counts toward RetryInterval.
        state.LastAttemptUtc = now;
        SaveState(state);
        using HttpClient http = new()
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        switch (action)
        {
            case RenewalAction.ByDevice:
                await RenewDeviceAsync(http, identity!, state);
                break;
            case RenewalAction.ByKey:
                await RenewByKeyAsync(http, payload!, state);
                break;
        }
    }

    /// <summary>What a renewal run should do, and with what payload.</summary>
    private enum RenewalAction
    {
        None,
        /// <summary>Renew this device's activation by its machine id.</summary>
        ByDevice,
        /// <summary>Renew by presenting the license key given as the payload.</summary>
        ByKey,
    }

    /// <summary>Picks the renewal action and its payload.</summary>
    private (RenewalAction Action, string? Payload) Decide(LicenseIdentity? identity, RenewalState state)
    {
        bool currentValid = license.Current.State == LicenseState.Valid;
        // A confirmed suspension takes precedence: while the current license is not valid, renewal
        // is retried with the key that was suspended, even without a device identity.
        if (!currentValid && state.SuspendedLicenseKey is { } suspendedKey && license.HasSuspendedLicense)
            return (RenewalAction.ByKey, suspendedKey);

        if (identity is null)
            return (RenewalAction.None, null);

        // A valid device activation: renew it once it is within ExpiryWindow of its expiry.
        if (currentValid && identity.IsV2 && identity.MachineId is not null &&
            identity.Expiry is { } saved)
        {
            // With ExpiryWindow at 335 days, a one-year activation becomes due about 30 days
            // before it expires; before that the run does nothing.
            return (saved - DateTimeOffset.UtcNow < ExpiryWindow ? RenewalAction.ByDevice : RenewalAction.None, null);
        }

        // Needs a key to present.
        if (identity.LicenseKey is null)
            return (RenewalAction.None, null);

        // A valid license without expiry: trade it for one with an expiry.
        if (currentValid && !identity.IsV2 && identity.Expiry is null)
            return (RenewalAction.ByKey, identity.LicenseKey);

        // A stored license that is not honored: try to renew it by key.
        return !currentValid && license.HasStoredLicense ? (RenewalAction.ByKey, identity.LicenseKey) : (RenewalAction.None, null);
    }

    private async Task RenewByKeyAsync(HttpClient http, string licenseKey, RenewalState state)
    {
        // Store installs are never sent to the reactivate endpoint; the renewed license comes from
        // storeReactivate, and a null result or no provider counts as a failure.
        if (license.Identity?.FromStore ?? false)
        {
            string? token = null;
            if (storeReactivate is not null)
                token = await storeReactivate();

            if (token is not null)
                ImportRecoveredKey(token, state, "store token");
            else
                RecordFailure(state, "нет токена Microsoft Store");
            return;
        }

        string body = JsonSerializer.Serialize(new
        {
            license_key = licenseKey,
            activation_code = license.ActivationCode,
        });

        string url = AppInfo.LicenseApiBase + "license/reactivate";

        using HttpResponseMessage response = await http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));

        if (response.IsSuccessStatusCode)
        {
            string responseBody = await response.Content.ReadAsStringAsync();
            ImportRecoveredKey(responseBody, state, "license");
            return;
        }

        string? error = await ErrorCodeAsync(response);
        if (IsRecoverSignal((int)response.StatusCode, error))
        {
            // The recover signal is taken as a suspension strike only when the key being renewed
            // is the stored license's own key; any other key, such as a remembered suspended one,
            // is logged as a plain failure.
            if (license.HasStoredLicense && licenseKey == license.Identity?.LicenseKey)
                RecordSuspendStrike(state);
            else
                RecordFailure(state, "recover HTTP 410");
            return;
        }

        RecordFailure(state, "license HTTP " + (int)response.StatusCode + " (" + (error ?? "no code") + ")");
    }

    private void ImportRecoveredKey(string body, RenewalState state, string label)
    {
        LicenseImportResult result = license.ImportRecovered(body);
        if (result.Success)
        {
            state.LastSuccessUtc = DateTime.UtcNow;
            // A success clears the failure count and any pending or confirmed suspension together,
            // so a later refusal starts a new 24-hour confirmation.
            state.FailCount = 0;
            state.FirstSuspendStrikeUtc = null;
            state.SuspendedLicenseKey = null;
            SaveState(state);

            Diag.Log(Diag.App, "License recovered via " + label + ", until " + license.Current.Expiry);
            onLicenseRefreshed();
        }
        else
        {
            RecordFailure(state, label + " rejected (" + result.Status + ")");
        }
    }

    private async static Task<string?> ErrorCodeAsync(HttpResponseMessage response)
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync();
            // An empty body or one over 512 characters yields no error code and is not parsed.
            if (body.Length is 0 or > 512)
                return null;

            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out JsonElement error)
                ? error.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only this exact pair counts as a suspension signal; any other 410 is treated as an ordinary
    /// failure.
    /// </summary>
    internal static bool IsRecoverSignal(int statusCode, string? error) =>
        statusCode == 410 && error == "logical_license_not_found";

    /// <summary>Renews this device's activation by its machine id.</summary>
    private async Task RenewDeviceAsync(HttpClient http, LicenseIdentity identity, RenewalState state)
    {
        string? storeToken = null;
        if (identity.FromStore && storeKeyProvider is not null)
        {
            // A failing Store token lookup must not block the renewal; the request goes out with a
            // null store_token.
            try { storeToken = await storeKeyProvider(); } catch { }
        }

        string body = JsonSerializer.Serialize(new
        {
            device_id = identity.MachineId,
            activation_code = license.ActivationCode,
            store_token = storeToken,
        });

        using HttpResponseMessage response = await http.PostAsync(AppInfo.LicenseApiBase + "license/recover",
            new StringContent(body, Encoding.UTF8, "application/json"));
        if (response.IsSuccessStatusCode)
        {
            ImportRecoveredKey(await response.Content.ReadAsStringAsync(), state, "recover device");
            return;
        }

        string? error = await ErrorCodeAsync(response);
        // When the server does not know the device, renewal falls back to the license key; with no
        // key, the run ends without recording a failure.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && error == "license_not_found")
        {
            Diag.Log(Diag.App, "Recover: сервер не знает этого лицензионного ключа.");
            if (identity.LicenseKey is not null)
                await RenewByKeyAsync(http, identity.LicenseKey, state);
            return;
        }

        if (IsRecoverSignal((int)response.StatusCode, error))
        {
            RecordSuspendStrike(state);
            return;
        }

        string detail = "recover HTTP " + (int)response.StatusCode + " (" + (error ?? "no code") + ")";
        RecordFailure(state, detail);
    }

    private void RecordSuspendStrike(RenewalState state)
    {
        DateTime now = DateTime.UtcNow;
        // A suspension counts only once the server has kept refusing for at least 24 hours since
        // the first strike; e.g. strikes at day 0 and day 0 + 6 h only record, a strike at day 1 +
        // 1 h confirms.
        if (state.FirstSuspendStrikeUtc is { } first && now - first >= SuspendConfirmWindow)
        {
            // Reset so that a later suspension starts a fresh 24-hour window.
            state.FirstSuspendStrikeUtc = null;
            // Remember which key earned this notice, so a *different* key can clear it.
            state.SuspendedLicenseKey = license.Identity?.LicenseKey;
            SaveState(state);

            Diag.Log(Diag.App, "License suspended (confirmed: renewals refused for 24 h)");
            license.MarkSuspended();
            notify(Loc.T("license.card.suspended"));
            onLicenseRefreshed();
            return;
        }

        // Keeps the earliest strike, so repeated strikes inside the window do not push the
        // confirmation further out.
        state.FirstSuspendStrikeUtc ??= now;
        SaveState(state);
        Diag.Log(Diag.App, "Renew: card suspended, revalidating in 24 h before notifying (license kept)");
    }

    /// <summary>
    /// Notifies once while a mismatched license is present; the note is cleared once the mismatch is gone.
    /// </summary>
    private void NoteMismatchedActivation()
    {
        RenewalState state = LoadState();
        // Once the mismatch is gone the note is cleared, so a later mismatch is reported again.
        if (!license.HasMismatchedLicense)
        {
            if (state.MismatchNoticedUtc is not null)
            {
                state.MismatchNoticedUtc = null;
                SaveState(state);
            }
            return;
        }

        // Only one notice per mismatch, no matter how many daily runs see it.
        if (state.MismatchNoticedUtc is not null)
            return;

        state.MismatchNoticedUtc = DateTime.UtcNow;
        SaveState(state);
        Diag.Log(Diag.App, "License key mismatch");
        notify(Loc.T("license.mismatch"));
    }

    private void RecordFailure(RenewalState state, string detail)
    {
        state.FailCount++;
        SaveState(state);
        Diag.Log(Diag.App, "Renew rejected (" + detail + ", consecutive " + state.FailCount + ")");
    }

    /// <summary>
    /// Reminds the user, at most once per <see cref="GraceNoticeInterval"/>, that the license needs
    /// a refresh before its offline deadline.
    /// </summary>
    private void NotifyWhenNearExpiry()
    {
        if (!NeedsRefresh(license.Current))
            return;

        RenewalState state = LoadState();
        DateTime now = DateTime.UtcNow;
        // At most one reminder every 7 days, even though the check runs daily.
        if (state.LastGraceNoticeUtc is { } last && now - last < GraceNoticeInterval)
            return;

        state.LastGraceNoticeUtc = now;
        SaveState(state);
        // NeedsRefresh has already ensured Expiry is set, so the deadline is not null here.
        notify(Loc.T("license.grace", RefreshDeadline(license.Current)!.Value.LocalDateTime.ToString("d", CultureInfo.CurrentUICulture)));
    }

    private RenewalState LoadState()
    {
        try
        {
            return File.Exists(statePath)
                ? JsonSerializer.Deserialize<RenewalState>(File.ReadAllText(statePath)) ?? new RenewalState()
                : new RenewalState();
        }
        catch
        {
            return new RenewalState();
        }
    }

    private void SaveState(RenewalState state)
    {
        // Write failures are ignored, so throttling and suspension tracking may not survive a
        // restart.
        try
        {
            Directory.CreateDirectory(CylanexPaths.DataDir);
            File.WriteAllText(statePath, JsonSerializer.Serialize(state));
        }
        catch
        {
        }
    }

    private sealed class RenewalState
    {
        public DateTime? LastAttemptUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
        public DateTime? FirstSuspendStrikeUtc { get; set; }
        public DateTime? LastGraceNoticeUtc { get; set; }
        public DateTime? MismatchNoticedUtc { get; set; }
        public int FailCount { get; set; }
        public string? SuspendedLicenseKey { get; set; }
    }
}
