using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs ltfsck --list-rollback-points against the drive and shows results
    /// in a dialog. Saves the full output to the tape log folder. Deep/full
    /// recovery is handled separately via InitiateForceRecovery.
    /// </summary>
    private async Task CheckDriveAsync(TapeDrive drive)
    {
        // Show a scanning dialog immediately so the user sees feedback
        // while we wait for physical tape seeks (can take 30-60+ seconds).
        var scanDialog = new ContentDialog
        {
            Title   = string.Format(Loc.Get("CheckRepairTitleFormat"), drive.DriveLabel),
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new ProgressRing { IsActive = true, Width = 32, Height = 32,
                        HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock
                    {
                        Text           = Loc.Get("ListingRollbackPoints"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize       = 14,
                    },
                    new TextBlock
                    {
                        Text           = Loc.Get("ReadingLtfsIndexGenerationsFromThe"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize       = 12,
                        TextAlignment  = TextAlignment.Center,
                        Foreground     = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    },
                },
            },
            CloseButtonText = Loc.Get("Cancel"),
            XamlRoot        = Content.XamlRoot,
        };

        // Written from the background scan and read after awaiting scanTask; the await gives the
        // ordering, so these are only read once the scan has finished.
        LTFSService.LtfsckListResult? listResult = null;
        string rawOutput = "";
        int exitCode = -1;

        // Task.Run keeps the service call off the UI thread so the dialog can render and animate.
        // Exceptions are caught inside, so awaiting scanTask never throws.
        var scanTask = Task.Run(async () =>
        {
            try
            {
                listResult = await _ltfsService.ListRollbackPointsAsync(drive.DrivePath);
                rawOutput  = listResult.RawOutput;
                exitCode   = listResult.ExitCode;
            }
            catch (Exception ex) { rawOutput = ex.Message; exitCode = -1; }
        });

        bool scanDone = false;
        scanDialog.Opened += (_, _) =>
        {
#pragma warning disable CS1998
            // The hide is marshalled through DispatcherQueue because ContentDialog must be touched
            // on the UI thread. If the user already closed the dialog, Hide throws and the error
            // is swallowed.
            _ = Task.Run(async () =>
            {
                await scanTask;
                scanDone = true;
                DispatcherQueue.TryEnqueue(() =>
                {
                    try { scanDialog.Hide(); } catch { }
                });
            });
#pragma warning restore CS1998
        };

        // Sets scanDone even if Opened never fires, for example when another dialog is already
        // open and ShowAsync fails to show this one.
        _ = scanTask.ContinueWith(_ => scanDone = true, TaskScheduler.Default);

        // ShowAsync returns when the dialog is hidden (by our auto-hide or user click).
        await scanDialog.ShowAsync();

        // Wait for the scan task to finish (it may already be done)
        await scanTask;

        // A null result means the service threw; an empty list means ltfsck ran but found no index
        // generations. Both take the failure path.
        if (listResult == null || listResult.RollbackPoints.Count == 0)
        {
            // The failed output is saved under its own label, so failures can be told apart from
            // successful listings in the log folder.
            SaveCheckRepairLog(drive.SerialNumber, "list_rollback_points_failed", rawOutput);

            // Determine a helpful message
            var message = exitCode == -1 && string.IsNullOrEmpty(rawOutput)
                ? Loc.Get("NoLtfsAddressAvailable")
                : Loc.Get("LtfsckCouldNotReadIndexes");

            // Declared before the button handlers so their closures can reach the dialog created
            // below; they null it first so a second click does nothing to it.
            ContentDialog? errorDialog = null;
            var errorContent = new StackPanel { Spacing = 12, MaxWidth = 580 };
            errorContent.Children.Add(new TextBlock
            {
                Text          = message,
                FontSize      = 13,
                TextWrapping  = TextWrapping.Wrap,
                Foreground    = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            });

            // The expander appears only when there is output to show. It is capped at 600
            // characters; for example, 2,000 characters become the first 600 plus an ellipsis,
            // while the full text stays in the saved log.
            if (!string.IsNullOrEmpty(rawOutput))
            {
                errorContent.Children.Add(new Expander
                {
                    Header  = Loc.Get("OutputLog"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = new ScrollViewer
                    {
                        MaxHeight   = 160,
                        Content     = new TextBlock
                        {
                            Text          = rawOutput.Length > 600
                                ? rawOutput[..600] + "…"
                                : rawOutput,
                            FontSize      = 11,
                            FontFamily    = new FontFamily("Consolas"),
                            TextWrapping  = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true,
                            Foreground    = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        },
                    },
                });
            }

            var recoveryButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };

            var btnDeep = new Button
            {
                Content = Loc.Get("DeepRecovery"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xDC, 0x32, 0x32)), // Red
            };
            var btnFull = new Button
            {
                Content = Loc.Get("FullRecovery"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00)), // Orange
            };

            recoveryButtons.Children.Add(btnDeep);
            recoveryButtons.Children.Add(btnFull);
            errorContent.Children.Add(recoveryButtons);

            // This handler and the full-recovery one both close the open error dialog before
            // starting work, because WinUI allows only one ContentDialog open at a time and later
            // dialogs would fail to show.
            btnDeep.Click += async (_, _) =>
            {
                var dialog = errorDialog;
                errorDialog = null;
                if (dialog != null)
                {
                    var result = dialog.ShowAsync();
                    try { dialog.Hide(); } catch { }
                    _ = result; // Suppress fire-and-forget warning since dialog closes anyway
                }
                drive.Status = RalviTix.Models.DriveStatus.Repairing;
                await InitiateForceRecovery();
            };

            btnFull.Click += async (_, _) =>
            {
                var dialog = errorDialog;
                errorDialog = null;
                if (dialog != null)
                {
                    var result = dialog.ShowAsync();
                    try { dialog.Hide(); } catch { }
                    _ = result; // Suppress fire-and-forget warning since dialog closes anyway
                }
                drive.Status = RalviTix.Models.DriveStatus.FullScan;
                // Status is reset to Idle only when RunFullCheckAsync completes normally; if it
                // throws, the drive stays in FullScan.
                await _ltfsService.RunFullCheckAsync(drive.DrivePath, drive.DriveLabel);
                drive.Status = RalviTix.Models.DriveStatus.Idle;
            };

            errorDialog = new ContentDialog
            {
                Title   = Loc.Get("FailedToReadTapeIndexes"),
                Content = new ScrollViewer
                {
                    Content = errorContent,
                    MaxHeight = 400,
                },
                CloseButtonText = Loc.Get("Close"),
                XamlRoot        = Content.XamlRoot,
            };

            // Returns after this dialog is closed, which can happen through the Close button or
            // through one of the recovery buttons hiding it.
            await errorDialog.ShowAsync();
            return;
        }

        // Only reached with at least one rollback point, so the results view never receives an
        // empty list.
        SaveCheckRepairLog(drive.SerialNumber, "list_rollback_points", rawOutput);
        await ShowCheckRepairResults(drive, listResult);
    }
}
