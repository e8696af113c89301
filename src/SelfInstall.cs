using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Program se instaluje sám sebou: zkopíruje spuštěné .exe do cílové složky, zapíše položku
/// odinstalace a zapne autostart. Instalace pro všechny uživatele běží jako samostatně
/// povýšený proces (--install-all, --uninstall-files), ostatní kroky pod uživatelem.
/// </summary>
internal static class SelfInstall
{
    private const int AppModelErrorNoPackage = 15700;

    public static Version RunningVersion => AppCore.AppVersion;

    /// <summary>Běží jako balíček (Store, MSIX) – pak instalaci, autostart i aktualizace řídí Windows.</summary>
    public static bool IsPackaged { get; } = DetectPackaged();

    private static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string TargetDir(InstallMode mode) => InstallInfo.TargetDir(mode, ProgramFiles, LocalAppData);
    /// <summary>Režim, jemuž odpovídá složka spuštěného .exe (None = jinde).</summary>
    private static InstallMode RunningMode =>
        InstallInfo.DetectMode(Path.GetDirectoryName(Autostart.ExePath)!, ProgramFiles, LocalAppData);
    private static RegistryKey Hive(InstallMode mode) => mode == InstallMode.AllUsers ? Registry.LocalMachine : Registry.CurrentUser;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, StringBuilder? name);

    private static bool DetectPackaged()
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (EntryPointNotFoundException) { return false; } // Windows 7
    }

    /// <summary>Nainstalovaná verze podle položky odinstalace; pro všechny uživatele má přednost.</summary>
    public static (InstallMode Mode, Version? Version) Installed()
    {
        foreach (var mode in new[] { InstallMode.AllUsers, InstallMode.CurrentUser })
        {
            using var key = Hive(mode).OpenSubKey(InstallInfo.UninstallKey);
            if (key is null) continue;
            return (mode, Version.TryParse(key.GetValue("DisplayVersion") as string, out var v) ? v : null);
        }
        return (InstallMode.None, null);
    }

    /// <summary>Nabídka instalace: start bez argumentů, mimo balíček a z neznámé složky.</summary>
    public static bool ShouldOfferInstall(string[] args) =>
        args.Length == 0 && !IsPackaged && RunningMode == InstallMode.None;

    /// <summary>
    /// Nainstaluje spuštěnou verzi. Vrací null při úspěchu, jinak text pro uživatele.
    /// Bez <paramref name="allowElevation"/> se o práva správce neptá.
    /// </summary>
    public static string? Perform(InstallMode mode, bool allowElevation)
    {
        try
        {
            LegacyMigration.RemoveOldPrograms();
            StopRunning();
            if (mode == InstallMode.AllUsers && !IsAdmin())
            {
                if (!allowElevation || RunElevated("--install-all") != 0) return Strings.T("InstallElevateFailed");
            }
            else Copy(mode);

            // Autostart patří uživateli, proto ho zapíná nainstalovaná kopie pod ním, ne povýšený krok.
            string exe = Path.Combine(TargetDir(mode), InstallInfo.ExeName);
            using (var enable = Process.Start(exe, "--enable-autostart")) enable?.WaitForExit(10_000);
            Process.Start(exe)?.Dispose();
            return null;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED: UAC odmítnut
        {
            return Strings.T("InstallElevateFailed");
        }
        catch (Exception e)
        {
            Log.Error(e);
            return Strings.F("InstallFailed", e.Message);
        }
    }

    /// <summary>Povýšený krok instalace pro všechny uživatele; 0 = úspěch.</summary>
    public static int InstallAllElevated()
    {
        try { Copy(InstallMode.AllUsers); return 0; }
        catch (Exception e) { Log.Error(e); return 1; }
    }

    /// <summary>
    /// Odinstalace: bez <paramref name="quiet"/> se zeptá, zda pokračovat a zda smazat i data.
    /// Složku se spuštěným .exe smaže až příkaz, který počká na konec tohoto procesu.
    /// </summary>
    public static void UninstallInteractive(bool quiet)
    {
        bool deleteData = false;
        if (!quiet)
        {
            if (!ConfirmDialog.Ask(null, Strings.T("UninstallAsk"))) return;
            deleteData = ConfirmDialog.Ask(null, Strings.F("UninstallData", AppCore.DataDir));
        }
        try
        {
            StopRunning();
            Autostart.Set(false);
            var mode = RunningMode;
            if (mode == InstallMode.None) mode = Installed().Mode;
            if (mode == InstallMode.AllUsers) RunElevated("--uninstall-files");
            else if (mode == InstallMode.CurrentUser) RemoveFiles(mode);
            if (deleteData && Directory.Exists(AppCore.DataDir)) Directory.Delete(AppCore.DataDir, true);
        }
        catch (Exception e) { Log.Error(e); }
    }

    /// <summary>Povýšený krok odinstalace pro všechny uživatele; 0 = úspěch.</summary>
    public static int UninstallFilesElevated()
    {
        try { RemoveFiles(InstallMode.AllUsers); return 0; }
        catch (Exception e) { Log.Error(e); return 1; }
    }

    /// <summary>Kopie .exe do cílové složky a položka odinstalace v příslušné větvi registru.</summary>
    private static void Copy(InstallMode mode)
    {
        string dir = TargetDir(mode), exe = Path.Combine(dir, InstallInfo.ExeName);
        Directory.CreateDirectory(dir);
        File.Copy(Autostart.ExePath, exe, overwrite: true);
        using var key = Hive(mode).CreateSubKey(InstallInfo.UninstallKey);
        key.SetValue("DisplayName", InstallInfo.AppName);
        key.SetValue("DisplayVersion", RunningVersion.ToString());
        key.SetValue("DisplayIcon", InstallInfo.Command(exe, ""));
        key.SetValue("InstallLocation", dir);
        key.SetValue("UninstallString", InstallInfo.Command(exe, "--uninstall"));
        key.SetValue("QuietUninstallString", InstallInfo.Command(exe, "--uninstall --quiet"));
    }

    /// <summary>
    /// Smaže položku odinstalace; složku smaže skrytý příkaz, až skončí všechny běžící kopie
    /// (spuštěné .exe samo svou složku smazat nemůže).
    /// </summary>
    private static void RemoveFiles(InstallMode mode)
    {
        Hive(mode).DeleteSubKeyTree(InstallInfo.UninstallKey, throwOnMissingSubKey: false);
        string dir = TargetDir(mode).Replace("'", "''");
        string name = Path.GetFileNameWithoutExtension(InstallInfo.ExeName);
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Wait-Process -Name {name} -ErrorAction SilentlyContinue; " +
            $"Remove-Item -LiteralPath '{dir}' -Recurse -Force\"")
        { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
    }

    /// <summary>Vypne běžící TrafficBar (stejným signálem jako --quit) a počká, až soubor uvolní.</summary>
    private static void StopRunning()
    {
        if (EventWaitHandle.TryOpenExisting(App.QuitEventName, out var quit))
        {
            quit.Set();
            quit.Dispose();
        }
        int self = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstallInfo.ExeName)))
            using (p)
                if (p.Id != self) p.WaitForExit(5000);
    }

    private static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Spustí tuto kopii jako správce s daným krokem a vrátí jeho kód.</summary>
    private static int RunElevated(string step)
    {
        using var p = Process.Start(new ProcessStartInfo(Autostart.ExePath, step) { UseShellExecute = true, Verb = "runas" });
        if (p is null) return 1;
        p.WaitForExit();
        return p.ExitCode;
    }
}
