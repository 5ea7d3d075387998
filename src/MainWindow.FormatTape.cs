/*
 * Runs the Format action for the selected tape drive. It refuses to start while the tape is
 * mounted, collects a volume name and serial in a dialog, and asks for confirmation. A tape whose
 * MAM barcode and app name read as LTFS gets a reformat warning and is formatted with force; any
 * other tape gets a plain confirmation. A tape that is present but not loaded is first waited for
 * and loaded, and the LTFS check is then repeated. After mkltfs runs through LTFSService, the
 * drive is polled until ready and the MAM is re-read so the drive state reflects the new format,
 * and an immediate mount is offered. Around each long step, drive.IsBusy, ActiveOperation and the
 * status text pair are set and later cleared, and RefreshButtonStates is queued on the dispatcher
 * after each change so the buttons follow the state.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;
using RalviTix.Models;
using RalviTix.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any dialog closed without its primary button ends the flow with a bare return, so the tape
    /// is only written after every prompt on the chosen path has been accepted.
    /// </summary>
    private async void FormatButton_Click(object sender, RoutedEventArgs e)
    {
        // With no drive selected the click does nothing, with no dialog and no log line.
        var drive = SelectedDrive();
        if (drive is null) return;

        // ── Tape-in-use guard — formatting while mounted would destroy a live tape.
        if (drive.IsMounted)
        {
            // The dialog shows the drive letter the tape is mounted on, so the user knows what to
            // unmount before trying again.
            var mountedDialog = new ContentDialog
            {
                Title = Loc.Get("TapeIsMounted"),
                Content = string.Format(Loc.Get("TapeMountedBeforeFormatBody"), drive.MountedDriveLetter),
                CloseButtonText = Loc.Get("Ok"),
                XamlRoot = Content.XamlRoot,
            };
            // The flow ends after the notice whatever the user does; no format is attempted on a
            // mounted tape.
            await mountedDialog.ShowAsync();
            return;
        }

        // "(LTFS)" is treated like an empty label, so it is never offered as a name. For example,
        // an empty label on HBTL target 3 gives "TAPE3".
        String defaultLabel = (!string.IsNullOrEmpty(drive.VolumeLabel) && drive.VolumeLabel != "(LTFS)")
                            ? drive.VolumeLabel
                            : $"TAPE{drive.HbtlTarget}";

        // MaxLength limits typing to 6 characters; the value is trimmed and uppercased only after
        // the dialog closes.
        var volumeBox = new TextBox
        {
            PlaceholderText = Loc.Get("EGTape01"),
            MaxLength = 6,
            Header = Loc.Get("VolumeName16CharsA"),
            Text = defaultLabel
        };

        // With a drive serial of "HU1234ABCD" the box starts as "34ABCD"; a serial shorter than 6
        // characters is used whole, uppercased.
        var serialBox = new TextBox
        {
            PlaceholderText = Loc.Get("LeaveBlankToAutoDerive"),
            MaxLength = 6,
            Header = Loc.Get("TapeSerialOptional16Alphanumeric"),
            // Default to the last 6 characters of the drive serial, uppercased. Users can
            // still type any override; whatever serialBox holds is passed to the format.
            Text = drive.SerialNumber.Length >= 6
                ? drive.SerialNumber[^6..].ToUpperInvariant()
                : drive.SerialNumber.ToUpperInvariant()
        };

        // The body is stacked in this order: drive info group, red erase banner, optional orange
        // LTFS banner, the two text boxes, then the duration note.
        var panel = new StackPanel { Spacing = 14, MaxWidth = 500 };
        panel.Children.Add(MakeGroupBox(
            Loc.Get("GroupDrive"),
            new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    MakeInfoRow(Loc.Get("InfoLabelModel"), drive.DisplayName),
                    MakeInfoRow(Loc.Get("InfoLabelSN"),    drive.SerialNumber),
                    MakeInfoRow(Loc.Get("InfoLabelStatus"),drive.StatusText),
                }
            }));

        panel.Children.Add(MakeWarningBanner(
            "\uE783",
            Loc.Get("ALL DATA ON THIS TAPE WILL BE ERASED"),
            Loc.Get("FormatWarningBannerBody"),
            BannerColor.Red));

        // This banner uses the LTFS state cached before the dialog; the MAM is read again only
        // after the user confirms.
        if (drive.IsLtfsFormatted)
        {
            // Same label rule as defaultLabel, but the fallback is the word "unknown" instead of a
            // generated name.
            var tapeLabel = (!string.IsNullOrEmpty(drive.VolumeLabel) && drive.VolumeLabel != "(LTFS)")
                            ? drive.VolumeLabel
                            : "unknown";
            panel.Children.Add(MakeWarningBanner(
                "\uE7BA",
                Loc.Get("BannerLtfsDataTitle"),
                string.Format(Loc.Get("BannerLtfsDataBodyFormat"), tapeLabel),
                BannerColor.Orange));
        }

        panel.Children.Add(volumeBox);
        panel.Children.Add(serialBox);

        panel.Children.Add(MakeIconInfoRow(
            "\uE916",
            Loc.Get("FormattingMayTake2040Minutes"),
            null,
            BannerColor.Orange));


        // The title includes the drive's label so the user can tell which drive will be erased
        // when several are attached.
        var dlg = new ContentDialog
        {
            Title = string.Format(Loc.Get("FormatTapeTitleFormat"), drive.DriveLabel),
            // Height is capped so the dialog buttons stay on screen on small displays;
            // the body scrolls instead.
            Content = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 520,
                MaxWidth = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
            PrimaryButtonText = Loc.Get("FormatTape"),
            CloseButtonText = Loc.Get("Cancel"),
            XamlRoot = Content.XamlRoot,
        };

        var result = await dlg.ShowAsync();
        // Cancel or closing the dialog aborts silently, with nothing logged.
        if (result != ContentDialogResult.Primary) return;

        // Both values are trimmed and uppercased, so " tape01 " becomes "TAPE01". A blank serial
        // stays an empty string and is passed through to the format call as is.
        var volumeName = volumeBox.Text.Trim().ToUpperInvariant();
        var volumeSerial = serialBox.Text.Trim().ToUpperInvariant();
        // Only the volume name is required; a blank name is logged and the flow stops before any
        // drive command is sent.
        if (volumeName.Length == 0)
        {
            AppendLog("[FORMAT] Cancelled — volume name is required.");
            return;
        }

        // Pre-detect an LTFS tape here and make the user opt in before we pass --force.
        bool forceOverwrite = false;
        // The MAM can only be read from a loaded tape. Unloaded tapes skip this block and get the
        // same check after they are loaded, guarded by autoLoadedThisRun.
        if (drive.TapeLoaded)
        {
            // Barcode read = 0x0806 MAM attribute.
            drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
            drive.AppName    = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
            AppendLog($"[FORMAT] MAM diag — VolumeLabel:\"{drive.VolumeLabel}\" AppName:\"{drive.AppName}\" " +
                      $"LtfsStatus:{drive.LtfsStatus} TapeLoaded:{drive.TapeLoaded} → IsLtfsFormatted:{drive.IsLtfsFormatted}");

            if (drive.IsLtfsFormatted)
            {
                AppendLog($"[FORMAT] Barcode (0x0806): \"{drive.VolumeLabel}\" — tape is LTFS-formatted.");
                // The label is quoted in the warning when it is real; otherwise the text falls
                // back to "This tape".
                var tapeName = (!string.IsNullOrEmpty(drive.VolumeLabel) && drive.VolumeLabel != "(LTFS)")
                    ? $"\"{drive.VolumeLabel}\""
                    : "This tape";

                var reformatDlg = new ContentDialog
                {
                    Title = Loc.Get("ReformatThisTape"),
                    Content = new TextBlock
                    {
                        Text = string.Format(Loc.Get("ReformatWarningBodyPermanent"), tapeName, drive.DisplayName, volumeName),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 500
                    },
                    PrimaryButtonText = Loc.Get("Reformat"),
                    CloseButtonText = Loc.Get("Cancel"),
                    XamlRoot = Content.XamlRoot
                };
                // Accepting the reformat warning sets forceOverwrite, which also skips the generic
                // confirmation below, so the user confirms only once.
                if (await reformatDlg.ShowAsync() != ContentDialogResult.Primary) return;
                forceOverwrite = true;
            }
            else
            {
                AppendLog("[FORMAT] Barcode (0x0806): empty — tape is blank or non-LTFS.");
            }
        }

        // Tapes not detected as LTFS, including tapes not yet loaded, get a plain confirmation
        // showing the new name, the drive generation and the drive serial.
        if (!forceOverwrite)
        {
            var confirmDlg = new ContentDialog
            {
                Title = Loc.Get("FormatTapeAreYouSure"),
                Content = new TextBlock
                {
                    Text = string.Format(Loc.Get("FormatConfirmBody"), volumeName, drive.GenerationLabel, drive.SerialNumber),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 500
                },
                PrimaryButtonText = Loc.Get("Format"),
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };

            if (await confirmDlg.ShowAsync() != ContentDialogResult.Primary) return;
        }

        // Stays false when the tape was already loaded, because the LTFS check above has then
        // already run.
        bool autoLoadedThisRun = false;
        if (!drive.TapeLoaded)
        {
            // Tape may be seated but not yet loaded. Load it first so the barcode read,
            // format, and mount all succeed in one go.
            AppendLog("[FORMAT] Tape seated — loading before format…");
            // The drive is marked busy before the wait and load so its buttons are disabled during
            // a wait that can last minutes.
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.Format;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
            drive.StatusText         = Loc.Get("StatusLoadingTape");
            drive.StatusTextEnglish  = Loc.GetEnglish("StatusLoadingTape");

            try
            {
                // Polls TEST UNIT READY once per second for up to 120 attempts, so about two
                // minutes plus the time of each call.
                if (!drive.TapePresent)
                {
                    AppendLog("[FORMAT] No tape in drive — waiting for insertion (120s timeout)…");
                    drive.StatusText        = Loc.Get("StatusInsertTape");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusInsertTape");
                    bool inserted = false;
                    for (int si = 0; si < 120; si++)
                    {
                        await Task.Delay(1000);
                        var (sExit, sOut) = await DiagProcess.TurAsync(drive, false, cancellationToken: drive.NewCancellationToken());
                        // Exit 0 means the unit is ready, so the tape is both present and loaded,
                        // and the load step below is skipped.
                        if (sExit == 0)
                        {
                            inserted = true;
                            drive.TapePresent = true;
                            drive.TapeLoaded  = true;
                            break;
                        }
                        // SCSI sense ASC 04h / ASCQ 02h means not ready with an initializing
                        // command required. The tape is present but needs a load, so only
                        // TapePresent is set. Any other output keeps polling.
                        if (sOut.Contains("ASC=0x04") && sOut.Contains("ASCQ=0x02"))
                        {
                            inserted = true;
                            drive.TapePresent = true;
                            break;
                        }
                    }
                    // On timeout the flow stops; the finally below still clears IsBusy.
                    if (!inserted)
                    {
                        AppendLog("[FORMAT] Timeout — no tape inserted within 120 seconds.");
                        drive.StatusText        = Loc.Get("StatusNoTape");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusNoTape");
                        return;
                    }
                    AppendLog("[FORMAT] Tape detected.");
                }

                // Skipped when a ready TUR above already set TapeLoaded.
                if (!drive.TapeLoaded)
                {
                    var (loadCode, _) = await DiagProcess.RensaraTapediagLoadAsync(drive,
                        line => AppendLog(line), drive.NewCancellationToken());
                    // A non-zero load exit code is shown in a failure dialog, and the flow stops
                    // before any format.
                    if (loadCode != 0)
                    {
                        AppendLog($"[FORMAT] Load failed (exit {loadCode}) — cannot format.");
                        drive.StatusText        = Loc.Get("StatusLoadFailed");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusLoadFailed");
                        await ShowOperationFailureAsync(Loc.Get("OpFormatFailedTitle"), string.Format(Loc.Get("OpLoadFailedBodyFormat"), loadCode));
                        return;
                    }
                    drive.TapeLoaded = true;
                }

                drive.StatusText        = Loc.Get("StatusTapePresentNotMounted");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusTapePresentNotMounted");
                AppendLog("[FORMAT] Tape loaded.");
                // Reached only on the success path; every early return above skips both the
                // post-load LTFS check and the format.
                autoLoadedThisRun = true;
            }
            finally
            {
                // Busy is cleared even on success because the next steps show dialogs; it is set
                // again just before mkltfs runs.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
            }
        }

        // Repeats the LTFS detection for a tape that was loaded just now, with the same outcomes:
        // warn and force, or fall through to the format.
        if (autoLoadedThisRun)
        {
            drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
            drive.AppName    = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());

            if (drive.IsLtfsFormatted)
            {
                AppendLog($"[FORMAT] Barcode (0x0806): \"{drive.VolumeLabel}\" — tape is LTFS-formatted.");
                var tapeName = (!string.IsNullOrEmpty(drive.VolumeLabel) && drive.VolumeLabel != "(LTFS)")
                    ? $"\"{drive.VolumeLabel}\""
                    : "This tape";

                var reformatDlg = new ContentDialog
                {
                    Title = Loc.Get("ReformatThisTape"),
                    Content = new TextBlock
                    {
                        Text = string.Format(Loc.Get("ReformatWarningBodyPermanent"), tapeName, drive.DisplayName, volumeName),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 500
                    },
                    PrimaryButtonText = Loc.Get("Reformat"),
                    CloseButtonText = Loc.Get("Cancel"),
                    XamlRoot = Content.XamlRoot
                };
                if (await reformatDlg.ShowAsync() != ContentDialogResult.Primary) return;
                forceOverwrite = true;
            }
            else
            {
                AppendLog("[FORMAT] Barcode (0x0806): empty — tape is blank or non-LTFS.");
            }
        }

        // From here until the outer finally, the drive stays busy, except while the retry prompt
        // is open and after a successful format.
        drive.IsBusy = true;
        drive.ActiveOperation = ActiveOperation.Format;
        DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
        drive.StatusText        = Loc.Get("StatusFormatting");
        drive.StatusTextEnglish = Loc.GetEnglish("StatusFormatting");

        // The force note only appears in the log; the flag itself is passed to MkltfsFormatAsync
        // separately.
        var forceNote = forceOverwrite ? " (force — tape was LTFS-formatted)" : "";
        AppendLog($"[FORMAT] {drive.HbtlAddress} S/N:{drive.SerialNumber} — volume:\"{volumeName}\" serial:\"{volumeSerial}\"{forceNote}");
        AppendLog($"[FORMAT] Formatting takes 20–40 minutes. Do not eject tape or close the app.");

        // MAM that already read as LTFS before the format proves nothing about the format's result.
        bool wasLtfsFormatted = drive.IsLtfsFormatted;
        try
        {
            // Returns a success flag plus the collected output text. Each line is also streamed to
            // the log through the callback as it arrives.
            var (ok, output) = await LTFSService.MkltfsFormatAsync(drive, volumeName, volumeSerial, forceOverwrite,
                line => AppendLog(line),
                drive.NewCancellationToken());

            // Fallback: if mkltfs rejected an already-formatted tape (no --force), offer the
            // user a chance to re-try with --force now.
            if (!ok && !forceOverwrite && output.Contains("LTFS15047E"))
            {
                // Only a run without force can reach this prompt, and its text is matched against
                // LTFS15047E. A forced run therefore never asks twice.
                AppendLog("[FORMAT] Tape is already formatted (LTFS15047E). Asking user to confirm overwrite…");
                // Busy is dropped while the prompt is open and restored before the forced retry.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));

                var retryDlg = new ContentDialog
                {
                    Title = Loc.Get("TapeIsAlreadyFormatted"),
                    Content = new TextBlock
                    {
                        Text = string.Format(Loc.Get("ReformatWarningBody"), volumeName),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 500
                    },
                    PrimaryButtonText = Loc.Get("Reformat"),
                    CloseButtonText = Loc.Get("Cancel"),
                    XamlRoot = Content.XamlRoot
                };
                // Cancelling here still runs the outer finally, which clears IsBusy after the
                // status is set to cancelled.
                if (await retryDlg.ShowAsync() != ContentDialogResult.Primary)
                {
                    AppendLog("[FORMAT] User cancelled reformat.");
                    drive.StatusText        = Loc.Get("StatusFormatCancelled");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusFormatCancelled");
                    return;
                }

                drive.IsBusy = true;
                drive.ActiveOperation = ActiveOperation.Format;
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
                drive.StatusText        = Loc.Get("StatusFormatting");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusFormatting");
                // The retry overwrites ok and output, so everything after this judges only the
                // forced run.
                AppendLog("[FORMAT] Retrying with --force (force overwrite)…");

                (ok, output) = await LTFSService.MkltfsFormatAsync(drive, volumeName, volumeSerial, true,
                    line => AppendLog(line),
                    drive.NewCancellationToken());
            }

            // Wait for the drive to settle so the subsequent mount can position and detect it.
            bool driveReady = false;
            // Up to 15 TUR attempts with a one-second pause after each failure. Readiness on
            // attempt 3 logs "after 3s"; that figure counts attempts, not measured time.
            for (int attempt = 1; attempt <= 15; attempt++)
            {
                var (tExit, _) = await DiagProcess.TurAsync(drive, false, cancellationToken: drive.NewCancellationToken());
                if (tExit == 0) { driveReady = true; AppendLog($"[FORMAT] Drive ready for mount after {attempt}s."); break; }
                await Task.Delay(1000);
            }
            // Not being ready is only logged; the MAM reads and the mount offer still go ahead.
            if (!driveReady)
                AppendLog("[FORMAT] Drive not ready after format — mount may still succeed.");

            // After the format, re-read the MAM barcode so the tile flips to LTFS
            // and enables the Mount button without a manual scan.
            drive.TapeLoaded = true;
            // Up to 5 MAM reads, one second apart. The loop stops early when the tape reads as
            // LTFS or the barcode is empty. A barcode that is present but not yet confirmed as
            // LTFS retries, and after the fifth attempt the last values are kept.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
                drive.AppName    = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
                if (drive.IsLtfsFormatted || string.IsNullOrEmpty(drive.VolumeLabel)) break;
                AppendLog($"[MAM] Barcode \"{drive.VolumeLabel}\" populated but app name check incomplete — retrying ({attempt}/5)…");
                await Task.Delay(1000);
            }
            // An empty barcode after the format is not logged and is not treated as an error here.
            if (!string.IsNullOrEmpty(drive.VolumeLabel))
                AppendLog($"[MAM] New barcode (0x0806): \"{drive.VolumeLabel}\"");

            // mkltfs can exit non-zero while the tape is already usable. If the MAM check
            // confirms a tape that was not LTFS before is now LTFS-formatted, treat that as
            // success regardless of mkltfs's exit code.
            if (!ok && !wasLtfsFormatted && drive.IsLtfsFormatted)
            {
                AppendLog($"[FORMAT] mkltfs reported failure, but MAM verification confirms the tape IS " +
                          $"LTFS-formatted (barcode \"{drive.VolumeLabel}\", appName \"{drive.AppName}\") — " +
                          "treating as success.");
                // From here, ok decides both the final status and whether the mount offer appears.
                ok = true;
            }

            drive.StatusText        = ok ? Loc.Get("StatusFormatCompleteTapeReady") : Loc.Get("StatusFormatFailed");
            drive.StatusTextEnglish = ok ? Loc.GetEnglish("StatusFormatCompleteTapeReady") : Loc.GetEnglish("StatusFormatFailed");
            AppendLog($"[FORMAT] {(ok ? "COMPLETE" : "FAILED")} — {drive.StatusTextEnglish}");

            if (!ok)
            {
                // The failure reason is the last non-empty line of output, trimmed; output ending
                // in "...\nX failed\n" gives "X failed". With no lines at all, the localized
                // unknown-error text is used.
                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var reason = lines.LastOrDefault()?.Trim() ?? Loc.Get("ErrorUnknown");
                await ShowOperationFailureAsync(Loc.Get("OpFormatFailedTitle"), string.Format(Loc.Get("OpFormatFailedBodyFormat"), reason));
            }

            // A separate check rather than an else, so the failure dialog above has finished
            // before this runs.
            if (ok)
            {
                // Go through RefreshButtonStates so SetMountedState restores the tile styling.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));

                // Offer to mount the freshly formatted tape right away.
                var tapeIdForPrompt = !string.IsNullOrEmpty(drive.VolumeLabel) ? drive.VolumeLabel
                                    : (!string.IsNullOrEmpty(volumeName) ? volumeName : "New Tape");
                var mountDlg = new ContentDialog
                {
                    Title = Loc.Get("FormatComplete"),
                    Content = new TextBlock
                    {
                        Text = string.Format(Loc.Get("FormatCompleteMountPrompt"), tapeIdForPrompt, drive.DisplayName),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 500
                    },
                    PrimaryButtonText = Loc.Get("MountTape"),
                    CloseButtonText = Loc.Get("Done"),
                    XamlRoot = Content.XamlRoot
                };
                // Choosing Done leaves the tape formatted but unmounted, and the outer finally
                // clears busy.
                if (await mountDlg.ShowAsync() == ContentDialogResult.Primary)
                {
                    // ActiveOperation stays Format during the mount, so the tile reports the same
                    // operation for the whole flow.
                    drive.IsBusy = true;
                    drive.ActiveOperation = ActiveOperation.Format;
                    DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
                    drive.StatusText        = Loc.Get("StatusMounting");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusMounting");
                    AppendLog($"[LTFS] Mounting freshly formatted tape on {drive.DisplayName}…");
                    try
                    {
                        // The third return value is discarded; only the success flag and the drive
                        // letter are used.
                        var (mountOk, letter, _) = await LTFSService.MountAsync(drive,
                            line => AppendLog(line),
                            drive.NewCancellationToken());

                        // Success requires both the flag and a non-null letter; a letter "E" shows
                        // as "(E:)" after the mounted status.
                        if (mountOk && letter is not null)
                        {
                            drive.MountedDriveLetter = letter;
                            drive.TapeLoaded         = true;
                            drive.StatusText         = $"{Loc.Get("StatusLtfsMounted")} ({letter}:)";
                            drive.StatusTextEnglish  = $"{Loc.GetEnglish("StatusLtfsMounted")} ({letter}:)";
                        }
                        else
                        {
                            // The failure dialog body is generic; the details are in the lines
                            // MountAsync already wrote to the log.
                            drive.StatusText        = Loc.Get("StatusMountFailed");
                            drive.StatusTextEnglish = Loc.GetEnglish("StatusMountFailed");
                            AppendLog("[LTFS] Mount did not succeed — check log above for details.");
                            await ShowOperationFailureAsync(
                                Loc.Get("OpMountFailedTitle"),
                                Loc.Get("OpFormatMountFailedBody"));
                        }
                    }
                    catch (Exception mountEx)
                    {
                        // A mount exception is handled here, so it shows a dialog and never
                        // reaches the outer catch, which only logs.
                        drive.StatusText        = Loc.Get("StatusError");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                        AppendLog($"[LTFS MOUNT ERROR] {mountEx.Message}");
                        await ShowOperationFailureAsync(Loc.Get("OpMountFailedTitle"), string.Format(Loc.Get("OpMountAfterFormatErrorBodyFormat"), mountEx.Message));
                    }
                    finally
                    {
                        // Clears busy as soon as the mount ends; the outer finally then clears it
                        // again and queues one more refresh.
                        drive.IsBusy = false;
                        DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the format, readiness polling, MAM reads or the prompts ends up
            // here: the message is logged, the status becomes the error text, and no dialog is
            // shown.
            drive.StatusText        = Loc.Get("StatusError");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
            AppendLog($"[FORMAT ERROR] {ex.Message}");
        }
        finally
        {
            // Runs on every exit from the try, including the cancel return after the retry prompt,
            // so busy is always cleared once mkltfs has been attempted.
            drive.IsBusy = false;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
        }
    }
}
