/*
 * Manages the log pane and what the window shows for the selected drive. AppendLog writes each
 * line to LogManager, then queues UI work that timestamps it, colours it and adds it to LogText
 * and the compact bar; the pop-out window copies those paragraphs. Selecting a drive in
 * DriveListView sets its IsSelected flag, then RefreshButtonStates, UpdateRightPanel and the mount
 * and load card updaters derive control state from the TapeDrive's flags. The eject and
 * load/unload handlers mark the drive busy, await LTFS or rensara-tapediag commands, and update
 * the tape flags and status text. They then re-run TUR and, in finally, clear IsBusy and queue the
 * button refreshes. _showingDriveTab keeps the chosen tab across drive selections.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RalviTix.Models;
using RalviTix.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;

namespace RalviTix
{
    partial class MainWindow
    {
        #region Pop-out log window
        /// <summary>
        /// Opens an 800x500 window holding a copy of the log pane as it is now. The paragraphs are
        /// copied once, so lines appended later do not appear in the pop-out. Any failure while
        /// building it is logged as a warning rather than escaping the click handler.
        /// </summary>
        private void PopOutLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirror the inline log content in a resizable window
                var popoutWindow = new Window { Title = Loc.Get("RalvitixCommandOutput") };
                popoutWindow.AppWindow.Resize(new Windows.Graphics.SizeInt32 { Width = 800, Height = 500 });

                var richTextBlock = new RichTextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    Margin = new Thickness(12),
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                };

                // Clone paragraphs from main log
                foreach (var block in LogText.Blocks)
                {
                    // Only Paragraph blocks and Run inlines are copied and anything else is
                    // skipped; AppendLog adds only a Paragraph holding one Run.
                    if (block is Microsoft.UI.Xaml.Documents.Paragraph para)
                    {
                        var newPara = new Microsoft.UI.Xaml.Documents.Paragraph();
                        foreach (var inline in para.Inlines)
                        {
                            if (inline is Microsoft.UI.Xaml.Documents.Run run)
                            {
                                var newRun = new Microsoft.UI.Xaml.Documents.Run { Text = run.Text };
                                // Runs that AppendLog left uncoloured get no Foreground here
                                // either, so they keep the text block's default colour.
                                if (run.Foreground != null) newRun.Foreground = run.Foreground;
                                newPara.Inlines.Add(newRun);
                            }
                        }
                        richTextBlock.Blocks.Add(newPara);
                    }
                }

                // The ScrollViewer lets the copied log scroll once it is taller than the window.
                popoutWindow.Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
                {
                    Content = richTextBlock,
                    VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto
                };
                popoutWindow.Activate();
            }
            catch (Exception ex)
            {
                AppendLog($"[warn] Could not open log window: {ex.Message}");
            }
        }
        #endregion

        #region Log — Reveal in Explorer
        private void RevealLogButton_Click(object sender, RoutedEventArgs e)
        {
            // LogManager may not have a file yet; a null path or a file that no longer exists both
            // lead to the info line below.
            string? path = LogManager.CurrentLogFilePath;
            if (path != null && File.Exists(path))
            {
                // Process.Start can throw if Explorer cannot be launched; the error is sent to the
                // log instead.
                try
                {
                    // /select, highlights the file in Windows Explorer
                    Process.Start("explorer.exe", $"/select,\"{path}\"");
                }
                catch (Exception ex)
                {
                    AppendLog($"[warn] Could not reveal log file: {ex.Message}");
                }
            }
            else
            {
                AppendLog("[info] No log file available yet.");
            }
        }
        #endregion

        #region Log + panel visibility helpers
        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the pane only; the log file keeps every line.
            LogText.Blocks.Clear();
            // The compact bar is blanked too, so it does not keep showing a line that is gone from
            // the pane.
            LogLastMessage.Text = "";
        }

        private void LogToggleButton_Click(object sender, RoutedEventArgs e)
        {
            _logPanelOpen = !_logPanelOpen;
            LogPanel.Visibility = _logPanelOpen ? Visibility.Visible : Visibility.Collapsed;
            LogChevron.Glyph = _logPanelOpen ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
            // The setting is stored as the lowercase strings "true" or "false".
            SaveAppSetting("logPanelOpen", _logPanelOpen.ToString().ToLower());
        }

        /// <summary>
        /// Swaps the drive list for the empty-state panel. For example, 3 drives shows the list and
        /// a badge reading "3", while 0 shows EmptyState and hides the badge; a negative count is
        /// handled like zero.
        /// </summary>
        private void UpdateDriveListVisibility(int driveCount)
        {
            bool hasDrives = driveCount > 0;
            DriveListView.Visibility = hasDrives ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Visibility = hasDrives ? Visibility.Collapsed : Visibility.Visible;
            if (hasDrives)
            {
                DriveCountBadge.Visibility = Visibility.Visible;
                DriveCountText.Text = driveCount.ToString();
            }
            else
            {
                DriveCountBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills the right panel for the given drive, or hides its parts for null. With no drive,
        /// both tab contents collapse and the method returns before the metric, banner and MAM
        /// updaters run, so those updaters only get a non-null drive from here.
        /// </summary>
        private void UpdateRightPanel(TapeDrive? drive)
        {
            // The summary bar, tab toggle bar and Drive tab content are visible whenever a
            // drive is selected.
            bool hasDrive = drive != null;
            DriveSummaryBar.Visibility = hasDrive ? Visibility.Visible : Visibility.Collapsed;
            TabToggleBar.Visibility = hasDrive ? Visibility.Visible : Visibility.Collapsed;
            NoDrivePanel.Visibility = hasDrive ? Visibility.Collapsed : Visibility.Visible;

            if (drive == null)
            {
                DriveTabContent.Visibility = Visibility.Collapsed;
                TapeTabContent.Visibility = Visibility.Collapsed;
                return;
            }

            // The summary bar shows the model, firmware revision, serial and current status, read
            // straight from the drive's properties.
            SummaryModel.Text = drive.DisplayName;
            SummaryFirmware.Text = drive.Revision;
            SummarySerial.Text = drive.SerialNumber;
            SummaryStatus.Text = drive.StatusText;

            UpdateMetricPanel(drive);
            UpdateTapeMetricPanel(drive);
            UpdateStatusBanner(drive);
            UpdateMamDisclosure(drive);

            // Update Full Write subtitle with drive-generation–specific duration
            if (drive != null)
            {
                // The localized format takes one argument: the duration text that
                // FullWriteDuration returns for the drive's generation label.
                FullWriteSubtitle.Text = string.Format(Loc.Get("FullWriteSubtitleFormat"),
                    FullWriteDuration(drive.GenerationLabel));
            }

            // Re-apply the selected tab so content visibility is correct for the newly selected drive
            SetActiveTab(_showingDriveTab);
        }

        /// <summary>
        /// Both tab buttons go through SetActiveTab, which also stores the choice in
        /// _showingDriveTab so UpdateRightPanel can restore it.
        /// </summary>
        private void DriveTabButton_Click(object sender, RoutedEventArgs e) => SetActiveTab(true);

        private void TapeTabButton_Click(object sender, RoutedEventArgs e) => SetActiveTab(false);

        /// <summary>
        /// Shows the Drive tab (drive cards) or the Tape tab (tape cards and the MAM panel) and
        /// remembers the choice across drive selections; the active tab's button is accented.
        /// </summary>
        private void SetActiveTab(bool showDriveTab)
        {
            _showingDriveTab = showDriveTab;
            DriveTabContent.Visibility = showDriveTab ? Visibility.Visible : Visibility.Collapsed;
            TapeTabContent.Visibility = showDriveTab ? Visibility.Collapsed : Visibility.Visible;
            // The MAM panel shows only on the Tape tab and only while the list has a selected
            // drive. SelectedDrive reads the list itself, so the test follows the list's current
            // item rather than a drive passed in.
            MamDisclosurePanel.Visibility = showDriveTab || SelectedDrive() == null ? Visibility.Collapsed : Visibility.Visible;
            // The indexer lookup and cast need AccentButtonStyle to exist as a Style in the
            // application resources. Setting Style to null puts the inactive tab button back on
            // its default style.
            var accent = (Style)Application.Current.Resources["AccentButtonStyle"];
            DriveTabButton.Style = showDriveTab ? accent : null;
            TapeTabButton.Style = showDriveTab ? null : accent;
        }
        #endregion

        #region Log bar
        private void UpdateLogBar(string message)
        {
            // Trimming removes leading and trailing spaces and newlines so the single-line bar
            // shows only the text; AppendLog queues this only for non-blank lines.
            LogLastMessage.Text = message.Trim();
        }
        #endregion

        #region Eject button
        private async void EjectButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selected drive.
            var drive = SelectedDrive();
            if (drive == null) return;

            // The same button serves as the unmount toggle while a tape is mounted, so the click
            // is handed to MountButton_Click unchanged.
            if (drive.IsMounted)
            {
                // Drive is mounted — the button acts as the mount/unmount toggle.
                MountButton_Click(sender, e);
                return;
            }

            // Not mounted — eject via the LTFS drive letter when one is assigned,
            // otherwise fall back to a raw SCSI unload through rensara-tapediag.
            if (!drive.TapePresent)
            {
                AppendLog("[EJECT] No tape in drive.");
                return;
            }

            // The drive is marked busy before the first await, so the queued refresh sees canAct
            // as false and disables this drive's action buttons while the eject runs.
            drive.IsBusy = true;
            drive.ActiveOperation = ActiveOperation.Eject;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(drive));
            drive.StatusText = Loc.Get("StatusEjecting");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusEjecting");

            try
            {
                // The cached MountedDriveLetter is used first. Without it, LTFS is asked for its
                // drive list and a drive is matched by serial, trimmed and compared without case,
                // so "ABC123 " matches "abc123".
                string? letter = drive.MountedDriveLetter;
                if (string.IsNullOrEmpty(letter))
                {
                    AppendLog("[EJECT] Querying LtfsCmdDrives for drive letter assignment…");
                    var (drives, _) = await LTFSService.GetDrivesAsync(line => AppendLog(line), drive.NewCancellationToken());
                    var ltDrive = drives.FirstOrDefault(d =>
                        d.Serial.Trim().Equals(drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));
                    // A matching drive with a blank Assigned value counts as having no letter,
                    // which leads to the raw SCSI fallback below.
                    if (ltDrive != null && !string.IsNullOrWhiteSpace(ltDrive.Assigned))
                        letter = ltDrive.Assigned.Trim();
                }

                if (!string.IsNullOrEmpty(letter))
                {
                    AppendLog($"[EJECT] {letter}: → LtfsCmdEject + LtfsCmdUnassign");
                    var (ok, _) = await LTFSService.EjectAsync(letter, line => AppendLog(line), drive.NewCancellationToken());
                    // On success every tape flag is cleared so the UI stops showing a cartridge.
                    // After an 800 ms pause, the TUR-and-refresh pass decides whether a tape is
                    // still present, and the final status follows that result rather than assuming
                    // the drive is empty.
                    if (ok)
                    {
                        drive.MountedDriveLetter = null;
                        drive.TapeLoaded = false;
                        drive.TapePresent = false;
                        drive.TurReady = false;
                        drive.VolumeLabel = null;
                        drive.MamData = null;
                        drive.StatusText = Loc.Get("StatusEjectedChecking");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusEjectedChecking");
                        AppendLog("[EJECT] Cartridge ejected.");
                        await Task.Delay(800);
                        await RunTurThenRefreshAsync(drive, drive.NewCancellationToken());
                        drive.StatusText = drive.TapePresent ? Loc.Get("StatusTapePresent") : Loc.Get("StatusNoTapeInDrive");
                        drive.StatusTextEnglish = drive.TapePresent ? Loc.GetEnglish("StatusTapePresent") : Loc.GetEnglish("StatusNoTapeInDrive");
                        return;
                    }
                    // An LTFS eject failure does not fall through to the raw unload; it reports
                    // the failure and returns.
                    drive.StatusText = Loc.Get("StatusEjectFailed");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusEjectFailed");
                    AppendLog("[EJECT] LtfsCmdEject reported failure.");
                    await ShowOperationFailureAsync(Loc.Get("OpEjectFailedTitle"), Loc.Get("OpEjectIncompleteBody"));
                    return;
                }

                // Fallback: no LTFS drive letter assigned — raw SCSI unload via rensara-tapediag.
                AppendLog("[EJECT] No LTFS drive letter assigned — falling back to rensara-tapediag unload.");

                var (exitCode, _) = await DiagProcess.RensaraTapediagUnloadAsync(
                    drive,
                    line => AppendLog(line),
                    drive.NewCancellationToken());

                // Only exit code 0 counts as success; any other code is logged and put into the
                // failure dialog text.
                if (exitCode == 0)
                {
                    drive.MountedDriveLetter = null;
                    drive.TapeLoaded = false;
                    drive.TapePresent = false;
                    drive.TurReady = false;
                    drive.VolumeLabel = null;
                    drive.MamData = null;
                    drive.StatusText = Loc.Get("StatusEjectedChecking");
                    drive.StatusTextEnglish = Loc.GetEnglish("StatusEjectedChecking");
                    AppendLog("[EJECT] Cartridge ejected (raw SCSI).");
                    await Task.Delay(800);
                    await RunTurThenRefreshAsync(drive, drive.NewCancellationToken());
                    drive.StatusText = drive.TapePresent ? Loc.Get("StatusTapePresent") : Loc.Get("StatusNoTapeInDrive");
                    drive.StatusTextEnglish = drive.TapePresent ? Loc.GetEnglish("StatusTapePresent") : Loc.GetEnglish("StatusNoTapeInDrive");
                    return;
                }

                drive.StatusText = Loc.Get("StatusEjectFailed");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusEjectFailed");
                AppendLog($"[EJECT] rensara-tapediag unload failed (exit {exitCode}).");
                await ShowOperationFailureAsync(Loc.Get("OpEjectFailedTitle"),
                    string.Format(Loc.Get("OpEjectFailedBodyFormat"), exitCode));
            }
            catch (Exception ex)
            {
                // An exception from the letter query, the eject or the unload ends here. The drive
                // shows StatusError and the exception message appears in the failure dialog.
                drive.StatusText = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[EJECT ERROR] {ex.Message}");
                await ShowOperationFailureAsync(Loc.Get("OpEjectFailedTitle"),
                    string.Format(Loc.Get("OpEjectErrorBodyFormat"), ex.Message));
            }
            finally
            {
                // Runs after every path through the try, including the early returns, so IsBusy is
                // cleared. The mount and load card texts are refreshed with the buttons because
                // the tape flags may have changed.
                drive.IsBusy = false;
                DispatcherQueue.TryEnqueue(() =>
                {
                    RefreshButtonStates(drive);
                    UpdateMountButton(drive);
                    UpdateItdtLoadButton(drive);
                });
            }
        }
        #endregion

        #region Load / unload button
        /// <summary>
        /// Threads a seated tape (rensara-tapediag load) or unthreads a loaded one (unload), the
        /// direction UpdateItdtLoadButton shows on the card; a load also reads health and MAM.
        /// </summary>
        private async void ItdtLoadUnloadButton_Click(object sender, RoutedEventArgs e)
        {
            var drive = SelectedDrive();
            if (drive == null) return;

            // The direction is fixed from TapeLoaded at click time. For example, TapeLoaded true
            // gives tag "UNLOAD", StatusUnloading and the unload command; false gives "LOAD" and
            // the load command.
            bool unload = drive.TapeLoaded;
            string tag = unload ? "UNLOAD" : "LOAD";
            drive.IsBusy = true;
            drive.ActiveOperation = unload ? ActiveOperation.Unload : ActiveOperation.Load;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(drive));
            drive.StatusText = Loc.Get(unload ? "StatusUnloading" : "StatusLoadingTape");
            drive.StatusTextEnglish = Loc.GetEnglish(unload ? "StatusUnloading" : "StatusLoadingTape");
            // The log line echoes the command form, for example "[LOAD] tape0 →
            // rensara-tapediag.exe load" followed by the drive's DeviceArg.
            AppendLog($"[{tag}] tape{drive.TapeIndex} → rensara-tapediag.exe {tag.ToLowerInvariant()} {drive.DeviceArg}");

            try
            {
                var (exitCode, _) = unload
                    ? await DiagProcess.RensaraTapediagUnloadAsync(drive, line => AppendLog(line), drive.NewCancellationToken())
                    : await DiagProcess.RensaraTapediagLoadAsync(drive, line => AppendLog(line), drive.NewCancellationToken());
                // A non-zero exit leaves the tape flags as they were and shows no dialog; the
                // finally block still clears IsBusy.
                if (exitCode != 0)
                {
                    drive.StatusText = Loc.Get(unload ? "StatusUnloadFailed" : "StatusLoadFailed");
                    drive.StatusTextEnglish = Loc.GetEnglish(unload ? "StatusUnloadFailed" : "StatusLoadFailed");
                    AppendLog($"[{tag}] rensara-tapediag {tag.ToLowerInvariant()} failed (exit {exitCode}).");
                    return;
                }

                // The cartridge stays in the drive either way; TUR and the LTFS status then give
                // the definitive state.
                drive.TapePresent = true;
                drive.TapeLoaded = !unload;
                // An unthreaded tape no longer answers TUR as ready.
                if (unload) drive.TurReady = false;
                // The interim status, shown until TUR runs, is "tape present" after an unload and
                // "present, not mounted" after a load.
                drive.StatusText = Loc.Get(unload ? "StatusTapePresent" : "StatusTapePresentNotMounted");
                drive.StatusTextEnglish = Loc.GetEnglish(unload ? "StatusTapePresent" : "StatusTapePresentNotMounted");
                AppendLog(unload ? "[UNLOAD] Tape unloaded." : "[LOAD] Tape loaded.");
                await RunTurThenRefreshAsync(drive, drive.NewCancellationToken());

                // Health and MAM are read only after a load on an approved drive. The two fetches
                // run one after the other, and ApplyHealthFetchResult receives both results
                // together.
                if (!unload && drive.IsRensaraApproved)
                {
                    var health = await DiagProcess.FetchHealthAsync(drive, drive.NewCancellationToken());
                    var mam = await DiagProcess.FetchMamAttributesAsync(drive, drive.NewCancellationToken());
                    ApplyHealthFetchResult(drive, health, mam);
                }
            }
            catch (Exception ex)
            {
                drive.StatusText = Loc.Get("StatusError");
                drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
                AppendLog($"[{tag} ERROR] {ex.Message}");
            }
            finally
            {
                drive.IsBusy = false;
                // The full drive-control refresh is queued after IsBusy is cleared, so it sees the
                // drive as free.
                DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Logs and returns true if the drive's itdt device address hasn't been
        /// resolved yet, so callers never pass a null/empty address on.
        /// </summary>
        private bool HbtlUnresolved(TapeDrive drive, string tag)
        {
            // Returns false as soon as ItdtDeviceArg is non-null. Otherwise it logs the caller's
            // tag and the drive serial, asks for a drive scan, and returns true so the caller can
            // stop.
            if (drive.ItdtDeviceArg != null) return false;
            AppendLog($"[{tag}] Cannot run: itdt device address not resolved for " +
                      $"S/N:{drive.SerialNumber}. " +
                      "Scan for drives to resolve via itdt.");
            return true;
        }
        #endregion

        #region Drive / LTFS stack selection
        private void DriveListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a non-TapeDrive item gives null, which flows on into the
            // refreshes as "no drive".
            var drive = DriveListView.SelectedItem as TapeDrive;
            // Every listed drive gets IsSelected set, so at most one drive carries the flag;
            // OfType skips items that are not TapeDrive.
            foreach (var d in DriveListView.Items.OfType<TapeDrive>())
                d.IsSelected = (d == drive);
            RefreshButtonStates(drive);
            UpdateRightPanel(drive);
            // The card-text updaters dereference the drive, so they run only when one is selected.
            if (drive != null)
            {
                UpdateMountButton(drive);
                UpdateItdtLoadButton(drive);
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not a TapeDrive.
        /// </summary>
        private TapeDrive? SelectedDrive()
        {
            return DriveListView.SelectedItem as TapeDrive;
        }

        private void UpdateMountButton(TapeDrive drive)
        {
            // Sync both the toolbar mount button and Tape tab card
            MountTitle.Text        = drive.MountLabel;
            TapeTabMountTitle.Text = drive.MountLabel;
            // The toolbar card and the Tape tab card get the same title and subtitle, chosen by
            // IsMounted, so they cannot disagree.
            var mountSub = drive.IsMounted
                ? Loc.Get("MountSubtitleSyncUnmountLtfs")
                : Loc.Get("MountLtfsFilesystemPlain");
            MountSubtitle.Text        = mountSub;
            TapeTabMountSubtitle.Text = mountSub;
        }
        private void UpdateItdtLoadButton(TapeDrive drive)
        {
            // The card title flips between "Load tape" and "Unload tape" based on TapeLoaded.
            var title    = drive.TapeLoaded ? Loc.Get("UnloadTapeTitle") : Loc.Get("LoadTapeTitlePlain");
            // The subtitle has three cases: a loaded tape gets the retract text; a present but
            // unloaded tape gets the thread-and-read-health text; no tape asks for one to be
            // inserted.
            var subtitle = drive.TapeLoaded
                ? Loc.Get("RetractTapeKeepInDrive")
                : (drive.TapePresent ? Loc.Get("ThreadTapeReadHealthDataPlain") : Loc.Get("InsertTapeFirst"));
            LoadUnloadTitle.Text        = title;
            LoadUnloadSubtitle.Text     = subtitle;
            TapeTabLoadTitle.Text       = title;
            TapeTabLoadSubtitle.Text    = subtitle;
        }
        #endregion

        #region Logging
        private void AppendLog(string line)
        {
            // Only the UI updates are queued to the window's DispatcherQueue;
            // LogManager.AppendLine runs on the caller's thread and gets the line without a
            // timestamp.
            LogManager.AppendLine(line);

            // Update compact bar with last meaningful line (skip empty / whitespace-only lines)
            if (!string.IsNullOrWhiteSpace(line))
            {
                DispatcherQueue.TryEnqueue(() => UpdateLogBar(line));
            }

            // Build a Paragraph with a coloured Run, then enqueue on the UI thread
            DispatcherQueue.TryEnqueue(() =>
            {
                // Determine colour — green for pass, red for fail/error, amber for warning
                Windows.UI.Color? colour = null;
                // Matching works on the upper-cased line and tests green, then red, then amber, so
                // the first group that matches wins. For example, "Test completed with errors"
                // contains "COMPLETE" and turns green even though " ERROR" also matches.
                var upper = line.ToUpperInvariant();
                if (upper.Contains("PASSED") || upper.Contains(": PASS") || upper.Contains("COMPLETE") ||
                    upper.Contains("SUCCESSFULLY") || upper.Contains("UP TO DATE") || upper.Contains("✓") || upper.Contains("→ RENSARA") || upper.Contains("→ GOOD"))
                    colour = Microsoft.UI.ColorHelper.FromArgb(255, 16, 124, 16);   // #107C10 green
                else if (upper.Contains("FAILED") || upper.Contains(": FAIL") || upper.Contains(" ERROR") || upper.Contains("[ERROR") ||
                         upper.Contains("ABORTING") || upper.Contains("FAULT DETECTED"))
                    colour = Microsoft.UI.ColorHelper.FromArgb(255, 200, 0, 0);     // #C80000 red
                else if (upper.Contains("WARNING") || upper.Contains("WARN") || upper.Contains("NOT FOUND") || upper.Contains("MISSING") || upper.Contains("NON-RENSARA") || upper.Contains("⚠"))
                    colour = Microsoft.UI.ColorHelper.FromArgb(255, 192, 112, 0);   // #C07000 amber

                // The pane shows local time to the millisecond, for example "14:05:09.123"
                // followed by two spaces and the line.
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");

                var run = new Microsoft.UI.Xaml.Documents.Run { Text = $"{timestamp}  {line}" };
                if (colour.HasValue)
                    run.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(colour.Value);

                // A zero margin and a fixed 16 px block line height keep log lines tightly and
                // evenly spaced.
                var para = new Microsoft.UI.Xaml.Documents.Paragraph
                {
                    Margin = new Thickness(0),
                    LineStackingStrategy = Microsoft.UI.Xaml.LineStackingStrategy.BlockLineHeight,
                    LineHeight = 16
                };
                para.Inlines.Add(run);
                LogText.Blocks.Add(para);

                // Scrolls to the bottom after each added line so the newest entry stays in view.
                LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null, disableAnimation: true);
            });
        }
        #endregion

        #region Button state
        /// <summary>
        /// Sets every action control from the drive's flags, the LTFS install state and whether
        /// itdt.exe exists. There are three paths: no drive disables everything; an unapproved
        /// drive keeps only unmount, eject and log retrieval; an approved drive gets the full
        /// rules.
        /// </summary>
        private void RefreshButtonStates(TapeDrive? drive)
        {
            if (drive == null)
            {
                // Toolbar buttons are disabled and dimmed to 0.35 here. The card buttons below are
                // only disabled, and SetActionCardOpacity runs afterwards.
                foreach (var b in new[] { TbLoadUnloadButton, TbMountButton,
                    TbEjectButton, TbFormatButton, TbCheckRepairButton, TbRunTestButton, TbHostValidationButton,
                    TbFullWriteButton, TbRetrieveLogButton, TbFirmwareUpgradeButton })
                { b.IsEnabled = false; b.Opacity = 0.35; }
                TurButton.IsEnabled = false;
                DevInfoButton.IsEnabled = false;
                ItdtDevInfoButton.IsEnabled = false;
                ItdtLoadUnloadButton.IsEnabled = false;
                TapeTabLoadUnloadButton.IsEnabled = false;
                MountButton.IsEnabled = false;
                TapeTabMountButton.IsEnabled = false;
                EjectButton.IsEnabled = false;
                FormatButton.IsEnabled = false;
                CheckRepairButton.IsEnabled = false;
                RunTestButton.IsEnabled = false;
                HostValidationButton.IsEnabled = false;
                FullWriteButton.IsEnabled = false;
                RetrieveLogButton.IsEnabled = false;
                FirmwareUpgradeButton.IsEnabled = false;
                ResetTdsButton.IsEnabled = false;
                ResetTdsButton.Visibility = Visibility.Collapsed;
                SetActionCardOpacity();
                UpdateStatusBanner(null);
                UpdateButtonSpinners(null);
                return;
            }

            bool driveSelected  = drive != null;
            // The null case returned above, so the null-forgiving operator holds here.
            bool notBusy        = !drive!.IsBusy;
            bool canAct         = driveSelected && notBusy;
            bool ltfsInstalled  = LTFSService.IsInstalled;
            bool canUnmount     = canAct && drive.IsMounted;
            // itdt.exe must be present for any operation that runs against the drive via itdt.exe.
            bool itdtPresent    = System.IO.File.Exists(Services.DiagProcess.ItdtPath);

            // TUR and device info only need a selected drive that is not busy; the itdt device
            // info also needs itdt.exe on disk.
            TurButton.IsEnabled            = canAct;
            DevInfoButton.IsEnabled        = canAct;
            ItdtDevInfoButton.IsEnabled    = canAct && itdtPresent;
            // canLoad and canUnload exclude each other through TapeLoaded, and both are false
            // while mounted. For example, a tape that is present, unloaded and unmounted on a
            // drive that is not busy gives canLoad true and canUnload false.
            bool canLoad = canAct && drive.TapePresent && !drive.TapeLoaded && !drive.IsMounted;
            bool canUnload = canAct && drive.TapeLoaded && !drive.IsMounted;
            // Card serves both directions: insert mode requires a tape inserted; unload
            // mode requires a loaded tape. The card title flips between "Load tape"
            // and "Unload tape" via UpdateItdtLoadButton().
            ItdtLoadUnloadButton.IsEnabled = canLoad || canUnload;
            TapeTabLoadUnloadButton.IsEnabled = canLoad || canUnload;

            // Mount needs a tape present and LTFS installed; unmount needs a mounted tape.
            bool mountCanRun = canAct && drive.TapePresent && !drive.IsMounted && ltfsInstalled;
            // mountCanRun needs an unmounted drive and canUnmount needs a mounted one, so at most
            // one of them is true for a given drive.
            MountButton.IsEnabled          = mountCanRun || canUnmount;
            TapeTabMountButton.IsEnabled   = mountCanRun || canUnmount;
            // Eject is hidden while the tape is mounted.
            EjectButton.Visibility         = (driveSelected && drive.IsMounted)
                                             ? Visibility.Collapsed : Visibility.Visible;
            // Eject is enabled only for a present, unmounted tape on a drive that is not busy.
            EjectButton.IsEnabled          = canAct && drive.TapePresent && !drive.IsMounted;

            // driveSelected is always true at this point, so approval rests entirely on
            // IsRensaraApproved; the null branch of this test never runs.
            bool rensaraApproved = !driveSelected || drive.IsRensaraApproved;
            if (!rensaraApproved)
            {
                // ── Drive not approved: only unmount, eject and log retrieval stay available.
                TurButton.IsEnabled               = false;
                DevInfoButton.IsEnabled           = false;
                ItdtDevInfoButton.IsEnabled       = false;
                ItdtLoadUnloadButton.IsEnabled    = false;
                TapeTabLoadUnloadButton.IsEnabled = false;
                bool unmountOnly = canAct && drive.IsMounted;
                MountButton.IsEnabled             = unmountOnly;
                TapeTabMountButton.IsEnabled      = unmountOnly;
                EjectButton.Visibility            = (driveSelected && drive.IsMounted) ? Visibility.Collapsed : Visibility.Visible;
                EjectButton.IsEnabled             = canAct && drive.TapePresent && !drive.IsMounted;
                FormatButton.IsEnabled            = false;
                CheckRepairButton.IsEnabled       = false;
                RunTestButton.IsEnabled           = false;
                HostValidationButton.IsEnabled    = false;
                FullWriteButton.IsEnabled         = false;
                // Log retrieval keeps the same rule it has on the approved path below.
                RetrieveLogButton.IsEnabled       = canAct && !drive.IsMounted && itdtPresent;
                FirmwareUpgradeButton.IsEnabled   = false;
                ResetTdsButton.IsEnabled          = false;
                ResetTdsButton.Visibility         = Visibility.Collapsed;
                SetActionCardOpacity();
                // Approval is passed as false, so the toolbar follows the restricted rules.
                SyncToolbarButtons(drive, canLoad, canUnload, mountCanRun, canUnmount, false, canAct, ltfsInstalled, itdtPresent);
                UpdateStatusBanner(drive);
                UpdateButtonSpinners(drive);
                return;
            }

            // Format does not check IsMounted, while check/repair needs an unmounted tape and
            // ltfsck to be present.
            FormatButton.IsEnabled          = canAct && drive.TapePresent && ltfsInstalled;
            CheckRepairButton.IsEnabled     = canAct && drive.TapePresent && !drive.IsMounted && LTFSService.LtfsckPresent;

            // Run Test, Host Validation, Full Write, and Retrieve Log are gated by itdt.exe presence.
            bool testButtonsCanRun = canAct && !drive.IsMounted && itdtPresent;
            RunTestButton.IsEnabled         = testButtonsCanRun;
            HostValidationButton.IsEnabled  = testButtonsCanRun;
            FullWriteButton.IsEnabled       = testButtonsCanRun;
            RetrieveLogButton.IsEnabled     = canAct && !drive.IsMounted && itdtPresent;
            // Firmware upgrade allows a seated but unthreaded cartridge; only a loaded or mounted
            // tape blocks it.
            FirmwareUpgradeButton.IsEnabled = canAct && !drive.TapeLoaded && !drive.IsMounted && itdtPresent;

            // Reset TDS is visible on every LTO-9 drive but enabled only when the drive is not
            // busy, has a loaded and unmounted tape, and itdt.exe exists. For example, an LTO-9
            // drive with a seated, unloaded tape shows the button disabled.
            bool resetTdsVisible = canAct && drive.IsLto9 && drive.TapeLoaded && !drive.IsMounted;
            ResetTdsButton.IsEnabled    = resetTdsVisible && itdtPresent;
            ResetTdsButton.Visibility   = (driveSelected && drive.IsLto9) ? Visibility.Visible : Visibility.Collapsed;

            SetActionCardOpacity();
            // The toolbar receives the flags computed above, so it matches the card buttons; the
            // tape metrics are redrawn only on this approved path.
            SyncToolbarButtons(drive, canLoad, canUnload, mountCanRun, canUnmount, rensaraApproved, canAct, ltfsInstalled, itdtPresent);
            UpdateTapeMetricPanel(drive);
            UpdateStatusBanner(drive);
            UpdateButtonSpinners(drive);
        }
        #endregion
    }
}
