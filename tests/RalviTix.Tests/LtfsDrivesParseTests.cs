using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

public class LtfsDrivesParseTests
{
    // LtfsCmdDrives prints letter / serial / address / status; an unassigned drive has no letter.
    private const string Output =
        "Assigned    Serial          Address     Status\r\n" +
        "---------------------------------------------------------\r\n" +
        "E           HU19482L0001    0.0.24.0    LTFS_MEDIA\r\n" +
        "            HU19482L0002    0.0.25.0    NO_MEDIA\r\n" +
        "\r\n";

    [Fact]
    public void EachDriveRowGivesItsLetterSerialAddressAndStatus()
    {
        var drives = LTFSService.ParseDrivesOutput(Output);

        Assert.Equal(2, drives.Count);   // header, separator and blank lines are skipped
        Assert.Equal(new LtfsDriveInfo("E", "0.0.24.0", "HU19482L0001", "LTFS_MEDIA"), drives[0]);
        Assert.Equal(new LtfsDriveInfo("", "0.0.25.0", "HU19482L0002", "NO_MEDIA"), drives[1]);
    }
}
