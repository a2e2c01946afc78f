/*
 * Builds a modal preview of what a screen capture of the owner's monitor shows. ShowFor captures
 * that monitor through GDI into a frozen BitmapSource, picks a localized status key from the app's
 * protection state, and opens the window with both. If capture throws an ExternalException or
 * returns nothing, a message box is shown instead and no window is created.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using static Cylanex.Interop.Win32;

namespace Cylanex.App;

public partial class GhostPreviewWindow : Window
{
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    private GhostPreviewWindow(BitmapSource snapshot, string key)
    {
        InitializeComponent();
        ThemeManager.Track(this);
        PreviewImage.Source = snapshot;
        PreviewText.Text = Loc.Translate(key);
    }

    /// <summary>
    ///     Shows a snapshot of the owner's monitor together with a note on the current
    ///     capture-protection state.
    /// </summary>
    public static void ShowFor(Window owner)
    {
        nint ownerHandle = new WindowInteropHelper(owner).Handle;
        BitmapSource? snapshot;
        try
        {
            // Only ExternalException is caught here; other exceptions still propagate.
            snapshot = CaptureCurrentMonitor(ownerHandle);
        }
        catch (ExternalException)
        {
            // GDI capture can fail; keep the failure localized to this manual preview
            // instead of bubbling to the app-level handler.
            snapshot = null;
        }
        if (snapshot is null)
        {
            MessageBox.Show(owner, Loc.Translate("GhostPreviewUnavailable"),
                Loc.Translate("ToastProtectionTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var app = App.Current;
        var window = new GhostPreviewWindow(snapshot,
            GetStatusText(app.GhostActive, app.Config.ProtectWindowFromCapture, app.IsGhostSurfaceProtected())) { Owner = owner };
        window.ShowDialog();
    }

    /// <summary>
    /// Checks run in priority order, so OBS monitoring overrides an active ghost, which overrides
    /// the setting: ghostActive true with the setting off still gives GhostPreviewStatusActive.
    /// </summary>
    internal static string GetStatusText(bool ghostActive, bool protectedSetting, bool obsMonitoring)
    {
        if (obsMonitoring) return "GhostPreviewStatusObs";
        if (ghostActive) return "GhostPreviewStatusActive";
        return protectedSetting ? "GhostPreviewStatusBaseline" : "GhostPreviewStatusUnprotected";
    }

    private static BitmapSource? CaptureCurrentMonitor(nint ownerHandle)
    {
        // Capture the current monitor only — never virtual-desktop coordinates.
        nint hMon = MonitorFromWindow(ownerHandle, MONITOR_DEFAULTTONEAREST);
        // cbSize must be set before the call so GetMonitorInfoW knows which structure it is
        // filling.
        var mi = new MONITORINFOEXW { cbSize = (uint)Marshal.SizeOf<MONITORINFOEXW>() };
        if (!GetMonitorInfoW(hMon, ref mi)) return null;

        var r = mi.rcMonitor;
        // rcMonitor is in virtual-screen coordinates, so a monitor left of the primary may span
        // Left -1920 to Right 0, giving w 1920; the blit below uses Left/Top as its source origin.
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        if (w <= 0 || h <= 0) return null;

        nint screenDc = GetDC(nint.Zero);
        nint memDc = CreateCompatibleDC(screenDc);
        nint bitmap = CreateCompatibleBitmap(screenDc, w, h);
        nint previous = SelectObject(memDc, bitmap);
        try
        {
            // CAPTUREBLT includes layered windows in the copy; a failed blit returns null, which
            // ShowFor reports as unavailable.
            if (!BitBlt(memDc, 0, 0, w, h, screenDc, r.Left, r.Top, CAPTUREBLT | SRCCOPY)) return null;
            SelectObject(memDc, previous); // deselect before creating the BitmapSource
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, nint.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image immutable and usable from any thread.
            source.Freeze();
            return source;
        }
        finally
        {
            // Exception paths may arrive before the success-path deselection above.
            SelectObject(memDc, previous);
            DeleteObject(bitmap);
            DeleteDC(memDc);
            ReleaseDC(nint.Zero, screenDc);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
