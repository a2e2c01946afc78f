using System.Windows;

namespace Licensing;

/// <summary>Centres the window on its owner, keeps it on top and activates it once it has first rendered.</summary>
internal static class WindowHelper
{
    public static void ShowTopmost(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Topmost = true;
        window.ContentRendered += (_, _) => window.Activate();
    }
}
