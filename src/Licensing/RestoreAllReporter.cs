using System;
using System.Threading;
using System.Windows;
using Cylanex.App;
using Cylanex.Core;

namespace Licensing;

/// <summary>
/// Restore-all mode: asks a running instance to restore its hidden windows, or else
/// recovers them from the journal itself, and reports the result in a message box.
/// </summary>
internal static class RestoreAllReporter
{
    internal const string RestoreAllEventName = "Local\\cylanex.restoreall";
    internal const string RestoreAllDoneEventName = "Local\\cylanex.restoreall.done";
    private const string SingleInstanceMutexName = "Local\\cylanex.singleinstance";

    private static readonly TimeSpan HandoffTimeout = TimeSpan.FromSeconds(5);

    public static void ReportRestoreResult()
    {
        string message;
        // Only when no running instance confirms does this process recover from the journal
        // itself.
        if (TrySignalRunningInstance())
        {
            message = Loc.Translate(Strings.HookLogStrings.di());
        }
        else
        {
            var restored = 0;
            try
            {
                // A failing recovery leaves restored at 0, so the nothing-restored message is
                // shown.
                restored = RecoveryService.RecoverAndClear(new RecoveryJournal(null));
            }
            catch
            {
            }

            message = restored > 0
                ? Loc.TranslateFormat(Strings.HookLogStrings.dj(), new object[] { restored })
                : Loc.Translate(Strings.HookLogStrings.dJ());
        }

        try
        {
            MessageBox.Show(message, Loc.Translate(Strings.HookLogStrings.dK()), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Signals the running instance, if any, and waits for its confirmation.
    /// </summary>
    private static bool TrySignalRunningInstance()
    {
        try
        {
            // An existing mutex is the only test for a running instance. Without it, nothing is
            // signalled.
            if (!Mutex.TryOpenExisting(Strings.HookLogStrings.H(), out var instanceMutex))
            {
                return false;
            }

            // The handle only proves existence; it is never acquired.
            instanceMutex.Dispose();
            // The done event is opened before the request is set, so the confirmation has a handle
            // to land on.
            using var doneEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Strings.HookLogStrings.J());
            using var requestEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Strings.HookLogStrings.i());
            requestEvent.Set();
            // After 5 seconds without confirmation this returns false, and the caller falls back
            // to journal recovery.
            return doneEvent.WaitOne(HandoffTimeout);
        }
        catch
        {
            return false;
        }
    }
}
