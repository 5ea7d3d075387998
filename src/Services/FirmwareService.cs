using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;

namespace RalviTix.Services;

internal static class Loc
{
    private static readonly Lazy<Microsoft.Windows.ApplicationModel.Resources.ResourceLoader> _loader = new(() => new());
    private static Microsoft.Windows.ApplicationModel.Resources.ResourceManager? _manager;

    public static string Get(string key)
    {
        try
        {
            // A missing or empty resource falls back to the key itself, so callers always get a
            // non-empty string for a non-empty key.
            var v = _loader.Value.GetString(key);
            return string.IsNullOrEmpty(v) ? key : v;
        }
        catch { return key; }
    }

    public static string GetEnglish(string key)
    {
        try
        {
            // The manager is created lazily on first use and then reused; this lazy creation is
            // not synchronised.
            _manager ??= new Microsoft.Windows.ApplicationModel.Resources.ResourceManager(
                Path.Combine(AppContext.BaseDirectory, "resources.pri"));
            var context = _manager.CreateResourceContext();
            // Forcing en-US returns the English text whatever the UI language is.
            context.QualifierValues["Language"] = "en-US";
            var v = _manager.MainResourceMap.GetValue("Resources/" + key, context)?.ValueAsString;
            return string.IsNullOrEmpty(v) ? key : v;
        }
        catch { return key; }
    }
}

public static class LogManager
{
    private static string? _logFilePath;
    private static readonly object _fileLock = new();

    private const int RetentionDays = 30;

    public static void Initialize()
    {
        try
        {
            string logDir = LogDirectory;
            Directory.CreateDirectory(logDir);
            PruneOldLogs(logDir);
            // The timestamp in the file name gives each session its own log file; two starts
            // within the same second would share one file.
            string ts = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            _logFilePath = Path.Combine(logDir, "RalviTix_" + ts + ".log");
            AppendLine($"RalviTix session started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            AppendLine("Log: " + _logFilePath);
        }
        catch (Exception) { }
    }

    public static void AppendLine(string message)
    {
        // Before Initialize succeeds, messages are silently dropped.
        if (_logFilePath == null) return;
        string line = $"{DateTime.Now:HH:mm:ss.fff}  {message}";
        // The lock serialises appends from concurrent threads so lines do not interleave within
        // the file.
        lock (_fileLock)
        {
            // Write failures are swallowed so that logging can never throw into callers.
            try { File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Absolute path of the per-user application Logs root. Category buckets
    /// (RunTest, RetrieveLog, CrashReports, ...) live beneath it.
    /// </summary>
    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalviTix", "Logs");

    public static string? CurrentLogFilePath => _logFilePath;

    private static void PruneOldLogs(string logDir)
    {
        try
        {
            // The cutoff uses local time, matching the local-time GetLastWriteTime checks below.
            DateTime cutoff = DateTime.Now.AddDays(-RetentionDays);

            // These buckets hold one folder per run, so whole folders older than the cutoff are
            // deleted recursively.
            foreach (string sub in new[] { "RunTest", "RetrieveLog", "HeadElementOutputs", "HostValidation", "FullWrite", "FirmwareUpgrade", "ResetTDS" })
                PruneChildren(Path.Combine(logDir, sub), cutoff, foldersOnly: true);

            PruneChildren(Path.Combine(logDir, "CrashReports"), cutoff, foldersOnly: false);
            PruneChildren(Path.Combine(logDir, "CheckRepair"), cutoff, foldersOnly: false);

            foreach (string f in Directory.EnumerateFiles(logDir, "RalviTix_*.log"))
            {
                // The current session's file is skipped, although on a normal Initialize the path
                // is still null at this point.
                if (_logFilePath != null &&
                    string.Equals(Path.GetFullPath(f), Path.GetFullPath(_logFilePath), StringComparison.OrdinalIgnoreCase))
                    continue;
                if (File.GetLastWriteTime(f) < cutoff)
                    try { File.Delete(f); } catch { }
            }
        }
        catch (Exception) { }
    }

    private static void PruneChildren(string parentDir, DateTime cutoff, bool foldersOnly)
    {
        if (!Directory.Exists(parentDir)) return;
        try
        {
            if (foldersOnly)
            {
                foreach (string d in Directory.EnumerateDirectories(parentDir))
                    if (Directory.GetLastWriteTime(d) < cutoff)
                        try { Directory.Delete(d, recursive: true); } catch { }
            }
            else
            {
                foreach (string f in Directory.EnumerateFiles(parentDir))
                    if (File.GetLastWriteTime(f) < cutoff)
                        try { File.Delete(f); } catch { }
            }
        }
        catch (Exception) { }
    }
}

public record LtfsDriveInfo(string Assigned, string Address, string Serial, string Status);
