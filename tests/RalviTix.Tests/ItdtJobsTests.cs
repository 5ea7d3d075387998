using System.IO.Compression;
using RalviTix.Models;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

/// <summary>
/// Drive tests, firmware flash, Reset TDS and log retrieval (jobs 14-17) through DiagProcess and the
/// window's services, against the tape-tool emulator (stubs/TapeTools) with a fresh drive state.
/// </summary>
[Collection("TapeTools")]
public sealed class ItdtJobsTests : IDisposable
{
    private readonly string _state = Directory.CreateTempSubdirectory("tapetools-").FullName;

    public ItdtJobsTests()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "TapeTools"))) dir = dir.Parent!;
        var tools = Path.Combine(dir.FullName, "stubs", "TapeTools", "tools");
        Environment.SetEnvironmentVariable("RALVITIX_TOOLS_DIR", tools);
        Environment.SetEnvironmentVariable("RALVITIX_LTFS_DIR", tools);
        Environment.SetEnvironmentVariable("TAPETOOLS_STATE", _state);
    }

    public void Dispose() => Directory.Delete(_state, recursive: true);

    // The emulated drive as the scan finds it, its itdt address resolved and its tape loaded.
    private static async Task<TapeDrive> LoadedDriveAsync()
    {
        var (drives, _) = await DiagProcess.ScanAsync(null, default);
        var drive = drives.First();
        drive.HbtlAddress = (await DiagProcess.ItdtScanAsync(null, default))[drive.SerialNumber];
        var (load, _) = await DiagProcess.RensaraTapediagLoadAsync(drive, null, default);
        Assert.Equal(0, load);
        drive.TapePresent = drive.TapeLoaded = true;
        return drive;
    }

    // RunDiagAsync passes a test only on exit 0 with the "Result:PASSED" line.
    private static bool Passed((int exitCode, string output, string resultsDir) run) =>
        run.exitCode == 0 && run.output.Contains("Result:PASSED", StringComparison.OrdinalIgnoreCase);

    [Fact]
    public async Task TestRunPassesWithATapeAndFailsWithoutOne()
    {
        var drive = await LoadedDriveAsync();
        var run = await DiagProcess.RunTestAsync(drive, LogManager.LogDirectory, null, default);
        Assert.True(Passed(run), run.output);
        Assert.True(Directory.Exists(run.resultsDir));

        Assert.Equal(0, (await DiagProcess.RensaraTapediagUnloadAsync(drive, null, default)).exitCode);
        drive.TapePresent = drive.TapeLoaded = false;
        Assert.False(Passed(await DiagProcess.RunTestAsync(drive, LogManager.LogDirectory, null, default)));
    }

    [Fact]
    public async Task FirmwareServiceFlashesAFileAndReportsAMissingOneAsFailed()
    {
        var drive = await LoadedDriveAsync();
        var file = Path.Combine(_state, "LTO9_N1B0_sas_hh.fmrz");
        File.WriteAllBytes(file, new byte[4096]);
        var service = new FirmwareService();

        var flashed = await service.FlashFirmwareAsync(drive, file, default);
        Assert.True(flashed.Succeeded, flashed.LogText);
        Assert.Equal(0, flashed.ExitCode);

        var missing = await service.FlashFirmwareAsync(drive, Path.Combine(_state, "absent.fmrz"), default);
        Assert.False(missing.Succeeded);
        Assert.NotEqual(0, missing.ExitCode);
    }

    [Fact]
    public async Task ResetTdsRunsThroughTheFirmwareService()
    {
        var result = await new FirmwareService().ResetTdsAsync(await LoadedDriveAsync(), default);
        Assert.True(result.Succeeded, result.LogText);
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public async Task RetrievedLogComesWithAZipBundleOfItsFolder()
    {
        var result = await new RetrieveLogService().RetrieveAsync(await LoadedDriveAsync(), default);
        Assert.True(result.Succeeded, result.Summary);
        var files = Directory.GetFiles(result.BundlePath, "*", SearchOption.AllDirectories);
        Assert.NotEmpty(files);
        using var zip = ZipFile.OpenRead(result.BundlePath + ".zip");
        Assert.Equal(files.Length, zip.Entries.Count(e => e.Name != ""));
        Directory.Delete(result.BundlePath, recursive: true);
        File.Delete(result.BundlePath + ".zip");
    }
}
