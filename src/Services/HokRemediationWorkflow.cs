using System.Text.RegularExpressions;
using RalviTix.Models;

namespace RalviTix.Services;

/// <summary>
/// Head-fault (HOK) remediation over the drive tool: step 1 unloads the tape and runs a cleaning
/// pass, step 3 checks the head-element counters after the user's verification tape has loaded,
/// step 4 resets those counters. A send delegate, when given, carries each command instead of
/// rensara-tapediag.exe (library drives).
/// </summary>
public sealed class HokRemediationWorkflow
{
    public delegate Task<(int exitCode, string output)> SciriusExec(string cmd, int timeoutSeconds);

    public sealed record Step1Result(string? Error, int DurationSeconds);
    public sealed record Step3Result(string? Error, bool ThresholdsExceeded, IReadOnlyList<string>? SenseKeys);

    // Drives whose counters are to be reset before their next cleaning round, and the counter
    // names that kept rising across rounds, both by serial.
    private static readonly HashSet<string> s_resetRequested = new();
    private static readonly Dictionary<string, HashSet<string>> s_driveSenseKeys = new();

    private readonly HeadFaultHitCounter _hits;
    private readonly Dictionary<string, DriveHealthData> _baseline = new();
    private readonly Dictionary<string, int> _lastReadCount = new();
    private readonly Dictionary<string, HashSet<string>> _senseKeys = new();

    public HokRemediationWorkflow(HeadFaultHitCounter hits) => _hits = hits;

    /// <summary>Cleaning round of the sequence in progress (1 for the first).</summary>
    public int CurrentAttempt { get; private set; }

    public static void RequestReset(TapeDrive drive)
    {
        lock (s_resetRequested) s_resetRequested.Add(drive.SerialNumber);
    }

    public static void AccumulateSenseKeys(TapeDrive drive, IEnumerable<string> senseKeys)
    {
        lock (s_driveSenseKeys)
        {
            if (!s_driveSenseKeys.TryGetValue(drive.SerialNumber, out var set))
                s_driveSenseKeys[drive.SerialNumber] = set = new();
            set.UnionWith(senseKeys);
        }
    }

    /// <summary>Counter names that rose in earlier rounds on this drive.</summary>
    public static IReadOnlyList<string> GetDriveSenseKeys(TapeDrive drive)
    {
        lock (s_driveSenseKeys)
            return s_driveSenseKeys.TryGetValue(drive.SerialNumber, out var set) ? set.ToList() : [];
    }

    public IReadOnlyList<string> GetAccumulatedSenseKeys(TapeDrive drive) =>
        _senseKeys.TryGetValue(drive.SerialNumber, out var set) ? set.ToList() : [];

    /// <summary>Head-fault hits counted by the last health read of this drive.</summary>
    public int GetHeadFaultReadCount(TapeDrive drive) =>
        _lastReadCount.TryGetValue(drive.SerialNumber, out var n) ? n : 0;

    /// <summary>
    /// Resets the counters when a reset was requested (a repeat round; otherwise a new sequence
    /// starts the hit count afresh), reads the counters as the baseline, unloads the tape and runs
    /// the cleaning pass. The result carries the cleaning time the drive reports.
    /// </summary>
    public async Task<Step1Result> RunStep1Async(TapeDrive drive, SciriusExec? exec)
    {
        CurrentAttempt++;
        bool repeat;
        lock (s_resetRequested) repeat = s_resetRequested.Remove(drive.SerialNumber);
        if (repeat)
        {
            var resetError = await ResetCountersAsync(drive, exec);
            if (resetError != null) return new(resetError, 0);
        }
        else
        {
            _hits.TotalHitsToSee = 0;
            _hits.TotalHitsSeen = 0;
            _senseKeys.Remove(drive.SerialNumber);
        }

        var baseline = await ReadHealthAsync(drive);
        if (baseline == null) return new(Loc.Get("HokHealthUnreadable"), 0);
        _baseline[drive.SerialNumber] = baseline;

        if (drive.TapePresent)
        {
            var (unloadExit, unloadOut) = exec != null
                ? await exec("unload", 300)
                : await DiagProcess.RensaraTapediagUnloadAsync(drive, null, CancellationToken.None);
            if (unloadExit != 0) return new(CommandFailed("unload", unloadExit, unloadOut), 0);
            drive.TapeLoaded = false;
            drive.TapePresent = false;
        }

        var (cleanExit, cleanOut) = exec != null
            ? await exec("clean", 900)
            : await DiagProcess.RunAsync(DiagProcess.RensaraTapediagPath, $"clean {drive.DeviceArg}",
                null, CancellationToken.None, timeoutMs: 900_000);
        var m = Regex.Match(cleanOut, @"Cleaning time:\s*(\d+)\s*s", RegexOptions.IgnoreCase);
        if (cleanExit != 0 || !m.Success) return new(CommandFailed("clean", cleanExit, cleanOut), 0);
        return new(null, int.Parse(m.Groups[1].Value));
    }

