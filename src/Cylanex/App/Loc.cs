using System.Globalization;

namespace Cylanex.App;

/// <summary>The app's English texts by key. An unknown key is returned as it is.</summary>
public static class Loc
{
    /// <summary>Keys and names the windows use.</summary>
    public static class S
    {
        public static class AboutWindow
        {
            public const string Version = "about.version";
        }

        public static class General
        {
            public const string Cleanup = "cleanup";
            public const string PrivacyPolicy = "privacy-policy";
        }

        public static class Launching
        {
            public const string ExeName = "Cylanex";
            public const string PackageHelperName = "Cylanex.PackageHelper.exe";
        }
    }

    private static readonly Dictionary<string, string> Table = new()
    {
        [S.AboutWindow.Version] = "Cylanex {0}",
        [L.OfflineAppsEmpty] = "No rules for apps that are not running.",
        [L.OfflineAppsEmptyFilter] = "No app matches the search.",
        ["GhostPreviewUnavailable"] = "The screen could not be captured.",
        ["ToastProtectionTitle"] = "Capture protection",
        ["GhostPreviewStatusObs"] = "A capture program is being watched: hidden apps are kept out of its picture.",
        ["GhostPreviewStatusActive"] = "Hiding is active: this is what a screen capture sees.",
        ["GhostPreviewStatusBaseline"] = "Cylanex keeps its own windows out of screen captures.",
        ["GhostPreviewStatusUnprotected"] = "Cylanex's windows are not protected from screen captures.",
        ["license.card.suspended"] = "Your licence has been suspended.",
        ["license.mismatch"] = "This licence belongs to another device.",
        ["license.grace"] = "Your licence needs renewing before {0}.",
        ["edition.licensed"] = "Licensed to {0}",
        ["edition.grace"] = "Licence expired: renew before {0}",
        ["edition.expired"] = "Licence expired",
        ["edition.unlicensed"] = "Not licensed",
        ["update.checking"] = "Checking for updates…",
        ["update.none"] = "Cylanex is up to date.",
        ["update.downloading"] = "Downloading the update…",
        ["update.failed"] = "The update check failed.",
        ["update.refused"] = "The update was refused: its signature does not verify.",
        ["tray.about"] = "About",
        ["tray.offlineApps"] = "Offline apps",
        ["tray.ghostPreview"] = "Ghost preview",
        ["tray.exit"] = "Exit",
    };

    public static string T(string key, params object?[] args)
    {
        var text = Table.GetValueOrDefault(key, key);
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentUICulture, text, args);
    }

    public static string Translate(string key) => T(key);

    public static string TranslateFormat(string key, params object?[] args) => T(key, args);
}

/// <summary>Keys of the offline apps window.</summary>
public static class L
{
    public const string OfflineAppsEmpty = "offline.empty";
    public const string OfflineAppsEmptyFilter = "offline.emptyFilter";
}
