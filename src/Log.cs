using System;
using System.Text;

namespace WelbeZo;

/// <summary>
/// A log file in the data folder, with a fallback file in the temporary folder when
/// the data folder cannot be written.
/// </summary>
internal static class Log
{
    /// <summary>
    /// One lock for all writers, so lines from different threads do not interleave and the size
    /// check is not raced.
    /// </summary>
    private static readonly object Gate = new();

    private static string PathName => System.IO.Path.Combine(AppCore.DataDir, "log.txt");

    public static void Info(string message) => Write("INFO", message);

    /// <summary>
    /// A null exception still gets logged with a placeholder text.
    /// </summary>
    public static void Error(Exception ex) => Write("CHYBA", ex?.ToString() ?? "neznámá chyba");

    private static string FallbackPath =>
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TrafficBar-log.txt");

    private static void Write(string level, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                // The data folder may not exist yet on first start.
                System.IO.Directory.CreateDirectory(AppCore.DataDir);
                var file = new System.IO.FileInfo(PathName);
                // The file starts over once it grows past about a megabyte.
                if (file.Exists && file.Length > 1_000_000) file.Delete();
                System.IO.File.AppendAllText(PathName, line, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The line goes to the temporary folder instead, with the reason.
                try
                {
                    // The fallback line keeps the original entry and adds why log.txt could not be
                    // written.
                    string backup = line + $"    (log.txt nejde zapsat: {ex.GetType().Name}: "
                                         + $"{ex.Message})" + Environment.NewLine;
                    System.IO.File.AppendAllText(FallbackPath, backup, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
