using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RalviTix.Models;

namespace RalviTix.Services;

/// <summary>
/// Wrapper around IBM LTFS for Windows console commands for LTFS operations.
/// Install path: C:\Program Files\ibm\LTFS\
/// Commands: LtfsCmdDrives, LtfsCmdAssign, LtfsCmdEject, LtfsCmdUnassign,
///           LtfsCmdFormat, LtfsCmdUnformat, LtfsCmdCheck, mkltfs, ltfsck.
/// </summary>
public static class LTFSService
{
    private static string LtfsDir => Environment.GetEnvironmentVariable("RALVITIX_LTFS_DIR") ?? @"C:\Program Files\ibm\LTFS";

    /// <summary>
    /// Returns a bitmask where bit N is set if letter (A+N) is currently in use.
    /// Covers all local (fixed/removable/CD) drive letters regardless of whether
    /// the drive is currently accessible — no I/O, no drive spin-up.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetLogicalDrives();

    // ── Executable paths ───────────────────────────────────────────────────

    private static string Cmd(string exe) => Path.Combine(LtfsDir, exe);

    public static string CmdDrives   => Cmd("LtfsCmdDrives.exe");
    public static string CmdAssign   => Cmd("LtfsCmdAssign.exe");
    public static string CmdEject    => Cmd("LtfsCmdEject.exe");
    public static string CmdUnassign => Cmd("LtfsCmdUnassign.exe");
    public static string CmdFormat   => Cmd("LtfsCmdFormat.exe");
    public static string CmdUnformat => Cmd("LtfsCmdUnformat.exe");
    public static string CmdCheck    => Cmd("LtfsCmdCheck.exe");
    public static string CmdMkltfs   => Cmd("mkltfs.exe");

    public static bool IsInstalled    => File.Exists(CmdDrives);
    public static bool MkltfsPresent  => File.Exists(CmdMkltfs);

    // ── mkltfs CLI wrappers ────────────────────────────────────────────────

    /// <summary>
    /// Returns the LTFS dotted address to pass to mkltfs --device=.
    /// LTFS uses its own address namespace (e.g. "1-0-2-0") — never the OS PCI slot
    /// address format ("Bus N - Device N - Function N"). LtfsDottedAddress is populated
    /// at scan time from LtfsCmdDrives output.
    /// </summary>
    private static string? MkltfsDeviceAddress(TapeDrive drive) => drive.LtfsDottedAddress;

    /// <summary>
    /// Wipes the LTFS partition from a tape using mkltfs --wipe.
    /// When mkltfs reports a failure other than exit 1, the tape's MAM state is re-read
    /// (3 attempts, 1s apart) to verify whether the LTFS barcode/app name is really still there.
    /// </summary>
    public static async Task<(bool success, string output)> MkltfsWipeAsync(
        TapeDrive                 drive,
        Action<string>?           onLine             = null,
        CancellationToken         cancellationToken  = default)
    {
        if (!MkltfsPresent)
        {
            var missing = $"[WIPE] mkltfs.exe not found at: {CmdMkltfs} — cannot wipe via mkltfs.";
            onLine?.Invoke(missing);
            return (false, missing);
        }

        var devAddr = MkltfsDeviceAddress(drive);
        if (devAddr == null)
        {
            var noAddr = "[WIPE] Cannot determine LTFS address — drive not found in LtfsCmdDrives output. Run a scan first.";
            onLine?.Invoke(noAddr);
            return (false, noAddr);
        }

        onLine?.Invoke($"[WIPE] mkltfs --device={devAddr} --wipe (removing LTFS partition)…");

        // The timeout is 600,000 ms, which is 10 minutes. mkltfs runs from the LTFS install
        // directory.
        var (exit, output) = await DiagProcess.RunAsync(CmdMkltfs,
            $"--device={devAddr} --wipe", onLine, cancellationToken,
            timeoutMs: 600000, workingDir: LtfsDir);

        if (exit == 0)
        {
            onLine?.Invoke("[WIPE] LTFS partition removed successfully.");
            return (true, output);
        }

        // Exit 1: the tape carries no LTFS partition — nothing to remove, treated as success.
        if (exit == 1)
        {
            onLine?.Invoke("[WIPE] Tape not LTFS-formatted — no partition to remove (exit 1, treated as success).");
            return (true, output);
        }

        onLine?.Invoke($"[WIPE] mkltfs reported failure (exit {exit}) — verifying actual tape state via MAM…");

        bool stillLtfs = true;
        string? barcode = null, appName = null;
        // The MAM is re-read up to three times, with a 1s gap between attempts and no delay after
        // the last one. The loop exits on the first read that no longer shows LTFS, so a slow MAM
        // update is not mistaken for a failed wipe.
        for (int verifyAttempt = 1; verifyAttempt <= 3; verifyAttempt++)
        {
            // Each read gets a fresh token from the drive rather than the caller's token, so
            // cancelling the wipe does not cut the verification short.
            barcode = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
            appName = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
            // The tape counts as still LTFS only when a barcode exists and the app name contains
            // "LTFS". An empty barcode or a missing app name ends verification as success.
            stillLtfs = !string.IsNullOrEmpty(barcode) &&
                        appName != null &&
                        appName.Contains("LTFS", StringComparison.OrdinalIgnoreCase);
            if (!stillLtfs) break;
            if (verifyAttempt < 3) await Task.Delay(1000); // mechanical settle — MAM may lag a few seconds
        }

        if (!stillLtfs)
        {
            onLine?.Invoke("[WIPE] Verified: tape no longer shows an LTFS barcode/app name — treating as success despite mkltfs's reported failure.");
            return (true, output);
        }

        onLine?.Invoke($"[WIPE] mkltfs wipe failed (exit {exit}) — verified tape still shows LTFS barcode \"{barcode}\".");
        return (false, output);
    }

