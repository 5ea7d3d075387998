/*
 * Runs the DiagProcess and LTFSService layers against an emulated tape drive whose whole state is
 * one JSON file. Each test writes that state with SetState, scans the drive, then checks what the
 * services report. Several tests change the state partway through and reuse the same drive object
 * to see the services react. TapeToolsFixture points the tool and state locations at the emulator
 * through environment variables, which is why every emulator test shares one fixture and runs
 * without parallelism. SetState must come before ScannedDriveAsync, since the scan reads whatever
 * state is current.
 */
using RalviTix.Models;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

/// <summary>
/// Points the tool settings at the tape-tool emulator (stubs/TapeTools) and its state at a temp
/// folder. The settings are process-wide, so every test using the emulator joins this collection.
/// </summary>
public sealed class TapeToolsFixture : IDisposable
{
    /// <summary>
    /// One temp folder per fixture, named with a "tapetools_" prefix; SetState writes drive.json
    /// here, LogDir sits inside it, and Dispose removes it.
    /// </summary>
    public string StateDir { get; } = Directory.CreateTempSubdirectory("tapetools_").FullName;
    public string LogDir => Path.Combine(StateDir, "Logs");

    public TapeToolsFixture()
    {
        // Walks upward from the test output folder until an ancestor holds stubs/TapeTools/tools,
        // so the stub is found however deep the build output lies.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "TapeTools", "tools"))) dir = dir.Parent!;
        var tools = Path.Combine(dir.FullName, "stubs", "TapeTools", "tools");
        // The tools and LTFS directories both point at the same stub folder, and the state
        // variable names the folder SetState writes drive.json into.
        Environment.SetEnvironmentVariable("RALVITIX_TOOLS_DIR", tools);
        Environment.SetEnvironmentVariable("RALVITIX_LTFS_DIR", tools);
        Environment.SetEnvironmentVariable("TAPETOOLS_STATE", StateDir);
    }

    /// <summary>Starts the emulated drive afresh; <paramref name="json"/> holds the fields that differ from its defaults.</summary>
    public void SetState(string json = "{}") => File.WriteAllText(Path.Combine(StateDir, "drive.json"), json);

    /// <summary>The drive as a scan finds it, with the HBTL address itdt confirms.</summary>
    public async Task<TapeDrive> ScannedDriveAsync()
    {
        // Single() fails the test unless the scan reports exactly one drive; the HBTL address is
        // then looked up by that drive's serial number in the itdt scan result.
        var drive = (await DiagProcess.ScanAsync(null, default)).drives.Single();
        drive.HbtlAddress = (await DiagProcess.ItdtScanAsync(null, default))[drive.SerialNumber];
        return drive;
    }

    /// <summary>
    /// Recursive delete also removes the logs, result folders and firmware image files the tests
    /// create under StateDir.
    /// </summary>
    public void Dispose() => Directory.Delete(StateDir, recursive: true);
}

/// <summary>
/// Disabling parallelization keeps these tests from running alongside other collections while the
/// process-wide variables point at the emulator.
/// </summary>
[CollectionDefinition("TapeTools", DisableParallelization = true)]
public sealed class TapeToolsCollection : ICollectionFixture<TapeToolsFixture> { }

[Collection("TapeTools")]
public class DriveLayerTests(TapeToolsFixture tools)
{
    [Fact]
    public async Task ScanFindsTheEmulatedDriveWithItsIdentity()
    {
        // Thunderbolt connection state is what makes DetectConnectionAsync report (true, true)
        // below.
        tools.SetState("""{"Connection":"thunderbolt"}""");
        var drive = await tools.ScannedDriveAsync();
        Assert.Equal(("IBM", "ULTRIUM-HH9", "Q3F4", "10WT036912", "LTO-9", 3),
            (drive.Vendor, drive.Product, drive.Revision, drive.SerialNumber, drive.GenerationLabel, drive.HbtlTarget));
        Assert.Equal("0.0.3.0", drive.LtfsDottedAddress);
        // The part number is asserted only after the identity fetch, whose own return value is
        // null here.
        Assert.Null(await DiagProcess.FetchDriveIdentityAsync(drive, default));
        Assert.Equal("3560-HH9", drive.PartNumber);
        Assert.Equal((true, true), await DiagProcess.DetectConnectionAsync(default));

        // The same drive object is reused; with no connection, both flags and the ATTO HBA check
        // turn false.
        tools.SetState("""{"Connection":"none"}""");
        Assert.Equal((false, false), await DiagProcess.DetectConnectionAsync(default));
        Assert.False(await DiagProcess.IsAttoHbaPresent(default));
    }

