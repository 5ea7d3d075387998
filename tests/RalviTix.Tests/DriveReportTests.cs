/*
 * Builds a drive with health and MAM data in memory and has DriveReportGenerator write its report
 * to a file. It then reads the file back and checks its name and the order of the issues in the
 * text.
 */
using RalviTix.Models;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public class DriveReportTests
{
    [Fact]
    public void ReportForADriveWithHealthAndMamListsIssuesInOrder()
    {
        // The serial carries spaces on purpose: the report's file name must start with the trimmed
        // serial.
        using var drive = new TapeDrive { SerialNumber = " 10WT0123 ", Vendor = "IBM", Product = "ULTRIUM-HH9", Revision = "N1A0" };
        drive.HealthData = new DriveHealthData
        {
            OpenDataWriters = 2,
            TapeAlertCodes = { 0x0014, 0x0004 },      // cleaning now (warning), media (critical)
            CleaningRequired = true,
            DriveLifetimeWritePerms = 3,
        };
        drive.MamData = new MamAttributes { EodValidity = 2 };

        string path = DriveReportGenerator.GenerateReport(drive, ReportTrigger.Scan);

        Assert.NotNull(path);
        Assert.StartsWith("10WT0123_", Path.GetFileName(path));
        string md = File.ReadAllText(path);
        int head = md.IndexOf("Head element fault detected", StringComparison.Ordinal);
        int critical = md.IndexOf("TapeAlert 0x0004", StringComparison.Ordinal);
        int warning = md.IndexOf("TapeAlert 0x0014", StringComparison.Ordinal);
        int eod = md.IndexOf("EOD is invalid (power loss)", StringComparison.Ordinal);
        int perms = md.IndexOf("Drive lifetime permanent write errors: 3", StringComparison.Ordinal);
        // Each line must come after the one before it, so the critical alert comes ahead of the
        // warning even though the health data lists the warning first. The whole report is the
        // failure message.
        Assert.True(head >= 0 && critical > head && warning > critical && eod > warning && perms > eod, md);
    }
}