    /// <summary>
    /// Formats (creates) an LTFS partition on a tape using mkltfs.
    /// </summary>
    public static async Task<(bool success, string output)> MkltfsFormatAsync(
        TapeDrive drive,
        string volumeName,
        string tapeSerial,
        bool forceOverwrite = false,
        Action<string>?           onLine             = null,
        CancellationToken         cancellationToken  = default)
    {
        if (!MkltfsPresent)
        {
            var missing = $"[FORMAT] mkltfs.exe not found at: {CmdMkltfs}";
            onLine?.Invoke(missing);
            return (false, missing);
        }

        var devAddr = MkltfsDeviceAddress(drive);
        if (devAddr == null)
        {
            var noAddr = "[FORMAT] Cannot determine LTFS address — drive not found in LtfsCmdDrives output. Run a scan first.";
            onLine?.Invoke(noAddr);
            return (false, noAddr);
        }

        var args = $"--device={devAddr}";
        if (!string.IsNullOrWhiteSpace(volumeName))
            args += $" --volume-name={QuoteArg(volumeName.Trim().ToUpperInvariant())}";
        // A fixed 512 KiB (524288-byte) block size is always passed; the caller has no way to set
        // it.
        args += " --blocksize=524288";
        if (forceOverwrite) args += " --force";
        if (!string.IsNullOrWhiteSpace(tapeSerial))
            args += $" --tape-serial={QuoteArg(tapeSerial.Trim().ToUpperInvariant())}";

        var modeLabel = forceOverwrite ? " (force overwrite)" : "";
        onLine?.Invoke($"[FORMAT] mkltfs --device={devAddr}{modeLabel} (LTFS format — ~20–40 minutes)…");

        // The timeout is 10,800,000 ms, which is 3 hours. That is well above the 20–40 minutes the
        // format is expected to take.
        var (exit, output) = await DiagProcess.RunAsync(CmdMkltfs, args, onLine,
            cancellationToken, timeoutMs: 10_800_000, workingDir: LtfsDir);

        if (exit == 0)
        {
            onLine?.Invoke("[FORMAT] mkltfs format completed successfully.");
            return (true, output);
        }

        onLine?.Invoke($"[FORMAT] mkltfs format failed (exit {exit}).");
        return (false, output);
    }

    // ── Drive listing ──────────────────────────────────────────────────────

    /// <summary>
    /// Calls LtfsCmdDrives and parses the tabular output.
    /// Returns the drive list and the raw stdout string.
    /// </summary>
    public static async Task<(List<LtfsDriveInfo> drives, string raw)>
        GetDrivesAsync(Action<string>? onLine = null,
                       CancellationToken cancellationToken = default)
    {
        var (exitCode, raw) = await DiagProcess.RunAsync(
            CmdDrives, "", onLine, cancellationToken, timeoutMs: 15000);

        return (ParseDrivesOutput(raw), raw);
    }

    // ── Mount (Assign) ─────────────────────────────────────────────────────

    /// <summary>
    /// Assigns a drive letter to a tape via LtfsCmdAssign, identified by serial number.
    /// Returns the assigned letter (e.g. "Z") or null on failure.
    /// </summary>
    public static async Task<(bool success, string? assignedLetter, string output)>
        MountAsync(
            TapeDrive drive,
            Action<string>? onLine = null,
            CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
        {
            var err = $"[ERROR] IBM LTFS for Windows not found at: {LtfsDir}";
            onLine?.Invoke(err);
            return (false, null, err);
        }

        // Re-query LTFS to get the current address assigned to this drive.
        // The scan-stored dotted address (drive.LtfsDottedAddress) can drift if the
        // tape mechanism re-enumerates — always verify before assigning.
        var (drives, _) = await GetDrivesAsync(onLine, cancellationToken);
        // Drives are matched by serial number, trimmed and compared case-insensitively. The first
        // match wins if serials repeat.
        var liveDrive = drives.FirstOrDefault(d =>
            d.Serial.Trim().Equals(
                drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));

        // Already mounted — assigned letter present and status is a mounted media state
        if (liveDrive != null && !string.IsNullOrWhiteSpace(liveDrive.Assigned))
        {
            var existing = liveDrive.Assigned.Trim();
            // Only these two statuses count as mounted. Any other status with a letter already
            // assigned returns success with that letter, leaving the service to finish the mount.
            bool isMounted = liveDrive.Status is "LTFS_MEDIA" or "LTFS_WRITE_PROTECTED";
            if (isMounted)
            {
                onLine?.Invoke($"[LTFS] Drive already mounted at {existing}: (status: {liveDrive.Status}). No action needed.");
                return (true, existing, $"Already mounted at {existing}:");
            }
            if (liveDrive.Status == "LTFS_UNFORMATTED")
            {
                onLine?.Invoke($"[LTFS] Drive assigned to {existing}: but tape not LTFS-formatted (status: {liveDrive.Status}). Unassigning.");
                // The unassign result is ignored; the call fails either way.
                await DiagProcess.RunAsync(
                    CmdUnassign, existing, null, cancellationToken, timeoutMs: 10000);
                return (false, null, "Tape not LTFS-formatted");
            }
            onLine?.Invoke($"[LTFS] Drive already assigned to {existing}: (status: {liveDrive.Status}). Waiting for service…");
            return (true, existing, $"Assigned at {existing}:");
        }

        // Resolve the LTFS dotted address: prefer LtfsCmdDrives output, fall back to
        // the address cached from the quick scan. The two sources agree unless the tape
        // mechanism re-enumerated since the scan — in that case we use the fresh value.
        var resolvedAddress = liveDrive?.Address ?? drive.LtfsDottedAddress;
        if (resolvedAddress == null)
        {
            var noAddr = "[LTFS] Cannot determine LTFS address — drive not found in LtfsCmdDrives output and no cached address. Run a scan first.";
            onLine?.Invoke(noAddr);
            return (false, null, noAddr);
        }
        if (liveDrive == null)
            onLine?.Invoke($"[LTFS] Drive not found in LtfsCmdDrives output. Using cached scan address: {resolvedAddress}");
        else
            onLine?.Invoke($"[LTFS] Resolved address for S/N:{drive.SerialNumber} → {resolvedAddress}");

        // Find first available drive letter
        var letter = FindAvailableDriveLetter();
        if (letter == null)
        {
            var err = "[ERROR] No available drive letter (tried Z: down to F:).";
            onLine?.Invoke(err);
            return (false, null, err);
        }

        onLine?.Invoke($"[LTFS] Assign: {letter} ← address {resolvedAddress}");

        var (assignExit, assignOut) = await DiagProcess.RunAsync(
            CmdAssign, $"{letter} {resolvedAddress}",
            onLine, cancellationToken, timeoutMs: 15000);

        // LtfsCmdAssign returns before the LTFS service has mounted the tape.
        // Poll LtfsCmdDrives for up to 60s until LTFS_MEDIA confirms the mount landed.
        if (assignExit != 0)
        {
            onLine?.Invoke($"[LTFS] Assign failed (exit {assignExit}).");
            return (false, null, assignOut);
        }

        onLine?.Invoke($"[LTFS] Waiting for LTFS service to discover tape…");

        const int pollIntervalMs = 2000;
        const int timeoutMs      = 60000;
        int elapsed = 0;
        string postStatus = "UNKNOWN";

        // The loop waits before each query, so there are at most 30 polls (60000 / 2000) and the
        // first check comes at 2s. Cancellation during the delay throws rather than returning,
        // after the letter is given back.
        while (elapsed < timeoutMs)
        {
            try { await Task.Delay(pollIntervalMs, cancellationToken); }
            catch (OperationCanceledException)
            {
                await DiagProcess.RunAsync(CmdUnassign, letter, null, CancellationToken.None, timeoutMs: 10000);
                throw;
            }
            elapsed += pollIntervalMs;

            var (listed, _) = await GetDrivesAsync(null, cancellationToken);
            var confirmed = listed.FirstOrDefault(d =>
                d.Serial.Trim().Equals(
                    drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));

            // A drive missing from the listing reads as "UNKNOWN" and keeps the poll going.
            postStatus = confirmed?.Status ?? "UNKNOWN";

            if (postStatus is "LTFS_MEDIA" or "LTFS_WRITE_PROTECTED")
            {
                onLine?.Invoke($"[LTFS] Verified: {letter}: mounted (status: {postStatus}, {elapsed / 1000}s).");
                return (true, letter, assignOut);
            }

            // UNFORMATTED or ERROR at this point means LTFS settled on a non-mountable state —
            // stop polling early rather than waiting out the full timeout.
            if (postStatus is "LTFS_UNFORMATTED" or "LTFS_ERROR")
                break;
        }

        onLine?.Invoke($"[LTFS] Post-assign status: {postStatus} — tape not mounted. Unassigning {letter}:.");
        // The letter is released on every failure path after a successful assign, so failed mounts
        // do not leave letters taken.
        await DiagProcess.RunAsync(CmdUnassign, letter, null, cancellationToken, timeoutMs: 10000);

        // Distinguish an unformatted tape (normal for blank cartridges) from a genuine mount failure.
        if (postStatus == "LTFS_UNFORMATTED")
        {
            onLine?.Invoke("[LTFS] Tape is not LTFS-formatted. Use Format Tape to write an LTFS partition.");
            return (false, null, $"Tape not LTFS-formatted (status: {postStatus})");
        }

        // This holds only when the loop ran its full course. An early break on LTFS_ERROR instead
        // reaches the generic failure below.
        if (elapsed >= timeoutMs)
        {
            onLine?.Invoke($"[LTFS] Mount timed out after {timeoutMs/1000}s (status: {postStatus}).");
            return (false, null, $"Mount timed out — LTFS service status: {postStatus}");
        }

        onLine?.Invoke($"[LTFS] Mount failed — LTFS service reported: {postStatus}.");
        return (false, null, $"Unexpected LTFS status after assign: {postStatus}");
    }

