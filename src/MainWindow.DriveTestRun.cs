/*
 * Runs one of three itdt tape diagnostics on a drive from the main window, keeping the drive's
 * status text, busy flag and the log panel in step with the run. It auto-loads the tape if needed
 * and reads the barcode and application name. An LTFS-formatted tape is wiped after the user
 * confirms. If the diagnostic itself reports a partitioned cartridge, it offers the wipe again and
 * reruns the test once. It ends with a result dialog that can open the results folder or start a
 * support submission.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalviTix.Models;
using RalviTix.Services;
using WinRT.Interop;

namespace RalviTix
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// The caller can pass tapeIsPartitioned as true to skip the detection prompt and go
        /// straight to the wipe step with no confirmation dialog. Every early return inside the try
        /// still runs the finally block, which clears IsBusy, refreshes the controls and hides the
        /// log panel.
        /// </summary>
        private async Task RunDiagAsync(TapeDrive drive, TestMode mode, bool tapeIsPartitioned = false)
        {
            // Any mode that is not RunTest or HostValidation falls through to the full-write tag,
            // label and duration in these four selections.
            string tag  = mode == TestMode.RunTest      ? "RUNTEST"
                        : mode == TestMode.HostValidation ? "HOSTVAL"
                        :                                "FULLWRITE";
            string statusLabel = mode == TestMode.RunTest      ? Loc.Get("TestModeRunTest")
                               : mode == TestMode.HostValidation ? Loc.Get("TestModeHostValidation")
                               :                                   Loc.Get("TestModeFullWrite");
            string statusLabelEn = mode == TestMode.RunTest      ? Loc.GetEnglish("TestModeRunTest")
                                 : mode == TestMode.HostValidation ? Loc.GetEnglish("TestModeHostValidation")
                                 :                                   Loc.GetEnglish("TestModeFullWrite");
            // RunTest and HostValidation use fixed localized durations. The full-write estimate is
            // derived from the drive's generation label.
            string duration    = mode == TestMode.RunTest      ? Loc.Get("TestDuration2025Min")
                               : mode == TestMode.HostValidation ? Loc.Get("TestDuration3040Min")
                               :                                   FullWriteDuration(drive.GenerationLabel);

            drive.IsBusy            = true;
            // The fallback arm here is RunTest, while the labels above fall back to the full-write
            // values, so the two mappings only agree for the three named modes.
            drive.ActiveOperation   = mode == TestMode.HostValidation ? ActiveOperation.HostValidation
                                    : mode == TestMode.FullWrite      ? ActiveOperation.FullWrite
                                    :                                   ActiveOperation.RunTest;
            // UI element changes are queued on the dispatcher, while drive properties are assigned
            // directly.
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            DispatcherQueue.TryEnqueue(() => LogPanel.Visibility = Visibility.Visible);
            // StatusText holds the localized wording and StatusTextEnglish holds the English one.
            // Every status change in this method sets both, and the English form is what goes into
            // the log.
            drive.StatusText        = $"{statusLabel}…";
            drive.StatusTextEnglish = $"{statusLabelEn}…";

            try
            {
                // ── Ensure tape is loaded before running itdt test ──────────────
                if (!drive.TapeLoaded)
                {
                    drive.StatusText        = Loc.Get("StatusLoadingTape");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusLoadingTape");
                    AppendLog($"[{tag}] Auto-loading tape before test…");
                    // A nonzero exit code from the load aborts the whole run. The second element
                    // of the result is ignored. Each external step asks the drive for a new
                    // cancellation token rather than reusing one.
                    var (loadCode, _) = await DiagProcess.RensaraTapediagLoadAsync(drive,
                        line => AppendLog(line), drive.NewCancellationToken());
                    if (loadCode != 0)
                    {
                        AppendLog($"[{tag}] Load failed (exit {loadCode}) — aborting.");
                        drive.StatusText        = Loc.Get("StatusLoadFailed");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusLoadFailed");
                        return;
                    }
                    // The drive is only marked loaded and present after a zero exit. Afterwards
                    // the status returns to the running label that the loading message replaced.
                    drive.TapeLoaded   = true;
                    drive.TapePresent  = true;
                    AppendLog($"[{tag}] Tape loaded.");

                    drive.StatusText        = $"{statusLabel}…";
                    drive.StatusTextEnglish = $"{statusLabelEn}…";
                }

                // ── Read barcode and application name from MAM ──────────────────
                drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(
                    drive, drive.NewCancellationToken());
                // Both MAM reads run even when the tape was already loaded. Their results are
                // stored on the drive before the LTFS check below reads drive.IsLtfsFormatted.
                drive.AppName = await DiagProcess.ReadAppNameAsync(
                    drive, drive.NewCancellationToken());
                // The LTFS wording in this log line is written for any non-empty barcode,
                // independent of the IsLtfsFormatted check that follows.
                if (!string.IsNullOrEmpty(drive.VolumeLabel))
                    AppendLog($"[MAM] Barcode (0x0806): \"{drive.VolumeLabel}\" — LTFS-formatted (auto-detected).");

                // ── LTFS pre-task: if detected as formatted, wipe before testing ──
                if (!tapeIsPartitioned && drive.IsLtfsFormatted)
                {
                    AppendLog($"[{tag}] Tape appears to be LTFS-formatted (detected automatically).");
                    AppendLog($"[{tag}] Waiting for confirmation to wipe tape and continue…");
                    // The drive is marked not busy while the modal dialog waits for the user, and
                    // is set busy again only if the user chooses to wipe.
                    drive.IsBusy            = false;
                    drive.StatusText        = Loc.Get("StatusTapeLtfsPartitionedConfirmWipe");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusTapeLtfsPartitionedConfirmWipe");
                    DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Collapsed);
                    var proceed = await new ContentDialog
                    {
                        Title               = Loc.Get("TapeIsLtfsFormatted"),
                        Content             = new TextBlock
                        {
                            Text      = Loc.Get("TheLtfsPartitionAndAllData"),
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth  = 500
                        },
                        PrimaryButtonText   = Loc.Get("WipeAndContinue"),
                        CloseButtonText     = Loc.Get("Cancel"),
                        XamlRoot            = this.Content.XamlRoot
                    }.ShowAsync();
                    // Anything but the primary button, including closing the dialog, cancels
                    // without wiping and puts the tape status banner back.
                    if (proceed != ContentDialogResult.Primary)
                    {
                        drive.StatusText        = $"{statusLabel} {Loc.Get("TestCancelledSuffix")}";
                        drive.StatusTextEnglish = $"{statusLabelEn} {Loc.GetEnglish("TestCancelledSuffix")}";
                        AppendLog($"[{tag}] {statusLabel} cancelled — tape was not wiped.");
                        DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Visible);
                        return;
                    }
                    // Setting the parameter routes control into the wipe block below, so the
                    // confirmed and the caller-flagged cases share one wipe path.
                    tapeIsPartitioned = true;
                    drive.IsBusy = true;
                    DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Collapsed);

                    drive.StatusText        = $"{statusLabel}…";
                    drive.StatusTextEnglish = $"{statusLabelEn}…";
                }

                // ── LTFS pre-task: wipe partition before any subsequent test ────
                if (tapeIsPartitioned)
                {
                    AppendLog($"[{tag}] Tape flagged as LTFS-partitioned — removing partition before testing…");
                    // The wipe result's second element is discarded. Only the success flag decides
                    // whether testing continues.
                    var (wipeOk, _) = await LTFSService.MkltfsWipeAsync(
                        drive, line => AppendLog(line), drive.NewCancellationToken());
                    if (!wipeOk)
                    {
                        drive.IsBusy            = false;
                        drive.StatusText        = Loc.Get("StatusWipeFailed");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusWipeFailed");
                        AppendLog($"[{tag}] Wipe failed — test aborted.");
                        DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Visible);
                        // The failure dialog is awaited before returning, so the finally block's
                        // cleanup runs only after the user dismisses it.
                        await ShowWipeFailureDialogAndOfferLogAsync(drive, tag);
                        return;
                    }
                    AppendLog($"[{tag}] Partition removed. Starting test…");
                }

                // This line only logs the equivalent itdt subcommand for the chosen mode. The
                // wrapper calls below perform the actual run.
                AppendLog($"[{tag}] {drive.ItdtDeviceArg} → itdt {(mode == TestMode.RunTest ? "standardtest" : mode == TestMode.HostValidation ? "systemtest" : "fullwrite")} -forcedataoverwrite");
                AppendLog($"[{tag}] This test takes {duration}. Do not eject tape or close the app.");

                // ── Invoke the appropriate itdt diagnostic wrapper ───────────────
                int    exitCode;
                // The three results are declared without values. Each branch of the following if
                // chain assigns all of them, which satisfies definite assignment.
                string output;
                string resultsPath;

                if (mode == TestMode.RunTest)
                    (exitCode, output, resultsPath) = await DiagProcess.RunTestAsync(
                        drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                else if (mode == TestMode.HostValidation)
                    (exitCode, output, resultsPath) = await DiagProcess.HostValidationAsync(
                        drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                else
                    (exitCode, output, resultsPath) = await DiagProcess.FullWriteAsync(
                        drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());

                // ── Retry if itdt reported partitioned cartridge ────────────────
                if (exitCode == 45 || output.Contains("CARTRIDGE IS PARTITIONED", StringComparison.OrdinalIgnoreCase))
                {
                    // Exit code 45 and the "CARTRIDGE IS PARTITIONED" text, matched
                    // case-insensitively, are treated as the same signal. This path is reached
                    // when the earlier detection did not trigger or the tape was still
                    // partitioned.
                    AppendLog($"[{tag}] This tape is LTFS-partitioned.");
                    AppendLog($"[{tag}] Waiting for confirmation to wipe tape and continue…");
                    drive.IsBusy            = false;
                    drive.StatusText        = Loc.Get("StatusTapeLtfsPartitionedConfirmWipe");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusTapeLtfsPartitionedConfirmWipe");
                    var proceed = await new ContentDialog
                    {
                        Title           = Loc.Get("TapeIsLtfsFormatted"),
                        Content         = new TextBlock
                        {
                            Text      = Loc.Get("TheLtfsPartitionAndAllData"),
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth  = 500
                        },
                        PrimaryButtonText = Loc.Get("WipeAndContinue"),
                        CloseButtonText   = Loc.Get("Cancel"),
                        XamlRoot          = this.Content.XamlRoot
                    }.ShowAsync();

                    // A cancel here returns with a cancelled status and leaves the first run's
                    // results unreported.
                    if (proceed != ContentDialogResult.Primary)
                    {
                        drive.StatusText        = $"{statusLabel} {Loc.Get("TestCancelledSuffix")}";
                        drive.StatusTextEnglish = $"{statusLabelEn} {Loc.GetEnglish("TestCancelledSuffix")}";
                        AppendLog($"[{tag}] {statusLabel} cancelled — tape was not wiped.");
                        return;
                    }

                    // Unlike the first prompt, the tape status banner is only hidden here; it is not made
                    // visible on cancel in this path.
                    drive.IsBusy            = true;
                    DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Collapsed);
                    drive.StatusText        = $"{statusLabel}…";
                    drive.StatusTextEnglish = $"{statusLabelEn}…";
                    AppendLog($"[{tag}] Removing LTFS partition before testing…");

                    // This is the same wipe call as the pre-task, with the same failure handling
                    // and the same awaited failure dialog.
                    var (wipeOk, _) = await LTFSService.MkltfsWipeAsync(
                        drive, line => AppendLog(line), drive.NewCancellationToken());
                    if (!wipeOk)
                    {
                        drive.IsBusy = false;
                        drive.StatusText = Loc.Get("StatusWipeFailed");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusWipeFailed");
                        AppendLog($"[{tag}] Wipe failed — test aborted.");
                        DispatcherQueue.TryEnqueue(() => TapeStatusBannerRow.Visibility = Visibility.Visible);
                        await ShowWipeFailureDialogAndOfferLogAsync(drive, tag);
                        return;
                    }

                    // The rerun happens only once. Its exit code, output and results path replace
                    // the first run's values, and a second partition report is not prompted again.
                    // It is simply judged by the pass rule below.
                    AppendLog($"[{tag}] Partition removed. Restarting test…");

                    // Retry the test after wipe
                    if (mode == TestMode.RunTest)
                        (exitCode, output, resultsPath) = await DiagProcess.RunTestAsync(
                            drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                    else if (mode == TestMode.HostValidation)
                        (exitCode, output, resultsPath) = await DiagProcess.HostValidationAsync(
                            drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                    else
                        (exitCode, output, resultsPath) = await DiagProcess.FullWriteAsync(
                            drive, LogManager.LogDirectory, line => AppendLog(line), drive.NewCancellationToken());
                }

                // Both conditions must hold. For example, exit 0 with "result:passed" in the
                // output passes, exit 0 without that text fails, and any nonzero exit fails
                // regardless of output.
                bool passed = exitCode == 0 && output.Contains("Result:PASSED", StringComparison.OrdinalIgnoreCase);

                // The localized and English status strings get matching pass or fail suffixes. The
                // English one is then logged with the exit code.
                drive.StatusText        = passed ? $"{statusLabel}: {Loc.Get("StatusSuffixPass")}"              : $"{statusLabel}: {Loc.Get("StatusSuffixFail")}";
                drive.StatusTextEnglish = passed ? $"{statusLabelEn}: {Loc.GetEnglish("StatusSuffixPass")}"    : $"{statusLabelEn}: {Loc.GetEnglish("StatusSuffixFail")}";
                AppendLog($"[{tag}] exit {exitCode} → {drive.StatusTextEnglish}");

                AppendLog($"[{tag}] Results: {resultsPath}");

                string message = passed
                    ? $"{statusLabel}: {Loc.Get("ResultSuffixPassed")}\n\nResults folder:\n{resultsPath}"
                    : $"{statusLabel}: {Loc.Get("ResultSuffixFailed")} (exit {exitCode})\n\nResults folder:\n{resultsPath}";

                // A failing run is titled with the "complete" suffix rather than "failed", while
                // the message body states the failure and the exit code.
                var dlg = new ContentDialog
                {
                    Title   = passed ? $"{statusLabel} {Loc.Get("TitleSuffixPassed")}" : $"{statusLabel} {Loc.Get("TitleSuffixComplete")}",
                    Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 },
                    PrimaryButtonText    = Loc.Get("OpenResultsFolder"),
                    SecondaryButtonText  = Loc.Get("SubmitToSupport"),
                    CloseButtonText      = Loc.Get("Done"),
                    XamlRoot = this.Content.XamlRoot
                };
                // The close button, or any dismissal that returns None, simply ends the method.
                var result = await dlg.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    // Explorer receives the results path wrapped in quotes so paths with spaces
                    // stay one argument. Any exception from starting the process is swallowed.
                    try { System.Diagnostics.Process.Start("explorer.exe", $"\"{resultsPath}\""); } catch { }
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    // The category is stored before the support handler is invoked directly with a
                    // new RoutedEventArgs. Any mode other than the three named ones stores null.
                    _supportPreselectCategory = mode switch
                    {
                        TestMode.RunTest        => "RunTest",
                        TestMode.HostValidation  => "HostValidation",
                        TestMode.FullWrite      => "FullWrite",
                        _                      => null
                    };
                    SupportButton_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                // Any exception from the load, reads, dialogs, wipes or test runs ends up here.
                // Only the message is logged, tagged with the mode.
                drive.StatusText        = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[{tag} ERROR] {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, including the early returns for load failure,
                // cancellation and wipe failure, so the drive is never left busy. The log panel
                // shown at the start is hidden again.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
                DispatcherQueue.TryEnqueue(() => LogPanel.Visibility = Visibility.Collapsed);
            }
        }
    }
}
