/*
 * Checks SupportSubmissionService's up-front validation and SupportBundleBuilder against a
 * temporary log tree that each test fills through Run, where the back-dated folder times serve as
 * run times. Invalid requests must fail with a specific error kind. A bundle must zip only the
 * selected categories, keep only the newest run folder of each, and add support_context.txt.
 * GetLatestRunAge reports the age of a serial's newest run. A second class uses the tape-tool
 * fixture to build a diagnostics-only bundle.
 */
using System.IO.Compression;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public sealed class SupportBundleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, and Dispose deletes
    /// it. Delete errors are swallowed so that a lingering handle does not fail a passed test.
    /// </summary>
    private readonly string _logs = Directory.CreateTempSubdirectory("rtx-bundle-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_logs, true); } catch { }
    }

    private string Run(string category, string name, TimeSpan age)
    {
        string dir = Path.Combine(_logs, category, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "out.txt"), name);
        // The time is set after the file is written, since writing the file would otherwise move
        // the folder's time back to now.
        Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow - age);
        return dir;
    }

    [Theory]
    // request field values:  destination, ticket, email, subject, description, select anything -> refusal
    [InlineData(0, "", "a@example.com", "S", "D", false, SupportErrorKind.NoArtifactsSelected)]
    [InlineData(0, "", "a@example.com", "S", "   ", true, SupportErrorKind.MissingDescription)]
    [InlineData(0, "", " ", "S", "D", true, SupportErrorKind.MissingRequesterEmail)]
    [InlineData(0, "", "a@b.c", "S", "D", true, SupportErrorKind.InvalidEmailFormat)]
    [InlineData(0, "", "a@@example.com", "S", "D", true, SupportErrorKind.InvalidEmailFormat)]
    [InlineData(0, "", "a@example.com", "", "D", true, SupportErrorKind.MissingSubject)]
    [InlineData(1, "#123", "a@example.com", "", "D", true, SupportErrorKind.InvalidTicketId)]
    [InlineData(1, "0", "a@example.com", "", "D", true, SupportErrorKind.InvalidTicketId)]
    [InlineData(1, "123", "", "", "D", true, SupportErrorKind.MissingRequesterEmail)]
    [InlineData(1, "123", "a@example", "", "D", true, SupportErrorKind.InvalidEmailFormat)]
    public async Task SubmissionIsRefusedBeforeAnyNetworkCall(int destination, string ticket, string email,
        string subject, string description, bool select, SupportErrorKind expected)
    {
        var request = new SupportSubmissionRequest
        {
            Destination = (SupportTicketDestination)destination,
            ExistingTicketId = ticket,
            RequesterEmail = email,
            Subject = subject,
            DescriptionText = description,
            AttachmentSelection = new SupportAttachmentSelection { IncludeSessionLog = select },
        };
        var service = new SupportSubmissionService();

        var ex = await Assert.ThrowsAsync<SupportSubmissionException>(() => service.SubmitAsync(request, _logs, null));

        Assert.Equal(expected, ex.Kind);
        // The busy flag must be cleared again after a refusal.
        Assert.False(service.IsSubmitting);
    }

    [Fact]
    public async Task BundleHoldsOnlyWhatWasSelectedAndTheNewestRunOfEachCategory()
    {
        // Two RunTest runs for the same serial, two days and one hour old. Only the newer one may
        // reach the zip.
        Run("RunTest", "RunTest_SN1_old", TimeSpan.FromDays(2));
        Run("RunTest", "RunTest_SN1_new", TimeSpan.FromHours(1));
        // HostValidation is not selected, so this run must be left out.
        Run("HostValidation", "HostValidation_SN1_a", TimeSpan.FromHours(1));
        // Crash reports go into the zip with their subfolders kept.
        Directory.CreateDirectory(Path.Combine(_logs, "CrashReports", "2026"));
        File.WriteAllText(Path.Combine(_logs, "CrashReports", "2026", "crash.txt"), "boom");
        var request = new SupportSubmissionRequest
        {
            AttachmentSelection = new SupportAttachmentSelection { IncludeSessionLog = true, IncludeRunTest = true, IncludeCrashReports = true },
        };
        var progress = new List<string>();

        // The session log path does not exist: it is left out rather than failing the bundle.
        string zipPath = await SupportBundleBuilder.BuildBundleAsync(
            request, _logs, Path.Combine(_logs, "missing.log"), progress.Add, CancellationToken.None);

        using var zip = ZipFile.OpenRead(zipPath);
        // Entry names are compared sorted, so the zip's own order does not matter.
        Assert.Equal(
            new[] { "CrashReports/2026/crash.txt", "RunTest/RunTest_SN1_new/out.txt", "support_context.txt" },
            zip.Entries.Select(e => e.FullName).Order());
        // The context file names the run folder picked for RunTest, but only the bare category for
        // crash reports.
        Assert.Contains("Included: RunTest/RunTest_SN1_new, CrashReports",
            new StreamReader(zip.GetEntry("support_context.txt")!.Open()).ReadToEnd());
        Assert.Contains("Adding RunTest logs…", progress);
    }

    [Fact]
    public void LatestRunAgeIsThatOfTheNewestRunOfTheDrive()
    {
        // SN1's newest run is 30 hours old and SN2's is 1 hour old. The assertions below put
        // FreshnessWindow between those two ages.
        Run("RunTest", "RunTest_SN1_old", TimeSpan.FromDays(2));
        Run("RunTest", "RunTest_SN1_new", TimeSpan.FromHours(30));
        Run("RunTest", "RunTest_SN2_new", TimeSpan.FromHours(1));

        // Runs of one serial are told apart from another serial's by the serial in the folder
        // name.
        var age = SupportBundleBuilder.GetLatestRunAge(_logs, "RunTest", "SN1");

        Assert.InRange(age!.Value, TimeSpan.FromHours(29.9), TimeSpan.FromHours(30.1));
        Assert.True(age > SupportBundleBuilder.FreshnessWindow);
        Assert.True(SupportBundleBuilder.GetLatestRunAge(_logs, "RunTest", "SN2") < SupportBundleBuilder.FreshnessWindow);
        // An unknown serial, an empty serial and a category with no folder all give null, not
        // zero.
        Assert.Null(SupportBundleBuilder.GetLatestRunAge(_logs, "RunTest", "SN3"));
        Assert.Null(SupportBundleBuilder.GetLatestRunAge(_logs, "RunTest", ""));
        Assert.Null(SupportBundleBuilder.GetLatestRunAge(_logs, "FullWrite", "SN1"));
    }
}

