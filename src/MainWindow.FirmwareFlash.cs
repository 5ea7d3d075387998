/*
 * Shows a confirmation dialog describing a tape drive and a chosen firmware file, and if the user
 * confirms, runs the flash through DiagProcess and reports the outcome in a second dialog. The
 * parsed file info decides whether the flash is blocked, which disables the primary button, or
 * only warned about because the version matches. After confirmation the drive is marked busy and
 * its controls are refreshed through the DispatcherQueue, and an outer finally clears the busy
 * flag on every exit path. The result dialog can start a drive scan or open the support flow with
 * a preselected category.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppLifecycle;
using System;
using RalviTix.Services;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.Storage.Pickers;
using System.Threading.Tasks;
using RalviTix.Models;
using Microsoft.UI.Xaml.Media;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>Firmware flash for a single drive with a chosen firmware file. Shows the drive
        /// and file details, blocks files that do not fit the drive, warns when the drive already
        /// runs the file's version, then runs the flash and reports the outcome.</summary>
        private async Task RunFirmwareFlashAsync(TapeDrive drive, string firmwarePath)
        {
            // Parse can return null; then the mismatch check is skipped and blocked and
            // sameVersion both stay false, so an unparsed file is not blocked and the dialog shows
            // a note instead of file details.
            FirmwareFileInfo? fileInfo = FirmwareFileInfo.Parse(firmwarePath);
            string? mismatchReason = fileInfo?.MismatchReason(drive.Product);
            bool blocked = mismatchReason != null;
            // The comparison ignores case, so a file version "a1b2" against a drive revision
            // "A1B2" counts as the same version.
            bool sameVersion = fileInfo != null
                && string.Equals(fileInfo.Version, drive.Revision, StringComparison.OrdinalIgnoreCase);

            if (fileInfo != null)
                AppendLog($"[FWUPGRADE] File: {Path.GetFileName(firmwarePath)} — {fileInfo.TargetDescription}  v{fileInfo.Version}");
            else
                AppendLog("[FWUPGRADE] File: " + Path.GetFileName(firmwarePath) + " — could not parse filename.");

            // A blocked file takes precedence, so at most one of the two messages is logged.
            if (blocked)
                AppendLog("[FWUPGRADE] BLOCKED — " + mismatchReason);
            else if (sameVersion)
                AppendLog("[FWUPGRADE] Warning — drive already at firmware " + drive.Revision + ".");

            StackPanel panel = new() { Spacing = 14, MaxWidth = 500 };

            StackPanel drivePanel = new() { Spacing = 4 };
            drivePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelModel"), drive.DisplayName));
            drivePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSN"), drive.SerialNumber));
            drivePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelCurrentFW"), drive.Revision));
            panel.Children.Add(MakeBorderedBox(drivePanel, Loc.Get("GroupDrive")));

            StackPanel filePanel = new() { Spacing = 4 };
            filePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelFile"), Path.GetFileName(firmwarePath)));
            if (fileInfo != null)
            {
                filePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelTargets"), fileInfo.CompatibleProductID ?? "Unknown"));
                filePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelVersion"), fileInfo.Version));
                filePanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelType"), fileInfo.TargetDescription));
            }
            else
            {
                filePanel.Children.Add(new TextBlock
                {
                    Text = Loc.Get("CouldNotParseFilenameProceedWith"),
                    FontSize = 11
                });
            }
            panel.Children.Add(MakeBorderedBox(filePanel, Loc.Get("GroupFirmwareFile")));

            // When blocked, only the incompatibility banner is added; the same-version and
            // do-not-power-off banners both require !blocked.
            if (blocked)
                panel.Children.Add(MakeWarningBanner(Loc.Get("BannerIncompatibleFirmwareTitle"), mismatchReason, true));
            if (sameVersion && !blocked)
                panel.Children.Add(MakeWarningBanner(Loc.Get("BannerSameFirmwareTitle"),
                    string.Format(Loc.Get("BannerSameFirmwareBodyFormat"), drive.Revision), false));
            if (!blocked)
                panel.Children.Add(MakeWarningBanner(Loc.Get("BannerDoNotPowerOffTitle"), Loc.Get("BannerDoNotPowerOffBody"), false));

            // Height is capped at 480 so several banners scroll vertically, and horizontal
            // scrolling is disabled so content stays within the 500 width.
            ScrollViewer scroll = new()
            {
                Content = panel,
                MaxHeight = 480,
                MaxWidth = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            // With IsPrimaryButtonEnabled false for a blocked file, the dialog can only be closed;
            // XamlRoot ties the dialog to this window's content so it can be shown.
            ContentDialog dialog = new()
            {
                Title = string.Format(Loc.Get("FirmwareUpgradeTitleFormat"), drive.DriveLabel),
                Content = scroll,
                PrimaryButtonText = Loc.Get("FlashFirmware"),
                CloseButtonText = Loc.Get("Cancel"),
                IsPrimaryButtonEnabled = !blocked,
                XamlRoot = this.Content.XamlRoot
            };

            // Any result other than Primary, such as Cancel, returns before any drive state
            // changes, so nothing needs undoing.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.FirmwareUpgrade;
            // The refresh is queued on the window's dispatcher rather than run inline, and it runs
            // after the current code yields.
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            drive.StatusText = Loc.Get("StatusFirmwareUpgrade");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusFirmwareUpgrade");

            // The inner catch turns any failure into an error status and a log line, and the outer
            // finally still clears IsBusy if that catch itself throws.
            try
            {
                try
                {
                    AppendLog($"[FWUPGRADE] {drive.ItdtDeviceArg} → itdt ucode \"{firmwarePath}\"");
                    AppendLog("[FWUPGRADE] Do not eject tape or close the app while flashing.");

                    // Each output line is streamed into the log through the callback while the
                    // process runs; the returned output text is then searched for markers below.
                    var (exitCode, output, resultsFolder) = await DiagProcess.FirmwareUpgradeAsync(
                        drive, LogManager.LogDirectory, firmwarePath,
                        line => AppendLog(line), drive.NewCancellationToken());

                    bool downloaded = output.Contains("Downloading microcode", StringComparison.OrdinalIgnoreCase);
                    // Example: exit 0 is success; exit -2 counts as success only when the output
                    // contains "Downloading microcode"; exit -2 without it, or any other code, is
                    // a failure.
                    bool success = exitCode == 0 || (exitCode == -2 && downloaded);
                    // Only checked when the flash did not succeed, so a success exit with this
                    // text still reports success.
                    bool alreadyCurrent = !success && output.Contains("FW LEVEL DIDN'T CHANGE", StringComparison.OrdinalIgnoreCase);

                    drive.StatusText = success ? Loc.Get("StatusFirmwareUpgradeOK")
                        : alreadyCurrent ? Loc.Get("StatusFirmwareAlreadyCurrent")
                        : Loc.Get("StatusFirmwareUpgradeFail");
                    // The English status mirrors the localized one and is the text written to the
                    // log on the next line.
                    drive.StatusTextEnglish = success ? Loc.GetEnglish("StatusFirmwareUpgradeOK")
                        : alreadyCurrent ? Loc.GetEnglish("StatusFirmwareAlreadyCurrent")
                        : Loc.GetEnglish("StatusFirmwareUpgradeFail");

                    AppendLog($"[FWUPGRADE] exit {exitCode} → {drive.StatusTextEnglish}");
                    AppendLog("[FWUPGRADE] Results: " + resultsFolder);
                    if (success)
                        AppendLog("[FWUPGRADE] Power-cycle the drive to activate the new firmware.");
                    else if (alreadyCurrent)
                        AppendLog("[FWUPGRADE] Drive firmware is already at " + drive.Revision + " — no change made.");

                    string resultsLine = string.Format(Loc.Get("ResultsFolderFormat"), resultsFolder);
                    // The title and body follow the same three cases as the status; the body text
                    // is selectable so the results folder path can be copied.
                    ContentDialog resultDialog = new()
                    {
                        Title = success ? Loc.Get("TitleFirmwareUpgradeComplete")
                            : alreadyCurrent ? Loc.Get("StatusFirmwareAlreadyCurrent")
                            : Loc.Get("TitleFirmwareUpgradeFailed"),
                        Content = new TextBlock
                        {
                            Text = success
                                ? Loc.Get("FirmwareFlashedSuccessfullyBody") + "\n\n" + Loc.Get("FirmwareErrorCode60Note") + "\n\n" + resultsLine
                                : alreadyCurrent
                                    ? string.Format(Loc.Get("FirmwareAlreadyAtVersionFormat"), drive.Revision) + "\n\n" + resultsLine
                                    : string.Format(Loc.Get("FirmwareUpgradeFailedExitFormat"), exitCode) + "\n\n" + resultsLine,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 500,
                            IsTextSelectionEnabled = true
                        },
                        PrimaryButtonText = Loc.Get("ScanForDrives"),
                        SecondaryButtonText = Loc.Get("SubmitToSupport"),
                        CloseButtonText = Loc.Get("Done"),
                        XamlRoot = this.Content.XamlRoot
                    };

                    // The drive stays busy while this dialog is open and while either chosen
                    // handler's synchronous part runs, since the finally comes afterwards.
                    var choice = await resultDialog.ShowAsync();
                    if (choice == ContentDialogResult.Primary)
                    {
                        // The click handler is called directly with a new RoutedEventArgs in place
                        // of a real button event.
                        ScanButton_Click(this, new RoutedEventArgs());
                    }
                    else if (choice == ContentDialogResult.Secondary)
                    {
                        // The category is assigned before SupportButton_Click is called, so it is
                        // already set when that handler runs.
                        _supportPreselectCategory = "FirmwareUpgrade";
                        SupportButton_Click(this, new RoutedEventArgs());
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here, from the process run or from the result dialog and
                    // handlers, only sets the error status and logs the message; no dialog is
                    // shown.
                    drive.StatusText = Loc.Get("StatusError");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                    AppendLog("[FWUPGRADE ERROR] " + ex.Message);
                }
            }
            finally
            {
                // Runs on every path after the user confirmed, including errors; ActiveOperation
                // is not reset here.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            }
        }
    }
}
