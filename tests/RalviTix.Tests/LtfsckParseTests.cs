/*
 * Feeds captured ltfsck console text to LTFSService's static parsers and checks what they return.
 * ParseInconsistencies splits a check run into issues with their recommendations.
 * ParseRecommendationGeneration pulls a generation number out of one recommendation.
 * ParseLtfsckListOutput turns a rollback listing into volume info and rollback points, and
 * ParseVolumeInfo reads the compression line. Every input is a fixed string, so no drive or
 * process is involved.
 */
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public class LtfsckParseTests
{
    // ltfsck on an inconsistent volume: each LTFSnnnnnE/W line is an issue, the Recommendation lines
    // after it are its recommendations; the LTFS16021E summary is not an issue.
    private const string InconsistentOutput =
        "LTFS16000I Starting ltfsck, LTFS version 2.4.5.1\r\n" +
        "LTFS17075E Index partition holds generation 11 but the data partition holds 12.\r\n" +
        "  Recommendation: Roll back to generation 12 (newest on the data partition)\r\n" +
        "  Recommendation: Roll back to generation 11\r\n" +
        "LTFS16014W Extra blocks found after the last index.\r\n" +
        "LTFS11336I Traversing index generations.\r\n" +
        "  Recommendation: Run a full recovery\r\n" +
        "LTFS17079E The data partition EOD is missing.\r\n" +
        "  Recommendation: Run a deep recovery\r\n" +
        "LTFS16021E Volume is inconsistent and was not corrected.\r\n";

    [Fact]
    public void InconsistentCheckGivesEachIssueWithItsRecommendationsAndGenerations()
    {
        // The result is built by hand and given the parsed issues through its initializer. Its
        // Generations, checked at the end, must then come from those issues.
        var result = new LTFSService.ConsistencyCheckResult(1, InconsistentOutput, null, false)
        {
            Inconsistencies = LTFSService.ParseInconsistencies(InconsistentOutput)
        };

        Assert.Equal(3, result.Inconsistencies.Count);
        var (gens, extra, eod) = (result.Inconsistencies[0], result.Inconsistencies[1], result.Inconsistencies[2]);

        Assert.True(gens.IsError);
        Assert.Equal("Index partition holds generation 11 but the data partition holds 12.", gens.Description);
        Assert.Equal(["Roll back to generation 12 (newest on the data partition)", "Roll back to generation 11"], gens.Recommendations);
        Assert.Equal(12, gens.RecommendedGeneration);   // the first recommendation that names one

        Assert.True(extra.IsWarning);
        // The full-recovery recommendation follows the 11336I line, so the 16014W warning before
        // it keeps none.
        Assert.Empty(extra.Recommendations);           // a recommendation after an info line belongs to no issue

        Assert.Equal(["Run a deep recovery"], eod.Recommendations);
        // An issue whose recommendations name no generation has 0 here.
        // ParseRecommendationGeneration itself gives -1 for such text (see the theory below).
        Assert.Equal(0, eod.RecommendedGeneration);
        // The generations are in the order the recommendations name them: 12, then 11.
        Assert.Equal([12, 11], result.Generations);
    }

    [Fact]
    public void ConsistentCheckHasNoIssues() =>
        Assert.Empty(LTFSService.ParseInconsistencies(
            "LTFS16000I Starting ltfsck\nLTFS16022I Volume is consistent.\n"));

    /// <summary>
    /// "Generation" with a capital G still parses, so the match ignores case. Text with no
    /// generation gives -1.
    /// </summary>
    [Theory]
    [InlineData("Roll back to Generation 7", 7)]
    [InlineData("Run a full recovery", -1)]
    public void RecommendationNamesItsGeneration(string recommendation, int generation) =>
        Assert.Equal(generation, LTFSService.ParseRecommendationGeneration(recommendation));

    // ltfsck -l: volume block, then per generation a row, an optional (UTC) line and an optional
    // commit message; the initial index has no backlink.
    private const string ListOutput =
        "LTFS10006I Volume information\r\n" +
        "  Volser (bar code)  : WD7073L8\r\n" +
        "  Block size         : 524288\r\n" +
        "3: 2026-05-18 12:51:13 (0, 40 -> 1, 22)\r\n" +
        "(2026-05-18 10:51:13 UTC)\r\n" +
        "nightly backup\r\n" +
        "2: 2026-05-17 09:00:00 (1, 22 -> 1, 5)\r\n" +
        "No commit message\r\n" +
        "1: 2026-05-16 08:00:00 (1, 5) <<Initial Index>>\r\n" +
        "LTFS16088I Listed 3 rollback points.\r\n";

    [Fact]
    public void RollbackListGivesEveryGenerationWithItsPlaceAndMessage()
    {
        // usedSalvage is passed straight through to the list's UsedSalvage. The ! asserts that
        // this input parses.
        var list = LTFSService.ParseLtfsckListOutput(ListOutput, usedSalvage: true)!;

        Assert.True(list.UsedSalvage);
        Assert.Equal("WD7073L8", list.VolumeInfo!.Barcode);
        // Rollback points keep their printed order, newest first.
        Assert.Equal([3, 2, 1], list.RollbackPoints.Select(p => p.Generation));

        var (newest, middle, initial) = (list.RollbackPoints[0], list.RollbackPoints[1], list.RollbackPoints[2]);
        // "3: 2026-05-18 12:51:13 (0, 40 -> 1, 22)" splits into the local time, self partition 0
        // at position 40 and back partition 1 at position 22. The next line "(… UTC)" becomes
        // DateTimeUTC without its parentheses, and the free line after it becomes the commit
        // message.
        Assert.Equal(("2026-05-18 12:51:13", "2026-05-18 10:51:13 UTC", 0, 40, (int?)1, (int?)22, "nightly backup"),
            (newest.DateTime, newest.DateTimeUTC, newest.SelfPartition, newest.SelfPosition, newest.BackPartition, newest.BackPosition, newest.CommitMessage));
        Assert.Null(middle.CommitMessage);              // "No commit message" is no message
        Assert.True(initial.IsInitialIndex);
        // The initial index row gives only "(1, 5)", so it has no back partition or position.
        Assert.Null(initial.BackPartition);
    }

    // ltfsck prints compression as "Compression of LTFS1602: Enabled" (no " : " separator).
    [Theory]
    [InlineData("  Compression of LTFS1602: Enabled\r", true)]
    [InlineData("  Compression of LTFS1602: Disabled\r", false)]
    [InlineData("  Compression of LTFS1602 : Enabled.\r", true)]
    public void VolumeInfoReadsCompression(string line, bool enabled) =>
        Assert.Equal(enabled, LTFSService.ParseVolumeInfo(line)!.CompressionEnabled);
}
