/*
 * Checks the ordering of FirmwareVersion values and two manifest lookups. Each lookup test first
 * writes the manifest JSON into TestEnvironment.AppDataDir, so the services answer from the file
 * the test has just written. The firmware check compares the drive's version with the manifest's
 * latest_version for the entry whose product_ids list the product. The part-number check looks the
 * number up in rensara_part_numbers.
 */
using System.Text.Json;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public class ManifestTests
{
    /// <summary>
    /// Versions compare character by character from the left, each character as a base-36 digit.
    /// "0009" &lt; "000A" because 9 ranks below A; "1ZZZ" &lt; "2000" because 1 &lt; 2 decides
    /// before any later character is read.
    /// </summary>
    [Theory]
    [InlineData("0009", "000A")]   // digits rank below letters
    [InlineData("1ZZZ", "2000")]   // the first character dominates
    [InlineData("a1b2", "A1B3")]   // case is normalised
    public void FirmwareVersionsOrderBase36(string lower, string higher)
    {
        Assert.True(new FirmwareVersion(lower) < new FirmwareVersion(higher));
        Assert.True(new FirmwareVersion(higher) > new FirmwareVersion(lower));
        Assert.Equal(new FirmwareVersion(lower.ToUpperInvariant()), new FirmwareVersion(lower.ToLowerInvariant()));
    }

    [Fact]
    public async Task CheckDriveReadsEveryStatusFromTheCachedManifest()
    {
        Directory.CreateDirectory(TestEnvironment.AppDataDir);
        var manifest = new
        {
            manifest_version = "1",
            drives = new[]
            {
                new { display_name = "LTO-9 HH", lto_generation = 9, product_ids = new[] { "ULTRIUM-HH9" }, latest_version = "N1A0",
                      firmware = new { url = "https://x/LTO9.fmrz", sha256 = "00", size_bytes = 1, release_date = "2026-01-01" } },
                new { display_name = "LTO-8 HH", lto_generation = 8, product_ids = new[] { "ULTRIUM-HH8" }, latest_version = "??",
                      firmware = new { url = "https://x/LTO8.fmrz", sha256 = "00", size_bytes = 1, release_date = "2026-01-01" } },
            }
        };
        File.WriteAllText(Path.Combine(TestEnvironment.AppDataDir, "symplylto_firmware_manifest.json"), JsonSerializer.Serialize(manifest));

        // The product is matched after trimming and ignoring case. M9Z0 < N1A0 at the first
        // character (M < N), so an update is available.
        Assert.Equal(FirmwareCheckStatus.UpdateAvailable, (await FirmwareManifestService.CheckDriveAsync(" ultrium-hh9 ", "M9Z0")).Status);
        // "n1a0" equals the manifest's N1A0 once case is normalised.
        Assert.Equal(FirmwareCheckStatus.UpToDate, (await FirmwareManifestService.CheckDriveAsync("ULTRIUM-HH9", "n1a0")).Status);
        // P000 > N1A0 at the first character, so the drive is ahead of the manifest.
        Assert.Equal(FirmwareCheckStatus.AheadOfManifest, (await FirmwareManifestService.CheckDriveAsync("ULTRIUM-HH9", "P000")).Status);
        // The LTO-8 entry's latest_version is "??", and the test expects UnknownVersion for it
        // rather than a comparison result.
        Assert.Equal(FirmwareCheckStatus.UnknownVersion, (await FirmwareManifestService.CheckDriveAsync("ULTRIUM-HH8", "K1A0")).Status);
        // No entry lists ULTRIUM-TD7 in its product_ids.
        Assert.Equal(FirmwareCheckStatus.DriveNotInManifest, (await FirmwareManifestService.CheckDriveAsync("ULTRIUM-TD7", "K1A0")).Status);
    }

    [Fact]
    public async Task PartNumberCheckUsesTheDiskCache()
    {
        Directory.CreateDirectory(TestEnvironment.AppDataDir);
        // The cached part number is stored padded and in lower case. The upper-case lookup below
        // still finds it, so matching trims and ignores case.
        File.WriteAllText(Path.Combine(TestEnvironment.AppDataDir, "rensara_drives_manifest.json"), JsonSerializer.Serialize(new
        {
            manifest_version = "3",
            last_updated = "2026-12-01",
            rensara_part_numbers = new[] { new { part_number = " rx-9h01 ", description = "LTO-9 half height" } }
        }));

        Assert.Equal(Models.DriveAuthorisation.Rensara, await RensaraManifestService.CheckPartNumberAsync("RX-9H01"));
        Assert.Equal(Models.DriveAuthorisation.NonRensara, await RensaraManifestService.CheckPartNumberAsync("OTHER-1"));
        // A blank part number gives Unknown rather than the not-listed result.
        Assert.Equal(Models.DriveAuthorisation.Unknown, await RensaraManifestService.CheckPartNumberAsync("  "));
        Assert.Equal("LTO-9 half height", await RensaraManifestService.GetDescriptionAsync("rx-9h01"));
    }
}