    /// <summary>
    /// Checks the verification tape is ready, then reads the counters: any counter above its
    /// step-1 baseline means the heads still fault after cleaning.
    /// </summary>
    public async Task<Step3Result> RunStep3Async(TapeDrive drive, SciriusExec? exec, bool tapeIsPartitioned)
    {
        // The check only loads and reads the tape, so an LTFS partition on it is left as it is.
        var (turExit, turOut) = exec != null
            ? await exec("tur", 60)
            : await DiagProcess.TurAsync(drive);
        if (turExit != 0) return new(CommandFailed("tur", turExit, turOut), false, null);

        var health = await ReadHealthAsync(drive);
        if (health == null) return new(Loc.Get("HokHealthUnreadable"), false, null);
        var before = _baseline.TryGetValue(drive.SerialNumber, out var b) ? Counters(b) : [];
        var risen = Counters(health)
            .Where(c => c.Value > before.FirstOrDefault(p => p.Key == c.Key).Value)
            .Select(c => c.Key).ToList();
        if (!_senseKeys.TryGetValue(drive.SerialNumber, out var keys))
            _senseKeys[drive.SerialNumber] = keys = new();
        keys.UnionWith(risen);
        return new(null, risen.Count > 0, risen);
    }

    /// <summary>Resets the drive's head-fault counters; the hits it clears count as seen.</summary>
    public async Task RunStep4Async(TapeDrive drive, SciriusExec? exec)
    {
        if (await ResetCountersAsync(drive, exec) == null)
            CurrentAttempt = 0;
    }

    private async Task<string?> ResetCountersAsync(TapeDrive drive, SciriusExec? exec)
    {
        var (exit, output) = exec != null
            ? await exec("resethf", 60)
            : await DiagProcess.RunAsync(DiagProcess.RensaraTapediagPath, $"resethf {drive.DeviceArg}",
                null, CancellationToken.None);
        var m = Regex.Match(output, @"(\d+)\s+hit", RegexOptions.IgnoreCase);
        if (exit != 0 || !m.Success) return CommandFailed("resethf", exit, output);
        _hits.TotalHitsSeen += int.Parse(m.Groups[1].Value);
        return null;
    }

    // Every read raises the hits to clear to what the drive has counted.
    private async Task<DriveHealthData?> ReadHealthAsync(TapeDrive drive)
    {
        var health = await DiagProcess.FetchHealthAsync(drive, CancellationToken.None);
        if (health == null) return null;
        int count = Counters(health).Sum(c => c.Value);
        _lastReadCount[drive.SerialNumber] = count;
        _hits.TotalHitsToSee = Math.Max(_hits.TotalHitsToSee, count);
        return health;
    }

    private static List<KeyValuePair<string, int>> Counters(DriveHealthData h) =>
    [
        new(nameof(h.OpenDataReaders), h.OpenDataReaders ?? 0),
        new(nameof(h.OpenServoReaders), h.OpenServoReaders ?? 0),
        new(nameof(h.ShortedDataReaders), h.ShortedDataReaders ?? 0),
        new(nameof(h.ShortedServoReaders), h.ShortedServoReaders ?? 0),
        new(nameof(h.OpenDataWriters), h.OpenDataWriters ?? 0),
    ];

    private static string CommandFailed(string cmd, int exit, string output) =>
        string.Format(Loc.Get("HokCommandFailedFormat"), cmd, exit,
            output.Trim().Split('\n').LastOrDefault()?.Trim() ?? "");
}

/// <summary>
/// Head-fault hits over one remediation sequence: those the drive has counted (raised by every
/// read) against those the counter resets have cleared.
/// </summary>
public sealed class HeadFaultHitCounter
{
    public int TotalHitsToSee { get; set; }
    public int TotalHitsSeen { get; set; }

    /// <summary>All hits are acknowledged: the count starts again from zero.</summary>
    public Task ConfirmAndResetAsync()
    {
        TotalHitsToSee = 0;
        TotalHitsSeen = 0;
        return Task.CompletedTask;
    }
}
