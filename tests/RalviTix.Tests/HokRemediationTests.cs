using RalviTix.Models;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

/// <summary>
/// The head-fault remediation's steps against the emulated drive: a fault that cleaning clears
/// ends in the counter reset; one it does not clear is seen again by the verify and repeats.
/// </summary>
[Collection("TapeTools")]
public class HokRemediationTests(TapeToolsFixture tools)
{
    // The user inserting a tape: the drive loads it (a faulty head counts a hit on each load).
    private static async Task InsertTapeAsync(TapeDrive drive)
    {
        Assert.Equal(0, (await DiagProcess.RensaraTapediagLoadAsync(drive, null, CancellationToken.None)).exitCode);
        drive.TapeLoaded = true;
    }

    [Theory]
    [InlineData("cleanable", false)]
    [InlineData("hard", true)]
    public async Task CleaningRoundVerifiesAndResetsOrRepeats(string fault, bool stillFaulty)
    {
        tools.SetState($$"""{"HeadFaultMode":"{{fault}}","TapeLoaded":false}""");
        var drive = await tools.ScannedDriveAsync();
        await InsertTapeAsync(drive);
        drive.HealthData = await DiagProcess.FetchHealthAsync(drive, CancellationToken.None);
        Assert.True(drive.HasHeadFault);

        var hits = new HeadFaultHitCounter();
        var wf = new HokRemediationWorkflow(hits);
        var s1 = await wf.RunStep1Async(drive, null);
        Assert.Null(s1.Error);
        Assert.True(s1.DurationSeconds > 0);
        Assert.Equal(1, wf.CurrentAttempt);
        Assert.False(drive.TapeLoaded);

        // No verification tape yet: the verify reports the drive, not a verdict.
        var early = await wf.RunStep3Async(drive, null, false);
        Assert.NotNull(early.Error);
        Assert.False(early.ThresholdsExceeded);

        await InsertTapeAsync(drive);
        var s3 = await wf.RunStep3Async(drive, null, false);
        Assert.Null(s3.Error);
        Assert.Equal(stillFaulty, s3.ThresholdsExceeded);

        if (!stillFaulty)
        {
            await wf.RunStep4Async(drive, null);
            Assert.True(hits.TotalHitsToSee > 0);
            Assert.True(hits.TotalHitsSeen >= hits.TotalHitsToSee);
            Assert.False((await DiagProcess.FetchHealthAsync(drive, CancellationToken.None))!.HasHeadElementFault);
            return;
        }

        // A repeat round resets the counters first, so the next verify sees only new hits.
        Assert.Contains(nameof(DriveHealthData.OpenDataReaders), s3.SenseKeys!);
        HokRemediationWorkflow.RequestReset(drive);
        Assert.Null((await wf.RunStep1Async(drive, null)).Error);
        Assert.Equal(2, wf.CurrentAttempt);
        Assert.Equal(0, wf.GetHeadFaultReadCount(drive));
        await InsertTapeAsync(drive);
        Assert.True((await wf.RunStep3Async(drive, null, false)).ThresholdsExceeded);
        Assert.Contains(nameof(DriveHealthData.OpenDataReaders), wf.GetAccumulatedSenseKeys(drive));
    }
}
