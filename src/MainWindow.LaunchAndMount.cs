/*
 * Runs a drive scan once, on the window's first activation, and drives the Mount button, which
 * ejects a mounted tape or mounts an unmounted one. Ejecting calls LTFSService.EjectAsync, clears
 * the drive's tape state, then probes the drive again to report whether a tape is still present.
 * Mounting may first load a seated tape, read its MAM barcode and app name, and offer formatting
 * when the tape is not LTFS-formatted before it calls LTFSService.MountAsync. Each path sets the
 * drive's IsBusy, ActiveOperation and paired localized/English status text, and queues a refresh
 * of the button states.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.Storage.Pickers;
using RalviTix.Models;
using RalviTix.Services;
using RalviTix.Views;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // The flag is set before the first await, and the handler then unsubscribes itself, so
        // repeated Activated events cannot start a second launch scan.
        if (_launchScanDone) return;
        _launchScanDone = true;
        Activated -= MainWindow_Activated;

        LogPanel.Visibility = _logPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        // The chevron glyph is chosen from the same _logPanelOpen flag as the panel's visibility,
        // so the two always agree at launch.
        LogChevron.Glyph    = _logPanelOpen ? "\uE70E" : "\uE70D";

        ShowPreflightBanners();

        AppendLog("[LAUNCH] Scanning for drives on launch…");
        // Yielding posts the rest of this method back to the dispatcher, so the activation handler
        // returns before the scan starts.
        await Task.Yield();
        // The scan handler is reused directly, with null event args, so it runs exactly as a user
        // click would.
        ScanButton_Click(this, null!);
    }
    private async void MountButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive == null) return;

        // The button toggles on IsMounted: a mounted drive is ejected, and any other drive goes
        // through the load, check and mount sequence.
        if (drive.IsMounted)
        {
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.MountEject;
            // The button refresh is queued instead of called inline, so it runs after the busy state
            // and the active operation are set.
            _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
            drive.StatusText = Loc.Get("StatusEjecting");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusEjecting");
            AppendLog($"[LTFS] Ejecting {drive.MountedDriveLetter}: (unmount + eject)…");
            try
            {
                // Each service call gets a fresh token from drive.NewCancellationToken(), and tool
                // output is streamed line by line into the log.
                var (ok, failMsg) = await LTFSService.EjectAsync(
                    drive.MountedDriveLetter!, line => AppendLog(line), drive.NewCancellationToken());

                if (ok)
                {
                    // The tape has left the drive, so the letter, load state, label and MAM data
                    // are cleared before the drive is probed again.
                    drive.MountedDriveLetter = null;
                    drive.TapeLoaded         = false;
                    drive.TapePresent        = false;
                    drive.VolumeLabel        = null;
                    drive.MamData            = null;
                    drive.StatusText         = Loc.Get("StatusEjectedChecking");
                    drive.StatusTextEnglish  = Loc.GetEnglish("StatusEjectedChecking");
                    AppendLog("[LTFS] Ejected successfully.");
                    // The drive is given 800 ms to settle before RunTurThenRefreshAsync runs. The
                    // final status below reads the TapePresent value that this refresh leaves
                    // behind.
                    await Task.Delay(800);
                    await RunTurThenRefreshAsync(drive, drive.NewCancellationToken());
                    drive.StatusText        = drive.TapePresent ? Loc.Get("StatusTapePresent")    : Loc.Get("StatusNoTapeInDrive");
                    drive.StatusTextEnglish = drive.TapePresent ? Loc.GetEnglish("StatusTapePresent") : Loc.GetEnglish("StatusNoTapeInDrive");
                }
                else
                {
                    drive.StatusText        = Loc.Get("StatusEjectFailed");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusEjectFailed");
                    AppendLog("[LTFS] Eject reported failure.");
                    await ShowOperationFailureAsync(
                        Loc.Get("OpEjectFailedTitle"),
                        Loc.Get("OpEjectIncompleteBody"));
                }
            }
            catch (Exception ex)
            {
                drive.StatusText        = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[LTFS EJECT ERROR] {ex.Message}");
                await ShowOperationFailureAsync(
                    Loc.Get("OpEjectFailedTitle"),
                    string.Format(Loc.Get("OpEjectErrorBodyFormat"), ex.Message));
            }
            finally
            {
                // The busy state is released whether the eject succeeded, reported failure or
                // threw.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
            }
        }
        else
        {
            // The load and the MAM reads can throw (cancellation, a tool that fails to start): the
            // catch releases IsBusy and reports the error, as the mount's own catch does.
            try
            {
                // This branch runs only for a tape that is present but not loaded. If the drive is
                // neither loaded nor present, the barcode reads are skipped and the code goes
                // straight to the mount.
                if (!drive.TapeLoaded && drive.TapePresent)
                {
                    // Tape is seated but not loaded; auto-load before mounting.
                    AppendLog("[LTFS] Tape seated — loading before mount…");
                    drive.IsBusy = true;
                    drive.ActiveOperation = ActiveOperation.Mount;
                    _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
                    drive.StatusText        = Loc.Get("StatusLoadingTape");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusLoadingTape");
                    var (loadCode, _) = await DiagProcess.RensaraTapediagLoadAsync(
                        drive, line => AppendLog(line), drive.NewCancellationToken());
                    // A nonzero exit code ends the operation here. That return sits outside the
                    // mount's finally block, so the busy flag and the buttons must be reset by
                    // hand before the dialog is shown.
                    if (loadCode != 0)
                    {
                        AppendLog($"[LTFS] Load failed (exit {loadCode}) — cannot mount.");
                        drive.StatusText        = Loc.Get("StatusLoadFailed");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusLoadFailed");
                        drive.IsBusy            = false;
                        _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
                        await ShowOperationFailureAsync(
                            Loc.Get("OpMountFailedTitle"),
                            string.Format(Loc.Get("OpMountLoadFailedBodyFormat"), loadCode));
                        return;
                    }
                    drive.TapeLoaded = true;
                    AppendLog("[LTFS] Tape loaded — reading barcode before mount.");
                }

                if (drive.TapeLoaded)
                {
                    // The barcode becomes VolumeLabel. An empty or null value is logged as "not
                    // LTFS-formatted".
                    drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
                    drive.AppName     = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
                    if (!string.IsNullOrEmpty(drive.VolumeLabel))
                        AppendLog($"[MAM] Barcode (0x0806): \"{drive.VolumeLabel}\" — LTFS-formatted.");
                    else
                        AppendLog("[MAM] Barcode (0x0806): absent — tape is not LTFS-formatted.");
                }
            }
            catch (Exception ex)
            {
                drive.StatusText        = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                // No finally block covers this stage, so the catch releases IsBusy itself and
                // returns before the not-formatted check and the mount.
                drive.IsBusy            = false;
                _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
                AppendLog($"[LTFS MOUNT ERROR] {ex.Message}");
                await ShowOperationFailureAsync(
                    Loc.Get("OpMountFailedTitle"),
                    string.Format(Loc.Get("OpMountErrorBodyFormat"), ex.Message));
                return;
            }

            // The drive is released and the buttons refreshed before the dialog waits for the
            // user, so that a chosen format starts from an idle drive.
            if (drive.TapeLoaded && !drive.IsLtfsFormatted)
            {
                AppendLog("[LTFS] Tape loaded but no LTFS barcode — tape is not LTFS-formatted.");
                drive.IsBusy = false;
                _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
                var dlg = new ContentDialog
                {
                    Title         = Loc.Get("TapeNotFormatted"),
                    Content       = Loc.Get("ThisTapeDoesNotAppearTo"),
                    PrimaryButtonText = Loc.Get("FormatNow"),
                    CloseButtonText   = Loc.Get("Cancel"),
                    XamlRoot      = Content.XamlRoot
                };
                var dlgResult = await dlg.ShowAsync();
                if (dlgResult == ContentDialogResult.Primary)
                    FormatButton_Click(this, new RoutedEventArgs());
                return;
            }

            // The busy state is set again here, because the load path above may have set and then
            // cleared it.
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.Mount;
            _ = DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
            drive.StatusText = Loc.Get("StatusMounting");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusMounting");
            try
            {
                var (ltfsOk, mountedLetter, ltfsErr) =
                    await LTFSService.MountAsync(drive, line => AppendLog(line), drive.NewCancellationToken());

                // Success needs both a true result and a drive letter, so a reported success with
                // a null letter is treated as a failed mount.
                if (ltfsOk && mountedLetter != null)
                {
                    drive.MountedDriveLetter = mountedLetter;
                    drive.TapeLoaded         = true;
                    // The drive letter is added to the status, for example "(E:)" when MountAsync
                    // returns "E".
                    drive.StatusText         = $"{Loc.Get("StatusLtfsMounted")} ({mountedLetter}:)";
                    drive.StatusTextEnglish  = $"{Loc.GetEnglish("StatusLtfsMounted")} ({mountedLetter}:)";
                }
                else
                {
                    drive.StatusText        = Loc.Get("StatusMountFailed");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusMountFailed");
                    AppendLog("[LTFS] Mount did not succeed — check log above for details.");
                    await ShowOperationFailureAsync(
                        Loc.Get("OpMountFailedTitle"),
                        Loc.Get("OpMountLtfsFailedBody"));
                }
            }
            catch (Exception ex)
            {
                drive.StatusText        = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[LTFS MOUNT ERROR] {ex.Message}");
                await ShowOperationFailureAsync(
                    Loc.Get("OpMountFailedTitle"),
                    string.Format(Loc.Get("OpMountErrorBodyFormat"), ex.Message));
            }
            finally
            {
                // This finally block releases the drive after a successful mount, a failed one or
                // an exception. The button refresh is queued so it runs after IsBusy is cleared.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => { RefreshButtonStates(drive); UpdateMountButton(drive); });
            }
        }
    }
}
