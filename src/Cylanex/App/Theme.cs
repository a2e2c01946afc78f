using System.Windows;
using System.Windows.Controls;

namespace Cylanex.App;

/// <summary>Resource keys of the app's theme, defined in App.xaml.</summary>
public static class Theme
{
    public const string Caption = "Theme.Caption";
    public const string WindowBackground = "Theme.WindowBackground";
    public const string WindowForeground = "Theme.WindowForeground";
}

public static class ThemeManager
{
    /// <summary>Binds the window's colours to the theme resources, so it follows them when they change.</summary>
    public static void Track(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, Theme.WindowBackground);
        window.SetResourceReference(Control.ForegroundProperty, Theme.WindowForeground);
    }
}
