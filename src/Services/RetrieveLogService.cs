using System.IO.Compression;
using RalviTix.Models;

namespace RalviTix.Services;

/// <summary>
/// Outcome of a drive log retrieval: whether it worked, a one-line summary, and the results folder
/// (empty when nothing was retrieved); the bundle is that folder zipped beside it.
/// </summary>
internal sealed record LogRetrievalResult(bool Succeeded, string Summary, string BundlePath);

/// <summary>
/// Retrieves a drive's log (itdt dump) into a results folder under Logs and zips the folder into a
/// bundle beside it (&lt;folder&gt;.zip). Tool output goes to the session log.
/// </summary>
internal sealed class RetrieveLogService
{
    public async Task<LogRetrievalResult> RetrieveAsync(TapeDrive drive, CancellationToken cancellationToken)
    {
        var (exitCode, _, resultsDir) = await DiagProcess.RetrieveLogAsync(
            drive, LogManager.LogDirectory, LogManager.AppendLine, cancellationToken);
        if (exitCode != 0)
            return new LogRetrievalResult(false, Loc.Format("RetrieveLogFailedExitFormat", exitCode), "");

        // The folder stays the result if zipping fails; the window then opens the folder itself.
        string zipPath = resultsDir.TrimEnd(Path.DirectorySeparatorChar) + ".zip";
        try { ZipFile.CreateFromDirectory(resultsDir, zipPath); }
        catch (IOException ex) { LogManager.AppendLine($"[LOGRETRIEVAL] WARN: Could not zip {resultsDir}: {ex.Message}"); }
        return new LogRetrievalResult(true, Loc.Get("StatusRetrieveLogOK"), resultsDir);
    }
}
