using System;
using System.IO;

namespace WelbeZo.Core;

/// <summary>Umístění instalace a detekce vlastní instalace z cesty spuštěného .exe.</summary>
public static class InstallInfo
{
    public const string AppName = "TrafficBar";
    public const string ExeName = "TrafficBar.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TrafficBar";

    /// <summary>Cílová složka pro daný režim.</summary>
    public static string TargetDir(InstallMode mode, string programFiles, string localAppData) => mode switch
    {
        InstallMode.AllUsers => Path.Combine(programFiles, AppName),
        InstallMode.CurrentUser => Path.Combine(localAppData, "Programs", AppName),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>Režim, kterému odpovídá složka spuštěného .exe (None = spuštěno z jiné cesty).</summary>
    public static InstallMode DetectMode(string exeDir, string programFiles, string localAppData)
    {
        // Trailing separators are trimmed so "C:\Program Files\TrafficBar\" still matches; the
        // comparison ignores case, as Windows paths do.
        string d = Normalize(exeDir);
        if (string.Equals(d, Normalize(TargetDir(InstallMode.AllUsers, programFiles, localAppData)), StringComparison.OrdinalIgnoreCase))
            return InstallMode.AllUsers;
        if (string.Equals(d, Normalize(TargetDir(InstallMode.CurrentUser, programFiles, localAppData)), StringComparison.OrdinalIgnoreCase))
            return InstallMode.CurrentUser;
        // Any other folder, including a parent or a subfolder of the target, counts as not
        // installed.
        return InstallMode.None;
    }

    /// <summary>
    /// Only trailing slashes are removed; mixed separators or relative segments are not resolved.
    /// </summary>
    static string Normalize(string path) => path.TrimEnd('\\', '/');

    /// <summary>Hodnota pro Run a DisplayIcon: cesta do uvozovek a volitelně s parametry.</summary>
    public static string Command(string exePath, string args) =>
        string.IsNullOrEmpty(args) ? $"\"{exePath}\"" : $"\"{exePath}\" {args}";

    /// <summary>true = spuštěná verze je novější než nainstalovaná.</summary>
    public static bool IsUpgrade(Version? installed, Version running) => installed != null && installed < running;
}
