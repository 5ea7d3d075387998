/*
 * Checks that MainWindow's app settings round-trip through a settings file and fall back to
 * defaults for missing keys, unparsable values and a damaged file. Each test instance remembers
 * the prior XDG_DATA_HOME, points it at a fresh temp directory in the constructor, and restores it
 * and deletes the directory in Dispose, so every test starts with no settings file.
 */
using Xunit;

namespace RalviTix.Tests;

[CollectionDefinition(nameof(WindowSettingsTests), DisableParallelization = true)]
public class WindowSettingsCollection { }

// settings.json lives under LocalApplicationData, which on Linux follows XDG_DATA_HOME; the
// variable is process-wide, so these run apart from other tests.
[Collection(nameof(WindowSettingsTests))]
public class WindowSettingsTests : IDisposable
{
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("ralvitix-settings").FullName;

    public WindowSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void SavedSettingsReadBackAndOthersKeepTheirDefaults()
    {
        // Confirms that the path resolves inside this test's folder, so the saves below cannot
        // touch another location.
        Assert.StartsWith(_dataHome, MainWindow.AppSettingsPath);
        Assert.True(MainWindow.LoadAppSetting("logPanelOpen", defaultValue: true));   // no file yet

        MainWindow.SaveAppSetting("logPanelOpen", "false");
        MainWindow.SaveAppSetting("supportEmail", "ops@example.test");

        Assert.False(MainWindow.LoadAppSetting("logPanelOpen", defaultValue: true));
        Assert.Equal("ops@example.test", MainWindow.LoadAppSetting("supportEmail", ""));
        Assert.Equal("", MainWindow.LoadAppSetting("missing", ""));
    }

    [Fact]
    public void UnreadableValuesAndFilesFallBackToTheDefault()
    {
        MainWindow.SaveAppSetting("logPanelOpen", "sometimes");
        Assert.True(MainWindow.LoadAppSetting("logPanelOpen", defaultValue: true));

        // Overwriting the whole file with invalid JSON tests the read path; the default of false
        // here differs from the one above, so the assertion shows the fallback rather than a
        // stored value.
        File.WriteAllText(MainWindow.AppSettingsPath, "{ not json");
        Assert.False(MainWindow.LoadAppSetting("logPanelOpen", defaultValue: false));
        MainWindow.SaveAppSetting("logPanelOpen", "true");   // a damaged file is replaced
        Assert.True(MainWindow.LoadAppSetting("logPanelOpen", defaultValue: false));
    }
}