    /// <summary>
    /// Each row gives the state, a sense text the failing TUR output must contain, and the expected
    /// activity code, where -1 skips the activity check; for example Activity 11 must come back as
    /// 0x0B.
    /// </summary>
    [Theory]
    [InlineData("""{"TapePresent":false}""", "ASC=0x3A", -1)]
    [InlineData("""{"TapeLoaded":false}""", "ASC=0x04 ASCQ=0x02", -1)]
    [InlineData("""{"Activity":11}""", "ASCQ=0x01", 0x0B)]
    public async Task TurAnswersFromTheCartridgeState(string state, string sense, int activity)
    {
        // A passing TUR on the default state first shows that the later failure comes from the
        // row's state alone.
        tools.SetState();
        var drive = await tools.ScannedDriveAsync();
        Assert.Equal(0, (await DiagProcess.TurAsync(drive)).exitCode);

        tools.SetState(state);
        var (exit, output) = await DiagProcess.TurAsync(drive, assessMedia: true);
        Assert.NotEqual(0, exit);
        Assert.Contains(sense, output);
        if (activity >= 0) Assert.Equal(activity, await DiagProcess.QueryDeviceActivityAsync(drive, default));
    }

    [Fact]
    public async Task LoadThenUnloadChangesWhatTurSees()
    {
        tools.SetState("""{"TapeLoaded":false}""");
        var drive = await tools.ScannedDriveAsync();
        // Load then unload: afterwards TUR shows ASCQ=0x02, the same sense as a cartridge that is
        // present but not loaded.
        Assert.Equal(0, (await DiagProcess.RensaraTapediagLoadAsync(drive, null, default)).exitCode);
        Assert.Equal(0, (await DiagProcess.TurAsync(drive)).exitCode);
        Assert.Equal(0, (await DiagProcess.RensaraTapediagUnloadAsync(drive, null, default)).exitCode);
        Assert.Contains("ASCQ=0x02", (await DiagProcess.TurAsync(drive)).output);

        // With no cartridge present, the load itself fails with ASC 0x3A.
        tools.SetState("""{"TapePresent":false}""");
        var (exit, output) = await DiagProcess.RensaraTapediagLoadAsync(drive, null, default);
        Assert.NotEqual(0, exit);
        Assert.Contains("0x3A", output);
    }

