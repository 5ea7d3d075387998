/*
 * Runs the firmware upgrade flow for one tape drive from the main window. It refuses while a tape
 * is loaded or LTFS is mounted, then gets a check result either from the earlier scan or by
 * fetching the manifest. An update with a manifest entry can be downloaded and passed to
 * FlashFirmwareFile. Otherwise, or on request, a file picked through ShowOpenFirmwareDialog is
 * flashed instead. Drive fields such as IsBusy, ActiveOperation and the status texts are set
 * around the download, and RefreshButtonStates is queued so the buttons follow them.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using RalviTix.Models;
using RalviTix.Services;
using static RalviTix.Services.Win32;
using WinRT;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;
using static RalviTix.Services.Loc;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>Firmware upgrade for one drive: refuses while a tape is loaded or LTFS is mounted, then offers
    /// the manifest's newer release for download, or a firmware file chosen by hand.</summary>
    private async Task UpgradeFirmware(TapeDrive drive)
    {
        // Stops here whenever HbtlUnresolved returns true for this drive, before any tape or mount
        // check.
        if (HbtlUnresolved(drive, "FWUPGRADE"))
            return;

        // A loaded tape gets a dialog as well as a log line, while the mounted case below only
        // logs.
        if (drive.TapeLoaded)
        {
            AppendLog("[FWUPGRADE] Cannot run: eject the tape before upgrading firmware.");
            var ejectDialog = new ContentDialog
            {
                Title = Loc.Get("EjectTapeFirst"),
                Content = new TextBlock
                {
                    Text = Loc.Get("TheDriveMustBeEmptyBefore") + Loc.Get("EjectTapeThenRetryFirmwareUpgrade"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 500
                },
                CloseButtonText = Loc.Get("Ok"),
                XamlRoot = Content.XamlRoot
            };
            await ejectDialog.ShowAsync();
            return;
        }

        if (drive.IsMounted)
        {
            AppendLog("[FWUPGRADE] Cannot run: LTFS is mounted at " + drive.MountedDriveLetter + ": — eject first.");
            return;
        }

        FirmwareCheckResult result;
        // When the scan stored ManifestUnavailable, the manifest is fetched now. Its status and
        // latest version are written back to the drive, so later displays show the fresh result.
        if (drive.FirmwareStatus == FirmwareCheckStatus.ManifestUnavailable)
        {
            AppendLog("[FWUPGRADE] Scan result unavailable — fetching manifest for " + drive.Product.Trim() + "…");
            result = await FirmwareManifestService.CheckDriveAsync(drive.Product.Trim(), drive.Revision, drive.NewCancellationToken());
            drive.FirmwareStatus = result.Status;
            drive.FirmwareLatestVersion = result.LatestVersion;
        }
        else
        {
            AppendLog("[FWUPGRADE] Using scan result: " + drive.FirmwareStatusDisplay);
            // Built from the cached drive fields with no entry, so a null latest version becomes
            // an empty string.
            result = new FirmwareCheckResult
            {
                Status = drive.FirmwareStatus,
                InstalledVersion = drive.Revision,
                LatestVersion = drive.FirmwareLatestVersion ?? "",
                Entry = null
            };

            // The scan result carries no manifest entry, so fetch it again to have something to download.
            if (drive.FirmwareStatus == FirmwareCheckStatus.UpdateAvailable)
                result = await FirmwareManifestService.CheckDriveAsync(drive.Product.Trim(), drive.Revision, drive.NewCancellationToken());
        }

        // Logged for every status, including ones that lead to neither dialog.
        AppendLog("[FWUPGRADE] " + result.StatusSummary);

        // Both conditions are needed: an UpdateAvailable result whose entry is still null skips
        // this dialog and goes straight to the file picker below.
        if (result.Status == FirmwareCheckStatus.UpdateAvailable && result.Entry != null)
        {
            var panel = new StackPanel { Spacing = 12, MaxWidth = 500 };
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.Get("FirmwareUpdateAvailableFormat"), drive.DisplayName),
                TextWrapping = TextWrapping.Wrap
            });

            var info = new StackPanel { Spacing = 4 };
            info.Children.Add(MakeInfoRow(Loc.Get("InfoLabelCurrent"), result.InstalledVersion));
            info.Children.Add(MakeInfoRow(Loc.Get("InfoLabelLatest"), result.LatestVersion));
            info.Children.Add(MakeInfoRow(Loc.Get("InfoLabelReleased"), result.Entry.Firmware.ReleaseDate));
            // Integer division truncates, for example 52,428,800 bytes shows as 50 MB and
            // 1,572,863 bytes as 1 MB.
            info.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSize"), $"{result.Entry.Firmware.SizeBytes / 1024L / 1024L} MB"));
            panel.Children.Add(MakeBorderedBox(info, result.Entry.DisplayName));

            panel.Children.Add(new TextBlock
            {
                Text = Loc.Get("DownloadAndInstallNowTheFirmware"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                FontSize = 12
            });

            var updateDialog = new ContentDialog
            {
                Title = Loc.Get("FirmwareUpdateAvailable"),
                Content = panel,
                PrimaryButtonText = Loc.Get("DownloadInstall"),
                SecondaryButtonText = Loc.Get("ChooseFileManually"),
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };

            var choice = await updateDialog.ShowAsync();
            // None covers the Cancel button and any dismissal without a button, ending the flow
            // without touching the drive.
            if (choice == ContentDialogResult.None)
                return;

            if (choice == ContentDialogResult.Primary)
            {
                // The drive is marked busy before the download starts. The refresh is queued on
                // the dispatcher so the buttons reflect the busy state.
                drive.IsBusy = true;
                drive.ActiveOperation = ActiveOperation.FirmwareDownload;
                drive.StatusText = Loc.Get("StatusDownloadingFirmware");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusDownloadingFirmware");
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));

                var downloadedPath = await FirmwareManifestService.DownloadFirmwareAsync(
                    result.Entry, msg => AppendLog(msg), drive.NewCancellationToken());

                // Busy is cleared whether the download succeeded or not. On success,
                // ActiveOperation and the status text keep their download values for
                // FlashFirmwareFile.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));

                // A null path is the only failure signal checked here. Only this branch resets
                // ActiveOperation and sets the failure status.
                if (downloadedPath == null)
                {
                    AppendLog("[FWUPGRADE] Download failed — aborting.");
                    drive.ActiveOperation = ActiveOperation.None;
                    drive.StatusText = Loc.Get("StatusFirmwareUpgradeFail");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusFirmwareUpgradeFail");
                    return;
                }

                await FlashFirmwareFile(drive, downloadedPath);
                return;
            }
            // The secondary button falls through to choosing a file by hand.
        }
        else if (result.Status == FirmwareCheckStatus.UpToDate)
        {
            var upToDateDialog = new ContentDialog
            {
                Title = Loc.Get("FirmwareUpToDate"),
                Content = new TextBlock
                {
                    Text = string.Format(Loc.Get("FirmwareUpToDateBodyFormat"), drive.DisplayName, result.InstalledVersion),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 500
                },
                PrimaryButtonText = Loc.Get("ChooseFileManually"),
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };

            // Here the primary button is the manual file choice, so any other result ends the
            // flow.
            if (await upToDateDialog.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        // Reached from the update dialog's secondary button, from the up-to-date dialog's primary
        // button, or directly for any other status. A null path from the picker ends the flow
        // silently.
        var firmwarePath = ShowOpenFirmwareDialog();
        if (firmwarePath == null)
            return;

        await FlashFirmwareFile(drive, firmwarePath);
    }
}
