using Xunit;

namespace RalviTix.Tests;

// MainWindow.FirmwareFileInfo is in the window's files: this test needs them in the build.
public class FirmwareFileInfoTests
{
    [Theory]
    [InlineData("LTO9_N1B0_sas_hh.fmrz", " ULTRIUM-HH9 ", false)]   // made for this drive
    [InlineData("LTO8_HB81_sas_hh.fmrz", "ULTRIUM-HH9", true)]      // another generation
    [InlineData("LTO9_N1B0_sas_xx.fmrz", "ULTRIUM-HH9", false)]     // target unknown: not blocked
    public void FirmwareFileForAnotherDriveIsRefused(string file, string driveProduct, bool refused)
    {
        var info = MainWindow.FirmwareFileInfo.Parse(file);
        Assert.Equal(refused, info.MismatchReason(driveProduct) != null);
    }

    [Fact]
    public void UnparsableFileNameGivesNoInfo() => Assert.Null(MainWindow.FirmwareFileInfo.Parse("firmware.fmrz"));
}
