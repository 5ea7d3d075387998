using System.Runtime.CompilerServices;

namespace RalviTix.Tests;

internal static class TestEnvironment
{
    /// <summary>Per-user data (LocalApplicationData: settings, caches, logs) goes to a fresh folder for this run.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ralvitix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static string AppDataDir => Path.Combine(DataHome, "RalviTix");
}
