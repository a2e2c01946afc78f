using Microsoft.Win32;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Cylanex.App;

/// <summary>
/// Runs the back action when the console or a remote session connects, the session is
/// unlocked or the machine resumes, and once more after a short settle delay.
/// </summary>
public sealed class SessionWatcher : IDisposable
{
    // Delay before the single follow-up run after an edge.
    private static readonly TimeSpan _settleCheckDelay = TimeSpan.FromSeconds(3);

    private readonly Action _back;
    private readonly Dispatcher _dispatcher;
    private DispatcherTimer? _settleTimer;

    public SessionWatcher(Action onBack)
    {
        _back = onBack;
        // Must be constructed on the UI thread. SystemEvents handlers can run on another thread,
        // so work is marshalled to this dispatcher.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // These static events keep this instance alive until Dispose unsubscribes.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Lock, disconnect and logoff are ignored.
        if (e.Reason is SessionSwitchReason.ConsoleConnect
            || e.Reason is SessionSwitchReason.RemoteConnect
            || e.Reason is SessionSwitchReason.SessionUnlock)
        {
            Back();
        }
    }

    // Resume from sleep does not raise SessionSwitch.
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            Back();
        }
    }

    private void Back()
    {
        // InvokeAsync keeps the event thread from blocking on the callback.
        _dispatcher.InvokeAsync(RunAndArmSettleCheck);
    }

    private DispatcherTimer CreateSettleTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = _settleCheckDelay
        };
        timer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer one-shot per arming.
            timer.Stop();
            RunBack();
        };
        return timer;
    }

    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "A WPF Tick is an async-void boundary: an escaped exception could terminate the tray.")]
    private void RunBack()
    {
        try
        {
            _back();
        }
        catch
        {
            // The callback must never take down the dispatcher.
        }
    }

    private void RunAndArmSettleCheck()
    {
        RunBack();
        // Created once and reused for every later edge.
        _settleTimer ??= CreateSettleTimer();
        // Restarting resets the interval. Edges at t=0 s and t=2 s give immediate runs at 0 and 2,
        // then one follow-up at 5.
        _settleTimer.Stop();
        _settleTimer.Start();
    }

    public void Dispose()
    {
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Prevents a pending follow-up from running after disposal.
        _settleTimer?.Stop();
    }
}
