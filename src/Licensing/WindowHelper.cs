using System.Windows;

namespace Licensing;

/// <summary>Ставит окно по центру владельца поверх остальных и активирует его после первой отрисовки.</summary>
internal static class WindowHelper
{
    public static void ShowTopmost(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Topmost = true;
        window.ContentRendered += (_, _) => window.Activate();
    }
}
