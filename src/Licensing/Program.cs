using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Cylanex.App;
using Cylanex.Core;
using Velopack;

namespace Licensing;

/// <summary>
/// Custom Main: handles the child-scan and restore-all switches before the WPF app starts,
/// asks for confirmation on a first run and relaunches elevated when not running as
/// administrator. Every normal launch then goes through <see cref="App"/>.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main()
    {
        var startupArgs = Environment.GetCommandLineArgs();
        // This switch is checked before VelopackApp runs, so that path never triggers the
        // lifecycle hooks, the first-run prompt or elevation.
        if (startupArgs.Length >= 2 && startupArgs[1] == Strings.HookLogStrings.df())
        {
            TrayEnumerator.RunChildScan();
            return;
        }

        // Velopack lifecycle hooks: remember a first run and clear autostart before uninstall.
        var firstRun = false;
        VelopackApp.Build()
            .OnFirstRun(_ => firstRun = true)
            .OnBeforeUninstallFastCallback(_ =>
            {
                SafeDisableAutostart();
            })
            .Run();

        var args = Environment.GetCommandLineArgs();
        // With this switch both the first-run prompt and the elevation relaunch are skipped.
        var continueAsAdmin = args.Length >= 2 && args[1] == Strings.HookLogStrings.G();

        if (args.Length >= 2 && args[1] == Strings.HookLogStrings.dG())
        {
            // The elevated copy gets the same arguments and takes this branch again. If the
            // relaunch fails or is cancelled, this process reports unelevated.
            if (!IsElevated() && RelaunchElevated(args))
            {
                return;
            }

            RestoreAllReporter.ReportRestoreResult();
            return;
        }

        if (firstRun && !continueAsAdmin && !ConfirmFirstRunStart())
        {
            return;
        }

        // If the relaunch fails or is cancelled, the app continues here without elevation.
        if (!continueAsAdmin && !IsElevated() && RelaunchElevated(args))
        {
            return;
        }

        var app = new Cylanex.App.App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// Asks whether to continue on a first run. A failing dialog counts as consent.
    /// </summary>
    private static bool ConfirmFirstRunStart()
    {
        try
        {
            return MessageBox.Show(
                Loc.Translate(Strings.HookLogStrings.dg()),
                Loc.Translate(Strings.HookLogStrings.dH()),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.Yes) == MessageBoxResult.Yes;
        }
        catch
        {
            return true;
        }
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Failure counts as not elevated, so a relaunch is attempted.
            return false;
        }
    }

    /// <summary>
    /// Starts this exe again through the shell with the elevation verb, passing on every
    /// argument after the executable path. Returns false when the start failed or was cancelled.
    /// </summary>
    internal static bool RelaunchElevated(string[] args)
    {
        var exe = Environment.ProcessPath;
        // ProcessPath can be null; then no relaunch is attempted.
        if (string.IsNullOrEmpty(exe))
        {
            return false;
        }

        try
        {
            // Verb is only honoured when UseShellExecute is true.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = Strings.HookLogStrings.dh(),
                Arguments = string.Join(Strings.HookLogStrings.aW(), args.Skip(1).Select(QuoteArgument))
            });
            return true;
        }
        catch (Win32Exception)
        {
            // A cancelled elevation prompt surfaces as Win32Exception. Other exceptions propagate.
            return false;
        }
    }

    private static string QuoteArgument(string argument)
    {
        if (!argument.Contains(' '))
        {
            return argument;
        }

        return Strings.HookLogStrings.dI() + argument + Strings.HookLogStrings.dI();
    }

    /// <summary>
    /// Best-effort autostart removal for the Velopack uninstall hook; never blocks on registry access.
    /// </summary>
    private static void SafeDisableAutostart()
    {
        try
        {
            AutostartManager.Disable();
        }
        catch
        {
            // Nothing useful recoverable during Velopack uninstall; continue hook cleanup.
        }
    }
}