    [Fact]
    public async Task HealthAndMamArriveInTheModelsAndFollowTheTape()
    {
        // HeadFault 2 is expected both as OpenDataReaders = 2 and as HasHeadElementFault, while
        // TapeLoads 30 reappears as the MAM load count below.
        tools.SetState("""{"TempC":47,"DriveLoads":7,"HeadFault":2,"TapeAlerts":[20,38],"TapeLoads":30,"TapeMBWritten":4500000}""");
        var drive = await tools.ScannedDriveAsync();
        var health = await DiagProcess.FetchHealthAsync(drive, default);
        Assert.Equal((47, 7u, (byte)2), (health!.TempC, health.LoadCount, health.OpenDataReaders));
        Assert.True(health.HasHeadElementFault);
        Assert.Equal(new ushort[] { 20, 38 }, health.TapeAlertCodes);
        Assert.False(health.MamStale);

        var mam = await DiagProcess.FetchMamAttributesAsync(drive, default);
        Assert.Equal(("WD7073L8", "LTFS", 30ul, 75), (mam!.Barcode, mam.AppName, mam.LoadCount, mam.RemainingPercent));
        Assert.Null(mam.MountedDriveLetter);

        // A wipe removes the LTFS application name and barcode from the cartridge memory.
        Assert.True((await LTFSService.MkltfsWipeAsync(drive)).success);
        // After the wipe, the barcode reads as an empty string but the application name reads as
        // null.
        Assert.Equal("", await DiagProcess.ReadBarcodeAsync(drive, default));
        Assert.Null(await DiagProcess.ReadAppNameAsync(drive, default));

        // With no tape present, MAM attributes come back null, while health is still returned and
        // flags its MAM data as stale.
        tools.SetState("""{"TapePresent":false,"TapeLoaded":false}""");
        Assert.Null(await DiagProcess.FetchMamAttributesAsync(drive, default));
        Assert.True((await DiagProcess.FetchHealthAsync(drive, default))!.MamStale);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task ItdtTestPassesOrFailsWithTheDrive(bool driveFault, bool passes)
    {
        // The $$ raw string keeps single braces literal, so only the doubled braces interpolate
        // the DriveFault flag.
        tools.SetState($$"""{"Formatted":false,"DriveFault":{{(driveFault ? "true" : "false")}}}""");
        var drive = await tools.ScannedDriveAsync();
        var (exit, output, results) = await DiagProcess.RunTestAsync(drive, tools.LogDir, null, default);
        // A pass needs both exit code 0 and "Result:PASSED" in the output; a drive fault must
        // break at least one.
        Assert.Equal(passes, exit == 0 && output.Contains("Result:PASSED"));
        // The results folder sits directly under LogDir/RunTest and holds a file named after the
        // drive serial.
        Assert.Equal(Path.Combine(tools.LogDir, "RunTest"), Path.GetDirectoryName(results));
        Assert.True(File.Exists(Path.Combine(results, "10WT036912_standardtest.txt")));
    }

    [Fact]
    public async Task ItdtRefusesAPartitionedCartridge()
    {
        tools.SetState();
        var drive = await tools.ScannedDriveAsync();
        // The default state's cartridge is partitioned, so the full write is expected to stop with
        // exit code 45 and the partition message.
        var (exit, output, _) = await DiagProcess.FullWriteAsync(drive, tools.LogDir, null, default);
        Assert.Equal(45, exit);
        Assert.Contains("CARTRIDGE IS PARTITIONED", output);
    }

    [Fact]
    public async Task RetrieveLogLeavesItsResultsFolder()
    {
        tools.SetState();
        var drive = await tools.ScannedDriveAsync();
        var (exit, _, results) = await DiagProcess.RetrieveLogAsync(drive, tools.LogDir, null, default);
        Assert.Equal(0, exit);
        // Results folders are named from the serial number plus an underscore and a suffix, so
        // only the prefix is checked.
        Assert.StartsWith(Path.Combine(tools.LogDir, "RetrieveLog", "10WT036912_"), results);
        Assert.True(File.Exists(Path.Combine(results, "10WT036912_dump.dmp")));
        Assert.True(File.Exists(Path.Combine(results, "itdt_output.txt")));
    }

    [Fact]
    public async Task FirmwareUpgradeChangesTheLevelOnlyForANewImage()
    {
        tools.SetState();
        var drive = await tools.ScannedDriveAsync();
        // The file names carry a firmware level: Q3F4 equals the scanned revision and must be
        // refused, while Q3G1 must install and show up on a fresh scan.
        var same = Path.Combine(tools.StateDir, "LTO9_Q3F4_sas_hh.fmrz");
        var newer = Path.Combine(tools.StateDir, "LTO9_Q3G1_sas_hh.fmrz");
        File.WriteAllText(same, "image");
        File.WriteAllText(newer, "image");

        var (exit, output, _) = await DiagProcess.FirmwareUpgradeAsync(drive, tools.LogDir, same, null, default);
        Assert.NotEqual(0, exit);
        Assert.Contains("FW LEVEL DIDN'T CHANGE", output);
        (exit, output, _) = await DiagProcess.FirmwareUpgradeAsync(drive, tools.LogDir, newer, null, default);
        Assert.Equal(0, exit);
        Assert.Contains("Downloading microcode", output);
        Assert.Equal("Q3G1", (await tools.ScannedDriveAsync()).Revision);
    }

    [Fact]
    public async Task LtfsMountThenEject()
    {
        tools.SetState("""{"TapeLoaded":false}""");
        var drive = await tools.ScannedDriveAsync();
        // Mounting from the unloaded state loads the tape, and the drive list then shows the
        // returned letter with LTFS_MEDIA status.
        var (ok, letter, _) = await LTFSService.MountAsync(drive);
        Assert.True(ok);
        var live = (await LTFSService.GetDrivesAsync()).drives.Single();
        Assert.Equal((letter, "10WT036912", "0.0.3.0", "LTFS_MEDIA"), (live.Assigned, live.Serial, live.Address, live.Status));
        // While mounted, TUR output mentions DeviceIoControl, and the MAM record reports the
        // mounted letter.
        Assert.Contains("DeviceIoControl", (await DiagProcess.TurAsync(drive)).output);
        Assert.Equal(letter, (await DiagProcess.FetchMamAttributesAsync(drive, default))!.MountedDriveLetter);

        // The letter is non-null here because the mount has already been asserted as successful.
        Assert.True((await LTFSService.EjectAsync(letter!)).success);
        live = (await LTFSService.GetDrivesAsync()).drives.Single();
        // After eject, the letter is cleared, the status reads RESET and the tape is unloaded
        // again (ASCQ=0x02).
        Assert.Equal(("", "RESET"), (live.Assigned, live.Status));
        Assert.Contains("ASCQ=0x02", (await DiagProcess.TurAsync(drive)).output);
    }

    [Fact]
    public async Task LtfsckFindsRepairsAndRollsBackGenerations()
    {
        // An inconsistent volume yields a recommendation to roll back to generation 2 and still
        // reports the cartridge barcode.
        tools.SetState("""{"Consistent":false}""");
        var drive = await tools.ScannedDriveAsync();
        var check = await LTFSService.CheckConsistencyAsync(drive);
        Assert.False(check.IsConsistent);
        Assert.Contains("Recommendation: roll back to generation 2", check.Output);
        Assert.Equal("WD7073L8", check.VolumeInfo!.Barcode);

        var (_, list, _) = await LTFSService.ListRollbackPointsAsync(drive);
        // Rollback points list newest first; generation 3 fails verification while generation 2
        // passes.
        Assert.Equal(new[] { 3, 2, 1 }, list!.RollbackPoints.Select(p => p.Generation));
        Assert.NotEqual(0, (await LTFSService.VerifyGenerationAsync(drive, 3)).exitCode);
        Assert.Equal(0, (await LTFSService.VerifyGenerationAsync(drive, 2)).exitCode);

        // Rolling back with eraseHistory drops generation 3, leaving 2 and 1, and the volume then
        // checks consistent.
        Assert.Equal(0, (await LTFSService.RollbackToGenerationAsync(drive, 2, eraseHistory: true)).exitCode);
        (_, list, _) = await LTFSService.ListRollbackPointsAsync(drive);
        Assert.Equal(new[] { 2, 1 }, list!.RollbackPoints.Select(p => p.Generation));
        Assert.True((await LTFSService.CheckConsistencyAsync(drive)).IsConsistent);

        // The state is reset to inconsistent so that deep recovery, not the earlier rollback, is
        // what makes the volume consistent again.
        tools.SetState("""{"Consistent":false}""");
        Assert.Contains("LTFS16086I", (await LTFSService.DeepRecoveryAsync(drive)).output);
        Assert.True((await LTFSService.CheckConsistencyAsync(drive)).IsConsistent);
    }

    [Fact]
    public async Task FormatThenTheDriveListShowsItFormatted()
    {
        tools.SetState("""{"Formatted":false}""");
        var drive = await tools.ScannedDriveAsync();
        var (ok, letter, _) = await LTFSService.MountAsync(drive);
        Assert.False(ok);                                   // LTFS_UNFORMATTED: the letter is given back
        Assert.Equal("", (await LTFSService.GetDrivesAsync()).drives.Single().Assigned);

        // Formatting writes "LTFS" as the application name, after which the same mount that failed
        // above succeeds.
        Assert.True((await LTFSService.MkltfsFormatAsync(drive, "NEWVOL", "AB1234")).success);
        Assert.Equal("LTFS", await DiagProcess.ReadAppNameAsync(drive, default));
        (ok, letter, _) = await LTFSService.MountAsync(drive);
        Assert.True(ok);
        Assert.Equal((letter, "LTFS_MEDIA"), (await LTFSService.GetDrivesAsync()).drives.Select(d => (d.Assigned, d.Status)).Single());
    }
}
