using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Moving over from the earlier WelbeZo: its running instances, its installations,
/// its data and its autostart entries.
/// </summary>
internal static class LegacyMigration
{
    private const string OldName = "WelbeZo";

    /// <summary>
    /// Stops running old instances and silently uninstalls the old installations that
    /// left an uninstall entry in the registry, for the machine and for the current user.
    /// </summary>
    public static void RemoveOldPrograms()
    {
        try
        {
            // Stop any running old instance first.
            foreach (Process p in Process.GetProcessesByName(OldName))
                try { p.Kill(); p.WaitForExit(3000); } catch { }
        }
        catch (Exception ex) { Log.Error(ex); }

        // The uninstall key path, to which each entry name is appended.
        string uninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        foreach (string guid in new[] { "{8F3C2A51-6B0E-4C77-9E2D-4E5B1A9C0D11}_is1", "{968D0403-4C03-4D1A-B0E3-8994B1B15E0F}_is1" })
            foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
                try
                {
                    using RegistryKey b = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey? key = b.OpenSubKey(uninstallRoot + guid);
                    // Entries that are absent or have no uninstall command are skipped.
                    if (key?.GetValue("UninstallString") is not string cmd || string.IsNullOrWhiteSpace(cmd)) continue;

                    // Surrounding quotes are removed so the path can be checked as a file.
                    string file = cmd.Trim().Trim('"');
                    if (!File.Exists(file)) continue;

                    var psi = new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                    { UseShellExecute = false, CreateNoWindow = true };
                    using Process? p = Process.Start(psi);
                    // Waits at most a minute for the uninstaller to exit.
                    p?.WaitForExit(60_000);
                    // The uninstaller removes its own file only when it is done, so wait for that.
                    for (int i = 0; i < 100 && File.Exists(file); i++) Thread.Sleep(300);
                }
                catch (Exception ex) { Log.Error(ex); }
    }

    public static void Run()
    {
        bool first = false;
        // Each step catches its own errors, so a failed copy still lets the autostart be removed.
        try { first = CopyData(); } catch (Exception ex) { Log.Error(ex); }
        try { RemoveOldAutostart(first); } catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>The data files taken over from the old data folder.</summary>
    private static readonly string[] Files =
    {
        "settings.json", "usage.json", "speedtests.json",
    };

    /// <returns>Whether the old data folder exists and the new one had none of these files yet.</returns>
    private static bool CopyData()
    {
        string old = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OldName);
        if (!Directory.Exists(old)) return false;

        // Checked before copying, because the copy itself creates these files.
        bool existing = Files.Any(f => File.Exists(Path.Combine(AppCore.DataDir, f)));
        Directory.CreateDirectory(AppCore.DataDir);
        // Only files the new data folder does not have yet are copied.
        foreach (string f in Files)
        {
            string src = Path.Combine(old, f), dst = Path.Combine(AppCore.DataDir, f);
            // Existing files in the new folder are never overwritten.
            if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
        }
        if (!existing) Log.Info($"Přechod z {OldName}: data zkopírována z {old}");
        return !existing;
    }

    /// <param name="first">Whether data was just taken over from the old folder.</param>
    private static void RemoveOldAutostart(bool first)
    {
        bool wasRunning;
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            // Only the current user's Run entry is checked and removed.
            wasRunning = key?.GetValue(OldName) is not null;
            if (wasRunning) key!.DeleteValue(OldName, throwOnMissingValue: false);
        }
        // Without an old Run entry or a fresh data takeover, the scheduled task is left alone.
        if (!wasRunning && !first) return;
        // Also removes the old scheduled task; deleting one that is not there is harmless.
        using Process? p = Process.Start(new ProcessStartInfo("schtasks.exe", "/Delete /TN WelbeZo /F")
        { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Waits at most five seconds, so a slow task tool does not stall the start.
        p?.WaitForExit(5000);
    }
}
