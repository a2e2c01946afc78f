using System.Diagnostics;
using System.Windows;
using AudioInternal;
using Cylanex.Core;
using Cylanex.Licensing;
using Licensing;
using Strings;
using Velopack;
using Velopack.Sources;

namespace Cylanex.App;

/// <summary>
/// The tray program: holds the single instance, answers restore-all requests, keeps the licence
/// renewed, retries deferred restores when the session comes back and checks for updates.
/// </summary>
public partial class App : Application
{
    private static readonly TimeSpan UpdateResultShownFor = TimeSpan.FromSeconds(8);

    private Mutex? instanceMutex;
    private LicenseManager license = null!;
    private LicenseRenewalService? renewal;
    private SessionWatcher? watcher;
    private System.Windows.Forms.NotifyIcon? trayIcon;

    public static new App Current => (App)Application.Current;

    public AppConfig Config { get; } = AppConfig.Load();

    /// <summary>Set by the hiding engine, which is not part of this source.</summary>
    public bool GhostActive { get; internal set; }

    /// <summary>Set by the hiding engine, which is not part of this source.</summary>
    internal bool GhostSurfaceProtected { get; set; }

    /// <summary>Null only while no update check runs; text during a manual check, "" during a background one.</summary>
    public string? UpdateStatus { get; private set; }

    public event Action<string?>? UpdateStatusChanged;

    public bool IsGhostSurfaceProtected() => GhostSurfaceProtected;

    internal MachineIdentity Machine() => new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        instanceMutex = new Mutex(true, HookLogStrings.H(), out var createdNew);
        if (!createdNew)
        {
            instanceMutex.Dispose();
            instanceMutex = null;
            Shutdown();
            return;
        }

        new Thread(ServeRestoreRequests) { IsBackground = true }.Start();
        license = new LicenseManager();
        renewal = new LicenseRenewalService(license, () => Dispatcher.BeginInvoke(ShowEdition),
            text => Dispatcher.BeginInvoke(() => trayIcon?.ShowBalloonTip(10_000, "Cylanex", text, System.Windows.Forms.ToolTipIcon.Info)));
        renewal.Start();
        watcher = new SessionWatcher(() => RecoveryService.RecoverAndClear(new RecoveryJournal(null)));
        CreateTrayIcon();
        _ = CheckForUpdatesAsync(false);
    }

    /// <summary>Restore-all from another start: restores everything, then confirms on the done event.</summary>
    private static void ServeRestoreRequests()
    {
        using var request = new EventWaitHandle(false, EventResetMode.AutoReset, HookLogStrings.i());
        while (request.WaitOne())
        {
            try
            {
                RecoveryService.RecoverAndClear(new RecoveryJournal(null));
            }
            catch (Exception ex)
            {
                Diag.Log(Diag.App, "Restore-all failed: " + ex.GetType().Name);
            }
            using var done = new EventWaitHandle(false, EventResetMode.AutoReset, HookLogStrings.J());
            done.Set();
        }
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("tray.about"), null, (_, _) => ShowFromTray(new AboutWindow()));
        menu.Items.Add(Loc.T("tray.offlineApps"), null, (_, _) => ShowFromTray(new OfflineAppsWindow(
            () => OfflineAppsWindow.FilterRules(Config.Rules, RunningExePaths()), Config.RemoveRules)));
        menu.Items.Add(Loc.T("tray.ghostPreview"), null, (_, _) => ShowGhostPreview());
        menu.Items.Add(Loc.T("tray.exit"), null, (_, _) => ExitFromTray());
        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        ShowEdition();
    }

    private void ShowEdition()
    {
        if (trayIcon != null)
        {
            var text = "Cylanex – " + GetEditionText();
            trayIcon.Text = text.Length > 127 ? text[..127] : text;
        }
    }

    private static void ShowFromTray(Window window)
    {
        WindowHelper.ShowTopmost(window);
        window.Show();
    }

    /// <summary>The preview needs a shown owner window; an invisible one stands in while it is open.</summary>
    private static void ShowGhostPreview()
    {
        var owner = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Opacity = 0,
            ShowInTaskbar = false, ShowActivated = false, Width = 1, Height = 1,
        };
        owner.Show();
        try
        {
            GhostPreviewWindow.ShowFor(owner);
        }
        finally
        {
            owner.Close();
        }
    }

    private static List<string> RunningExePaths()
    {
        var paths = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                paths.Add(ProcessNameLookup.ResolveProcessName((uint)process.Id).path);
        }
        return paths;
    }

    private void ExitFromTray()
    {
        watcher?.Dispose();
        renewal?.Stop();
        trayIcon?.Dispose();
        instanceMutex?.ReleaseMutex();
        instanceMutex?.Dispose();
        Shutdown();
    }

    public string GetEditionText()
    {
        var info = license.Current;
        return info.State switch
        {
            LicenseState.Valid when info.InGrace =>
                Loc.T("edition.grace", LicenseRenewalService.RefreshDeadline(info)?.LocalDateTime.ToString("d")),
            LicenseState.Valid => Loc.T("edition.licensed", license.Licensee?.GetLicenseeName() ?? ""),
            LicenseState.Expired => Loc.T("edition.expired"),
            LicenseState.Suspended => Loc.T("license.card.suspended"),
            _ => Loc.T("edition.unlicensed"),
        };
    }

    public static void OpenStoreReview()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-windows-store://review/?ProductId=" + AppInfo.StoreProductId)
                { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the update feed through VerifiedDownloader, which refuses a release index whose
    /// signature does not verify. A found update is applied: at once after a manual check, at
    /// exit after a background one. The outcome stays in the status for a few seconds.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual)
    {
        if (UpdateStatus != null)
            return;

        SetUpdateStatus(manual ? Loc.T("update.checking") : "");
        string? outcome;
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(AppInfo.UpdateUrl, VerifiedDownloader.Instance));
            var update = await manager.CheckForUpdatesAsync();
            outcome = manual && update == null ? Loc.T("update.none") : null;
            if (update != null)
            {
                if (manual) SetUpdateStatus(Loc.T("update.downloading"));
                await manager.DownloadUpdatesAsync(update);
                if (manual)
                    manager.ApplyUpdatesAndRestart(update);
                else
                    manager.WaitExitThenApplyUpdates(update, silent: true, restart: false);
            }
        }
        catch (InvalidDataException)
        {
            outcome = Loc.T("update.refused");
        }
        catch (Exception ex)
        {
            Diag.Log(Diag.App, "Update check failed: " + ex.GetType().Name + ": " + ex.Message);
            outcome = Loc.T("update.failed");
        }

        if (outcome != null)
        {
            SetUpdateStatus(outcome);
            await Task.Delay(UpdateResultShownFor);
        }
        SetUpdateStatus(null);
    }

    private void SetUpdateStatus(string? status)
    {
        UpdateStatus = status;
        UpdateStatusChanged?.Invoke(status);
    }
}
