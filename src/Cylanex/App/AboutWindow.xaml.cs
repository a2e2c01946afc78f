using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Automation.Peers;

namespace Cylanex.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ThemeManager.Track(this);
        VersionText.Text = Loc.TranslateFormat(Loc.S.AboutWindow.Version, AppInfo.Version);
        EditionText.Text = App.Current.GetEditionText();
        CopyrightText.Text = AppInfo.Copyright;
        StoreLabelRun.Text = AppInfo.StoreLabel;
        StoreLink.NavigateUri = new Uri(AppInfo.Tagged(AppInfo.StoreBaseUrl));
        SiteLink.NavigateUri = new Uri(AppInfo.SiteUrl(Loc.S.General.Cleanup));
        SupportLink.NavigateUri = new Uri(AppInfo.SiteUrl(Loc.S.General.PrivacyPolicy));
        if (Cylanex.Core.TrayInjector.IsPackaged)
            PackagedNotice.Visibility = Visibility.Visible;
        // Subscribe first, then apply the current status once, so the window opens in sync with
        // any check already running.
        App.Current.UpdateStatusChanged += OnStatusChanged;
        Closed += OnClosed;
        OnStatusChanged(App.Current.UpdateStatus);
    }

    private void OnStatusChanged(string? status)
    {
        UpdateStatusText.Text = status ?? string.Empty;
        UpdateStatusText.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
        // A null status means idle and enables the button; an empty string hides the text but
        // still disables the button.
        UpdateButton.IsEnabled = status == null;
        // Invite the screen reader to re-read the status when it changes.
        if (UpdateStatusText.IsLoaded && UpdateStatusText.IsVisible)
        {
            UIElementAutomationPeer.FromElement(UpdateStatusText)
                ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    private void OnOpenLocalFile(object s, RoutedEventArgs e)
    {
        try
        {
            // The target path joins the app base directory with two localized names.
            Process.Start(new ProcessStartInfo(
                Path.Combine(AppContext.BaseDirectory, Loc.S.Launching.ExeName, Loc.S.Launching.PackageHelperName))
                { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnNavigate(object s, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
        // Marked handled whether or not the launch worked.
        e.Handled = true;
    }

    // Ask for a rating from inside the Store app itself.
    private void OnRateInStore(object sender, RoutedEventArgs e)
    {
        App.OpenStoreReview();
    }

    private void OnCheckForUpdates(object s, RoutedEventArgs e)
    {
        App.Current.CheckForUpdatesAsync(true);
    }

    private void OnClose(object s, RoutedEventArgs e)
    {
        Close();
    }

    private void OnClosed(object? s, EventArgs e)
    {
        // The app-level event holds a delegate to this window, so detaching here stops updates to
        // a closed window.
        App.Current.UpdateStatusChanged -= OnStatusChanged;
    }
}
