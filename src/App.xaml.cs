using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelbeZo.Core;

namespace WelbeZo;

public partial class App : System.Windows.Application
{
    private const string MutexName = "TrafficBar.SingleInstance";
    private const string ShowEventName = "TrafficBar.Show";

    /// <summary>Signál pro vypnutí běžící instance. Stejné jméno používá odinstalátor.</summary>
    internal const string QuitEventName = "TrafficBar.Quit";

    private Mutex? _mutex;
    private AppCore? _core;

    private bool _themeInstalled;

    private void InstallTheme()
    {
        if (_themeInstalled) return;
        _themeInstalled = true;
        Theme.Install(this);
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Arguments are compared lower-cased, so switches match in any letter case.
        var argsLower = e.Args.Select(a => a.ToLowerInvariant()).ToArray();
        // Autostart switches only change the setting and exit, before any single-instance check,
        // so they also work while another instance is running.
        if (argsLower.Contains("--enable-autostart")) { Autostart.Set(true); Shutdown(); return; }
        if (argsLower.Contains("--disable-autostart")) { Autostart.Set(false); Shutdown(); return; }

        // Odinstalační skripty spouští běžící instanci jen přes tento signál, ne přes OpenProcess.
        if (argsLower.Contains("--quit"))
        {
            // When no instance is running the quit event does not exist, so --quit just exits
            // without error.
            if (EventWaitHandle.TryOpenExisting(QuitEventName, out var quit))
            {
                quit.Set();
                quit.Dispose();
            }
            Shutdown();
            return;
        }

        // The process exit code is the result of the elevated step, so the launching process can
        // read it.
        if (argsLower.Contains("--install-all")) { Shutdown(SelfInstall.InstallAllElevated()); return; }
        if (argsLower.Contains("--uninstall-files")) { Shutdown(SelfInstall.UninstallFilesElevated()); return; }

        // Odinstalace z příkazové řádky: `trafficbar.exe --uninstall` odinstaluje jen tuto verzi systému
        // a tato instance tím končí.
        if (argsLower.Contains("--uninstall"))
        {
            Strings.Set("auto");
            InstallTheme();
            SelfInstall.UninstallInteractive(argsLower.Contains("--quiet"));
            Shutdown();
            return;
        }

        // Tichá instalace (příkazová řádka / skript).
        if (argsLower.Contains("--install-silent"))
        {
            Strings.Set("auto");
            var mode = argsLower.Contains("--user") ? InstallMode.CurrentUser : InstallMode.AllUsers;
            // Exit code 1 means Perform returned something non-null; 0 means it returned null.
            Shutdown(SelfInstall.Perform(mode, false) is not null ? 1 : 0);
            return;
        }

        // Pokud instalační dotaz odvede uživatele pryč, tato instance se vypne bez autostartu.
        if (SelfInstall.ShouldOfferInstall(argsLower))
        {
            Strings.Set("auto");
            InstallTheme();
            // Declining or leaving the install dialog ends this instance before the mutex is
            // taken, so it never blocks a later start.
            if (!InstallWindow.Show()) { Shutdown(); return; }
        }

        // Po instalacích přebírá autostart jen aktuální verze.
        LegacyMigration.Run();

        // Ownership is requested at creation; first is false when another process already holds
        // the name.
        _mutex = new Mutex(true, MutexName, out var first);
        if (!first)
        {
            // Druhá instance nemá co monitorovat – buď to vzkaz první, nebo se prostě vypne.
            if (!argsLower.Contains("--autostart")
                && EventWaitHandle.TryOpenExisting(ShowEventName, out var signal))
            {
                signal.Set();
                signal.Dispose();
            }

            // The handle is dropped right away, so OnExit does not try to release a mutex this
            // process never owned.
            _mutex.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        // UI exceptions are logged and marked handled, so one bad tick or click does not end the
        // process.
        DispatcherUnhandledException += (_, a) => { Log.Error(a.Exception); a.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Error(a.ExceptionObject as Exception);
        // Unobserved task faults are marked observed after logging, so they never escalate.
        TaskScheduler.UnobservedTaskException += (_, a) => { Log.Error(a.Exception); a.SetObserved(); };

        // Called again here because the earlier install paths may already have run it; the flag
        // keeps it to one install.
        InstallTheme();

        _core = new AppCore();
        _core.Start();

        // Druhá instance jen vzkáže, že se má ukázat okno monitoru.
        ThreadPool.RegisterWaitForSingleObject(
            new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName),
            (_, _) => Dispatcher.BeginInvoke(new Action(_core.ShowGraph)),
            null, Timeout.Infinite, executeOnlyOnce: false);

        // The quit wait runs only once, because Exit shuts the application down.
        ThreadPool.RegisterWaitForSingleObject(
            new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName),
            (_, _) => Dispatcher.BeginInvoke(new Action(_core.Exit)),
            null, Timeout.Infinite, executeOnlyOnce: true);

        // Při autostartu zůstává jen tray a překryv.
        if (!argsLower.Contains("--autostart") && !argsLower.Contains("--silent"))
            _core.ShowGraph();
    }

    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e)
    {
        // Usage is saved here as well as in OnExit, because OnExit may not run when Windows ends
        // the session.
        _core?.SaveUsage();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _core?.SaveUsage();

        if (_mutex is not null)
        {
            // Na session endingu nemusí být vlastní vlákno; ruční release je v tom případě neplatný.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }

            _mutex.Dispose();
        }

        base.OnExit(e);
    }
}