    // ── Eject ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Ejects the tape mounted on the given drive letter, then unassigns the letter.
    /// IMPORTANT: LtfsCmdEject requires a drive letter (e.g. "Z"), NOT an address.
    /// Returns success and the raw output.
    /// </summary>
    public static async Task<(bool success, string output)>
        EjectAsync(string driveLetter,
                   Action<string>? onLine = null,
                   CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
        {
            var err = "[ERROR] IBM LTFS for Windows not found.";
            onLine?.Invoke(err);
            return (false, err);
        }

        onLine?.Invoke($"[LTFS] Eject: {driveLetter}:");

        // Eject takes the drive letter, not the LTFS address.
        var (exit, output) = await DiagProcess.RunAsync(
            CmdEject, driveLetter, onLine, cancellationToken, timeoutMs: 120000);

        // On eject failure the letter stays assigned.
        if (exit != 0)
        {
            onLine?.Invoke($"[LTFS] Eject failed (exit {exit}).");
            return (false, output);
        }

        // Unassign the letter after eject
        onLine?.Invoke($"[LTFS] Unassign: {driveLetter}:");
        // The unassign exit code is ignored, so success reflects the eject alone.
        await DiagProcess.RunAsync(
            CmdUnassign, driveLetter, onLine, cancellationToken, timeoutMs: 10000);

        return (true, output);
    }

    // ── Format ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Formats (creates) LTFS on a tape via LtfsCmdFormat.
    /// The tape is assigned a letter first if it has none.
    /// Returns success.
    /// </summary>
    public static async Task<(bool success, string output)>
        FormatAsync(TapeDrive drive, string volumeName, string tapeSerial,
                    Action<string>? onLine = null,
                    CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
        {
            var err = $"[ERROR] IBM LTFS for Windows not found at: {LtfsDir}";
            onLine?.Invoke(err);
            return (false, err);
        }

        // Check if already assigned to a letter
        var (drives, _) = await GetDrivesAsync(null, cancellationToken);
        var liveDrive = drives.FirstOrDefault(d =>
            d.Serial.Trim().Equals(
                drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));

        string letter;

        // An existing letter is reused whatever its status. The mounted-status check below still
        // blocks formatting a mounted tape.
        if (liveDrive != null && !string.IsNullOrWhiteSpace(liveDrive.Assigned))
        {
            letter = liveDrive.Assigned.Trim();
            onLine?.Invoke($"[FORMAT] Drive already assigned to {letter}: (status: {liveDrive.Status}). Using existing assignment.");
        }
        else
        {
            // Mirror MountAsync address resolution exactly: prefer the live address
            // from LtfsCmdDrives, fall back to the address cached at scan time.
            var liveAddress = liveDrive?.Address ?? drive.LtfsDottedAddress;
            if (liveAddress == null)
            {
                onLine?.Invoke("[FORMAT] Cannot determine LTFS address — drive not found in LtfsCmdDrives output and no cached address. Run a scan first.");
                return (false, "No LTFS address available");
            }
            if (liveDrive == null)
                onLine?.Invoke($"[FORMAT] Drive not found in LtfsCmdDrives output. Using cached scan address: {liveAddress}");
            else
                onLine?.Invoke($"[FORMAT] Resolved address for S/N:{drive.SerialNumber} → {liveAddress}");

            // Unlike MountAsync, running out of letters throws here instead of returning a failure
            // tuple.
            letter = FindAvailableDriveLetter()
                ?? throw new InvalidOperationException("No available drive letter (tried Z: down to F:).");

            onLine?.Invoke($"[FORMAT] Assign: {letter} ← address {liveAddress}");
            var (assignExit, assignOut) = await DiagProcess.RunAsync(
                CmdAssign, $"{letter} {liveAddress}", onLine, cancellationToken, timeoutMs: 15000);

            if (assignExit != 0)
            {
                onLine?.Invoke($"[FORMAT] Assign failed (exit {assignExit}).");
                return (false, assignOut);
            }
        }

        // Guard: abort if the LTFS service still has this tape mounted.
        // Formatting a mounted tape would hang until the timeout, so unassign
        // and direct the user to eject first.
        var (drivesCheck, _) = await GetDrivesAsync(null, cancellationToken);
        var ltfsStatus = drivesCheck.FirstOrDefault(d =>
            d.Serial.Trim().Equals(
                drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase))?.Status ?? "UNKNOWN";

        if (ltfsStatus is "LTFS_MEDIA" or "LTFS_WRITE_PROTECTED")
        {
            var msg = $"[FORMAT] Cannot format: tape is currently mounted by LTFS service (status: {ltfsStatus}). Eject the tape first.";
            onLine?.Invoke(msg);
            // The letter is released even when it was already assigned before this call.
            await DiagProcess.RunAsync(CmdUnassign, letter, null, cancellationToken, timeoutMs: 10000);
            return (false, msg);
        }

        onLine?.Invoke($"[FORMAT] LTFS status: {ltfsStatus} — proceeding to format…");

        // LTFS format
        var formatArgs = new StringBuilder($"{letter}");
        if (!string.IsNullOrWhiteSpace(tapeSerial))
            formatArgs.Append($" /S:{QuoteArg(tapeSerial.Trim().ToUpperInvariant())}");
        if (!string.IsNullOrWhiteSpace(volumeName))
            formatArgs.Append($" /N:{QuoteArg(volumeName.Trim().ToUpperInvariant())}");

        onLine?.Invoke($"[FORMAT] LtfsCmdFormat {formatArgs} — this will take 20–40 minutes…");

        // The timeout is 3 hours, matching mkltfs format.
        var (formatExit, formatOut) = await DiagProcess.RunAsync(
            CmdFormat, formatArgs.ToString(), onLine, cancellationToken, timeoutMs: 10_800_000);

        // Unassign after format
        onLine?.Invoke($"[FORMAT] Unassign: {letter}");
        // Unassign runs whether or not the format succeeded, before the exit code is checked.
        await DiagProcess.RunAsync(CmdUnassign, letter, null, cancellationToken, timeoutMs: 10000);

        if (formatExit == 0)
        {
            onLine?.Invoke("[FORMAT] Format completed successfully.");
            return (true, formatOut);
        }

        onLine?.Invoke($"[FORMAT] Format failed (exit {formatExit}).");
        return (false, formatOut);
    }

