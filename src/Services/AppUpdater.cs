using System;
using System.Threading.Tasks;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.WPF;

namespace RalviTix.Services
{
    internal sealed class NetSparkleFileLogger : ILogger
    {
        private readonly string _path = System.IO.Path.Combine(LogManager.LogDirectory, "netsparkle.log");

        public void PrintMessage(string message, params object[] arguments)
        {
            try
            {
                // Recreated on every write in case the log folder was removed while running.
                System.IO.Directory.CreateDirectory(LogManager.LogDirectory);
                // Arguments are formatted only when present, so a message holding literal braces
                // is never passed to string.Format.
                var line = $"[{DateTime.Now:s}] {(arguments != null && arguments.Length > 0 ? string.Format(message, arguments) : message)}{Environment.NewLine}";
                System.IO.File.AppendAllText(_path, line);
            }
            catch
            {
                // Swallow logging errors.
            }
        }
    }

    internal sealed class WorkingUIFactory : UIFactory, IUIFactory
    {
        /// <summary>
        /// Explicit interface implementation, so NetSparkle calls this when it asks the UI to shut
        /// down after launching the installer.
        /// </summary>
        void IUIFactory.Shutdown()
        {
            // Force an actual exit once the installer has been launched.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Lazily created NetSparkle updater used for user-requested update checks.
    /// </summary>
    public static class AppUpdater
    {
        // RALVITIX_UPDATE_FEED_URL points the updater at another appcast (a stand-in feed in tests).
        private static string FeedUrl => Environment.GetEnvironmentVariable("RALVITIX_UPDATE_FEED_URL") is { Length: > 0 } url
            ? url : "https://updates.example/content/appcast-windows.xml";
        private const string PublicKey = "433p73E44FnOCnuqM/MoPRTp/XyDd3JR02BwySSru48=";

        private static SparkleUpdater? _sparkle;

        internal static SparkleUpdater Instance
        {
            get
            {
                // Not thread-safe; two first calls on different threads could each build an
                // updater, and the last one assigned wins.
                if (_sparkle != null)
                    return _sparkle;

                var sparkle = new SparkleUpdater(
                    FeedUrl,
                    new Ed25519Checker(
                        SecurityMode.OnlyVerifySoftwareDownloads,
                        PublicKey,
                        "NetSparkle_Ed25519.pub"
                    )
                );

                sparkle.LogWriter = new NetSparkleFileLogger();
                sparkle.UIFactory = new WorkingUIFactory();
                sparkle.UserInteractionMode = UserInteractionMode.NotSilent;
                // Inno Setup switches: run without wizard or message boxes and never reboot, so
                // RelaunchAfterUpdate can restart the tool itself.
                sparkle.CustomInstallerArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
                sparkle.RelaunchAfterUpdate = true;

                _sparkle = sparkle;
                return _sparkle;
            }
        }

        public static Task<UpdateInfo> CheckForUpdatesAsync()
        {
            // The true argument (ignoreSkippedVersions) makes NetSparkle disregard a version the
            // user chose to skip earlier, so a manual check always offers the newest build.
            return Instance.CheckForUpdatesAtUserRequest(true);
        }
    }
}
