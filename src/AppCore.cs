using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Provozní jádro: načte konfiguraci, spouští časovač vzorků a drží spolu okno grafu,
/// překryv i ikonu na liště.
/// </summary>
internal sealed class AppCore
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrafficBar");

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version.
    /// </summary>
    public static readonly Version AppVersion = typeof(AppCore).Assembly.GetName().Version ?? new Version(0, 0, 0);
    private static readonly HttpClient Http = CreateHttp();

    private readonly IAdapterSource _source = new WindowsAdapterSource();
    private readonly RateCalculator _calc = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// One-second ticks; Tick treats each wall-clock second beyond the first as a missed sample.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Normal)
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// The first update check runs 60 seconds after start; the handler then stretches the interval
    /// to 24 hours.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private double _lastSave;
    private uint? _internetIndex;
    /// <summary>
    /// MinValue makes the first tick always query the internet route.
    /// </summary>
    private double _lastRouteCheck = double.MinValue;
    private DateTime _lastTickWall = DateTime.MinValue;

    private StripWindow? _strip;
    private TrayIcon? _tray;
    private GraphWindow? _graph;
    private SettingsWindow? _settingsWindow;
    private AboutWindow? _about;
    private SpeedTestWindow? _speedTest;

    private static string SettingsPath => Path.Combine(DataDir, "settings.json");
    private static string UsagePath => Path.Combine(DataDir, "usage.json");
    private static string SpeedTestsPath => Path.Combine(DataDir, "speedtests.json");

    /// <summary>
    /// Build is -1 when the version has only two parts, so it is clamped to 0: version 2.1 shows as
    /// "2.1.0".
    /// </summary>
    public static string VersionText => $"{AppVersion.Major}.{AppVersion.Minor}.{Math.Max(AppVersion.Build, 0)}";

    public AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// 86400 entries hold one day at one sample per second.
    /// </summary>
    public RateHistory History { get; } = new(maxSeconds: 86400);
    public UsageStore Usage { get; } = new(UsagePath);
    public SpeedTestStore SpeedTests { get; } = new(SpeedTestsPath);
    public IReadOnlyList<AdapterInfo> Adapters { get; private set; } = [];
    public AdapterInfo? Recommended { get; private set; }
    public Selection Selection { get; private set; }

    public bool HasSelection => Selection is not null && !Selection.IsEmpty;

    /// <summary>Poslední rychlost sestavená výhradně z vybraných adaptérů.</summary>
    public Rate Current { get; private set; }

    /// <summary>Novější stabilní verze nalezená na webu (null = aktuální nebo se nezjišťovalo).</summary>
    public UpdateInfo? Update { get; private set; }

    /// <summary>Jediné místo, které sestavuje místní nabídku i její potomky.</summary>
    public MenuBuilder Menu { get; }

    /// <summary>Spustí se po každém vzorku – okna a lišta se samy překreslí.</summary>
    public event Action? Ticked;

    /// <summary>Spustí se po uložení jakéhokoli nastavení.</summary>
    public event Action? SettingsChanged;

    public AppCore()
    {
        Menu = new MenuBuilder(this);
    }

    public void Start()
    {
        JsonFile.Diagnostic = Log.Info;
        try { Directory.CreateDirectory(DataDir); }
        catch (Exception e) { Log.Error(e); }
        Log.Info($"Spouštím {VersionText}, data: {DataDir}, existuje: {Directory.Exists(DataDir)}, " +
                 $"nastavení existuje: {File.Exists(SettingsPath)}");

        Settings = SettingsStore.Load(SettingsPath);
        try
        {
            // Uloží výchozí nastavení i verzi po migraci, podle níž se jazyk bere příště.
            SettingsStore.Save(SettingsPath, Settings);
        }
        catch (Exception e)
        {
            Log.Error(e);
        }

        Strings.Set(Settings.Language);

        Usage.Load();
        SpeedTests.Load();

        _strip = new StripWindow(this);
        _tray = new TrayIcon(this);

        // The first sample runs before the timer starts, so the windows have data as soon as they
        // appear.
        Tick();

        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // Zobraz má spustit až poté, co tray ikona vytvořila skutečné nativní okno.
        _strip.Show();
        _strip.Place();

        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;

        // Aktualizace neběží hned – ať start odezní na rychlé cestě.
        _updateTimer.Tick += async (_, _) =>
        {
            // The interval is set before awaiting, so a slow or failing check does not make the
            // timer fire again 60 seconds later.
            _updateTimer.Interval = TimeSpan.FromHours(24);
            await CheckForUpdateAsync();
        };
        _updateTimer.Start();
        Log.Info("Start verze " + VersionText);
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            // První vzorek po probuzení by jinak nesl celý spánek.
            Application.Current.Dispatcher.BeginInvoke(new Action(_calc.Reset));
        }
        else if (e.Mode == PowerModes.Suspend)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(SaveUsage));
        }
    }

    private void OnDisplayChanged(object sender, EventArgs e)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() => _strip?.Place()));

    /// <summary>
    /// Jeden vzorek: načte sjednocené sítě, najde vybrané, spočítá rychlost a předá ji
    /// všem odběratelům.
    /// </summary>
    private void Tick()
    {
        var time = _clock.Elapsed.TotalSeconds;

        try
        {
            var adapters = _source.ReadAll();

            // Dotaz na datové cestě jde do systémového ovladače. Stačí ho zvát jen sem tam.
            if (time - _lastRouteCheck >= 5.0)
            {
                _internetIndex = _source.GetInternetInterfaceIndex();
                _lastRouteCheck = time;
            }

            Adapters = adapters;
            Recommended = AdapterSelector.Recommend(adapters, _internetIndex);
            Selection = AdapterSelector.Resolve(
                adapters, _internetIndex, Settings.AdapterMode, Settings.AdapterId);

            var now = DateTime.UtcNow;
            if (_lastTickWall != DateTime.MinValue)
            {
                // Wall time is used because the monotonic clock can stand still across sleep.
                // Example: 7 seconds since the last tick gives lost = 6.
                var lost = (int)Math.Round((now - _lastTickWall).TotalSeconds) - 1;
                // Gaps under 3 seconds are treated as timer jitter and not recorded.
                if (lost >= 3)
                {
                    History.AddGap(lost);
                    // After a gap the counter delta would spread a long pause over one second, so
                    // the baseline is reset.
                    _calc.Reset();
                }
            }
            _lastTickWall = now;

            var measured = _calc.Update(adapters, Selection.Luids, time);

            // An invalid sample still adds a zero to the history, so the graph keeps one point per
            // tick.
            Current = measured.Valid ? measured : new Rate(0, 0, 0, 0, false);
            History.Add(Current.Down, Current.Up);

            if (measured.Valid)
                Usage.Add(DateTime.Now, measured.DownBytes, measured.UpBytes);

            // Usage is written at most once every 60 seconds, and only when it has changed.
            if (Usage.Dirty && time - _lastSave >= 60)
            {
                SaveUsage();
                _lastSave = time;
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }

        // Subscribers are notified even after a failed sample, so the display keeps refreshing.
        Ticked?.Invoke();
    }

    public void SaveUsage()
    {
        try { Usage.Save(); }
        catch (Exception e) { Log.Error(e); }
    }

    /// <summary>
    /// Uloží a aplikuje novou sadu nastavení.
    /// </summary>
    public void Change(Action<AppSettings> edit)
    {
        // The edit works on the live settings object; Normalize then clamps what the edit may have
        // broken before saving.
        edit(Settings);
        Settings.Normalize();

        try
        {
            SettingsStore.Save(SettingsPath, Settings);
        }
        catch (Exception e)
        {
            Log.Error(e);
        }

        // The language is reapplied before SettingsChanged, so listeners redraw in the new
        // language.
        Strings.Set(Settings.Language);
        SettingsChanged?.Invoke();
    }

    /// <summary>Vrátí nastavení do výchozího stavu, ale zachová zvolené místo.</summary>
    public void ResetSettings()
    {
        // The chosen monitor is kept so the strip stays on the same screen after a reset.
        Settings = new AppSettings { Monitor = Settings.Monitor };
        Change(_ => { });
    }

    public string AdapterLabel(AdapterInfo a)
    {
        var notes = new List<string>();
        if (Recommended?.Luid == a.Luid) notes.Add(Strings.T("Recommended"));
        if (!a.IsUp) notes.Add(Strings.T("Disconnected"));
        if (!a.IsPhysical) notes.Add(Strings.T("Virtual"));
        return notes.Count == 0 ? a.Name : a.Name + " – " + string.Join(", ", notes);
    }

    /// <summary>Krátký popis aktuálního výběru do hlášení a štítků.</summary>
    public string SelectionLabel() => Settings.AdapterMode switch
    {
        AdapterMode.AllPhysical => Strings.F("AdapterAllCount", Selection?.PhysicalCount ?? 0),
        AdapterMode.Specific => Selection?.Adapter?.Name
            ?? Settings.AdapterName + " – " + Strings.T("AdapterMissing"),
        _ => Recommended?.Name ?? Strings.T("NoConnection")
    };

    public string UsageSummary()
    {
        var cs = Strings.Czech;
        var today = DateTime.Today;
        var day = Usage.Day(today);
        var (billingDown, billingUp, billingStart, _) = Usage.Period(today, Settings.BillingDay);
        var since = billingStart.ToString(cs ? "d. M." : "MMM d",
            cs ? new CultureInfo("cs-CZ") : new CultureInfo("en-US"));

        return $"""
               TrafficBar – {SelectionLabel()}
               ↓ {Units.Rate(Current.Down, Settings.Units, cs)}   ↑ {Units.Rate(Current.Up, Settings.Units, cs)}

               {Strings.T("Today")}:  ↓ {Units.Size(day.Down, cs)}   ↑ {Units.Size(day.Up, cs)}
               {Strings.T("ThisMonth")} ({Strings.F("Since", since)}):  ↓ {Units.Size(billingDown, cs)}   ↑ {Units.Size(billingUp, cs)}
               """;
    }

    // --- Příkazy (spouští je lišta, ikona v trayi i Nastavení) -------------------------

    public void ShowGraph()
    {
        _graph ??= new GraphWindow(this);
        // This adds another Closed handler on every call, even when the window already exists;
        // each one only clears the field.
        _graph.Closed += (_, _) => _graph = null;
        ShowWindow(_graph);
    }

    public void ShowSettings()
    {
        _settingsWindow ??= new SettingsWindow(this);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        ShowWindow(_settingsWindow);
    }

    public void ShowSpeedTest()
    {
        _speedTest ??= new SpeedTestWindow(this);
        _speedTest.Closed += (_, _) => _speedTest = null;
        ShowWindow(_speedTest);
    }

    public void ShowAbout()
    {
        _about ??= new AboutWindow(this);
        _about.Closed += (_, _) => _about = null;
        ShowWindow(_about);
    }

    public void ReopenSettings()
    {
        if (_settingsWindow is null) return;

        var old = _settingsWindow;
        // The new window opens where the old one was.
        var fresh = new SettingsWindow(this) { WindowStartupLocation = WindowStartupLocation.Manual, Left = old.Left, Top = old.Top };
        fresh.Closed += (_, _) => _settingsWindow = null;
        // The old window's Closed handler sets the field to null, so it is assigned only after the
        // old one has closed.
        old.Close();
        _settingsWindow = fresh;
        ShowWindow(fresh);
    }

    private static void ShowWindow(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // Bez `UseShellExecute` selže URL stejně jako .txt.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("TrafficBar/" + VersionText);
        return c;
    }

    /// <summary>
    /// Dotáže se na novější verzi.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        // Instalovaná Store verze se aktualizuje ve Storu.
        if (!Settings.CheckUpdates || SelfInstall.IsPackaged) return;

        try
        {
            var body = await Http.GetStringAsync("https://trafficbar.quamedex.cz/version.json");
            Update = UpdateInfo.ParseIfNewer(body, AppVersion);
            if (Update is not null) Log.Info($"Dostupná verze {Update.Version}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Offline nebo rozcestník mimo provoz – ptát se příště, zatím se nic ukazovat nemá.
        }
    }

    public void Exit()
    {
        _timer.Stop();
        SaveUsage();
        // System event handlers are static, so they are detached here to release this instance.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        _tray?.Dispose();
        Application.Current.Shutdown();
    }
}
