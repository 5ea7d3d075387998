/*
 * Runs a tape's consistency check and repair as a chain of modal ContentDialogs, and also
 * refreshes a drive's health and MAM data after a poll. DriveCheckRepair_Click shows a progress
 * dialog while the check runs on the thread pool, then a results dialog with errors,
 * recommendations and warnings. Confirming Repair moves to RunListRollbackPoints, which scans for
 * rollback points and lets the user pick a generation, and then to RunExecuteRepair, which rolls
 * back, reloads, remounts and offers a drive reset. Each long step pairs a background task with a
 * done flag, and an Opened handler hides the progress dialog if the work finished before it
 * opened. Log lines and UI changes from background work go through DispatcherQueue.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// The method is async void, so an exception would reach the synchronization context
        /// unobserved. The catch turns a failed delay or alert dialog into a log line instead.
        /// </summary>
        private async void ShowHeadFaultAfterDelay(TapeDrive drive)
        {
            try
            {
                await Task.Delay(2000); // wait 2s before prompting the user
                await ShowHeadFaultAlertAsync(drive);
            }
            catch (Exception ex) { AppendLog($"[POLL] Head fault dialog failed: {ex.Message}"); }
        }

        /// <summary>
        /// Fetches the MAM and health data for a given drive and applies the results.
        /// Called after device polls
        /// </summary>
        /// <param name="drive">Drive whose data is refreshed.</param>
        private async void FetchAndApplyHealth(TapeDrive drive)
        {
            try
            {
                // The health and MAM fetches run one after the other, so the MAM fetch starts only
                // after health returns. If the health fetch throws, MAM is not fetched at all.
                // CancellationToken.None means nothing here can cancel either fetch.
                var health = await DiagProcess.FetchHealthAsync(drive, CancellationToken.None);
                var mam    = await DiagProcess.FetchMamAttributesAsync(drive, CancellationToken.None);
                // The drive properties are assigned through the dispatcher queue, so the drive and
                // its panels change on the UI thread whichever thread the awaits resumed on.
                DispatcherQueue.TryEnqueue(() =>
                {
                    drive.HealthData      = health;
                    drive.MamData         = mam;
                    drive.IsHealthFetching = false;
                    // Derive LTO-9 optimisation status from MAM media optimisation progress
                    if (mam?.MediaOptRaw != null && drive.IsLto9)
                    {
                        // Raw progress 0 maps to NotNeeded, 1 to Needed and 2 to InProgress, and
                        // any other value falls back to NotNeeded. When MediaOptRaw is null or the
                        // drive is not LTO-9, MediaOptStatus keeps its earlier value.
                        drive.MediaOptStatus = mam.MediaOptRaw.Value switch
                        {
                            0 => TapeDrive.OptimisationStatus.NotNeeded,
                            1 => TapeDrive.OptimisationStatus.Needed,
                            2 => TapeDrive.OptimisationStatus.InProgress,
                            _ => TapeDrive.OptimisationStatus.NotNeeded,
                        };
                    }
                    // Only the drive shown in the UI has its panels redrawn. Other drives get the
                    // new data silently, and it appears once they are selected.
                    if (SelectedDrive() == drive)
                    {
                        UpdateMetricPanel(drive);
                        UpdateTapeMetricPanel(drive);
                    }
                });
            }
            catch (IOException)
            {
                // An IOException is treated as a cancelled fetch. The fetching flag is cleared
                // first, then the cancellation popup is offered.
                ReleaseHealthFetchingFlag(drive);
                HandleHealthFetchCancellation(drive);
            }
            catch (Exception ex)
            {
                // Any other failure clears the flag the same way and logs the message, prefixed
                // with the drive's device argument.
                ReleaseHealthFetchingFlag(drive);
                AppendLog($"[TapeUtils] {drive.DeviceArg}: {ex.Message}");
            }
        }

        /// <summary>
        /// Both catch paths in FetchAndApplyHealth use this so a failed fetch cannot leave the
        /// drive stuck in the fetching state. It runs on the UI thread and redraws only the metric
        /// panel, not the tape metric panel, for the selected drive.
        /// </summary>
        private void ReleaseHealthFetchingFlag(TapeDrive drive)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                drive.IsHealthFetching = false;
                if (SelectedDrive() == drive)
                    UpdateMetricPanel(drive);
            });
        }

        private async void HandleHealthFetchCancellation(TapeDrive drive)
        {
            // The setting is read with a default of false, so the popup shows unless the user has
            // opted out.
            if (LoadAppSetting("cancellationPopupDoNotShowAgain", false))
                return;

            // The dialog is built and shown from the dispatcher queue because this method can be
            // reached from a catch block that is not on the UI thread.
            DispatcherQueue.TryEnqueue(async () =>
            {
                var cancelledTitle = Loc.Get("CmdCancelledTitle");
                var okText         = Loc.Get("Ok");
                var dialog = new ContentDialog
                {
                    Title   = cancelledTitle,
                    Content = Loc.Get("CancelMessageMam"),
                    CloseButtonText = okText,
                    XamlRoot = ((FrameworkElement)Content).XamlRoot,
                };
                // ShowAsync throws when another ContentDialog is already open on the same
                // XamlRoot. In that case the cancellation notice is dropped without any message.
                try { await dialog.ShowAsync(); } catch { }
            });
        }

        // ── Drive operations ──────────────────────────────────────────────────────

        private async void DriveCheckRepair_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected drive the click does nothing.
            var drive = SelectedDrive();
            if (drive == null) return;

            // Phase 1: analysis dialog while the consistency check runs
            var checkDialog = new ContentDialog
            {
                Title   = Loc.Get("ConsistencyCheckFixOption"),
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = Loc.Get("ConsistencyCheckAnalyzing"), TextWrapping = TextWrapping.Wrap },
                        new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 1 },
                    }
                },
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot        = Content.XamlRoot
            };
            // The continuation's Hide can run before the dialog has opened. The Opened handler
            // then closes it as soon as it appears, so the await below does not wait on a check
            // that has already finished.
            bool checkDone = false;
            checkDialog.Opened += (_, _) =>
            {
                if (checkDone) { try { checkDialog.Hide(); } catch { } }
            };

            // Written by the thread-pool task and read only after ShowAsync returns. The dialog
            // closes only after the continuation has run or the user has pressed Cancel.
            LTFSService.ConsistencyCheckResult? checkResult = null;
            // The check runs on the thread pool. ContinueWith runs whether the task succeeded or
            // faulted, so the dialog is always dismissed. After a fault, checkResult stays null
            // and the error is logged.
            _ = Task.Run(async () =>
            {
                checkResult = await LTFSService.CheckConsistencyAsync(
                    drive,
                    line => DispatcherQueue.TryEnqueue(() => AppendLog(line)));
            }).ContinueWith(t => DispatcherQueue.TryEnqueue(() =>
            {
                checkDone = true;
                if (t.Exception != null) AppendLog($"[CHECK ERROR] {t.Exception.GetBaseException().Message}");
                try { checkDialog.Hide(); } catch { }
            }));

            // Pressing Cancel closes the dialog but does not stop the check task. If the check has
            // not finished by then, checkResult is still null and the method returns on the next
            // line.
            await checkDialog.ShowAsync();
            // Both a faulted or unfinished check (null) and an empty inconsistency list end the
            // flow with no results dialog.
            if (checkResult == null || checkResult.Inconsistencies.Count == 0) return;

            // Phase 2: recovery options dialog
            var r    = checkResult;
            // issueCount is never zero past the early return above.
            int issueCount      = r.Inconsistencies.Count;
            // generationCount feeds the header text only.
            int generationCount = r.Generations.Count;
            const double fontSize = 14.0;

            // Header: analysis result
            var headerTb = new TextBlock
            {
                FontSize     = fontSize,
                FontWeight   = Microsoft.UI.Text.FontWeights.Normal,
                FontStyle    = Windows.UI.Text.FontStyle.Italic,
                TextWrapping = TextWrapping.NoWrap
            };
            // isReady is computed from IsConsistent, not from the inconsistency count. A result with
            // entries but no issues still ends the flow before the recovery dialog is shown.
            bool isReady = r.IsConsistent;
            // errorCount counts only entries with IsError set. Warnings are left out of the header
            // total.
            int  errorCount = r.Inconsistencies.Count(i => i.IsError);
            // This call sets the Ready text and tooltip. The text is replaced just below, but the
            // tooltip stays the Ready callout in both branches.
            AttachCallout(headerTb,
                Loc.Get("ConsistencyCheckReady"),
                Loc.Get("ConsistencyCheckReadyCallout"),
                hasIssues: false);
            if (!r.IsConsistent)
            {
                // With 3 errors across 2 generations, the format string receives errors=3 and
                // generations=2.
                var analysisText = Loc.Format("ConsistencyCheckFound2",
                    new FormatArg("errors",      errorCount),
                    new FormatArg("generations", generationCount));
                headerTb.Text = analysisText;
            }
            else
                headerTb.Text = Loc.Get("ConsistencyCheckReady");

            // Errors section
            var errTb = new TextBlock
            {
                FontSize = fontSize, Margin = new Thickness(0, 20, 0, 4),
                FontWeight = Microsoft.UI.Text.FontWeights.Normal
            };
            // The errors callout receives the full check output as its details.
            AttachCallout(errTb,
                Loc.Get("ConsistencyCheckErrors"),
                Loc.Get("ConsistencyCheckErrorsCallout"),
                hasIssues:    !r.IsConsistent,
                withDetails:  true,
                details:      r.Output);

            // Errors use high-contrast text, adapted to the current app theme (light/dark)
            // so they stand out against the dialog background in both modes.
            bool light = ((FrameworkElement)Content).ActualTheme is ElementTheme.Light ||
                         (((FrameworkElement)Content).ActualTheme is ElementTheme.Default &&
                          Application.Current.RequestedTheme == ApplicationTheme.Light);
            // The brush is built once and shared by every error description Run in the loop below.
            var errBrush = new SolidColorBrush(
                light ? Windows.UI.Color.FromArgb(255, 192, 0, 0)   // Application red in light theme
                      : Windows.UI.Color.FromArgb(255, 255, 64, 64));// Bright red in dark theme

            // Only non-warning issues go into this panel. Warnings are listed in their own section
            // further down.
            var errorsPanel = new StackPanel();
            for (int idx = 0; idx < r.Inconsistencies.Count; idx++)
            {
                var issue = r.Inconsistencies[idx];
                // Any issue with IsWarning set is skipped here, even if it also has IsError set.
                if (issue.IsWarning) continue;
                var issueTb = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6), FontSize = fontSize
                };
                // The description is drawn in the theme-dependent red. A trailing space Run is
                // appended after the TextBlock has already been added to the panel.
                issueTb.Inlines.Add(new Run { Text = issue.Description, Foreground = errBrush });
                errorsPanel.Children.Add(issueTb);
                issueTb.Inlines.Add(new Run { Text = " " });
                var recPanel = new StackPanel();
                // With two or more recommendations, each becomes a radio choice. The group name
                // issue{idx} gives every issue its own group, so picking a choice in one issue
                // does not uncheck the others.
                if (issue.Recommendations.Count > 1)
                {
                    foreach (var rec in issue.Recommendations)
                    {
                        // The generation parsed from the recommendation text is compared with the
                        // issue's RecommendedGeneration to decide which radio starts checked. If
                        // none match, no radio in the group is checked.
                        int recGen = LTFSService.ParseRecommendationGeneration(rec);
                        var pan    = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 2, 0, 2) };
                        // The dot is black in light theme and white in dark theme. The white ring
                        // from GetAttentionRing is layered over it in the same Grid cell.
                        var dot  = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(light ? Windows.UI.Color.FromArgb(255, 0, 0, 0) : Windows.UI.Color.FromArgb(255, 255, 255, 255)), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
                        var ring = GetAttentionRing(10, Windows.UI.Color.FromArgb(255, 255, 255, 255));
                        pan.Children.Add(new Grid() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 0), Children = { dot, ring } });
                        pan.Children.Add(new TextBlock
                        {
                            Text = rec, TextWrapping = TextWrapping.Wrap,
                            FontSize = fontSize, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        });
                        var radio = new RadioButton
                        {
                            GroupName         = $"issue{idx}",
                            Content           = pan,
                            IsChecked         = recGen == issue.RecommendedGeneration,
                            Margin            = new Thickness(8, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center
                        };
                        recPanel.Children.Add(radio);
                    }
                }
                else
                {
                    // With one recommendation, or none, the text is shown plainly at 12pt with no
                    // radio. With none, this panel stays empty and the guard below keeps it out of
                    // the list.
                    var singlePanel = new StackPanel { Spacing = 4};
                    foreach (var rec in issue.Recommendations)
                    {
                        singlePanel.Children.Add(new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = rec, Margin = new Thickness(0, 0, 0, 2),
                            FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                        });
                    }
                    recPanel.Children.Add(singlePanel);
                }
                // An issue with no recommendations contributes only its description.
                if (issue.Recommendations.Count > 0) errorsPanel.Children.Add(recPanel);
            }

            // Warnings section
            var warnTb = new TextBlock
            {
                FontSize = fontSize, Margin = new Thickness(0, 12, 0, 4),
                FontWeight = Microsoft.UI.Text.FontWeights.Normal
            };
            // Warnings are gathered once so that the heading weight and the list below use the
            // same set.
            var warnIssues = r.Inconsistencies.Where(i => i.IsWarning).ToList();
            // The warnings heading becomes semibold only when warnings exist. It is added to the
            // dialog even when the list under it is empty.
            AttachCallout(warnTb,
                Loc.Get("ConsistencyCheckWarnings"),
                Loc.Get("ConsistencyCheckWarningsCallout"),
                hasIssues: warnIssues.Count > 0);

            var warningsPanel = new StackPanel();
            foreach (var issue in warnIssues)
            {
                var tb = new TextBlock
                {
                    Text = issue.Description, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 2), FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.Normal,
                    Opacity = 0.6
                };
                warningsPanel.Children.Add(tb);
            }

            // Scrollable content panel
            var scrollPanel = new StackPanel { Spacing = 4 };
            // The order of children sets the on-screen order: header, errors heading, error list,
            // warnings heading, warnings list.
            scrollPanel.Children.Add(headerTb);
            // issueCount is always above zero here, so the errors heading and panel are always added.
            if (issueCount > 0) scrollPanel.Children.Add(errTb);
            if (issueCount > 0) scrollPanel.Children.Add(errorsPanel);
            scrollPanel.Children.Add(warnTb);
            scrollPanel.Children.Add(warningsPanel);

            // MaxHeight 420 makes long issue lists scroll inside the dialog rather than growing
            // it.
            var scroll = new ScrollViewer
            {
                Content            = scrollPanel,
                VerticalScrollMode = ScrollMode.Auto,
                MaxHeight          = 420,
                Padding            = new Thickness(8, 10, 22, 0),
                Width              = double.NaN,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // The dialog is built before the isReady check, so for a ready tape it is created but
            // never shown.
            var recoverDialog = new ContentDialog
            {
                Title             = Loc.Get("ConsistencyCheckResult"),
                Content           = scroll,
                PrimaryButtonText = Loc.Get("Repair"),
                CloseButtonText   = Loc.Get("Cancel"),
                DefaultButton     = ContentDialogButton.Close, // avoids blue highlight on Repair
                XamlRoot          = Content.XamlRoot,
                Width        = 524,   // width
                MaxHeight    = 640,   // height
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment   = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            if (isReady)
                return;
            var recoverResult = await recoverDialog.ShowAsync();
            // Cancel or any other dismissal ends the flow before anything is written to tape.
            if (recoverResult != ContentDialogResult.Primary) return;

            // Hide the scan/check dialog before the repair dialog opens —
            // WinUI 3 has issues stacking ContentDialogs from within async callbacks.
            try { checkDialog.Hide(); } catch { }
            await Task.Delay(1); // yield so WinUI 3 finishes closing the first ContentDialog before the recovery dialog opens

            // Only a confirmed Repair reaches the rollback-point listing.
            await RunListRollbackPoints(drive);
        }

        /// <summary>
        /// Lists the tape's rollback points behind a progress dialog and lets the user choose one.
        /// A failed listing shows ltfsck's exit code and output. A lone generation-1 point on an
        /// LTFS tape leads to a deep-recovery offer instead. Otherwise each point becomes a radio,
        /// and the checked one's generation is passed with the partition source to
        /// RunExecuteRepair.
        /// </summary>
        private async Task RunListRollbackPoints(TapeDrive drive)
        {
            LTFSService.LtfsckListResult? listResult = null;
            // These defaults stay in place if the scan task faults, so a faulted scan reaches the
            // error branch because listResult is still null.
            int exitCode = 0;
            string rawOutput = string.Empty;

            // No button text is set, so the dialog offers no button. It is closed by the
            // continuation below.
            var scanDialog = new ContentDialog
            {
                Title = Loc.Get("ConsistencyCheckNewTitle"),
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = Loc.Get("ScanningTape"), TextWrapping = TextWrapping.Wrap },
                        new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 1 },
                    }
                },
                XamlRoot = Content.XamlRoot
            };

            // This flag handles the same race as checkDone: it closes the dialog if the scan ends
            // before the dialog opens.
            bool scanDone = false;
            scanDialog.Opened += (_, _) =>
            {
                if (scanDone) { try { scanDialog.Hide(); } catch { } }
            };

            // The tuple is deconstructed straight into the three locals above. ContinueWith hides
            // the dialog whether or not the scan faulted. A fault is not logged here.
            var scanTask = Task.Run(async () =>
            {
                (exitCode, listResult, rawOutput) = await LTFSService.ListRollbackPointsAsync(
                    drive,
                    line => DispatcherQueue.TryEnqueue(() => AppendLog(line)));
            }).ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
            {
                scanDone = true;
                try { scanDialog.Hide(); } catch { }
            }));

            await scanDialog.ShowAsync();

            // Both a non-zero exit code and a missing result count as failure. For example, exit 2
            // produces the banner detail "ltfsck (exit 2)" followed by the trimmed raw output.
            if (exitCode != 0 || listResult == null)
            {
                var errorView = MakeWarningBanner(Loc.Get("CouldNotReadSpaceIndex"),
                    $"ltfsck (exit {exitCode})\n{rawOutput.Trim()}", true);
                var errorPanel = new StackPanel
                {
                    MaxWidth = 800,
                    Children = { errorView }
                };

                var errorDialog = new ContentDialog
                {
                    Title           = Loc.Get("CouldNotListRecoveryPoints"),
                    Content         = errorPanel,
                    CloseButtonText = Loc.Get("Ok"),
                    XamlRoot        = Content.XamlRoot
                };
                await errorDialog.ShowAsync();
                return;
            }

            // Only one generation on an LTFS tape, listed without salvage (intact partitions), means
            // there is no earlier point to roll back to. Blank tapes never take this path.
            if ((drive.IsLtfsFormatted && listResult?.RollbackPoints.Count == 1)
                && 
                (listResult.RollbackPoints[0].Generation == 1)
                && 
                (!listResult.UsedSalvage && 
                (exitCode == 0 && listResult != null))
                )
            {
                // From this dialog, OK simply closes. The primary button, labelled TryRecovery
                // with any trailing period removed, leads to deep recovery.
                var okDialog = new ContentDialog
                {
                    Title           = Loc.Get("TapeMarkedConsistent"),
                    Content         = Loc.Get("NoRollBackPoints"),
                    PrimaryButtonText = Loc.Get("TryRecovery")?.TrimEnd('.'),
                    CloseButtonText   = Loc.Get("Ok"),
                    XamlRoot        = Content.XamlRoot
                };
                // The handler hides this dialog itself and yields one tick before deep recovery
                // opens its own dialog, because only one ContentDialog can be open at a time.
                // Hiding also lets the await on ShowAsync below return.
                okDialog.PrimaryButtonClick += async (s, a) =>
                {
                    okDialog.Hide();
                    await Task.Delay(1);
                    await RunDeepRecoveryAsync(drive);
                };
                await okDialog.ShowAsync();
                return;
            }

            // A salvage listing reads the indexes back from the data partition.
            string sourceRaw = listResult.UsedSalvage ? "data" : "index";
            // Points are listed in the order the service returned them.
            var generations  = listResult.RollbackPoints;

            var recoverySourceTb = new TextBlock
            {
                Text  = Loc.Get("RecoverySource"),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 4)
            };

            var sourcesPanel = new StackPanel();
            RadioButton? firstRadio = null;

            // Each rollback point carries its generation number, date and commit message.
            foreach (var point in generations)
            {
                var genNum   = point.Generation;
                var genLabel = $"Gen {genNum}";

                // sourceRaw is fixed for the whole listing, so every point gets the same partition
                // label.
                string partLabel = sourceRaw.ToLowerInvariant() switch
                {
                    "data"  => Loc.Get("DataPartitionLabel"), // "Data Partition"
                    "index" => Loc.Get("IndexPartitionLabel"), // "Index Partition"
                    _       => Loc.Get("SourceLabel") + sourceRaw // "Source: "
                };

                // Compute date/version before building label so the label can show it
                string dateStr     = "-";
                // The generation's commit message, when ltfsck lists one, stands beside it.
                string versionStr  = "";
                // If the time does not parse, the date stays "-".
                if (point != null)
                {
                    // Parsing follows the current culture. A parsable time is reformatted to
                    // minute precision as yyyy-MM-dd HH:mm, and seconds are dropped.
                    if (DateTime.TryParse(point.DateTime, out var dt))
                        dateStr = dt.ToString("yyyy-MM-dd HH:mm");
                    if (!string.IsNullOrWhiteSpace(point.CommitMessage))
                        versionStr = point.CommitMessage;
                }

                // Label built from individual runs — partition and version in normal weight, generation and date in bold
                var normalWeight = Microsoft.UI.Text.FontWeights.Normal;
                var boldWeight   = Microsoft.UI.Text.FontWeights.Bold;

                // Each entry is a small gray line made of four Runs.
                var tbEntry = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray), FontSize = 10 };
                // For generation 3 read from the index partition, the line reads "  Index
                // Partition  |  Gen 3", then the commit message, then the date, each preceded by
                // three spaces.
                tbEntry.Inlines.Add(new Run { Text = $"  {partLabel}  |  ", FontWeight = normalWeight });
                tbEntry.Inlines.Add(new Run { Text = genLabel, FontWeight = boldWeight });
                tbEntry.Inlines.Add(new Run { Text = $"   {versionStr}", FontWeight = normalWeight });
                tbEntry.Inlines.Add(new Run { Text = $"   {dateStr}", FontWeight = boldWeight });

                // Tag holds the generation number as an int. It is read back after the dialog
                // closes to pick the rollback target.
                var radio = new RadioButton
                {
                    Margin = new Thickness(0, 4, 0, 4),
                    GroupName = "recoverySource", Content = tbEntry, Tag = genNum,
                    IsChecked = false
                };

                // Checking a point calls UpdateExecuteButtonState, which enables Repair on the
                // enclosing dialog.
                radio.Checked += UpdateExecuteButtonState;
                sourcesPanel.Children.Add(radio);
                // Keeps the first radio built, which is the first point in list order.
                firstRadio ??= radio;
            }
            // The first listed point starts selected. With an empty list nothing is checked, and a
            // confirmed Repair then returns at the Tag check.
            if (firstRadio != null) firstRadio.IsChecked = true;

            var universalPanel = new StackPanel();
            universalPanel.Children.Add(recoverySourceTb);
            universalPanel.Children.Add(sourcesPanel);

            // Both scrollbars are always visible, so long commit messages scroll sideways instead
            // of widening the dialog.
            var scroll = new ScrollViewer
            {
                Padding = new Thickness(8, 10, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                HorizontalScrollMode = ScrollMode.Enabled,
                VerticalScrollMode = ScrollMode.Enabled,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Content = universalPanel
            };

            var previewDialog = new ContentDialog
            {
                Title                      = Loc.Get("SelectRollbackPoint"),
                Content                    = scroll,
                PrimaryButtonText          = Loc.Get("Repair"),
                CloseButtonText            = Loc.Get("Cancel"),
                DefaultButton              = ContentDialogButton.Close, // no button highlighted
                XamlRoot                   = Content.XamlRoot,
                Width        = 524,   // width
                MaxHeight    = 640,   // height
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment   = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            var previewResult = await previewDialog.ShowAsync();
            // Cancel closes without changing the tape.
            if (previewResult != ContentDialogResult.Primary) return;

            // The radios share one group, so at most one is checked.
            var selected = sourcesPanel.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true);
            // The pattern rejects both a missing selection and a Tag that is not an int.
            if (selected?.Tag is not int targetGeneration) return;

            await Task.Delay(1); // let the selection dialog close before the repair dialog opens
            // sourceRaw, either "data" or "index", is passed on as the source partition name.
            await RunExecuteRepair(drive, sourceRaw, targetGeneration);
        }

        /// <summary>
        /// Rolls the tape back to targetGeneration on the thread pool behind a button-less progress
        /// dialog. It then loads the cartridge and remounts LTFS, and reports failure or success
        /// from the rollback's exit code. On success the user chooses whether the drive is reset,
        /// and reset is the default.
        /// </summary>
        private async Task RunExecuteRepair(TapeDrive drive,
                                            string sourcePartitionName,
                                            int targetGeneration)
        {
            // This dialog has no buttons, so only the finally block below closes it.
            var consistencyDialog = new ContentDialog
            {
                Title   = Loc.Get("ConsistencyCheckFixOption"),
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = Loc.Get("TapeRepairing"), TextWrapping = TextWrapping.Wrap },
                        new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 1 },
                    }
                },
                XamlRoot        = Content.XamlRoot
            };

            // This flag handles the same race as the check and scan dialogs: it closes the dialog
            // if the repair ends before the dialog opens.
            bool repairDone = false;
            consistencyDialog.Opened += (_, _) =>
            {
                if (repairDone) { try { consistencyDialog.Hide(); } catch { } }
            };

            // The exit code stays null unless the rollback call returns.
            int? ltfsckExitCode = null;

            var repairTask = Task.Run(async () =>
            {
                try
                {
                    // Only the exitCode element of the returned tuple is used.
                    var ltfsckResult = await LTFSService.RollbackToGenerationAsync(
                        drive, targetGeneration,
                        onLine: line => DispatcherQueue.TryEnqueue(() => AppendLog(line)));

                    // The exit code of the repair is checked after the dialog closes. The value stays
                    // null until the task sets it, and null also counts as not equal to 0.
                    ltfsckExitCode = ltfsckResult.exitCode;

                    // After ltfsck the cartridge is loaded on the device, then the drive's LTFS mount
                    // is set up again.
                    await DiagProcess.RensaraTapediagLoadAsync(drive, line => DispatcherQueue.TryEnqueue(() => AppendLog(line)), drive.NewCancellationToken());
                    // The drive letter is assigned on the UI thread, and only when the mount
                    // succeeded. After a failed mount the drive keeps its earlier letter.
                    var (mounted, letter, _) = await LTFSService.MountAsync(drive, line => DispatcherQueue.TryEnqueue(() => AppendLog(line)));
                    if (mounted) DispatcherQueue.TryEnqueue(() => drive.MountedDriveLetter = letter);
                }
                finally
                {
                    // repairDone is set and the dialog hidden on the UI thread only after both load
                    // and configure finish, or after one of them throws, so the dialog always closes.
                    DispatcherQueue.TryEnqueue(async () =>
                    {
                        // The flag is set before Hide so that an Opened event arriving later also
                        // closes the dialog.
                        repairDone = true;
                        consistencyDialog?.Hide();
                        await Task.Delay(1);
                    });
                }
            });

            // This returns once the finally block has hidden the dialog.
            await consistencyDialog.ShowAsync();
            // A fault in the repair, load or configure step is logged; a repair that threw left
            // its exit code null, which reports as failed below.
            try { await repairTask; }
            catch (Exception ex) { AppendLog($"[REPAIR ERROR] {ex.Message}"); }

            // For exit code 1 the banner reads "ltfsck repair (exit 1)". A null code prints as
            // "(exit )".
            if (ltfsckExitCode != 0)
            {
                var errView    = MakeWarningBanner(Loc.Get("TapeRecoveryFailed"),
                    $"ltfsck repair (exit {ltfsckExitCode})", true);
                var errorPanel = new StackPanel { MaxWidth = 800, Children = { errView } };
                var errorDialog = new ContentDialog
                {
                    Title           = Loc.Get("RepairFailed"),
                    Content         = errorPanel,
                    CloseButtonText = Loc.Get("Ok"),
                    XamlRoot        = Content.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
            else
            {
                // Only the primary button (DoNotReset) clears this flag, so closing the dialog any
                // other way resets the drive.
                bool resetDrive = true;
                var  okDialog = new ContentDialog
                {
                    Title           = Loc.Get("RepairSuccess"),
                    Content         = Loc.Get("RepairSuccessMessage"),
                    PrimaryButtonText = Loc.Get("DoNotReset"),
                    CloseButtonText   = Loc.Get("ResetDrive"),
                    XamlRoot        = Content.XamlRoot
                };
                // The handler runs before ShowAsync returns, so resetDrive is already final when
                // it is checked below.
                okDialog.PrimaryButtonClick += (s, a) => { resetDrive = false; };

                await okDialog.ShowAsync();
                
                // The reset runs after the success dialog has closed, so its own dialog does not
                // stack on it.
                if (resetDrive)
                {
                    // The empty success and failure messages and the "ref" tag are passed through
                    // to RunCheckRepairAsync for the reset step.
                    await RunCheckRepairAsync(
                        drive,
                        () => LTFSService.ResetDriveAsync(drive, line => DispatcherQueue.TryEnqueue(() => AppendLog(line))),
                        Loc.Get("ResettingTape"),
                        "",
                        "",
                        "ref");
                }
                
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs LTFSService.DeepRecoveryAsync through
        /// RunCheckRepairAsync with the deep-recovery progress, success and failure texts and the
        /// "deep_recovery" tag. It is reached from the TryRecovery button when only one rollback
        /// point exists. Close is the default button, so Recover needs a deliberate click.
        /// </summary>
        private async Task RunDeepRecoveryAsync(TapeDrive drive)
        {
            // A drive without an LTFS address is ignored, because the recovery command needs it.
            if (drive?.LtfsDottedAddress == null) return;

            var dialog = new ContentDialog
            {
                Title             = Loc.Get("DeepRecovery2"),
                Content           = Loc.Get("DeepRecoveryExplanationA"),
                PrimaryButtonText = Loc.Get("Recover"),
                CloseButtonText   = Loc.Get("Cancel"),
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = this.Content.XamlRoot
            };

            // Any result other than Primary, such as Cancel, leaves the tape untouched.
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            // A one-tick yield lets the confirm dialog close before RunCheckRepairAsync opens its
            // own dialog.
            await Task.Delay(1);
            // The operation is passed as a factory, so RunCheckRepairAsync decides when deep
            // recovery starts.
            await RunCheckRepairAsync(drive, () => LTFSService.DeepRecoveryAsync(
                    drive, line => DispatcherQueue.TryEnqueue(() => AppendLog(line))),
                Loc.Get("RunningDeepRecovery"),
                Loc.Get("DeepRecoverySuccessMsg"), Loc.Get("DeepRecoveryFailureMsg"), "deep_recovery");
        }

        /// <summary>
        /// Follows the same confirm-then-run pattern as RunDeepRecoveryAsync, but calls
        /// LTFSService.FullRecoveryAsync with the full-recovery texts and the "full_recovery" tag.
        /// </summary>
        private async Task RunFullRecoveryAsync(TapeDrive drive)
        {
            // Same LTFS-address guard as deep recovery.
            if (drive?.LtfsDottedAddress == null) return;

            var dialog = new ContentDialog
            {
                Title             = Loc.Get("FullRecovery2"),
                Content           = Loc.Get("FullRecoveryExplanationA"),
                PrimaryButtonText = Loc.Get("Recover"),
                CloseButtonText   = Loc.Get("Cancel"),
                DefaultButton     = ContentDialogButton.Close,
                XamlRoot          = this.Content.XamlRoot
            };

            // Cancel or dismissal returns before any recovery starts.
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            // Yields one tick so the confirm dialog finishes closing before the next dialog opens.
            await Task.Delay(1);
            // As with deep recovery, the call is wrapped in a lambda so that RunCheckRepairAsync
            // decides when it starts.
            await RunCheckRepairAsync(drive, () => LTFSService.FullRecoveryAsync(
                    drive, line => DispatcherQueue.TryEnqueue(() => AppendLog(line))),
                Loc.Get("RunningFullRecovery"),
                Loc.Get("FullRecoverySuccessMsg"), Loc.Get("FullRecoveryFailureMsg"), "full_recovery");
        }

        /// <summary>
        /// Sets a section heading's text and hangs its explanation on it as a tooltip. Headings
        /// with details also carry the text they refer to (the ltfsck output) under the explanation;
        /// a heading with issues is drawn semibold.
        /// </summary>
        private static void AttachCallout(TextBlock target, string text, string callout, bool hasIssues,
                                          bool withDetails = false, string? details = null)
        {
            target.Text = text;
            // FontWeight is only ever raised, never reset, so each caller sets the normal weight
            // on the TextBlock beforehand.
            if (hasIssues) target.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            // With callout "X" and details "  log\n", the tooltip becomes "X", a blank line, then
            // "log". Details that are empty or only whitespace leave just the callout.
            ToolTipService.SetToolTip(target,
                withDetails && !string.IsNullOrWhiteSpace(details) ? $"{callout}\n\n{details.Trim()}" : callout);
        }

        /// <summary>A ring of the given diameter and colour, drawn over a dot to mark it.</summary>
        private static UIElement GetAttentionRing(double size, Windows.UI.Color color) =>
            new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = size, Height = size, StrokeThickness = 1.5,
                Stroke = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center,
            };

        /// <summary>
        /// Repair needs a rollback point: the dialog holding the radio lets Repair run only while
        /// one is checked.
        /// </summary>
        private void UpdateExecuteButtonState(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the radio to the nearest ContentDialog. If no dialog
            // is found, nothing changes.
            DependencyObject? node = sender as DependencyObject;
            while (node != null && node is not ContentDialog) node = VisualTreeHelper.GetParent(node);
            // Only Checked is hooked to this handler, so in practice it only ever enables the
            // primary button and never disables it.
            if (node is ContentDialog dialog)
                dialog.IsPrimaryButtonEnabled = (sender as RadioButton)?.IsChecked == true;
        }
    }
}
