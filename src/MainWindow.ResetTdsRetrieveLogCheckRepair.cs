/*
 * Runs three long drive operations from the main window: a TDS reset through
 * DiagProcess.ItdtRmpAsync, a drive log dump through DiagProcess.RetrieveLogAsync, and a generic
 * check or repair runner that takes its work as a delegate. The two DiagProcess handlers follow
 * the same sequence: guard checks, a confirmation dialog, then marking the drive busy with an
 * ActiveOperation and paired localised and English status text. They then await the call with a
 * token from drive.NewCancellationToken, stream progress through AppendLog and show a result
 * dialog. Their finally block clears IsBusy and queues a focus move. The TapeDrive object carries
 * the shared state between these steps and the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;
using FocusState = Microsoft.UI.Xaml.FocusState;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Acts on the currently selected drive and returns silently when there is none.
        /// </summary>
        private async void ResetTds_Click(object sender, RoutedEventArgs e)
        {
            var drive = SelectedDrive();
            if (drive == null) return;
            // The tag passed to HbtlUnresolved matches the log prefix used by this operation.
            if (HbtlUnresolved(drive, "RESETTDS")) return;

            var confirm = new ContentDialog
            {
                Title = Loc.Get("ResetTdsAreYouSure"),
                Content = new ScrollViewer
                {
                    Content = new TextBlock
                    {
                        Text         = Loc.Get("MediaCharacterisationWarning"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth     = 500,
                        FontSize     = 12
                    },
                    MaxHeight = 300, MaxWidth = 500,
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                },
                PrimaryButtonText  = Loc.Get("ResetTds"),
                CloseButtonText    = Loc.Get("Cancel"),
                XamlRoot           = Content.XamlRoot
            };
            // Any result other than the primary button, including dismissing the dialog, returns
            // before the drive state is touched, so this path needs no cleanup.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // IsBusy is set before the long await and cleared in finally, so every exit path
            // releases the drive. ActiveOperation is not reset afterwards.
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.ResetTds;
            drive.StatusText = Loc.Get("StatusResettingTds");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusResettingTds");
            // Queued on the UI dispatcher, so the focus move runs after this handler yields
            // instead of inside it.
            DispatcherQueue.TryEnqueue(() => FocusManager.TryMoveFocus(FocusNavigationDirection.Next));
            AppendLog($"[RESETTDS] Starting on {drive.DriveLabel} — characterisation may take up to 2 hours.");
            AppendLog("[RESETTDS] Drive SCD will display 'c' during characterisation.");

            try
            {
                // The second tuple element is discarded and results is only logged. Cancelling
                // through the drive's token surfaces as OperationCanceledException, which the
                // first catch below handles.
                var (exitCode, _, results) = await DiagProcess.ItdtRmpAsync(
                    drive,
                    LogManager.LogDirectory,
                    msg => AppendLog(msg),
                    drive.NewCancellationToken());

                string summary;
                // Only exit code 0 counts as success. For example, exit 3 produces the failure
                // summary with 3 formatted into it.
                if (exitCode == 0)
                {
                    AppendLog($"[RESETTDS] Complete. Results: {results}");
                    summary = string.Format(Loc.Get("ResetTdsSummaryFormat"),
                        drive.SerialNumber, drive.GenerationLabel);
                }
                else
                {
                    AppendLog($"[RESETTDS] Failed (exit {exitCode}).");
                    summary = string.Format(Loc.Get("ResetTdsFailedFormat"), exitCode);
                }

                var done = new ContentDialog
                {
                    Title   = Loc.Get("ResetTdsComplete"),
                    Content = new TextBlock
                    {
                        Text         = summary,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth     = 500,
                        FontSize     = 12
                    },
                    CloseButtonText = Loc.Get("Done"),
                    XamlRoot        = Content.XamlRoot
                };
                // This is awaited inside the try, so the drive stays busy until the user dismisses
                // the summary.
                await done.ShowAsync();
            }
            catch (OperationCanceledException) { AppendLog("[RESETTDS] Cancelled."); }
            catch (Exception ex) { AppendLog($"[RESETTDS] Error: {ex.Message}"); }
            finally
            {
                drive.IsBusy = false;
                // Status text is blanked here, whereas RunRetrieveLogAsync leaves its OK or fail
                // status showing.
                drive.StatusText = "";
                drive.StatusTextEnglish = "";
                DispatcherQueue.TryEnqueue(() => FocusManager.TryMoveFocus(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Unlike ResetTds_Click, this method has no separate cancellation catch. A cancelled run
        /// falls into the general catch and ends with the error status.
        /// </summary>
        private async Task RunRetrieveLogAsync(TapeDrive drive)
        {
            if (HbtlUnresolved(drive, "RETRIEVELOG")) return;
            // A mounted LTFS volume blocks the dump. The method logs the mount letter and returns
            // before any dialog is shown.
            if (drive.IsMounted)
            {
                AppendLog($"[RETRIEVELOG] Cannot run: LTFS is mounted at {drive.MountedDriveLetter}: — eject first.");
                return;
            }

            var body = new StackPanel { Spacing = 14, MaxWidth = 500 };
            var infoRows = new StackPanel { Spacing = 4 };
            infoRows.Children.Add(MakeInfoRow(Loc.Get("InfoLabelModel"), drive.DisplayName));
            infoRows.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSN"), drive.SerialNumber));
            infoRows.Children.Add(MakeInfoRow(Loc.Get("InfoLabelFW"), drive.FirmwareStatusDisplay));
            // Shows whatever StatusText the drive holds when the dialog is built, before it is
            // overwritten below.
            infoRows.Children.Add(MakeInfoRow(Loc.Get("InfoLabelStatus"), drive.StatusText));
            body.Children.Add(new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush     = new SolidColorBrush(ColorHelper.FromArgb(64, 128, 128, 128)),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(10),
                Child           = infoRows
            });
            body.Children.Add(new TextBlock
            {
                Text         = Loc.Get("Duration35MinutesDoNot") + Loc.Get("DriveDumpFilesSavedToResults"),
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 12
            });

            var confirm = new ContentDialog
            {
                Title = string.Format(Loc.Get("RetrieveLogTitleFormat"), drive.DriveLabel),
                Content = new ScrollViewer
                {
                    Content   = body,
                    MaxHeight = 520, MaxWidth = 500,
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                },
                PrimaryButtonText = Loc.Get("RetrieveLog"),
                CloseButtonText   = Loc.Get("Cancel"),
                XamlRoot          = Content.XamlRoot
            };
            // Cancelling the confirmation returns before IsBusy is set, so the finally block never
            // runs on this path.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.RetrieveLog;
            DispatcherQueue.TryEnqueue(() => FocusManager.TryMoveFocus(FocusNavigationDirection.Next));
            drive.StatusText = Loc.Get("StatusRetrieveLog");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusRetrieveLog");

            try
            {
                AppendLog($"[RETRIEVELOG] {drive.ItdtDeviceArg} → itdt dump");
                AppendLog("[RETRIEVELOG] This takes ~3–5 minutes. Do not eject tape or close the app.");

                var (exitCode, _, resultsDir) = await DiagProcess.RetrieveLogAsync(
                    drive,
                    LogManager.LogDirectory,
                    msg => AppendLog(msg),
                    drive.NewCancellationToken());

                // Success again means exit code 0 only. The resulting status is not cleared in
                // finally, so the drive keeps showing the last outcome.
                var ok = exitCode == 0;
                drive.StatusText = ok ? Loc.Get("StatusRetrieveLogOK") : Loc.Get("StatusRetrieveLogFail");
                drive.StatusTextEnglish = ok ? Loc.GetEnglish("StatusRetrieveLogOK") : Loc.GetEnglish("StatusRetrieveLogFail");
                AppendLog($"[RETRIEVELOG] exit {exitCode} → {drive.StatusTextEnglish}");
                AppendLog($"[RETRIEVELOG] Results: {resultsDir}");

                // The results folder line is appended to both the success and failure text, so the
                // folder path is shown either way.
                var resultsLine = string.Format(Loc.Get("ResultsFolderFormat"), resultsDir);
                var done = new ContentDialog
                {
                    Title   = ok ? Loc.Get("TitleRetrieveLogComplete") : Loc.Get("TitleRetrieveLogFailed"),
                    Content = new TextBlock
                    {
                        Text = ok
                            ? $"{Loc.Get("LogRetrievedSuccessfullyBody")}\n\n{resultsLine}"
                            : $"{string.Format(Loc.Get("RetrieveLogFailedExitFormat"), exitCode)}\n\n{resultsLine}",
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth     = 500
                    },
                    PrimaryButtonText   = Loc.Get("OpenResultsFolder"),
                    SecondaryButtonText = Loc.Get("SubmitToSupport"),
                    CloseButtonText     = Loc.Get("Done"),
                    XamlRoot            = Content.XamlRoot
                };
                // There are three outcomes: primary opens the folder, secondary hands off to the
                // support flow, and close does nothing further.
                var choice = await done.ShowAsync();
                if (choice == ContentDialogResult.Primary)
                {
                    // The path is quoted so folders with spaces arrive as one argument. Launch
                    // failures are swallowed here so they cannot reach the outer catch and set the
                    // error status.
                    try { Process.Start("explorer.exe", $"\"{resultsDir}\""); } catch { }
                }
                else if (choice == ContentDialogResult.Secondary)
                {
                    // The category is assigned before SupportButton_Click is invoked directly, so
                    // the value is already in place when that handler runs.
                    _supportPreselectCategory = "RetrieveLog";
                    SupportButton_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                drive.StatusText = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[RETRIEVELOG ERROR] {ex.Message}");
            }
            finally
            {
                // Only the busy flag is cleared. The OK, fail or error status set above stays
                // visible.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => FocusManager.TryMoveFocus(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Runs the caller's action on the thread pool behind a buttonless progress dialog, then
        /// judges success from the exit code and output. A null logOperation skips saving the
        /// output. An exception from the action is rethrown to the caller, because this method has
        /// no catch.
        /// </summary>
        private async Task RunCheckRepairAsync(TapeDrive drive, Func<Task<(int exitCode, string output)>> action,
            string progressMessage, string successMsg, string failureMsg,
            string? logOperation = null)
        {
            // Both variables are captured by the background lambda and written from the pool
            // thread. They are read only after the awaits below have completed.
            string output = "";
            int exitCode = -1;

            var progressDialog = new ContentDialog
            {
                Title = string.Format(Loc.Get("CheckRepairTitleFormat"), drive.DriveLabel),
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new ProgressRing { IsActive = true, Width = 32, Height = 32,
                            HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = progressMessage, FontSize = 14,
                            HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = Loc.Get("DoNotDisconnectTheDriveOr"), FontSize = 12,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] }
                    }
                },
                XamlRoot = Content.XamlRoot
            };

            // The flag covers a race. If the action finishes before the dialog has opened, the
            // queued Hide can run too early, so the Opened handler hides the dialog itself.
            var actionDone = false;
            // Task.Run starts the action off the UI thread, so the progress dialog stays
            // responsive while it runs.
            var task = Task.Run(async () =>
            {
                (exitCode, output) = await action();
            });

            progressDialog.Opened += (_, _) =>
            {
                if (actionDone)
                    progressDialog.Hide();
            };

            // The continuation runs whether the task completed or faulted, so the dialog is always
            // dismissed. It executes on the default scheduler, which is why Hide is enqueued back
            // to the UI dispatcher.
            _ = task.ContinueWith(t =>
            {
                actionDone = true;
                return DispatcherQueue.TryEnqueue(() => progressDialog.Hide());
            }, TaskScheduler.Default);

            // ShowAsync returns once the dialog is hidden. Awaiting the task afterwards then
            // yields its results or rethrows its exception.
            await progressDialog.ShowAsync();
            await task;

            if (logOperation != null)
                SaveCheckRepairLog(drive.SerialNumber, logOperation, output);

            // Either message ID in the output counts as success even with a non-zero exit. For
            // example, exit 1 with LTFS16086I present still succeeds.
            var succeeded = exitCode == 0 || output.Contains("LTFS16086I", StringComparison.Ordinal)
                || output.Contains("LTFS16022I", StringComparison.Ordinal);

            // On success, output containing LTFS17141I replaces the caller's success text with the
            // EOD message. On failure, the exit code is appended, e.g. -1 if the action never
            // assigned one.
            var summaryMsg = succeeded
                ? (output.Contains("LTFS17141I", StringComparison.Ordinal)
                    ? Loc.Get("EodMarkersIntactNoRecoveryNeeded")
                    : successMsg)
                : $"{failureMsg}\n\n{string.Format(Loc.Get("ExitCodeFormat"), exitCode)}";

            // Content is a plain string here, so the dialog renders it as text without the
            // wrapping setup used in the other dialogs.
            var resultDialog = new ContentDialog
            {
                Title = succeeded ? Loc.Get("OperationComplete") : Loc.Get("OperationFailed"),
                Content = summaryMsg,
                CloseButtonText = Loc.Get("Done"),
                XamlRoot = Content.XamlRoot
            };
            await resultDialog.ShowAsync();
        }
    }
}
