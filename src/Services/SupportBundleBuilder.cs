using System.IO.Compression;

namespace RalviTix.Services;

/// <summary>
/// Assembles the ZIP a support request uploads from the artefacts the request selects: the
/// session log, the newest run folder of each chosen tool-log category under the logs folder, the
/// crash reports and the ATTO host-adapter report. The Windows system information report, a
/// network snapshot and a support context file describing the request are always included.
/// </summary>
internal static class SupportBundleBuilder
{
    /// <summary>A tool run younger than this counts as fresh and can be attached.</summary>
    public static readonly TimeSpan FreshnessWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Age of the newest run folder of <paramref name="category"/> for the drive
    /// <paramref name="serial"/> (a run folder carries the drive serial in its name); null when
    /// no drive is given or no run is found.
    /// </summary>
    public static TimeSpan? GetLatestRunAge(string logsDir, string category, string? serial)
    {
        if (string.IsNullOrEmpty(serial)) return null;
        string dir = Path.Combine(logsDir, category);
        if (!Directory.Exists(dir)) return null;
        var newest = Directory.EnumerateDirectories(dir)
            .Where(d => Path.GetFileName(d).Contains(serial, StringComparison.OrdinalIgnoreCase))
            .Select(d => new DirectoryInfo(d).LastWriteTimeUtc)
            .DefaultIfEmpty()
            .Max();
        return newest == default ? null : DateTime.UtcNow - newest;
    }

    /// <summary>Builds the bundle and returns the ZIP path; a failure removes the partial file.</summary>
    public static Task<string> BuildBundleAsync(
        SupportSubmissionRequest request,
        string? logsBaseDir,
        string? sessionLogPath,
        Action<string> progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            string outDir = Path.Combine(logsBaseDir ?? Path.GetTempPath(), "SupportBundles");
            Directory.CreateDirectory(outDir);
            string zipPath = Path.Combine(outDir, $"RalviTix_Support_{DateTime.Now:yyyyMMdd_HHmmss_fff}.zip");
            var sel = request.AttachmentSelection;
            var included = new List<string>();
            var missing = new List<string>();
            try
            {
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    if (sel.IncludeSessionLog && File.Exists(sessionLogPath))
                    {
                        progress("Adding session log…");
                        AddFile(zip, sessionLogPath!, "SessionLog/" + Path.GetFileName(sessionLogPath));
                        included.Add("SessionLog");
                    }

                    var categories = new (bool On, string Name)[]
                    {
                        (sel.IncludeRetrieveLog, "RetrieveLog"),
                        (sel.IncludeHostValidation, "HostValidation"),
                        (sel.IncludeRunTest, "RunTest"),
                        (sel.IncludeFullWrite, "FullWrite"),
                        (sel.IncludeFirmwareUpgrade, "FirmwareUpgrade"),
                    };
                    foreach (var (on, name) in categories)
                    {
                        if (!on || logsBaseDir is null) continue;
                        cancellationToken.ThrowIfCancellationRequested();
                        string categoryDir = Path.Combine(logsBaseDir, name);
                        if (!Directory.Exists(categoryDir)) continue;
                        // The newest run folder, as the dialog's size estimate picks it.
                        string? latest = Directory.EnumerateDirectories(categoryDir)
                            .OrderByDescending(d => new DirectoryInfo(d).LastWriteTimeUtc).FirstOrDefault();
                        if (latest is null) continue;
                        progress($"Adding {name} logs…");
                        AddDirectory(zip, latest, $"{name}/{Path.GetFileName(latest)}", cancellationToken);
                        included.Add($"{name}/{Path.GetFileName(latest)}");
                    }

                    string? crashDir = logsBaseDir is null ? null : Path.Combine(logsBaseDir, "CrashReports");
                    if (sel.IncludeCrashReports && Directory.Exists(crashDir))
                    {
                        progress("Adding crash reports…");
                        AddDirectory(zip, crashDir, "CrashReports", cancellationToken);
                        included.Add("CrashReports");
                    }

                    // Each run through the program's own runner; one that cannot be run is left
                    // out and named in support_context.txt.
                    async Task AddToolRunAsync(string item, string exe, string args, string entryName, string? reportFile = null)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        progress($"Adding {item}…");
                        var (exit, output) = await DiagProcess.RunAsync(exe, args, null, cancellationToken, timeoutMs: 600_000);
                        if (reportFile != null ? !File.Exists(reportFile) : exit != 0)
                        {
                            missing.Add($"{item} ({Path.GetFileName(exe)} exited {exit})");
                            return;
                        }
                        if (reportFile != null)
                        {
                            AddFile(zip, reportFile, entryName);
                            File.Delete(reportFile);
                        }
                        else
                        {
                            using var entry = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open());
                            entry.Write(output);
                        }
                        included.Add(entryName);
                    }

                    string nfoPath = Path.ChangeExtension(zipPath, ".nfo");
                    await AddToolRunAsync("system information report", Path.Combine(Environment.SystemDirectory, "msinfo32.exe"),
                        $"/nfo \"{nfoPath}\"", "SystemInfo/msinfo32.nfo", nfoPath);
                    await AddToolRunAsync("network snapshot", Path.Combine(Environment.SystemDirectory, "ipconfig.exe"),
                        "/all", "Network/ipconfig_all.txt");
                    if (sel.IncludeATTODiagnostics)
                        await AddToolRunAsync("ATTO host-adapter report", DiagProcess.RensaraTapediagPath, "hba", "ATTO/hba.txt");

                    cancellationToken.ThrowIfCancellationRequested();
                    var context = zip.CreateEntry("support_context.txt");
                    using var writer = new StreamWriter(context.Open());
                    writer.WriteLine($"RalviTix {BetaConfig.MarketingVersion}");
                    writer.WriteLine($"Created: {DateTime.Now:O}");
                    writer.WriteLine($"OS: {Environment.OSVersion}");
                    writer.WriteLine($"Destination: {request.Destination}");
                    if (request.Destination == SupportTicketDestination.ExistingTicket)
                        writer.WriteLine($"Ticket: {request.ExistingTicketId}");
                    writer.WriteLine("Included: " + (included.Count > 0 ? string.Join(", ", included) : "(none)"));
                    if (missing.Count > 0)
                        writer.WriteLine("Missing: " + string.Join(", ", missing));
                }
                return zipPath;
            }
            catch (Exception ex)
            {
                try { File.Delete(zipPath); } catch { /* best effort */ }
                if (ex is OperationCanceledException) throw;
                throw new SupportSubmissionException(
                    $"Could not build the support bundle: {ex.Message}", SupportErrorKind.ZipFailed, ex);
            }
        }, cancellationToken);
    }

    private static void AddDirectory(ZipArchive zip, string dir, string entryPrefix, CancellationToken cancellationToken)
    {
        foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
            AddFile(zip, file, $"{entryPrefix}/{relative}");
        }
    }

    private static void AddFile(ZipArchive zip, string path, string entryName)
    {
        // The session log is still open for writing by LogManager, so it is read with shared access.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var target = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        source.CopyTo(target);
    }
}
