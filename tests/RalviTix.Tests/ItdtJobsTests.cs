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
public sealed class ItdtJobsTests(TapeToolsFixture tools)
{
    // The emulated drive afresh as the scan finds it, its itdt address resolved and its tape loaded.
    private async Task<TapeDrive> LoadedDriveAsync(string state = "{}")
    {
        tools.SetState(state);
        var drive = await tools.ScannedDriveAsync();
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
        // The test needs an unpartitioned cartridge: a blank one passes, an empty drive fails.
        var drive = await LoadedDriveAsync("""{"Formatted":false}""");
        var run = await DiagProcess.RunTestAsync(drive, LogManager.LogDirectory, null, default);
        Assert.True(Passed(run), run.output);
        Assert.True(Directory.Exists(run.resultsDir));

        tools.SetState("""{"Formatted":false,"TapePresent":false,"TapeLoaded":false}""");
        drive.TapePresent = drive.TapeLoaded = false;
        Assert.False(Passed(await DiagProcess.RunTestAsync(drive, LogManager.LogDirectory, null, default)));
    }

    [Fact]
    public async Task FirmwareServiceFlashesAFileAndReportsAMissingOneAsFailed()
    {
        var drive = await LoadedDriveAsync();
        var file = Path.Combine(tools.StateDir, "LTO9_N1B0_sas_hh.fmrz");
        File.WriteAllBytes(file, new byte[4096]);
        var service = new FirmwareService();

        var flashed = await service.FlashFirmwareAsync(drive, file, default);
        Assert.True(flashed.Succeeded, flashed.LogText);
        Assert.Equal(0, flashed.ExitCode);

        var missing = await service.FlashFirmwareAsync(drive, Path.Combine(tools.StateDir, "absent.fmrz"), default);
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
