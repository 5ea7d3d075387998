// Stand-in for the NetSparkleUpdater package, which is not served here: the enum values its
// callers (AppUpdater, UpdateService) use.
namespace NetSparkleUpdater.Enums;

/// <summary>What the signature verifier checks. The one mode used: downloads are verified, the appcast is not.</summary>
public enum SecurityMode
{
    OnlyVerifySoftwareDownloads,
}

/// <summary>How much the updater shows by itself. This stand-in shows no UI of its own: the window's update dialog is the UI.</summary>
public enum UserInteractionMode
{
    NotSilent,
}

/// <summary>Result of an appcast check.</summary>
public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
}
