using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NetSparkleUpdater;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow
{
    // The launch update check runs once per session, however often the window is activated.
    private bool _launchUpdateCheckDone;

    /// <summary>
    /// Called on every activation after the first scan (MainWindow_Activated). Polls LTFS status
    /// for the listed drives that are not busy, unless a scan or a background poll is running;
    /// on the first call of the session it also checks the update feed and offers an update.
    /// </summary>
    private async Task CheckForUpdatesOnLaunchAsync()
    {
        if (ScanButton.IsEnabled && !_pollInProgress)
        {
            // Shares the background poller's flag, so the two never query LTFS at once.
            _pollInProgress = true;
            try
            {
                var drives = DriveListView.Items.OfType<TapeDrive>().Where(d => !d.IsBusy).ToList();
                if (drives.Count > 0)
                    await RefreshLtfsStatusAsync(drives);
            }
            finally
            {
                _pollInProgress = false;
            }
        }

        if (_launchUpdateCheckDone) return;
        _launchUpdateCheckDone = true;
        try
        {
            if (await UpdateService.CheckAsync() is { } info)
            {
                // Only one ContentDialog may be open at a time: with another one showing, a later
                // activation makes the offer.
                if (VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot).Any(p => p.Child is ContentDialog))
                    _launchUpdateCheckDone = false;
                else
                    await ShowUpdateDialogAsync(info);
            }
        }
        catch (Exception ex)
        {
            AppendLog($"[UPDATE] Check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Offers the update: Download and install downloads it, refuses it unless its Ed25519
    /// signature matches, then starts the installer, which closes RalviTix. A refusal or failure
    /// stays in the dialog and the log.
    /// </summary>
    private async Task ShowUpdateDialogAsync(AppCastItem info)
    {
        AppendLog($"[UPDATE] Version {info.Version} is available.");
        var status = new TextBlock { Text = string.Format(Loc.Get("UpdateAvailableFormat"), info.Version), TextWrapping = TextWrapping.Wrap };
        var progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 8, MaxWidth = 500 };
        panel.Children.Add(status);
        panel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelCurrent"), BetaConfig.MarketingVersion));
        panel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelLatest"), info.Version));
        if (info.UpdateSize > 0)
            panel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSize"), $"{info.UpdateSize / 1024L / 1024L} MB"));
        panel.Children.Add(progress);

        var dialog = new ContentDialog
        {
            Title = Loc.Get("UpdateAvailableTitle"),
            Content = panel,
            PrimaryButtonText = Loc.Get("DownloadInstall"),
            CloseButtonText = Loc.Get("Cancel"),
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The dialog stays open while the download runs, and after a failure to show it.
            var deferral = args.GetDeferral();
            d.IsPrimaryButtonEnabled = false;
            status.Text = Loc.Get("UpdateDownloading");
            progress.Visibility = Visibility.Visible;
            try
            {
                var installer = await UpdateService.DownloadAsync(info);
                AppendLog($"[UPDATE] {info.Version} downloaded and its signature verified; starting the installer.");
                UpdateService.Install(info, installer);
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                status.Text = string.Format(Loc.Get("UpdateFailedFormat"), ex.Message);
                progress.Visibility = Visibility.Collapsed;
                d.IsPrimaryButtonEnabled = true;
                AppendLog($"[UPDATE] Update failed: {ex.Message}");
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
    }
}