    // ── Wipe (Unformat) ────────────────────────────────────────────────────

    /// <summary>
    /// Removes the LTFS partition from the tape via LtfsCmdUnformat.
    /// </summary>
    public static async Task<(bool success, string output)>
        UnformatAsync(TapeDrive drive,
                      Action<string>? onLine = null,
                      CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
        {
            var err = $"[ERROR] IBM LTFS for Windows not found at: {LtfsDir}";
            onLine?.Invoke(err);
            return (false, err);
        }

        // Check if already assigned
        var (drives, _) = await GetDrivesAsync(null, cancellationToken);
        var liveDrive = drives.FirstOrDefault(d =>
            d.Serial.Trim().Equals(
                drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));

        string letter;

        if (liveDrive != null && !string.IsNullOrWhiteSpace(liveDrive.Assigned))
        {
            letter = liveDrive.Assigned.Trim();
            onLine?.Invoke($"[WIPE] Drive already assigned to {letter}: (status: {liveDrive.Status}). Using existing assignment.");
        }
        else
        {
            // Mirror MountAsync address resolution: live LtfsCmdDrives address preferred,
            // scan-cached address used only if the tape is not currently visible.
            var liveAddress = liveDrive?.Address ?? drive.LtfsDottedAddress;
            if (liveAddress == null)
            {
                onLine?.Invoke("[WIPE] Cannot determine LTFS address — drive not found in LtfsCmdDrives output and no cached address. Run a scan first.");
                return (false, "No LTFS address available");
            }
            if (liveDrive == null)
                onLine?.Invoke($"[WIPE] Drive not found in LtfsCmdDrives output. Using cached scan address: {liveAddress}");
            else
                onLine?.Invoke($"[WIPE] Resolved address for S/N:{drive.SerialNumber} → {liveAddress}");

            // As in FormatAsync, no free letter throws instead of returning a failure.
            letter = FindAvailableDriveLetter()
                ?? throw new InvalidOperationException("No available drive letter (tried Z: down to F:).");

            onLine?.Invoke($"[WIPE] Assign: {letter} ← address {liveAddress}");
            var (assignExit, assignOut) = await DiagProcess.RunAsync(
                CmdAssign, $"{letter} {liveAddress}", onLine, cancellationToken, timeoutMs: 15000);

            if (assignExit != 0)
            {
                onLine?.Invoke($"[WIPE] Assign failed (exit {assignExit}).");
                return (false, assignOut);
            }
        }

        // LtfsCmdUnformat removes the LTFS partition
        onLine?.Invoke($"[WIPE] LtfsCmdUnformat {letter} — removing LTFS partition…");

        // The timeout is 10 minutes. The letter is released afterwards regardless of outcome.
        var (exit, output) = await DiagProcess.RunAsync(
            CmdUnformat, letter, onLine, cancellationToken, timeoutMs: 600000);

        // Unassign after wipe
        onLine?.Invoke($"[WIPE] Unassign: {letter}");
        await DiagProcess.RunAsync(CmdUnassign, letter, null, cancellationToken, timeoutMs: 10000);

        if (exit == 0)
        {
            onLine?.Invoke("[WIPE] LTFS partition removed successfully.");
            return (true, output);
        }

        onLine?.Invoke($"[WIPE] Unformat failed (exit {exit}).");
        return (false, output);
    }

    // ── Output parser ──────────────────────────────────────────────────────

