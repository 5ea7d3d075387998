/*
 * Shows a diagnostic dialog after a partition wipe fails and, if the user asks, runs the drive log
 * dump and reports the outcome in a second dialog. The drive object holds the shared state: its
 * busy flag, active operation and localized and English status text are set before the dump and
 * reset in the finally block. The log status badge is shown and hidden through the dispatcher
 * queue. The completion dialog either opens the results folder or hands off to the support flow
 * with a preselected category.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Post-wipe-failure action: show the diagnostic dialog and optionally retrieve the
    /// drive's log into the log directory.
    /// </summary>
    private async Task ShowWipeFailureDialogAndOfferLogAsync(TapeDrive drive, string tag)
    {
        // Warning banner if the drive has a head element fault.
        bool hasHeadFault = drive.HasHeadFault;
        // When a fault is present, the head-fault sentence is added to the banner body after a
        // blank line, and the banner uses the Warning colour instead of Error.
        string headFaultClause = hasHeadFault
            ? $"\n\n{Loc.Get("HeadFaultMayPreventOperation")}"
            : "";

        // The 500 width cap matches the ScrollViewer, which scrolls only vertically and up to 400
        // high.
        var contentPanel = new StackPanel { Spacing = 12, MaxWidth = 500 };
        contentPanel.Children.Add(MakeWarningBanner(
            "\uE783",
            Loc.Get("BannerPartitionWipeFailedTitle"),
            $"{Loc.Get("BannerPartitionWipeFailedBody")}{headFaultClause}",
            hasHeadFault ? BannerColor.Warning : BannerColor.Error));
        contentPanel.Children.Add(new TextBlock
        {
            Text = Loc.Get("RetrieveLogHelpNote"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128))
        });

        var dialog = new ContentDialog
        {
            Title = Loc.Get("PartitionWipeFailed"),
            Content = new ScrollViewer
            {
                Content = contentPanel,
                MaxHeight = 400,
                MaxWidth = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            },
            PrimaryButtonText = Loc.Get("RetrieveLog"),
            CloseButtonText = Loc.Get("Done"),
            XamlRoot = Content.XamlRoot,
        };

        AppendLog($"[{tag}] Showing wipe-failure dialog{(hasHeadFault ? " (drive has head element fault)" : "")}.");
        var result = await dialog.ShowAsync();

        // Only the primary button starts retrieval. Close or dismissal ends the method without
        // touching the drive.
        if (result == ContentDialogResult.Primary)
        {
            // This check runs before any drive state changes, so returning here leaves IsBusy and
            // the status untouched and never reaches the finally cleanup.
            if (drive.ItdtDeviceArg == null)
            {
                AppendLog($"[{tag}] itdt device address unresolved — cannot retrieve log.");
                return;
            }
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.RetrieveLog;
            drive.StatusText = Loc.Get("StatusRetrieveLog");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusRetrieveLog");
            DispatcherQueue.TryEnqueue(() => LogStatusBadge.Visibility = Visibility.Visible);

            try
            {
                AppendLog($"[RETRIEVELOG] {drive.ItdtDeviceArg} → itdt dump (from wipe-failure flow)");
                AppendLog("[RETRIEVELOG] This takes ~3–5 minutes. Do not eject tape or close the app.");
                // Success means an exit code of zero only. resultsDir is shown in both outcomes,
                // and the second tuple element is discarded. Each line passed to the callback goes
                // to AppendLog.
                var (exit, _, resultsDir) = await DiagProcess.RetrieveLogAsync(
                    drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                bool ok = exit == 0;
                drive.StatusText = ok ? Loc.Get("StatusRetrieveLogOK") : Loc.Get("StatusRetrieveLogFail");
                drive.StatusTextEnglish = ok ? Loc.GetEnglish("StatusRetrieveLogOK") : Loc.GetEnglish("StatusRetrieveLogFail");
                AppendLog($"[RETRIEVELOG] exit {exit} → {drive.StatusTextEnglish}");
                AppendLog($"[RETRIEVELOG] Results: {resultsDir}");
                var completeDialog = new ContentDialog
                {
                    Title = ok ? Loc.Get("TitleRetrieveLogComplete") : Loc.Get("TitleRetrieveLogFailed"),
                    Content = new TextBlock
                    {
                        Text = ok
                            ? $"{Loc.Get("LogRetrievedSuccessfullyBody")}\n\n{string.Format(Loc.Get("ResultsFolderFormat"), resultsDir)}"
                            : $"{string.Format(Loc.Get("RetrieveLogFailedExitFormat"), exit)}\n\n{string.Format(Loc.Get("ResultsFolderFormat"), resultsDir)}",
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 500
                    },
                    PrimaryButtonText = Loc.Get("OpenResultsFolder"),
                    SecondaryButtonText = Loc.Get("SubmitToSupport"),
                    CloseButtonText = Loc.Get("Done"),
                    XamlRoot = Content.XamlRoot,
                };
                var completeResult = await completeDialog.ShowAsync();
                if (completeResult == ContentDialogResult.Primary)
                {
                    // The path is quoted so that a folder with spaces reaches explorer.exe as one
                    // argument. Any exception from starting Explorer is ignored.
                    try { Process.Start("explorer.exe", $"\"{resultsDir}\""); } catch { }
                }
                else if (completeResult == ContentDialogResult.Secondary)
                {
                    // The category is stored before the click handler is called directly, so it is
                    // already set when that handler runs.
                    _supportPreselectCategory = "RetrieveLog";
                    SupportButton_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dump or from the completion dialog end up here and are
                // logged by message only.
                drive.StatusText = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[RETRIEVELOG ERROR] {ex.Message}");
            }
            finally
            {
                // This cleanup runs after success, failure and exceptions alike, releasing the
                // drive and hiding the badge. Because the status is reset to empty, the OK, Fail
                // or Error text set above does not outlast this method.
                drive.IsBusy = false;
                drive.StatusText = "";
                drive.StatusTextEnglish = "";
                DispatcherQueue.TryEnqueue(() => LogStatusBadge.Visibility = Visibility.Collapsed);
            }
        }
    }
}
