namespace Cylanex.Core;

public sealed class GhostApp
{
    /// <summary>
    /// Strings start empty rather than null, so readers of these properties never see null unless a
    /// caller assigns it.
    /// </summary>
    private string _exePath = "";
    private string _processName = "";
    private string _label = "";
    /// <summary>
    /// A new rule hides the taskbar button and tray icon by default but leaves switcher entries
    /// visible.
    /// </summary>
    private bool _hideTaskbarButton = true;
    private bool _hideTrayIcon = true;
    private bool _hideSwitcherEntries = false;
    private bool _enabled = true;

    public string ExePath         { get => _exePath;         set => _exePath = value; }
    public string ProcessName     { get => _processName;     set => _processName = value; }
    public string Label           { get => _label;           set => _label = value; }
    public bool   HideTaskbarButton  { get => _hideTaskbarButton;  set => _hideTaskbarButton = value; }
    public bool   HideTrayIcon       { get => _hideTrayIcon;       set => _hideTrayIcon = value; }
    public bool   HideSwitcherEntries { get => _hideSwitcherEntries; set => _hideSwitcherEntries = value; }
    public bool   Enabled            { get => _enabled;            set => _enabled = value; }
}