    /// <summary>
    /// Parses LtfsCmdDrives output into LtfsDriveInfo records.
    ///
    /// Output format (column-aligned):
    ///   Assigned    Serial          Address     Status
    ///   ---------------------------------------------------------
    ///   E           HU19482L0001    0.0.24.0    LTFS_MEDIA
    ///
    /// Drives not yet assigned have no letter column, shifting columns.
    /// We handle both by splitting on 2+ consecutive spaces and counting tokens.
    /// </summary>
    public static List<LtfsDriveInfo> ParseDrivesOutput(string raw)
    {
        var results = new List<LtfsDriveInfo>();

        // Splitting on '\n' alone leaves a '\r' at line ends; Trim removes it. Blank lines and the
        // header and separator rows are skipped.
        foreach (var rawLine in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("Assigned", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("---")   ||
                line.Length == 0)
                continue;

            // Split on 2+ spaces — columns are aligned with multiple spaces
            var tokens = MultiSpace.Split(line);

            // Possible formats:
            //   3 tokens: [serial, address, status]  (not assigned)
            //   4 tokens: [letter, serial, address, status]  (assigned)
            if (tokens.Length == 3)
            {
                // An empty string, not null, marks an unassigned drive, which is why callers test
                // with IsNullOrWhiteSpace.
                results.Add(new LtfsDriveInfo("", tokens[1], tokens[0], tokens[2]));
            }
            else if (tokens.Length == 4)
            {
                results.Add(new LtfsDriveInfo(tokens[0], tokens[2], tokens[1], tokens[3]));
            }
        }

        return results;
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the first drive letter (Z → F) not currently in use.
    /// Uses GetLogicalDrives() (pure kernel bitmask, no I/O) to cover all local
    /// drive types including removable/CD, plus mapped network drives and
    /// DriveInfo.GetDrives() as a catch-all.
    /// </summary>
    private static string? FindAvailableDriveLetter()
    {
        var used = new HashSet<char>();

        // 1. Local drives (HDD/SSD/CD/removable) — kernel bitmask, instant, no I/O
        uint mask; try { mask = GetLogicalDrives(); } catch (Exception) { mask = 0; } // no kernel32 off Windows
        // Bit i of the mask corresponds to letter 'A'+i; bits 26–31 are ignored. A mask of 0b101
        // marks A and C as used.
        for (int i = 0; i < 26; i++)
            if ((mask & (1u << i)) != 0) used.Add((char)('A' + i));

        // 2. Network drives mapped for the current user (not in GetLogicalDrives)
        try
        {
            // Each subkey under HKCU\Network is named after a persistent mapped letter. Only
            // one-letter names are taken.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network");
            if (key != null)
                foreach (var sub in key.GetSubKeyNames())
                    if (sub.Length == 1 && char.IsLetter(sub[0]))
                        used.Add(char.ToUpper(sub[0]));
        }
        catch { /* ignore registry access errors */ }

        // 3. Catch-all: DriveInfo enumeration as belt-and-suspenders
        try
        {
            // DriveInfo names look like "C:\\", so the first character is the letter.
            foreach (var d in DriveInfo.GetDrives())
                used.Add(d.Name[0]);
        }
        catch { /* ignore */ }

        // Prefer Z down to F — avoids the low letters that are typically in use
        for (char ch = 'Z'; ch >= 'F'; ch--)
            if (!used.Contains(ch))
                return ch.ToString();

        return null;
    }

    /// <summary>Wraps a user-supplied value in quotes so it stays a single command-line argument.</summary>
    private static string QuoteArg(string value)
    {
        // Embedded quotes are removed so the value cannot close the quoted argument early.
        // Trailing backslashes are removed because a backslash before the closing quote would
        // escape it.
        var cleaned = value.Replace("\"", "").TrimEnd('\\');
        return $"\"{cleaned}\"";
    }

    private static readonly Regex MultiSpace = new(@"  +", RegexOptions.Compiled);

    // ── Consistency check / rollback models ────────────────────────────────

    /// <summary>
    /// Output of <c>ltfsck.exe -l &lt;address&gt;</c> (or the salvage listing) —
    /// volume metadata plus one entry per index generation, newest first.
    /// VolumeInfo is null when no volume fields could be parsed from the output.
    /// </summary>
    public record LtfsckListResult(LtfsVolumeInfo? VolumeInfo, List<RollbackPoint> RollbackPoints, string RawOutput, bool UsedSalvage);

    /// <summary>One index generation from the <c>ltfsck.exe -l</c> listing.</summary>
    public record RollbackPoint(
        int      Generation,
        string   DateTime,
        string?  DateTimeUTC,
        int      SelfPartition,
        int      SelfPosition,
        int?     BackPartition,
        int?     BackPosition,
        bool     IsInitialIndex,
        string?  CommitMessage);

    /// <summary>Result of a non-destructive <c>ltfsck.exe &lt;address&gt;</c> consistency scan.</summary>
    public record ConsistencyCheckResult(
        int             ExitCode,
        string          Output,
        LtfsVolumeInfo? VolumeInfo,  // null if output could not be parsed
        bool            IsConsistent) // true when "LTFS16022I" or "LTFS16086I" found in output
    {
        /// <summary>The error and warning messages ltfsck printed, in output order.</summary>
        public List<LtfsckIssue> Inconsistencies { get; init; } = new();

        /// <summary>The generations the recommendations name, each once.</summary>
        public List<int> Generations => Inconsistencies
            .SelectMany(i => i.Recommendations).Select(ParseRecommendationGeneration)
            .Where(g => g > 0).Distinct().ToList();
    }

    /// <summary>
    /// One <c>LTFSnnnnnE</c> (error) or <c>LTFSnnnnnW</c> (warning) message from ltfsck, with the
    /// <c>Recommendation:</c> lines that follow it. RecommendedGeneration is the generation the
    /// first recommendation naming one names, or 0 when none does.
    /// </summary>
    public record LtfsckIssue(bool IsError, string Description, List<string> Recommendations, int RecommendedGeneration)
    {
        public bool IsWarning => !IsError;
    }

    /// <summary>
    /// Volume metadata parsed from <c>ltfsck.exe</c> output.
    /// All fields are optional — only those present in the output are populated.
    /// </summary>
    public record LtfsVolumeInfo(
        string? Barcode,
        string? VolumeUUID,
        string? FormatTime,
        int?    BlockSize,
        bool?   CompressionEnabled,
        string? IndexPartitionID,
        string? DataPartitionID,
        string? MediumLabel);

    /// <summary>Path to ltfsck.exe.</summary>
    public static string CmdLtfsck => Cmd("ltfsck.exe");

    /// <summary>Returns true if ltfsck.exe is installed.</summary>
    public static bool LtfsckPresent => File.Exists(CmdLtfsck);

    // ── Public API ─────────────────────────────────────────────────────────

    /// <summary>
    /// Runs <c>ltfsck.exe &lt;address&gt;</c> in standard mode (no write flags).
    /// Reads and verifies volume consistency without modifying the tape.
    /// A consistent result contains "LTFS16022I" or "LTFS16086I" in the output.
    /// </summary>
    public static async Task<ConsistencyCheckResult> CheckConsistencyAsync(
        TapeDrive drive,
        Action<string>? onLine  = null,
        CancellationToken ct    = default)
    {
        var address = drive.LtfsDottedAddress;
        // Checks and rollbacks use only the scan-cached address, with no live re-query. An empty
        // string is rejected the same as null.
        if (string.IsNullOrEmpty(address))
        {
            onLine?.Invoke("[CHECK] No LTFS address — run a scan first.");
            return new ConsistencyCheckResult(-1, "No LTFS address available.", null, false);
        }

        onLine?.Invoke($"[CHECK] ltfsck.exe {address}");

        // Exit code and output are returned as produced; a nonzero exit does not make IsConsistent
        // false on its own.
        var (exitCode, output) = await DiagProcess.RunAsync(
            CmdLtfsck, address, onLine, ct,
            timeoutMs: 600_000,   // 10 min — large tapes may take a while
            workingDir: LtfsDir);

        var volInfo      = ParseVolumeInfo(output);
        // Consistency rests only on these message codes, not on the exit code. Ordinal comparison
        // keeps the match exact.
        var isConsistent = output.Contains("LTFS16022I", StringComparison.Ordinal) ||
                           output.Contains("LTFS16086I", StringComparison.Ordinal);

        return new ConsistencyCheckResult(exitCode, output, volInfo, isConsistent)
        {
            Inconsistencies = ParseInconsistencies(output)
        };
    }

    /// <summary>
    /// Runs <c>ltfsck.exe -l &lt;address&gt;</c> to list volume metadata and every
    /// rollback index generation on the tape. Falls back to
    /// <c>--salvage-rollback-points</c> if the standard listing fails.
    /// </summary>
    public static async Task<(int exitCode, LtfsckListResult? result, string output)> ListRollbackPointsAsync(
        TapeDrive drive,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var addr = drive.LtfsDottedAddress;
        if (string.IsNullOrEmpty(addr))
        {
            onLine?.Invoke("[CHECK] No LTFS address — run a scan first.");
            return (-1, null, "No LTFS address available.");
        }

        onLine?.Invoke($"[CHECK] ltfsck.exe -l {addr}");

        var (exit, output) = await DiagProcess.RunAsync(
            CmdLtfsck, $"-l {addr}", onLine, ct,
            timeoutMs: 300_000, workingDir: LtfsDir);

        // Only a zero exit is parsed as a normal listing. Any other exit runs the salvage listing,
        // and that result is returned whatever its exit code.
        if (exit == 0)
            return (exit, ParseLtfsckListOutput(output, usedSalvage: false), output);

        onLine?.Invoke($"[CHECK] Standard listing failed (exit {exit}), retrying with --salvage-rollback-points");
        var (salvageExit, salvageOutput) = await DiagProcess.RunAsync(
            CmdLtfsck, $"--salvage-rollback-points {addr}", onLine, ct,
            timeoutMs: 600_000, workingDir: LtfsDir);

        // The result is non-null even when salvage also fails, so callers should check exitCode
        // and UsedSalvage.
        return (salvageExit, ParseLtfsckListOutput(salvageOutput, usedSalvage: true), salvageOutput);
    }

    /// <summary>
    /// Runs <c>ltfsck.exe -g &lt;generation&gt; -n &lt;address&gt;</c> — non-destructive
    /// verification of one specific generation. Exit code != 0 means not recoverable.
    /// </summary>
    public static async Task<(int exitCode, string output)> VerifyGenerationAsync(
        TapeDrive drive,
        int generation,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var addr = drive.LtfsDottedAddress;
        if (string.IsNullOrEmpty(addr))
            return (-1, "No LTFS address available.");

        onLine?.Invoke($"[CHECK] ltfsck.exe -g {generation} -n {addr}");
        return await DiagProcess.RunAsync(
            CmdLtfsck, $"-g {generation} -n {addr}", onLine, ct,
            timeoutMs: 300_000, workingDir: LtfsDir);
    }

    /// <summary>
    /// Rolls the tape back to the requested generation (<c>-g N -r</c>), with the later
    /// generations' history either kept (-k) or erased (-j).
    /// THIS IS DESTRUCTIVE — callers must confirm explicitly before invoking.
    /// </summary>
    public static async Task<(int exitCode, string output)> RollbackToGenerationAsync(
        TapeDrive drive,
        int generation,
        bool eraseHistory = false,   // false = -k (keep history); true = -j (erase history)
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var addr = drive.LtfsDottedAddress;
        if (string.IsNullOrEmpty(addr))
            return (-1, "No LTFS address available.");

        // -k keeps the later generations' history and -j erases it; false, meaning keep, is the
        // default.
        var historyFlag = eraseHistory ? "-j" : "-k";
        onLine?.Invoke($"[CHECK] ltfsck.exe -g {generation} -r {historyFlag} {addr}");
        return await DiagProcess.RunAsync(
            CmdLtfsck, $"-g {generation} -r {historyFlag} {addr}", onLine, ct,
            timeoutMs: 600_000, workingDir: LtfsDir);
    }

    /// <summary>
    /// Deep recovery via <c>ltfsck.exe -z &lt;address&gt;</c>. Modifies the tape —
    /// explicit opt-in only, never used automatically as a fallback.
    /// </summary>
    public static async Task<(int exitCode, string output)> DeepRecoveryAsync(
        TapeDrive drive,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var addr = drive.LtfsDottedAddress;
        if (string.IsNullOrEmpty(addr))
            return (-1, "No LTFS address available.");

        onLine?.Invoke($"[CHECK] ltfsck.exe -z {addr}");
        // The 15-minute timeout (900,000 ms) is longer than the 10-minute consistency check.
        return await DiagProcess.RunAsync(
            CmdLtfsck, $"-z {addr}", onLine, ct,
            timeoutMs: 900_000, workingDir: LtfsDir);  // deep scan can exceed 10 min
    }

    /// <summary>
    /// Full recovery via <c>ltfsck.exe -f &lt;address&gt;</c>. Modifies the tape —
    /// explicit opt-in only.
    /// </summary>
    public static async Task<(int exitCode, string output)> FullRecoveryAsync(
        TapeDrive drive,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var addr = drive.LtfsDottedAddress;
        if (string.IsNullOrEmpty(addr))
            return (-1, "No LTFS address available.");

        onLine?.Invoke($"[CHECK] ltfsck.exe -f {addr}");
        return await DiagProcess.RunAsync(
            CmdLtfsck, $"-f {addr}", onLine, ct,
            timeoutMs: 900_000, workingDir: LtfsDir);
    }

    /// <summary>
    /// Brings the index up to date: lists the rollback points (<c>ltfsck.exe -l</c>) and rolls
    /// forward to the newest one with history kept (<c>ltfsck.exe -g &lt;newest&gt; -r -k</c>),
    /// so that generation is the volume's current index. Modifies the tape.
    /// </summary>
    public static async Task<(int exitCode, string output)> UpdateIndexAsync(
        TapeDrive drive,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        var (exit, list, output) = await ListRollbackPointsAsync(drive, onLine, ct);
        if (exit != 0 || list == null || list.RollbackPoints.Count == 0)
            return (exit != 0 ? exit : -1, output);

        var newest = list.RollbackPoints.Max(p => p.Generation);
        onLine?.Invoke($"[CHECK] Newest index generation: {newest}");
        return await RollbackToGenerationAsync(drive, newest, eraseHistory: false, onLine, ct);
    }

    /// <summary>
    /// Makes the LTFS service read the tape again after ltfsck changed it: the drive's letter is
    /// released (<c>LtfsCmdUnassign &lt;L&gt;</c>) and assigned again to the same address
    /// (<c>LtfsCmdAssign "&lt;L&gt; &lt;address&gt;"</c>). A drive with no letter has nothing to
    /// reset and succeeds.
    /// </summary>
    public static async Task<(int exitCode, string output)> ResetDriveAsync(
        TapeDrive drive,
        Action<string>? onLine = null,
        CancellationToken ct   = default)
    {
        if (!IsInstalled)
        {
            var err = $"[ERROR] IBM LTFS for Windows not found at: {LtfsDir}";
            onLine?.Invoke(err);
            return (-1, err);
        }

        var (drives, _) = await GetDrivesAsync(onLine, ct);
        var liveDrive = drives.FirstOrDefault(d =>
            d.Serial.Trim().Equals(
                drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));
        if (liveDrive == null || string.IsNullOrWhiteSpace(liveDrive.Assigned))
        {
            var none = "[RESET] Drive has no LTFS drive letter — nothing to reset.";
            onLine?.Invoke(none);
            return (0, none);
        }

        var letter = liveDrive.Assigned.Trim();
        onLine?.Invoke($"[RESET] Unassign: {letter}:");
        var (unassignExit, unassignOut) = await DiagProcess.RunAsync(
            CmdUnassign, letter, onLine, ct, timeoutMs: 10000);
        if (unassignExit != 0)
        {
            onLine?.Invoke($"[RESET] Unassign failed (exit {unassignExit}).");
            return (unassignExit, unassignOut);
        }

        onLine?.Invoke($"[RESET] Assign: {letter} ← address {liveDrive.Address}");
        return await DiagProcess.RunAsync(
            CmdAssign, $"{letter} {liveDrive.Address}", onLine, ct, timeoutMs: 15000);
    }

    // ── ltfsck output parser ───────────────────────────────────────────────

    private static readonly Regex IssueLine = new(@"^\s*(LTFS\d{5})([EW])\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex RecommendationLine = new(@"^\s*Recommendation:\s*(.*)$", RegexOptions.Compiled);
    private static readonly Regex GenerationWord = new(@"\bgeneration\s+(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads the issues from ltfsck output: each <c>LTFSnnnnnE</c>/<c>LTFSnnnnnW</c> message line
    /// is one issue, and the <c>Recommendation:</c> lines right after it are its recommendations.
    /// The summary <c>LTFS16021E Volume is inconsistent and was not corrected.</c> is not an issue.
    /// </summary>
    internal static List<LtfsckIssue> ParseInconsistencies(string output)
    {
        var issues = new List<LtfsckIssue>();
        List<string>? recommendations = null;   // the recommendations of the last issue, while they follow it

        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var rec = RecommendationLine.Match(line);
            if (rec.Success && recommendations != null)
            {
                recommendations.Add(rec.Groups[1].Value.Trim());
                var last = issues[^1];
                if (last.RecommendedGeneration == 0 && ParseRecommendationGeneration(rec.Groups[1].Value) is var gen and > 0)
                    issues[^1] = last with { RecommendedGeneration = gen };
                continue;
            }

            recommendations = null;
            var issue = IssueLine.Match(line);
            if (!issue.Success || issue.Groups[1].Value == "LTFS16021") continue;

            recommendations = new List<string>();
            issues.Add(new LtfsckIssue(issue.Groups[2].Value == "E", issue.Groups[3].Value.Trim(), recommendations, 0));
        }
        return issues;
    }

    /// <summary>The N of "generation N" in a recommendation, or -1 when it names none.</summary>
    public static int ParseRecommendationGeneration(string recommendation)
    {
        var m = GenerationWord.Match(recommendation);
        return m.Success && int.TryParse(m.Groups[1].Value, out var gen) ? gen : -1;
    }


    /// <summary>
    /// Parses the volume information block from ltfsck.exe output.
    ///
    /// Output format (each field on its own line):
    /// <code>
    ///   LTFS10006I Volume information
    ///     Volser (bar code)  : WD7073L8
    ///     Volume UUID        : C886BDCE7BF84F66876BD38BF92ABD16
    ///     Format time        : 18 May 2026 12:51:13
    ///     Block size         : 524288
    ///     Compression of LTFS1602: Enabled
    ///     Index partition    : ID = 0 , Size = 362229206 bytes
    ///     Data partition     : ID = 1 , Size = 34310072610 bytes
    ///     Medium Label = barcode=WD7073L8 application name=LTFS format version=3.0 ...
    /// </code>
    /// </summary>
    internal static LtfsVolumeInfo? ParseVolumeInfo(string output)
    {
        var lines = output.Split('\n');
        string? barcode     = null, volumeUUID  = null, formatTime  = null;
        int?    blockSize   = null;
        bool?   compression = null;
        string? indexPart   = null, dataPart    = null;
        string? mediumLabel = null;

        foreach (var line in lines)
        {
            // Labels are matched by substring in this order, and the first match wins for each
            // line.
            if (line.Contains("Volser (bar code)"))
                barcode = ExtractValue(line);
            else if (line.Contains("Volume UUID"))
                volumeUUID = ExtractValue(line);
            else if (line.Contains("Format time"))
                formatTime = ExtractValue(line)?.Trim();
            else if (line.Contains("Block size"))
            { if (int.TryParse(ExtractValue(line)?.Trim(), out var bs)) blockSize = bs; }
            else if (line.Contains("Compression") && line.Contains("LTFS1602"))
                compression = (ExtractValue(line) ?? line[(line.IndexOf(':') + 1)..]).Contains("Enabled");
            else if (line.Contains("Index partition"))
                indexPart = ExtractPartitionID(line);
            else if (line.Contains("Data partition"))
                dataPart = ExtractPartitionID(line);
            else if (line.Contains("Medium Label"))
                mediumLabel = ExtractAttributeValue(line);
        }

        // Return null if nothing useful parsed
        if (barcode == null && volumeUUID == null && formatTime == null &&
            mediumLabel == null && blockSize == null && compression == null)
            return null;

        return new LtfsVolumeInfo(
            Barcode:            barcode,
            VolumeUUID:         volumeUUID,
            FormatTime:         formatTime,
            BlockSize:          blockSize,
            CompressionEnabled: compression,
            IndexPartitionID:   indexPart,
            DataPartitionID:    dataPart,
            MediumLabel:        mediumLabel);
    }

    /// <summary>Extracts value after the first " : " separator, strips trailing period.</summary>
    private static string? ExtractValue(string line)
    {
        // Only " : " with spaces on both sides counts, so the colon in a time such as "12:51:13"
        // does not split the value.
        var idx = line.IndexOf(" : ", StringComparison.Ordinal);
        if (idx < 0) return null;
        var val = line[(idx + 3)..].Trim();
        // One trailing period is removed. "Enabled." becomes "Enabled", and a value of only "."
        // becomes null.
        if (val.EndsWith('.')) val = val[..^1].Trim();
        return string.IsNullOrEmpty(val) ? null : val;
    }

    /// <summary>
    /// Extracts the value after the last '=' in the Medium Label line, strips trailing period.
    /// </summary>
    private static string? ExtractAttributeValue(string line)
    {
        var idx = line.LastIndexOf('=');
        if (idx < 0) return null;
        var val = line[(idx + 1)..].Trim();
        if (val.EndsWith('.')) val = val[..^1].Trim();
        return string.IsNullOrEmpty(val) ? null : val;
    }

    /// <summary>Extracts the partition ID from "Index partition : ID = 0 , Size = ..."</summary>
    private static string? ExtractPartitionID(string line)
    {
        const string marker = "ID = ";
        var idx = line.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0) return null;
        var rest = line[(idx + marker.Length)..];
        // Without a comma the rest of the line is returned. "ID = 0 , Size = …" gives "0".
        var end  = rest.IndexOf(',');
        return (end >= 0 ? rest[..end] : rest).Trim();
    }

    // ── ltfsck -l output parser ────────────────────────────────────────────

    /// <summary>
    /// Parses the <c>-l</c>/<c>--salvage-rollback-points</c> list output:
    /// volume block followed by one row per index generation, each optionally
    /// followed by a parenthesised UTC timestamp line and/or a commit-message line.
    /// </summary>
    internal static LtfsckListResult? ParseLtfsckListOutput(string output, bool usedSalvage)
    {
        var lines  = output.Split('\n');
        // Volume fields are parsed from the whole output, independent of the generation rows. This
        // method never returns null, although VolumeInfo inside the result can be.
        var volume = ParseVolumeInfo(output);

        var points = new List<RollbackPoint>();
        for (int i = 0; i < lines.Length; i++)
        {
            var genMatch = ParseGenerationLine(lines[i]);
            if (genMatch == null) continue;

            string? utc     = null;
            string? message = null;

            // Optional parenthesised UTC timestamp line
            int next = i + 1;
            if (next < lines.Length)
            {
                var utcLine = lines[next].Trim();
                // Requiring a '-' inside the parentheses tells a date line like "(2026-…)" apart
                // from other bracketed text.
                if (utcLine.StartsWith('(') && utcLine.EndsWith(')') && utcLine.Contains('-'))
                {
                    utc  = utcLine[1..^1];
                    next++;
                }
            }

            // Optional commit message line (anything that isn't the next generation's own row).
            if (next < lines.Length)
            {
                var msgLine = lines[next].Trim();
                // A line counts as a commit message only when it is not a separator, not an LTFS
                // message-code line and not the next generation row. Otherwise a generation with
                // no message would steal the following row.
                if (!string.IsNullOrEmpty(msgLine) &&
                    !msgLine.StartsWith("---") &&
                    !msgLine.Contains("LTFS") &&
                    ParseGenerationLine(lines[next]) == null)
                {
                    // The literal "No commit message" is stored as null, so CommitMessage is null
                    // both when the line is missing and when it carries this placeholder.
                    message = msgLine == "No commit message" ? null : msgLine;
                    next++;
                }
            }

            points.Add(new RollbackPoint(
                Generation:     genMatch.Value.Generation,
                DateTime:       genMatch.Value.DateTime,
                DateTimeUTC:    utc,
                SelfPartition:  genMatch.Value.SelfPartition,
                SelfPosition:   genMatch.Value.SelfPosition,
                BackPartition:  genMatch.Value.BackPartition,
                BackPosition:   genMatch.Value.BackPosition,
                IsInitialIndex: genMatch.Value.IsInitialIndex,
                CommitMessage:  message));

            // The loop's own increment adds one, so this resumes on the first line not consumed by
            // this row. The UTC line and the message line are never rescanned as generation rows.
            i = next - 1;
        }

        return new LtfsckListResult(volume, points, output, usedSalvage);
    }

    /// <summary>
    /// Matches a generation row "N: &lt;date time&gt; (...)": the first two numbers inside
    /// the parentheses are the index's own partition/position, the next two (when present)
    /// its backlink. "&lt;&lt;Initial Index&gt;&gt;" marks the initial index.
    /// </summary>
    private static GenMatch? ParseGenerationLine(string line)
    {
        var trimmed = line.Trim();
        // Rows must start with a digit, which keeps header and message lines from being read as
        // generations.
        if (trimmed.Length == 0 || !char.IsDigit(trimmed[0])) return null;

        var colon = trimmed.IndexOf(':');
        if (colon < 0) return null;
        if (!int.TryParse(trimmed[..colon], out int generation)) return null;

        var rest  = trimmed[(colon + 1)..].Trim();
        var paren = rest.IndexOf('(');
        if (paren < 0) return null;

        var dateTime = rest[..paren].Trim();
        var inside   = rest[paren..];
        var isInit   = inside.Contains("<<Initial Index>>");

        // Pull out "self -> back" numbers, tolerating spaces around -> and the initial-index marker.
        var nums = new List<int>();
        // The split set includes the letters of "Initial Index" and "New" so those words fall
        // apart into non-numeric fragments, and '-' and '>' break "a -> b" into separate numbers.
        // Example: "(0, 4 -> 1, 22)" gives 0, 4, 1, 22, and "(0, 5) <<Initial Index>>" gives 0, 5
        // with no backlink. Because '-' is a separator, negative numbers lose their sign.
        foreach (var part in inside.Split((char[]?)['(', ')', ',', '-', '>', ' ', '<', 'I','n','i','t','a','l','d','e','x','N','w']))
            if (int.TryParse(part.Trim(), out int n)) nums.Add(n);

        // Fewer than two numbers means the row has no partition/position pair, so it is not
        // treated as a generation row.
        if (nums.Count < 2) return null;

        // A backlink is reported only when at least four numbers were found. With exactly three,
        // the third is dropped and both backlink fields stay null.
        return new GenMatch(
            generation, dateTime, nums[0], nums[1],
            nums.Count >= 4 ? nums[2] : null,
            nums.Count >= 4 ? nums[3] : null,
            isInit);
    }

    private record struct GenMatch(
        int Generation, string DateTime,
        int SelfPartition, int SelfPosition,
        int? BackPartition, int? BackPosition,
        bool IsInitialIndex);
}
