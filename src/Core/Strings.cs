/*
 * Keeps the UI text for two languages in a pair of static dictionaries that share one set of keys,
 * with a single static Language value choosing between them. Set turns a user setting into "cs" or
 * "en" through Resolve, stores it and raises Changed only when the value actually moves, so open
 * windows redraw once. T reads the table for the current language, and F feeds that text to
 * string.Format. Until Set is first called, Language stays "en", so every lookup returns the
 * English text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WelbeZo.Core
{
    /// <summary>
    /// Two tiny languages, no Resx: English and Czech are string tables
    /// side by side, and T() picks whichever is current.
    ///
    /// A key missing from the current table is returned as-is.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Only Set assigns this, and only with a value from Resolve, so it is always either "cs"
        /// or "en". T chooses its table from it through Czech. Because the state is static, one
        /// language is in force for the whole process and every window reads the same value.
        /// </summary>
        public static string Language { get; private set; } = "en";
        /// <summary>
        /// An exact, case-sensitive comparison, and the only thing T consults, so any Language
        /// value other than "cs" selects the English table.
        /// </summary>
        public static bool Czech => Language == "cs";

        /// <summary>Raised when the language changes, so open UI can redraw.</summary>
        public static event System.Action? Changed;

        /// <summary>
        /// Picks the effective language from the user's setting, falling back
        /// to Windows' UI language. Any Czech/Slovak Windows language → Czech,
        /// anything else English.
        /// </summary>
        public static string Resolve(string setting)
        {
            // An explicit choice wins over Windows: "cs" or "en" come back unchanged. Any other
            // value, such as null, "auto" or an unknown code, fails the pattern and falls through
            // to the system check, so no setting can leave the program in a third language. The
            // match is case-sensitive, so "CS" is treated like an automatic setting.
            if (setting is "cs" or "en")
                return setting;
            // The UI culture is read, not the formatting culture, so a machine with English menus
            // but Czech number and date formats still resolves to English. Example: a Slovak UI
            // culture yields "sk" here.
            string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Example: "cs" or "sk" map to "cs"; "de", "pl" or the invariant culture's "iv" all
            // map to "en".
            return system is "cs" or "sk" ? "cs" : "en";
        }

        /// <summary>
        /// The setting is resolved on every call, with no cached system value, so the same
        /// automatic setting can produce different languages on different machines or after
        /// Windows' UI language changes.
        /// </summary>
        public static void Set(string setting)
        {
            // Example: Set("auto") on a Czech Windows gives "cs"; on a German Windows it gives
            // "en".
            string next = Resolve(setting);
            // Returning here keeps Changed from firing when nothing would change: Set("en") while
            // English is active, or Set("auto") on an English Windows at startup when Language is
            // still the default "en", leaves subscribers untouched and avoids a pointless redraw
            // of every open window.
            if (next == Language)
                return;
            // Language is updated before the event fires, so a handler that calls T or F during
            // its redraw already receives text from the new table rather than the old one.
            Language = next;
            // With no subscribers the null-conditional call does nothing. Handlers run
            // synchronously on the thread that called Set, one after another; an exception from
            // one of them stops the rest and propagates out of Set, after Language has already
            // changed.
            Changed?.Invoke();
        }

        /// <summary>
        /// Chooses the Czech or English dictionary from Czech and looks the key up. There is no
        /// cross-language fallback: a key present only in En shows its raw key in Czech mode rather
        /// than the English text. Example: T("Exit") gives "Ukončit" in Czech and "Exit" in
        /// English, while T("Nope") gives "Nope" in both. A null key throws ArgumentNullException
        /// from the dictionary lookup.
        /// </summary>
        public static string T(string key) => (Czech ? Cs : En).TryGetValue(key, out string? v) ? v : key;

        /// <summary>
        /// The looked-up text becomes the format string, and args fill its numbered placeholders.
        /// Example: F("AdapterAllCount", 3) gives "All physical (3)" in English and "Všechny
        /// fyzické (3)" in Czech. Passing fewer arguments than the text has placeholders makes
        /// string.Format throw FormatException, and a missing key is used as the format string
        /// itself. Arguments are formatted with the current culture, not the chosen language, so a
        /// raw double argument gets the Windows culture's decimal separator.
        /// </summary>
        public static string F(string key, params object[] args)
            => string.Format(T(key), args);

        /// <summary>
        /// Czech text. Every key here needs a matching key in En and the reverse, because T falls
        /// back only to the key itself, never to the other table. Placeholders must line up between
        /// the two tables: "SpeedDone" carries {0} and {1} in both, and a translation that used {2}
        /// would make F throw for callers passing two arguments. Some values span lines through an
        /// embedded \n, as AboutText does. The field is readonly, but the dictionary it holds can
        /// still be changed by any code in the assembly.
        /// </summary>
        internal static readonly Dictionary<string, string> Cs = new()
        {
            // ---- tray context menu -------------------------------------
            ["ShowGraph"]           = "Zobrazit graf",
            ["Adapter"]             = "Adaptér",
            ["AdapterAuto"]         = "Automaticky (doporučeno)",
            ["AdapterAll"]          = "Všechny fyzické",
            ["AdapterAllCount"]     = "Všechny fyzické ({0})",
            ["Recommended"]         = "doporučeno",
            ["Disconnected"]        = "odpojeno",
            ["Virtual"]             = "virtuální",
            ["NoConnection"]        = "Bez připojení",
            ["AdapterMissing"]      = "Adaptér nenalezen",
            ["Units"]               = "Jednotky",
            ["UnitsBytes"]          = "Bajty (KB/s, MB/s)",
            ["UnitsBits"]           = "Bity (kb/s, Mb/s)",
            ["Language"]            = "Jazyk",
            ["LangAuto"]            = "Podle Windows",
            ["Settings"]            = "Nastavení…",
            ["Autostart"]           = "Spouštět po startu Windows",
            ["ShowStrip"]           = "Zobrazit proužek na panelu",
            ["UpdateAvailable"]     = "Je dostupná nová verze {0}…",
            ["About"]               = "O programu",
            ["Exit"]                = "Ukončit",

            // ---- tray tooltip / stats popup ----------------------------
            ["Download"]            = "Stahování",
            ["Upload"]              = "Odesílání",
            ["Today"]               = "Dnes",
            ["ThisMonth"]           = "Tento měsíc",
            ["Since"]               = "od {0}",
            ["GraphTitle"]          = "TrafficBar – graf",

            ["Now"]                 = "Aktuálně",
            ["Peak"]                = "Maximum",
            ["Average"]             = "Průměr",
            ["OnTop"]               = "Vždy navrchu",
            ["NowShort"]            = "teď",

            // ---- settings window ---------------------------------------
            ["SettingsTitle"]        = "TrafficBar – nastavení",
            ["SecAdapter"]           = "Sledovaný adaptér",
            ["SecAdapterHint"]       = "Automaticky sleduje adaptér, kterým právě jde internet (i při přechodu z Wi-Fi na kabel). „Všechny fyzické“ sčítá Wi-Fi, kabel a mobilní připojení bez VPN a virtuálních adaptérů, aby se nic nepočítalo dvakrát.",
            ["SecDisplay"]           = "Zobrazení",
            ["GraphStyle"]           = "Styl grafu",
            ["StyleOverlay"]         = "Přes sebe",
            ["StyleMirror"]          = "Zrcadlově (↓ nahoru, ↑ dolů)",
            ["StyleSide"]            = "Vedle sebe",
            ["GraphWidth"]           = "Šířka grafu",
            ["HistorySeconds"]       = "{0} s historie",
            ["Monitor"]              = "Monitor",
            ["MonitorPrimary"]       = "Hlavní monitor",
            ["MonitorN"]             = "Monitor {0}",
            ["SecColors"]            = "Barvy",
            ["Presets"]              = "Předvolby",
            ["ColorDown"]            = "Stahování ↓",
            ["ColorUp"]              = "Odesílání ↑",
            ["PresetClassic"]        = "Klasické",
            ["PresetDefault"]        = "Výchozí",
            ["PresetViolet"]         = "Fialové",
            ["PresetContrast"]       = "Kontrastní",
            ["ChangeColor"]          = "Změnit…",
            ["ColorOverlap"]         = "Překrytí ↕",
            ["OverlapHint"]          = "Překrytí = místo, kde se stahování a odesílání v grafu kryjí (jen styl „Přes sebe“). Zrcadlový a vedle sebe používají jen dvě barvy.",
            ["StripBold"]            = "Tučná čísla na proužku",
            ["SecUsage"]             = "Spotřeba dat",
            ["BillingDay"]           = "Měsíc začíná dnem",
            ["BillingHint"]          = "Podle vyúčtování operátora (např. 15. = od 15. do 14. dalšího měsíce).",
            ["SecGeneral"]           = "Obecné",
            ["CheckUpdates"]         = "Upozornit na novou verzi (1× denně se podívá na web)",
            ["Reset"]                = "Obnovit výchozí",
            ["Close"]                = "Zavřít",

            // ---- about --------------------------------------------------
            ["Version"]              = "Verze {0}",
            ["AboutText"]            = "Sleduje rychlost stahování a odesílání a zobrazuje ji na hlavním panelu Windows.\nProgram neodesílá žádná data. Na internet se připojí jen kvůli kontrole nové verze (lze vypnout).\nZdarma pro osobní i firemní použití.",
            ["Web"]                  = "Web programu",
            ["Usage"]                = "Spotřeba",
            ["ResetConfirm"]         = "Opravdu vrátit všechna nastavení na výchozí? Spotřeba dat zůstane.",
            ["Yes"]                  = "Ano",
            ["No"]                   = "Ne",

            // ---- speed test ----------------------------------------------
            ["SpeedTest"]            = "Test rychlosti…",
            ["SpeedTitle"]           = "TrafficBar – test rychlosti",
            ["SpeedStart"]           = "Spustit test",
            ["SpeedStop"]            = "Zastavit",
            ["SpeedPing"]            = "Odezva",
            ["SpeedJitter"]          = "kolísání {0} ms",
            ["PhasePing"]            = "Měřím odezvu…",
            ["PhaseDown"]            = "Měřím stahování…",
            ["PhaseUp"]              = "Měřím odesílání…",
            ["SpeedReady"]           = "Připraveno. Test trvá asi 15 sekund.",
            ["SpeedDone"]            = "Hotovo · {0} · test spotřeboval {1}",
            ["SpeedFailed"]          = "Test se nepodařil ({0}). Zkuste to znovu, nebo změřte rychlost na webu.",
            ["SpeedStopped"]         = "Test zastaven.",
            ["SpeedFallback"]        = "Otevřít speedtest.net",
            ["SpeedBusy"]            = "Na lince právě běží jiný provoz (↓ {0}  ↑ {1}). Výsledek může vyjít nižší než skutečná rychlost linky.",
            ["SpeedRunAnyway"]       = "Přesto spustit",
            ["Cancel"]               = "Zrušit",

            // ---- installation --------------------------------------------
            ["InstallTitle"]         = "Instalace TrafficBaru",
            ["InstallIntro"]         = "TrafficBar ukazuje rychlost internetu na hlavním panelu. Vyber, jak ho chceš používat.",
            ["InstallAll"]           = "Nainstalovat pro všechny uživatele (doporučeno)",
            ["InstallAllHint"]       = "Potvrdíš oknem Windows. Program pak bude mít každý uživatel tohoto počítače.",
            ["InstallMe"]            = "Nainstalovat jen pro mě",
            ["InstallMeHint"]        = "Bez práv správce, jen pro tvůj účet.",
            ["InstallRun"]           = "Jen spustit, bez instalace",
            ["InstallRunHint"]       = "Program zůstane tam, kde je. Spouštění s Windows pak zapneš v nastavení.",
            ["InstallButton"]        = "Nainstalovat",
            ["UpdateButton"]         = "Aktualizovat",
            ["RunButton"]            = "Spustit",
            ["InstalledInfo"]        = "Už je nainstalováno: verze {0} ({1}).",
            ["ModeAll"]              = "pro všechny uživatele",
            ["ModeMe"]               = "jen pro tebe",
            ["InstallTerms"]         = "Instalací souhlasíš s podmínkami použití.",
            ["InstallTermsLink"]     = "Podmínky",
            ["InstallFailed"]        = "Instalace se nepovedla: {0}",
            ["InstallElevateFailed"] = "Instalace pro všechny potřebuje potvrzení správce. Zkus to znovu, nebo zvol „Nainstalovat jen pro mě“.",
            ["Installing"]           = "Instaluji…",
            ["UninstallAsk"]         = "Odinstalovat TrafficBar?",
            ["UninstallData"]        = "Smazat i nastavení a statistiky spotřeby dat? ({0}) Když zvolíš Ne, zůstanou zachovány pro případnou další instalaci.",
            ["NewerInstalled"]       = "Už je nainstalována novější verze {0}.",

            // ---- speed history -------------------------------------------
            ["SpeedHistory"]         = "Historie (posledních 20)",
            ["SpeedNoHistory"]       = "Zatím žádné měření.",
            ["SpeedExport"]          = "Uložit jako CSV…",
            ["SpeedSaved"]           = "Uloženo: {0}",
            ["SpeedColDate"]         = "Datum",
            ["SpeedColPing"]         = "Odezva",
            ["SpeedBusyMark"]        = "běžel jiný provoz",
            ["SpeedHint"]            = "Měří se proti serverům Cloudflare (speed.cloudflare.com). Podle rychlosti linky test spotřebuje několik MB až stovky MB dat.",

            // ---- network error codes -------------------------------------
            ["ErrNoInternet"]        = "bez připojení k internetu",
            ["ErrServer"]            = "server neodpověděl správně",
            ["ErrTimeout"]           = "vypršel čas",
        };

        /// <summary>
        /// English text, which is also what every lookup returns until Set selects Czech. Keys use
        /// the default case-sensitive comparer, so "showGraph" would miss "ShowGraph" and come back
        /// unchanged. A key added to only one of the two tables shows as its raw name in the other
        /// language, and any placeholder added here must also appear in the Czech entry with the
        /// same number.
        /// </summary>
        internal static readonly Dictionary<string, string> En = new()
        {
            ["ShowGraph"]           = "Show graph",
            ["Adapter"]             = "Adapter",
            ["AdapterAuto"]         = "Automatic (recommended)",
            ["AdapterAll"]          = "All physical",
            ["AdapterAllCount"]     = "All physical ({0})",
            ["Recommended"]         = "recommended",
            ["Disconnected"]        = "disconnected",
            ["Virtual"]             = "virtual",
            ["NoConnection"]        = "No connection",
            ["AdapterMissing"]      = "Adapter not found",
            ["Units"]               = "Units",
            ["UnitsBytes"]          = "Bytes (KB/s, MB/s)",
            ["UnitsBits"]           = "Bits (kb/s, Mb/s)",
            ["Language"]            = "Language",
            ["LangAuto"]            = "Same as Windows",
            ["Settings"]            = "Settings…",
            ["Autostart"]           = "Start with Windows",
            ["ShowStrip"]           = "Show bar on taskbar",
            ["UpdateAvailable"]     = "New version {0} available…",
            ["About"]               = "About",
            ["Exit"]                = "Exit",

            ["Download"]            = "Download",
            ["Upload"]              = "Upload",
            ["Today"]               = "Today",
            ["ThisMonth"]           = "This month",
            ["Since"]               = "since {0}",
            ["GraphTitle"]          = "TrafficBar – graph",

            ["Now"]                 = "Now",
            ["Peak"]                = "Peak",
            ["Average"]             = "Average",
            ["OnTop"]               = "Always on top",
            ["NowShort"]            = "now",

            ["SettingsTitle"]        = "TrafficBar – settings",
            ["SecAdapter"]           = "Monitored adapter",
            ["SecAdapterHint"]       = "Automatic follows the adapter your internet traffic currently uses (even when you switch from Wi-Fi to cable). “All physical” adds up Wi-Fi, Ethernet and mobile connections without VPN and virtual adapters, so nothing is counted twice.",
            ["SecDisplay"]           = "Display",
            ["GraphStyle"]           = "Graph style",
            ["StyleOverlay"]         = "Overlaid",
            ["StyleMirror"]          = "Mirrored (↓ up, ↑ down)",
            ["StyleSide"]            = "Side by side",
            ["GraphWidth"]           = "Graph width",
            ["HistorySeconds"]       = "{0} s of history",
            ["Monitor"]              = "Monitor",
            ["MonitorPrimary"]       = "Primary monitor",
            ["MonitorN"]             = "Monitor {0}",
            ["SecColors"]            = "Colors",
            ["Presets"]              = "Presets",
            ["ColorDown"]            = "Download ↓",
            ["ColorUp"]              = "Upload ↑",
            ["PresetClassic"]        = "Classic",
            ["PresetDefault"]        = "Default",
            ["PresetViolet"]         = "Violet",
            ["PresetContrast"]       = "High contrast",
            ["ChangeColor"]          = "Change…",
            ["ColorOverlap"]         = "Overlap ↕",
            ["OverlapHint"]          = "Overlap = where download and upload cover each other in the graph (Overlaid style only). Mirrored and side-by-side use just two colors.",
            ["StripBold"]            = "Bold numbers on the bar",
            ["SecUsage"]             = "Data usage",
            ["BillingDay"]           = "Month starts on day",
            ["BillingHint"]          = "Match your provider's billing cycle (e.g. 15 = from the 15th to the 14th of the next month).",
            ["SecGeneral"]           = "General",
            ["CheckUpdates"]         = "Notify about new versions (checks the website once a day)",
            ["Reset"]                = "Restore defaults",
            ["Close"]                = "Close",

            ["Version"]              = "Version {0}",
            ["AboutText"]            = "Shows your download and upload speed right on the Windows taskbar.\nThe program sends no data. It only goes online to check for a new version (can be turned off).\nFree for personal and business use.",
            ["Web"]                  = "Website",
            ["Usage"]                = "Usage",
            ["ResetConfirm"]         = "Really restore all settings to defaults? Data usage is kept.",
            ["Yes"]                  = "Yes",
            ["No"]                   = "No",

            ["SpeedTest"]            = "Speed test…",
            ["SpeedTitle"]           = "TrafficBar – speed test",
            ["SpeedStart"]           = "Start test",
            ["SpeedStop"]            = "Stop",
            ["SpeedPing"]            = "Ping",
            ["SpeedJitter"]          = "jitter {0} ms",
            ["PhasePing"]            = "Measuring ping…",
            ["PhaseDown"]            = "Measuring download…",
            ["PhaseUp"]              = "Measuring upload…",
            ["SpeedReady"]           = "Ready. The test takes about 15 seconds.",
            ["SpeedDone"]            = "Done · {0} · the test used {1}",
            ["SpeedFailed"]          = "The test failed ({0}). Try again, or measure your speed on the web.",
            ["SpeedStopped"]         = "Test stopped.",
            ["SpeedFallback"]        = "Open speedtest.net",
            ["SpeedBusy"]            = "Other traffic is running right now (↓ {0}  ↑ {1}). The result may be lower than your line's real speed.",
            ["SpeedRunAnyway"]       = "Run anyway",
            ["Cancel"]               = "Cancel",

            ["InstallTitle"]         = "Install TrafficBar",
            ["InstallIntro"]         = "TrafficBar shows your internet speed on the taskbar. Choose how you want to use it.",
            ["InstallAll"]           = "Install for all users (recommended)",
            ["InstallAllHint"]       = "Windows will ask you to confirm. Everyone who uses this computer gets the program.",
            ["InstallMe"]            = "Install for me only",
            ["InstallMeHint"]        = "No administrator rights needed, just your account.",
            ["InstallRun"]           = "Just run it, without installing",
            ["InstallRunHint"]       = "The program stays where it is. You can turn on starting with Windows in Settings.",
            ["InstallButton"]        = "Install",
            ["UpdateButton"]         = "Update",
            ["RunButton"]            = "Run",
            ["InstalledInfo"]        = "Already installed: version {0} ({1}).",
            ["ModeAll"]              = "for all users",
            ["ModeMe"]               = "for you only",
            ["InstallTerms"]         = "By installing you agree to the terms of use.",
            ["InstallTermsLink"]     = "Terms",
            ["InstallFailed"]        = "Installation failed: {0}",
            ["InstallElevateFailed"] = "Installing for all users needs administrator confirmation. Try again, or choose “Install for me only”.",
            ["Installing"]           = "Installing…",
            ["UninstallAsk"]         = "Uninstall TrafficBar?",
            ["UninstallData"]        = "Also delete settings and data usage statistics? ({0}) If you choose No, they are kept for a future installation.",
            ["NewerInstalled"]       = "A newer version {0} is already installed.",

            ["SpeedHistory"]         = "History (last 20)",
            ["SpeedNoHistory"]       = "No measurements yet.",
            ["SpeedExport"]          = "Save as CSV…",
            ["SpeedSaved"]           = "Saved: {0}",
            ["SpeedColDate"]         = "Date",
            ["SpeedColPing"]         = "Ping",
            ["SpeedBusyMark"]        = "other traffic",
            ["SpeedHint"]            = "Measured against Cloudflare servers (speed.cloudflare.com). Depending on your line, the test uses from a few MB up to hundreds of MB of data.",

            ["ErrNoInternet"]        = "no internet connection",
            ["ErrServer"]            = "the server did not respond correctly",
            ["ErrTimeout"]           = "timed out",
        };
    }
}
