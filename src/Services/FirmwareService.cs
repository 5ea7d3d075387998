using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using RalviTix.Models;

namespace RalviTix.Services;

internal static class Loc
{
    // Off Windows there is no resource runtime (a WinRT activation attempt there leaves an object
    // whose finalizer fails and ends the process), so every key stands for itself.
    private static readonly Lazy<Microsoft.Windows.ApplicationModel.Resources.ResourceLoader?> _loader =
        new(() => OperatingSystem.IsWindows() ? new() : null);
    private static Microsoft.Windows.ApplicationModel.Resources.ResourceManager? _manager;

    public static string Get(string key)
    {
        try
        {
            // A missing or empty resource falls back to the key itself, so callers always get a
            // non-empty string for a non-empty key.
            var v = _loader.Value?.GetString(key);
            return string.IsNullOrEmpty(v) ? key : v;
        }
        catch { return key; }
    }

    public static string GetEnglish(string key)
    {
        try
        {
            if (_loader.Value == null) return key;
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

    /// <summary>The string for <paramref name="key"/> with its {0}, {1}… filled from <paramref name="args"/>.</summary>
    public static string Format(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>The string for <paramref name="key"/> with each named placeholder {name} filled.</summary>
    public static string Format(string key, params FormatArg[] args)
    {
        var text = Get(key);
        foreach (var arg in args)
            text = text.Replace("{" + arg.Name + "}", Convert.ToString(arg.Value, System.Globalization.CultureInfo.CurrentCulture));
        return text;
    }

    /// <summary>
    /// Markdown head of an operation's result dialog: the operation, then the drive, the tape's
    /// barcode and whether a tape was loaded.
    /// </summary>
    public static string BuildDisplayLogMarkdown(string operation, string? friendlyName, string? barcode, string loadState)
    {
        var md = new StringBuilder();
        md.AppendLine("### " + Get(operation));
        md.AppendLine();
        md.AppendLine($"**{Get("InfoLabelModel")}** {(string.IsNullOrWhiteSpace(friendlyName) ? "—" : friendlyName.Trim())}  ");
        md.AppendLine($"**{Get("InfoLabelBarcode")}** {(string.IsNullOrWhiteSpace(barcode) ? "—" : barcode.Trim())}  ");
        md.Append($"**{Get("InfoLabelStatus")}** {loadState}");
        return md.ToString();
    }
}

/// <summary>A named value for <see cref="Loc.Format(string, FormatArg[])"/>.</summary>
public record FormatArg(string Name, object Value);

/// <summary>Outcome of a drive operation run through itdt: exit code, one-line summary and the tool's output.</summary>
internal sealed class TestResult
{
    public int ExitCode { get; init; }
    public bool Succeeded { get; init; }
    public string Summary { get; init; } = "";
    public string LogText { get; set; } = "";
}

/// <summary>
/// Firmware work on a drive through itdt: flashing a firmware file (ucode) and resetting tape
/// characterisation (rmp). Tool output goes to the session log; results go under Logs.
/// </summary>
internal sealed class FirmwareService
{
    public async Task<TestResult> FlashFirmwareAsync(TapeDrive drive, string firmwarePath, CancellationToken cancellationToken)
    {
        var (exitCode, output, resultsDir) = await DiagProcess.FirmwareUpgradeAsync(
            drive, LogManager.LogDirectory, firmwarePath, LogManager.AppendLine, cancellationToken);
        // Exit 0 is success; so is -2 once itdt reports the microcode download, since the drive
        // restarts onto the new firmware and the tool is cut off.
        bool succeeded = exitCode == 0
            || (exitCode == -2 && output.Contains("Downloading microcode", StringComparison.OrdinalIgnoreCase));
        string summary = succeeded ? Loc.Get("StatusFirmwareUpgradeOK")
            : output.Contains("FW LEVEL DIDN'T CHANGE", StringComparison.OrdinalIgnoreCase) ? Loc.Get("StatusFirmwareAlreadyCurrent")
            : Loc.Format("FirmwareUpgradeFailedExitFormat", exitCode);
        return new TestResult { ExitCode = exitCode, Succeeded = succeeded, Summary = summary, LogText = output + "Results: " + resultsDir };
    }

    public async Task<TestResult> ResetTdsAsync(TapeDrive drive, CancellationToken cancellationToken)
    {
        var (exitCode, output, resultsDir) = await DiagProcess.ItdtRmpAsync(
            drive, LogManager.LogDirectory, LogManager.AppendLine, cancellationToken);
        bool succeeded = exitCode == 0;
        string summary = succeeded
            ? Loc.Format("ResetTdsSummaryFormat", drive.SerialNumber, drive.GenerationLabel)
            : Loc.Format("ResetTdsFailedFormat", exitCode);
        return new TestResult { ExitCode = exitCode, Succeeded = succeeded, Summary = summary, LogText = output + "Results: " + resultsDir };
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
