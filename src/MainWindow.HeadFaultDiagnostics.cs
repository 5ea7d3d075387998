/*
 * Runs a guided head-fault diagnostic on one tape drive. It optionally wipes the LTFS partition,
 * runs the drive's standard test, retrieves the drive log, copies both artifact folders into a
 * timestamped collector folder, zips it, and shows a result dialog. The drive's busy flag,
 * operation and status text are set before any work, updated at each step, and reset in the
 * finally block. Each status change is followed by a control refresh queued through
 * DispatcherQueue. One cancellation token from the drive is passed to the wipe, test and log
 * calls.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using NetSparkleUpdater;
using RalviTix.Services;
using System.Text.Json;
using Windows.Devices.Enumeration;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using RalviTix.Models;
using Windows.UI.ViewManagement;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    // ── Diagnostics guided flows ─────────────────────────────────────────────
    private async Task DoHeadFaultSequenceAsync(TapeDrive drive, bool tapeIsPartitioned)
    {
        AppendLog($"[HEAD FAULT] Starting diagnostic sequence on {drive.DriveLabel}…");
        drive.IsBusy = true;
        drive.ActiveOperation = ActiveOperation.RunTest;
        drive.StatusText = Loc.Get("StatusDiagnostics");
        drive.StatusTextEnglish = Loc.GetEnglish("StatusDiagnostics");
        DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
        // The same token is passed to every step, so a cancellation surfaces as the
        // OperationCanceledException handled at the bottom.
        var ct = drive.NewCancellationToken();

        try
        {
            if (drive.ItdtDeviceArg == null)
            {
                AppendLog($"[HEAD FAULT] itdt device address unresolved for {drive.SerialNumber} — aborting.");
                // This early return still runs the finally block, which clears the busy flag and
                // status text.
                return;
            }

            // Step 0: strip the LTFS partition before the head-health test.
            // Skipped entirely for unpartitioned tapes.
            if (tapeIsPartitioned)
            {
                AppendLog($"[HEAD FAULT] Tape is LTFS-partitioned — removing partition before test…");
                drive.StatusText = Loc.Get("StatusWipingPartition");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusWipingPartition");
                DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
                var (wipeOk, _) = await LTFSService.MkltfsWipeAsync(drive, s => AppendLog(s), ct);
                if (!wipeOk)
                {
                    AppendLog($"[HEAD FAULT] Partition wipe failed — aborting.");
                    // The busy flag is cleared before the dialog is awaited, so the drive is shown
                    // as idle while the user reads it; the finally block clears it again
                    // afterwards.
                    drive.IsBusy = false;
                    drive.StatusText = Loc.Get("StatusWipeFailed");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusWipeFailed");
                    DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
                    await ShowWipeFailureDialogAndOfferLogAsync(drive, "HEAD FAULT");
                    return;
                }
            }

            // Step 1: Run standardtest
            AppendLog($"[HEAD FAULT] Step 1/2: Running standardtest…");
            drive.StatusText = Loc.Get("StatusStep1Test");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusStep1Test");
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));

            var (testExit, testOutput, testArtifactsDir) = await DiagProcess.RunTestAsync(
                drive, LogManager.LogDirectory, s => AppendLog(s), ct);

            // A pass needs both a zero exit code and the "Result:PASSED" marker in the output, so
            // exit 0 without the marker is reported as FAILED.
            bool testPassed = testExit == 0 && testOutput.Contains("Result:PASSED");
            AppendLog($"[HEAD FAULT] standardtest: {(testPassed ? "PASSED" : $"FAILED (exit {testExit})")}");

            // Step 2: Retrieve log
            AppendLog($"[HEAD FAULT] Step 2/2: Retrieving drive log…");
            drive.StatusText = Loc.Get("StatusStep2Dump");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusStep2Dump");
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));

            var (dumpExit, _, dumpArtifactsDir) = await DiagProcess.RetrieveLogAsync(
                drive, LogManager.LogDirectory, s => AppendLog(s), ct);

            // Only the dump folder is counted, recursively, and a missing folder counts as 0; this
            // count is what the dialog reports as files collected.
            int fileCount = Directory.Exists(dumpArtifactsDir)
                ? Directory.GetFiles(dumpArtifactsDir, "*.*", SearchOption.AllDirectories).Length
                : 0;
            AppendLog($"[HEAD FAULT] dump: exit {dumpExit}, {fileCount} file(s)");

            // Step 3: Migrate both artifact folders into a shared collector, then zip
            AppendLog($"[HEAD FAULT] Zipping output folders…");
            // One local-time stamp with second resolution is shared by the collector folder and
            // the ZIP, so the two names pair up.
            var tsStamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var collectorDir = Path.Combine(
                LogManager.LogDirectory, "HeadElementOutputs",
                $"{drive.SerialNumber}_{tsStamp}_diagnostics");
            Directory.CreateDirectory(collectorDir);

            // Each source folder is copied under its own leaf name, and a source that doesn't
            // exist is skipped. If both leaf names match, their files land in one folder and later
            // copies overwrite earlier ones.
            foreach (var src in new[] { testArtifactsDir, dumpArtifactsDir })
            {
                if (!Directory.Exists(src)) continue;
                var dest = Path.Combine(collectorDir, Path.GetFileName(src));
                Directory.CreateDirectory(dest);
                foreach (var file in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(src, file);
                    var destFile = Path.Combine(dest, rel);
                    // Recreates any nested subfolder so the relative layout of the source is kept.
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                    File.Copy(file, destFile, overwrite: true);
                }
            }

            // The ZIP is written beside the collector folder, in HeadElementOutputs, rather than
            // inside the folder being zipped.
            var zipPath = Path.Combine(
                Path.GetDirectoryName(collectorDir)!,
                $"{drive.SerialNumber}_{tsStamp}_head_fault_diagnostics.zip");
            bool zipOk = false;
            try
            {
                // Throws if zipPath already exists or the folder can't be read; the catch logs the
                // error and leaves zipOk false, so the dialog points at the unzipped folder.
                ZipFile.CreateFromDirectory(collectorDir, zipPath);
                zipOk = true;
                AppendLog($"[HEAD FAULT] ZIP: {Path.GetFileName(zipPath)}");
            }
            catch (Exception ex) { AppendLog($"[HEAD FAULT] ZIP failed: {ex.Message}"); }

            // Show result dialog
            var msg = string.Concat(
                string.Format(Loc.Get("ResultLineDriveFormat"), drive.SerialNumber),
                string.Format(Loc.Get("ResultLineTestFormat"), testPassed ? Loc.Get("ResultSuffixPassed") : Loc.Get("ResultSuffixFailed")),
                string.Format(Loc.Get("ResultLineFilesCollectedFormat"), fileCount),
                zipOk ? string.Format(Loc.Get("ResultLineZipFormat"), Path.GetFileName(zipPath))
                      : string.Format(Loc.Get("ResultLineZipFailedFolderFormat"), Path.GetFileName(collectorDir)));
            // After a successful zip, "open folder" shows HeadElementOutputs, where the ZIP sits;
            // otherwise it opens the collector folder itself.
            var dlgPath = zipOk ? Path.GetDirectoryName(zipPath)! : collectorDir;

            var dlg = new ContentDialog
            {
                Title = Loc.Get("HeadFaultDiagnosticsComplete")
            };
            dlg.Content           = new TextBlock { Text = msg, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            ((FrameworkElement)dlg.Content).MaxWidth = 500;
            ((TextBlock)dlg.Content).FontFamily = new FontFamily("Consolas");
            dlg.PrimaryButtonText    = Loc.Get("OpenResultsFolder");
            dlg.SecondaryButtonText  = Loc.Get("SubmitToSupport");
            dlg.CloseButtonText      = Loc.Get("Done");
            dlg.XamlRoot             = Content.XamlRoot;

            var dlgResult = await dlg.ShowAsync();
            if (dlgResult == ContentDialogResult.Primary)
                await Windows.System.Launcher.LaunchFolderPathAsync(dlgPath);
            else if (dlgResult == ContentDialogResult.Secondary)
            {
                // Clears any preselected support category before reusing the support button
                // handler, so the support flow opens without one.
                _supportPreselectCategory = null;
                this.SupportButton_Click(this, new RoutedEventArgs());
            }
        }
        catch (OperationCanceledException) { AppendLog($"[HEAD FAULT] Diagnostic sequence cancelled."); }
        catch (Exception ex) { AppendLog($"[HEAD FAULT] Sequence error: {ex.Message}"); }
        finally
        {
            // Runs on every exit path, including the early returns, a cancellation and errors, so
            // "complete" is logged even after an abort.
            drive.IsBusy = false;
            drive.StatusText = "";
            drive.StatusTextEnglish = "";
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            AppendLog($"[HEAD FAULT] Diagnostic sequence complete.");
        }
    }
}
