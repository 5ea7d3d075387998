using NetSparkleUpdater;
using NetSparkleUpdater.Enums;

namespace RalviTix.Services;

/// <summary>
/// The window's update calls, over <see cref="AppUpdater"/>'s NetSparkle updater: check the
/// appcast, download and verify an update, start its installer.
/// </summary>
internal static class UpdateService
{
    /// <summary>The newest update the appcast offers over the running build, or null when up to date.</summary>
    public static async Task<AppCastItem?> CheckAsync()
    {
        var info = await AppUpdater.CheckForUpdatesAsync();
        return info.Status == UpdateStatus.UpdateAvailable ? info.Updates[0] : null;
    }

    /// <summary>Downloads the update; throws when its Ed25519 signature does not match AppUpdater's key.</summary>
    public static Task<string> DownloadAsync(AppCastItem update, CancellationToken cancellationToken = default) =>
        AppUpdater.Instance.DownloadUpdateAsync(update, cancellationToken);

    /// <summary>Starts the verified installer with AppUpdater's arguments; the program then exits.</summary>
    public static void Install(AppCastItem update, string installerPath) =>
        AppUpdater.Instance.InstallUpdate(update, installerPath);
}
