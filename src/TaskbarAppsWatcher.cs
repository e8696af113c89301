/*
 * Keeps a once-per-second measurement, taken on a background MTA thread, of how far right the app
 * buttons on one taskbar window reach, so readers get the latest value without blocking on UI
 * Automation. Callers set Taskbar to the window handle and read AppsRight, where -1 means no
 * handle yet, no value yet, or a failed measurement. Changing the handle resets the value under
 * the same lock the loop holds when it stores a result, so a measurement of the old handle cannot
 * land after the switch. Dispose only signals the loop, which exits after its current wait.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace WelbeZo;

/// <summary>
/// Vrací nejpravější okraj aplikačních tlačítek zadaného hlavního panelu.
/// Měří se přes UIAutomation na pozadí jednou za sekundu.
/// </summary>
internal sealed class TaskbarAppsWatcher : IDisposable
{
    private const string ButtonClass = "Taskbar.TaskListButtonAutomationPeer";
    private readonly Thread _thread;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    /// <summary>
    /// The handle is stored as a long so that Interlocked can read and swap it atomically from both
    /// the caller's thread and the loop thread.
    /// </summary>
    private long _taskbar;
    private volatile int _appsRight = -1;

    public TaskbarAppsWatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "TrafficBar.TaskbarApps" };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public nint Taskbar
    {
        get => new IntPtr(Interlocked.Read(ref _taskbar));
        set
        {
            // Only a real change of handle clears the value; setting the same handle again keeps
            // the last measurement.
            lock (_gate)
                if (Interlocked.Exchange(ref _taskbar, value) != value)
                    _appsRight = -1;
        }
    }

    public int AppsRight => _appsRight;

    private void Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            var taskbar = Taskbar;
            if (taskbar != IntPtr.Zero)
            {
                var right = Measure(taskbar);
                // The gate keeps a measurement of a handle that has since been replaced from
                // overwriting the setter's reset to unknown.
                lock (_gate)
                    if (Taskbar == taskbar) _appsRight = right;
            }
            // Waiting on the token's handle instead of sleeping lets Dispose end the one-second
            // pause at once.
            _stop.Token.WaitHandle.WaitOne(1000);
        }
    }

    private static int Measure(nint taskbar)
    {
        try
        {
            if (!Native.GetWindowRect(taskbar, out var rect)) return -1;
            var root = AutomationElement.FromHandle(taskbar);
            var buttons = root.FindAll(TreeScope.Descendants, ButtonCondition);
            int right = -1;
            foreach (AutomationElement b in buttons)
            {
                var r = b.Current.BoundingRectangle;
                // Buttons with no area or lying wholly outside the taskbar's horizontal span are
                // skipped. For a taskbar from 0 to 1920, a button at 1900–1950 still counts, while
                // one at 1920–1970 does not.
                if (r.IsEmpty || r.Width <= 0 || r.Right <= rect.Left || r.Left >= rect.Right)
                    continue;
                // Rounding up turns a fractional edge such as 812.4 into 813, so the result covers
                // the whole button.
                right = Math.Max(right, (int)Math.Ceiling(r.Right));
            }
            return right;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException or ArgumentException)
        {
            return -1;
        }
    }

    public void Dispose() => _stop.Cancel();

    private static readonly Condition ButtonCondition =
        new PropertyCondition(AutomationElement.ClassNameProperty, ButtonClass);
}