/// <summary>
/// The TapeTools collection keeps this class from running alongside the other tests that share the
/// emulator fixture's state.
/// </summary>
[Collection("TapeTools")]
public class SupportBundleToolRunTests(TapeToolsFixture tools)
{
    [Fact]
    public async Task AttoDiagnosticsAloneBringsTheAdapterReportAndNamesWhatCouldNotRun()
    {
        // The fixture's state is reset to its defaults before the bundle runs the adapter tool.
        tools.SetState();
        var request = new SupportSubmissionRequest
        {
            AttachmentSelection = new SupportAttachmentSelection { IncludeSessionLog = false, IncludeATTODiagnostics = true },
        };

        // With no session log and a progress callback that does nothing, the fixture's state
        // folder serves as the log root.
        string zipPath = await SupportBundleBuilder.BuildBundleAsync(request, tools.StateDir, null, _ => { }, CancellationToken.None);

        using var zip = ZipFile.OpenRead(zipPath);
        string Read(string entry) => new StreamReader(zip.GetEntry(entry)!.Open()).ReadToEnd();
        // Only the adapter report and the context file are zipped; the programs that failed add no
        // entries.
        Assert.Equal(new[] { "ATTO/hba.txt", "support_context.txt" }, zip.Entries.Select(e => e.FullName).Order());
        Assert.Contains("HBA 0: ATTO ExpressSAS H1280 <port 0>", Read("ATTO/hba.txt"));
        // Neither Windows program exists on this machine.
        Assert.Contains("Missing: system information report (msinfo32.exe exited -3), network snapshot (ipconfig.exe exited -3)",
            Read("support_context.txt"));
    }
}
